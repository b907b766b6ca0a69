/*
 * Stores one setting per user as text, with implicit conversions so that callers can assign and
 * read strings, ints, bools, doubles and selection entries directly. Writing sets Type and the
 * textual Value, and reading parses Value back with a fallback that depends on the type.
 */
using BrinoLin.Selections;
using MvvmCross;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;

namespace BrinoLin.Model
{
  public class Preferences : Entity
  {
    public string Key { get; set; }
    public string Type { get; set; }
    public string Value { get; set; }
    public int? User_id { get; set; }
    [ForeignKey(nameof(User_id))]
    public virtual User User { get; set; }

    public static implicit operator string(Preferences value) => value?.Value;

    public static implicit operator Preferences(string value)
    {
      return new Preferences { Type = "string", Value = value };
    }

    public static implicit operator int(Preferences value)
    {
      // A null preference or unparsable text reads as 0.
      return int.TryParse(value?.Value, out var v) ? v : 0;
    }

    public static implicit operator Preferences(int value)
    {
      return new Preferences { Type = "int", Value = value.ToString() };
    }

    public static implicit operator bool(Preferences value)
    {
      // Only the exact text "Y" reads as true. Null or any other text is false.
      return (value?.Value ?? "N") == "Y";
    }

    public static implicit operator Preferences(bool value)
    {
      return new Preferences { Type = "bool", Value = value ? "Y" : "N" };
    }

    public static implicit operator double(Preferences value)
    {
      // Parses with the invariant culture, so "1.5" reads as 1.5 in every locale.
      return Convert.ToDouble(value.Value, CultureInfo.InvariantCulture);
    }

    public static implicit operator Preferences(double value)
    {
      // Goes through the string conversion, so Type becomes "string".
      return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public static implicit operator SelectionEntry(Preferences value)
    {
      if (value == null)
      {
        return null;
      }
      // Uses Value as a key into the SelectionEntries registry resolved from the IoC container.
      return Mvx.IoCProvider.Resolve<SelectionEntries>()[value.Value];
    }

    /// <summary>
    /// Value receives the "SelectionName|Value" text from SelectionEntry's string conversion.
    /// </summary>
    public static implicit operator Preferences(SelectionEntry selectionEntry) => new Preferences { Type = "string", Value = selectionEntry };
  }
}
