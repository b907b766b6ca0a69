// Stands in for OxyPlot.Wpf: the PlotView members 005 uses. The renderer isn't rebuilt: the control
// holds its model and controller and draws nothing.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf;

public class PlotView : Control
{
    public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(nameof(Model), typeof(PlotModel), typeof(PlotView));

    public static readonly DependencyProperty ControllerProperty = DependencyProperty.Register(nameof(Controller), typeof(IPlotController), typeof(PlotView));

    public PlotModel? Model
    {
        get => (PlotModel?)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    /// <summary>Null takes the default controller.</summary>
    public IPlotController? Controller
    {
        get => (IPlotController?)GetValue(ControllerProperty);
        set => SetValue(ControllerProperty, value);
    }

    /// <summary>The model shown.</summary>
    public PlotModel? ActualModel => Model;
}
