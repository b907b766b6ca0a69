/*
 * Icon element that draws a heart with a white lightning bolt on a 24×24 canvas, scaled to the
 * available size by a Viewbox.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Wpf.Ui.Controls;

namespace BrinoLin.WPF.Controls;

// Icon "Puls geblitzt" fuer das Herzfrequenz-Menue.
// Vollsymbole als eingefaerbte Geometrie statt Font-Glyph: Herz #00C000,
// Blitz weiss. WPF-UI-IconElement mit fixem 24er-Canvas -
// konstante Darstellung, unabhaengig vom Zustand der Herzfrequenzmessung.
public class HeartFlashIcon : IconElement
{
    /// <summary>
    /// Freezing makes the shared static brush immutable, so every icon instance and any thread can
    /// use it.
    /// </summary>
    private static Brush CreateFrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private static readonly Geometry HeartGeometry = Geometry.Parse("M12,21.35 L10.55,20.03 C5.4,15.36 2,12.28 2,8.5 C2,5.42 4.42,3 7.5,3 C9.24,3 10.91,3.81 12,5.09 C13.09,3.81 14.76,3 16.5,3 C19.58,3 22,5.42 22,8.5 C22,12.28 18.6,15.36 13.45,20.04 Z");
    private static readonly Geometry BoltGeometry = Geometry.Parse("M13.2,6.5 L7.8,13.6 L10.8,13.6 L10,18.5 L16.3,10.8 L12.4,10.8 Z");
    private static readonly Brush HeartBrush = CreateFrozenBrush(0, 192, 0);
    private static readonly Brush BoltBrush = Brushes.White;

    /// <summary>
    /// Each call builds a new canvas and paths that share the static geometries. The bolt is added
    /// second so it is drawn above the heart.
    /// </summary>
    protected override UIElement InitializeChildren()
    {
        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(new Path { Fill = HeartBrush, Data = HeartGeometry });
        canvas.Children.Add(new Path { Fill = BoltBrush, Data = BoltGeometry });

        return new Viewbox { Child = canvas, Stretch = Stretch.Uniform };
    }
}
