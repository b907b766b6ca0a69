using System.Globalization;
using System.Windows.Data;

using BrinoLin.Core.Services;

namespace BrinoLin.WPF.Converters;

/// <summary>
/// Converts a value stored in metric base units (meters, meters per second) into the currently selected
/// display unit. The conversion kind comes in as a ConverterParameter ("Distance", "Speed" or "Elevation").
/// </summary>
public class UnitValueConverter : IValueConverter {
    public static UnitValueConverter Instance { get; } = new UnitValueConverter();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
        if (value == null) {
            return null;
        }
        // Parsing with the invariant culture keeps the number independent of the UI culture.
        var meters = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
        var units = UnitConverter.Current;
        // A missing or misspelled parameter throws rather than showing an unconverted metric
        // value.
        return (parameter as string) switch {
            "Distance" => units.DistanceFromMeters(meters),
            "Speed" => units.SpeedFromMetersPerSecond(meters),
            "Elevation" => units.ElevationFromMeters(meters),
            _ => throw new ArgumentException($"Unbekannter Parameter '{parameter}'", nameof(parameter))
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotImplementedException();
}
