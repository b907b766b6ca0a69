/*
 * Declares a user control whose appearance is set through WPF dependency properties: two integer
 * font sizes, a header brush, a default value brush, and one brush each for speed, distance,
 * cadence, pulse, power and energy. Because these are dependency properties, styles, bindings and
 * resources can supply them, not just code. Each CLR property is a thin wrapper that reads or
 * writes its registered field. The constructor does nothing but load the markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using BrinoLin.Core.Services;

namespace BrinoLin.WPF.Controls;

/// <summary>
/// Interaction logic for ErgoDataControl.xaml
/// </summary>
public partial class ErgoDataControl : UserControl {
    public ErgoDataControl() {
        // InitializeComponent loads the markup and connects its named elements, so those elements
        // must not be used before this call.
        InitializeComponent();
    }

    /// <summary>
    /// No PropertyMetadata is passed, so the default value is default(int), which is 0. An unset
    /// font size therefore reads as 0 rather than an inherited or system size.
    /// </summary>
    public static readonly DependencyProperty HeaderFontSizeProperty =
        DependencyProperty.Register(nameof(HeaderFontSize), typeof(int), typeof(ErgoDataControl));

    /// <summary>
    /// XAML setters and bindings call GetValue and SetValue on the registered property directly and
    /// skip this wrapper. Validation or side effects added to the getter or setter would not run
    /// for them and would need metadata callbacks instead.
    /// </summary>
    public int HeaderFontSize {
        get {
            return (int)GetValue(HeaderFontSizeProperty);
        }
        set {
            SetValue(HeaderFontSizeProperty, value);
        }
    }

    public static readonly DependencyProperty ValueFontSizeProperty =
        DependencyProperty.Register(nameof(ValueFontSize), typeof(int), typeof(ErgoDataControl));

    public int ValueFontSize {
        get {
            return (int)GetValue(ValueFontSizeProperty);
        }
        set {
            SetValue(ValueFontSizeProperty, value);
        }
    }

    /// <summary>
    /// All the brush properties are registered without metadata, so each one is null until a style,
    /// binding or caller assigns it.
    /// </summary>
    public static readonly DependencyProperty HeaderForegroundProperty =
        DependencyProperty.Register(nameof(HeaderForeground), typeof(Brush), typeof(ErgoDataControl));

    public Brush HeaderForeground {
        get {
            return (Brush)GetValue(HeaderForegroundProperty);
        }
        set {
            SetValue(HeaderForegroundProperty, value);
        }
    }
    public static readonly DependencyProperty ValueDefaultForegroundProperty =
        DependencyProperty.Register(nameof(ValueDefaultForeground), typeof(Brush), typeof(ErgoDataControl));

    public Brush ValueDefaultForeground {
        get {
            return (Brush)GetValue(ValueDefaultForegroundProperty);
        }
        set {
            SetValue(ValueDefaultForegroundProperty, value);
        }
    }
    public static readonly DependencyProperty SpeedForegroundProperty =
        DependencyProperty.Register(nameof(SpeedForeground), typeof(Brush), typeof(ErgoDataControl));

    public Brush SpeedForeground {
        get {
            return (Brush)GetValue(SpeedForegroundProperty);
        }
        set {
            SetValue(SpeedForegroundProperty, value);
        }
    }
    public static readonly DependencyProperty DistanceForegroundProperty =
        DependencyProperty.Register(nameof(DistanceForeground), typeof(Brush), typeof(ErgoDataControl));

    public Brush DistanceForeground {
        get {
            return (Brush)GetValue(DistanceForegroundProperty);
        }
        set {
            SetValue(DistanceForegroundProperty, value);
        }
    }
    public static readonly DependencyProperty CadenceForegroundProperty =
        DependencyProperty.Register(nameof(CadenceForeground), typeof(Brush), typeof(ErgoDataControl));

    public Brush CadenceForeground {
        get {
            return (Brush)GetValue(CadenceForegroundProperty);
        }
        set {
            SetValue(CadenceForegroundProperty, value);
        }
    }
    public static readonly DependencyProperty PulseForegroundProperty =
        DependencyProperty.Register(nameof(PulseForeground), typeof(Brush), typeof(ErgoDataControl));

    public Brush PulseForeground {
        get {
            return (Brush)GetValue(PulseForegroundProperty);
        }
        set {
            SetValue(PulseForegroundProperty, value);
        }
    }
    public static readonly DependencyProperty PowerForegroundProperty =
        DependencyProperty.Register(nameof(PowerForeground), typeof(Brush), typeof(ErgoDataControl));

    public Brush PowerForeground {
        get {
            return (Brush)GetValue(PowerForegroundProperty);
        }
        set {
            SetValue(PowerForegroundProperty, value);
        }
    }
    public static readonly DependencyProperty EnergyForegroundProperty =
        DependencyProperty.Register(nameof(EnergyForeground), typeof(Brush), typeof(ErgoDataControl));

    public Brush EnergyForeground {
        get {
            return (Brush)GetValue(EnergyForegroundProperty);
        }
        set {
            SetValue(EnergyForegroundProperty, value);
        }
    }
}
