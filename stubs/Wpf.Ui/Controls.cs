// Stands in for WPF-UI: the icon elements 005 uses. The Fluent icon font isn't rebuilt: a symbol
// icon shows its symbol's name as text.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Markup")]

namespace Wpf.Ui.Controls;

/// <summary>The symbols that 005 names.</summary>
public enum SymbolRegular
{
    Empty,
    Info24,
    Play24,
    QuestionCircle24,
    Save24,
    Stop24,
}

/// <summary>An element that shows the one child its subclass builds on first measure.</summary>
public abstract class IconElement : FrameworkElement
{
    private UIElement? child;

    protected abstract UIElement InitializeChildren();

    protected UIElement Child
    {
        get
        {
            if (child == null)
            {
                child = InitializeChildren();
                AddVisualChild(child);
            }
            return child;
        }
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => Child;

    protected override Size MeasureOverride(Size availableSize)
    {
        Child.Measure(availableSize);
        return Child.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Child.Arrange(new Rect(finalSize));
        return finalSize;
    }
}

public class SymbolIcon : IconElement
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(nameof(Symbol), typeof(SymbolRegular),
        typeof(SymbolIcon), new FrameworkPropertyMetadata(SymbolRegular.Empty, FrameworkPropertyMetadataOptions.AffectsMeasure, OnSymbolChanged));

    private readonly TextBlock text = new();

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    protected override UIElement InitializeChildren()
    {
        text.Text = Symbol.ToString();
        return text;
    }

    private static void OnSymbolChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((SymbolIcon)d).text.Text = e.NewValue.ToString();
}
