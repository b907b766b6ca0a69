// Stands in for MvvmCross: the log of the stand-in itself, and the namespaces that the callers
// import without using anything of them.
using Microsoft.Extensions.Logging;

namespace MvvmCross.Logging
{
    internal static class MvxLogHost
    {
        public static ILogger? Default
            => Mvx.IoCProvider?.TryResolve<ILoggerFactory>(out var factory) == true ? factory.CreateLogger("MvvmCross") : null;
    }
}

namespace MvvmCross.Binding.ExtensionMethods
{
    internal static class NamespaceMarker;
}
