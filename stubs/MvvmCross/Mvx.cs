// Stands in for MvvmCross: the static access to the app's IoC container.
using MvvmCross.IoC;

namespace MvvmCross;

public static class Mvx
{
    /// <summary>Set by the host (the platform's setup) before the app initializes.</summary>
    public static IMvxIoCProvider? IoCProvider { get; set; }
}
