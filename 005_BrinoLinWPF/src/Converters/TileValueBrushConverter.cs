/*
 * Picks a brush from the application resources for a tile, keyed by the bound catchword string.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace BrinoLin.WPF.Converters;

public class TileValueBrushConverter : IValueConverter {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
        var app = Application.Current;
        if (value is string catchword && catchword.Length > 0 &&
            app?.TryFindResource("Ergo" + catchword + "Brush") is Brush brush) {
            return brush;
        }
        // The resource key is built as "Ergo" + catchword + "Brush", so "Speed" looks up
        // "ErgoSpeedBrush". An empty or non-string value, or a missing resource, falls back to
        // "ErgoDefaultBrush". If there is no application or that resource is missing too, DimGray
        // is used.
        return app?.TryFindResource("ErgoDefaultBrush") as Brush ?? Brushes.DimGray;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
