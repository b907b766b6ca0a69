/*
 * Builds a lookup of the selection entries of every SelectionEntry subclass in the assembly, keyed
 * by type name and stored code, e.g. "DeviceRole|EG". The constructor reflects over each subclass
 * and adds the value of each public static property that the subclass declares itself, so
 * inherited statics are skipped. A duplicate key makes Dictionary.Add throw.
 */
using MvvmCross;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BrinoLin.Selections
{
    public class SelectionEntries : Dictionary<string, SelectionEntry>
    {
        public SelectionEntries()
        {
            var selectionEntryAssemblyTypes = Assembly.GetExecutingAssembly().GetTypes()
                                                      .Where(x => x.IsSubclassOf(typeof(SelectionEntry)));

            foreach (var selectionEntryType in selectionEntryAssemblyTypes)
            {
                foreach (PropertyInfo property in selectionEntryType.GetProperties(BindingFlags.Static | BindingFlags.Public))
                {
                    if (property.DeclaringType == selectionEntryType)
                    {
                        // Reading the property runs the type's static constructor first, so the
                        // instance exists by then.
                        var value = property.GetValue(null);
                        Add((SelectionEntry)value);
                    }
                }
            }
        }

        private void Add(SelectionEntry entry)
        {
            Add($"{entry.GetType().Name}|{entry.Value}", entry);
        }
    }
}
