/*
 * Supplies WinRT interop with COM interface tables and runtime class names for a fixed set of
 * managed types. A module initializer registers both lookups with ComWrappersSupport. Each lookup
 * compares the type's ToString() name against the same three groups of names and returns null for
 * anything else. Tasks and HTTP messages map to IClosable, two read-only list types map to
 * IBindableVector, and the MvvmCross commands map to ICommand.
 */
namespace WinRT.BrinoLin_CoreGenericHelpers
{
    using global::System;
    using global::System.Net.Http;
    using global::System.Runtime.CompilerServices;
    using static global::System.Runtime.InteropServices.ComWrappers;
    using global::System.Threading.Tasks;

    static internal class GlobalVtableLookup
    {
        /// <summary>
        /// ModuleInitializer makes the runtime call this once when the module loads, with no
        /// explicit caller.
        /// </summary>
        [ModuleInitializer]
        internal static void InitializeGlobalVtableLookup()
        {
            ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);
            ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);
        }
        /// <summary>
        /// Matching is on Type.ToString(), so generic types are keyed by their closed name, e.g.
        /// "System.Threading.Tasks.Task`1[BrinoLin.Ec2.ErgometerData]". A renamed or newly exposed
        /// type needs a matching entry here and in LookupRuntimeClassName.
        /// </summary>
        static private ComInterfaceEntry[] LookupVtableEntries(Type type)
        {
            string typeFullName = type.ToString();
            // Each type in this group exposes only IDisposable, which WinRT sees as IClosable.
            if (typeFullName == "System.Net.Http.HttpRequestMessage" || typeFullName == "System.Threading.Tasks.Task`1[BrinoLin.Ec2.ErgometerData]" || typeFullName == "System.Threading.Tasks.Task" || typeFullName == "System.Net.Http.HttpResponseMessage")
            {
                return new ComInterfaceEntry[]{
                    new ComInterfaceEntry{ IID = ABI.System.IDisposableMethods.IID, Vtable = ABI.System.IDisposableMethods.AbiToProjectionVftablePtr },
                };
            }
            if (typeFullName == "System.Collections.Specialized.SingleItemReadOnlyList" || typeFullName == "System.Collections.Specialized.ReadOnlyList")
            {
                // These list types get two entries, IList and IEnumerable, matching the bindable
                // vector they appear as.
                return new ComInterfaceEntry[]{
                    new ComInterfaceEntry{ IID = ABI.System.Collections.IListMethods.IID, Vtable = ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry{ IID = ABI.System.Collections.IEnumerableMethods.IID, Vtable = ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr },
                };
            }
            if (typeFullName == "MvvmCross.Commands.MvxCommand" || typeFullName == "MvvmCross.Commands.MvxCommand`1[BrinoLin.Model.Training]" || typeFullName == "MvvmCross.Commands.MvxAsyncCommand`1[System.String]" || typeFullName == "MvvmCross.Commands.MvxAsyncCommand" || typeFullName == "MvvmCross.Commands.MvxAsyncCommand`1[BrinoLin.Core.ViewModels.DeviceRow]")
            {
                // Each listed command type, including the closed generic forms, exposes ICommand.
                // A different generic argument yields a different name and falls through to null.
                return new ComInterfaceEntry[]{
                    new ComInterfaceEntry{ IID = ABI.System.Windows.Input.ICommandMethods.IID, Vtable = ABI.System.Windows.Input.ICommandMethods.AbiToProjectionVftablePtr },
                };
            }


            // Null means this lookup has no entries for the type.
            return null;
        }

        static private string LookupRuntimeClassName(Type type)
        {
            // Uses the same string keys and grouping as LookupVtableEntries, so a type gets a
            // class name exactly when it also gets vtable entries.
            string runtimeClassName = type.ToString();
            if (runtimeClassName == "System.Net.Http.HttpRequestMessage" || runtimeClassName == "System.Threading.Tasks.Task`1[BrinoLin.Ec2.ErgometerData]" || runtimeClassName == "System.Threading.Tasks.Task" || runtimeClassName == "System.Net.Http.HttpResponseMessage")
            {
                return "Windows.Foundation.IClosable";
            }
            if (runtimeClassName == "System.Collections.Specialized.SingleItemReadOnlyList" || runtimeClassName == "System.Collections.Specialized.ReadOnlyList")
            {
                return "Microsoft.UI.Xaml.Interop.IBindableVector";
            }
            if (runtimeClassName == "MvvmCross.Commands.MvxCommand" || runtimeClassName == "MvvmCross.Commands.MvxCommand`1[BrinoLin.Model.Training]" || runtimeClassName == "MvvmCross.Commands.MvxAsyncCommand`1[System.String]" || runtimeClassName == "MvvmCross.Commands.MvxAsyncCommand" || runtimeClassName == "MvvmCross.Commands.MvxAsyncCommand`1[BrinoLin.Core.ViewModels.DeviceRow]")
            {
                return "Microsoft.UI.Xaml.Input.ICommand";
            }

            return null;
        }
    }
}
