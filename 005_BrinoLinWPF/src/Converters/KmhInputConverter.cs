using System.Globalization;
using System.Windows.Data;
using BrinoLin.Core.Services;
using BrinoLin.WPF.Controls;

namespace BrinoLin.WPF.Converters;

/// <summary>Presents a speed (stored canonically in km/h) in the user's display unit in a
/// NumericUpDown box, and converts the edited value back to km/h.</summary>
public class KmhInputConverter : IValueConverter
{
    /// <summary>
    /// Rounds to a whole display unit, so the box shows integers.
    /// </summary>
    public object? Convert(object? value, Type targetType, object parameter, CultureInfo culture)
        => value == null
            ? null
            : (double?)Math.Round(UnitConverter.Current.SpeedFromKilometersPerHour(System.Convert.ToDouble(value, CultureInfo.InvariantCulture)));

    /// <summary>
    /// Rounds back to whole km/h. Non-double input leaves the source untouched.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is double v ? (int)Math.Round(UnitConverter.Current.SpeedToKilometersPerHour(v)) : Binding.DoNothing;

    /// <summary>Converts and sets <paramref name="box"/>'s Minimum/Maximum/Increment from speed
    /// ranges given in km/h, using the user's display unit (see <see cref="UnitConverter"/>).</summary>
    public static void ApplyRange(NumericUpDown box, double minimumKmh, double maximumKmh, double incrementKmh)
    {
        var unit = UnitConverter.Current;
        // Ceiling and Floor keep the converted bounds inside the km/h range. The round to 6 places
        // first stops values like 9.9999999 from falling to 9.
        box.Minimum = Math.Ceiling(Math.Round(unit.SpeedFromKilometersPerHour(minimumKmh), 6));
        box.Maximum = Math.Floor(Math.Round(unit.SpeedFromKilometersPerHour(maximumKmh), 6));
        // The increment is at least 1, because the box holds whole numbers.
        box.Increment = Math.Max(1, Math.Round(unit.SpeedFromKilometersPerHour(incrementKmh)));
    }

    public static KmhInputConverter Instance { get; } = new();
}
