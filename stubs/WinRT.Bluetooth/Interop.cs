// Stand-in for the C#/WinRT interop helpers that WinRT/BrinoLin_CoreGenericHelpers/GlobalVtableLookup.cs
// names (WinRT.ComWrappersSupport and the ABI.* method tables). Here no managed object is ever handed
// to a Windows Runtime, so registering a lookup only keeps it; the interface ids are those of the
// Windows Runtime interfaces, and no vtable stands behind them.
using System.Runtime.InteropServices;

namespace WinRT
{
    public static class ComWrappersSupport
    {
        internal static Func<Type, ComWrappers.ComInterfaceEntry[]>? ComInterfaceEntriesLookup { get; private set; }

        internal static Func<Type, string>? RuntimeClassNameLookup { get; private set; }

        public static void RegisterTypeComInterfaceEntriesLookup(Func<Type, ComWrappers.ComInterfaceEntry[]> typeComInterfaceEntriesLookup) =>
            ComInterfaceEntriesLookup = typeComInterfaceEntriesLookup;

        public static void RegisterTypeRuntimeClassNameLookup(Func<Type, string> typeRuntimeClassNameLookup) =>
            RuntimeClassNameLookup = typeRuntimeClassNameLookup;
    }
}

namespace ABI.System
{
    /// <summary>Windows.Foundation.IClosable.</summary>
    public static class IDisposableMethods
    {
        public static global::System.Guid IID { get; } = new("30D5A829-7FA4-4026-83BB-D75BAE4EA99E");

        public static nint AbiToProjectionVftablePtr => 0;
    }
}

namespace ABI.System.Collections
{
    /// <summary>Microsoft.UI.Xaml.Interop.IBindableVector.</summary>
    public static class IListMethods
    {
        public static global::System.Guid IID { get; } = new("393DE7DE-6FD0-4C0D-BB71-47244A113E93");

        public static nint AbiToProjectionVftablePtr => 0;
    }

    /// <summary>Microsoft.UI.Xaml.Interop.IBindableIterable.</summary>
    public static class IEnumerableMethods
    {
        public static global::System.Guid IID { get; } = new("036D2C08-DF29-41AF-8AA2-D774BE62BA6F");

        public static nint AbiToProjectionVftablePtr => 0;
    }
}

namespace ABI.System.Windows.Input
{
    /// <summary>Microsoft.UI.Xaml.Input.ICommand.</summary>
    public static class ICommandMethods
    {
        public static global::System.Guid IID { get; } = new("E5AF3542-CA67-4081-995B-709DD13792DF");

        public static nint AbiToProjectionVftablePtr => 0;
    }
}
