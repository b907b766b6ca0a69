/*
 * Base for named choices that pair a stored code with a display text. The choices convert to and
 * from "SelectionName|Value" strings through the SelectionEntries registry.
 */
using MvvmCross;

namespace BrinoLin.Selections
{
  public class SelectionEntry
  {
    public static SelectionEntries Entries => Mvx.IoCProvider.Resolve<SelectionEntries>();

    public SelectionEntry(string value, string displayText)
    {
      Value = value;
      DisplayText = displayText;
    }

    public virtual string SelectionName { get; }
    public string Value { get; private set; }
    public string DisplayText { get; set; }

    public override string ToString() => DisplayText;

    /// <summary>
    /// Produces "SelectionName|Value", e.g. "Sex|M" for Sex.Male.
    /// </summary>
    public static implicit operator string(SelectionEntry entry)
    {
      return $"{entry.SelectionName}|{entry.Value}";
    }

    public static implicit operator SelectionEntry(string value)
    {
      // An unknown key yields null instead of throwing. The key must match the registry's
      // "TypeName|Value" form.
      return Entries.TryGetValue(value, out var returnValue) ? returnValue : null;
    }
  }
}
