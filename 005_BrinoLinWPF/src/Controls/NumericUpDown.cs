/*
 * NumericUpDown builds its own content from a text box and two repeat buttons, so it needs no
 * template. Value is a nullable double dependency property whose coercion clamps it into
 * Minimum..Maximum, and changing either bound clamps it again. Typed text only reaches Value when
 * the box loses focus or Enter is pressed. Every accepted change of Value is written back into the
 * box as text and raised as a bubbling routed event carrying the old and the new value.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace BrinoLin.WPF.Controls;

/// <summary>
/// A number box with two buttons that step its value by Increment, kept within Minimum and Maximum.
/// An empty box is a null value. ValueChanged is raised for every change of Value.
/// </summary>
public class NumericUpDown : UserControl
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double?), typeof(NumericUpDown),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));
    public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(NumericUpDown),
        new PropertyMetadata(0.0, OnRangeChanged));
    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(NumericUpDown),
        new PropertyMetadata(100.0, OnRangeChanged));
    public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register(nameof(Increment), typeof(double), typeof(NumericUpDown),
        new PropertyMetadata(1.0));
    public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(nameof(ValueChanged), RoutingStrategy.Bubble,
        typeof(RoutedPropertyChangedEventHandler<double?>), typeof(NumericUpDown));

    /// <summary>
    /// The typed text stays here until Commit parses it; while the user types, Value does not
    /// change.
    /// </summary>
    private readonly TextBox box = new() { VerticalContentAlignment = VerticalAlignment.Center };

    public NumericUpDown()
    {
        var up = new RepeatButton { Content = "▲", FontSize = 8 };
        var down = new RepeatButton { Content = "▼", FontSize = 8 };
        // An empty box steps from Minimum: with Minimum 0 and Increment 1, up gives 1, and down
        // gives -1, which coercion clamps back to 0.
        up.Click += (_, _) => Value = (Value ?? Minimum) + Increment;
        down.Click += (_, _) => Value = (Value ?? Minimum) - Increment;
        box.LostFocus += (_, _) => Commit();
        box.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter) Commit();
        };
        // One column stacks the two buttons, up above down. Docking them right lets the box, as
        // the last child, fill the remaining width.
        var buttons = new UniformGrid { Columns = 1, Children = { up, down } };
        DockPanel.SetDock(buttons, Dock.Right);
        Content = new DockPanel { Children = { buttons, box } };
    }

    public double? Value { get => (double?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public double Increment { get => (double)GetValue(IncrementProperty); set => SetValue(IncrementProperty, value); }

    /// <summary>
    /// The event is routed and bubbles, so a parent element can handle changes from several of
    /// these controls in one place.
    /// </summary>
    public event RoutedPropertyChangedEventHandler<double?> ValueChanged
    {
        add => AddHandler(ValueChangedEvent, value);
        remove => RemoveHandler(ValueChangedEvent, value);
    }

    /// <summary>Text that is no number puts the last value back into the box.</summary>
    private void Commit()
    {
        if (string.IsNullOrWhiteSpace(box.Text))
            Value = null;
        else if (double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var typed))
            Value = typed;
        // This line is needed because SetValue raises no change when the coerced value equals the
        // old one. With Maximum 100 and Value already 100, typing 150 still gives Value 100 and no
        // callback, so only this line replaces the 150 in the box. Unparsable text is replaced the
        // same way.
        box.Text = Value?.ToString(CultureInfo.CurrentCulture) ?? "";
    }

    private static object? CoerceValue(DependencyObject d, object? value)
    {
        var control = (NumericUpDown)d;
        // Minimum is applied last, so it wins if Minimum exceeds Maximum. With the default range
        // 0..100, 120 becomes 100 and -5 becomes 0. A null value stays null.
        return value is double v ? Math.Max(control.Minimum, Math.Min(control.Maximum, v)) : null;
    }

    /// <summary>
    /// Re-running coercion clamps the current Value into the new range. If the clamped value
    /// differs, OnValueChanged fires as usual.
    /// </summary>
    private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => d.CoerceValue(ValueProperty);

    /// <summary>
    /// The box text is written before the event is raised, so handlers already see the new text.
    /// </summary>
    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (NumericUpDown)d;
        control.box.Text = ((double?)e.NewValue)?.ToString(CultureInfo.CurrentCulture) ?? "";
        control.RaiseEvent(new RoutedPropertyChangedEventArgs<double?>((double?)e.OldValue, (double?)e.NewValue, ValueChangedEvent));
    }
}
