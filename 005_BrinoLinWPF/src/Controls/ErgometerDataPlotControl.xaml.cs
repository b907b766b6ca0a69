/*
 * Hosts an OxyPlot PlotView with a WPF overlay canvas on which an orange aim line, a red dashed
 * start marker and a small text tooltip are drawn. Mouse move, mouse leave and left-click on the
 * plot are turned into values on the first visible bottom linear axis. AimPositionChanged,
 * PlotPositionClicked and AimPointClicked report these values to callers. Callers can also move
 * the aim line from code, with or without the change event, and lastMouse keeps the tooltip next
 * to the current line. Overlay elements are created on first use and removed when hidden, and
 * aiming works only while AimEnabled is true and a bottom axis exists.
 */
using BrinoLin.Core.Services;

namespace BrinoLin.WPF.Controls;
using OxyPlot.Wpf;

using System.Collections.Generic;
using System.Linq;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System;
using Microsoft.Extensions.Logging;

/// <summary>
/// Interaction logic for ErgometerDataPlotControl.xaml
/// </summary>
public partial class ErgometerDataPlotControl : UserControl
{
    /// <summary>
    /// Defaults to false. Turning it off clears the aim line and tooltip; turning it on shows
    /// nothing until the next mouse move or SetAimPosition call.
    /// </summary>
    public static readonly DependencyProperty AimEnabledProperty = DependencyProperty.Register(nameof(AimEnabled), typeof(bool), typeof(ErgometerDataPlotControl), new PropertyMetadata(false, OnAimEnabledChanged));

    /// <summary>
    /// Overlay elements are null whenever hidden, because the Hide methods remove them from the
    /// canvas and drop the reference.
    /// </summary>
    private Line aimOverlayLine;
    private Border aimToolTip;
    private TextBlock aimToolTipText;
    /// <summary>
    /// Last pixel position, in plot coordinates, that the tooltip is placed beside. Mouse moves set
    /// it, and so do the SetAimPosition methods, with Y = 0.
    /// </summary>
    private Point lastMouse;
    /// <summary>
    /// Limits the missing-axis warning to at most once per control instance.
    /// </summary>
    private bool bottomAxisMissingLogged = false;
    private Microsoft.Extensions.Logging.ILogger logger;

    /// <summary>
    /// Raised with the axis value under the pointer, or with NaN when the pointer leaves the plot
    /// or is outside the axis range.
    /// </summary>
    public event Action<double>? AimPositionChanged;

    /// <summary>
    /// Raised on left click while AimEnabled is true. The value is NaN if the click falls outside
    /// the axis range or there is no bottom axis.
    /// </summary>
    public event Action<double> AimPointClicked;

    // Klick auf eine Stelle im Diagramm: lokalisierte X-Position, ohne DataPoint-Snapping.
    // Der zweite Parameter liefert den Klick-Toleranzradius in Datenkoordinaten.
    public event Action<double, double>? PlotPositionClicked;

    public bool AimEnabled
    {
        get { return (bool)GetValue(AimEnabledProperty); }
        set { SetValue(AimEnabledProperty, value); }
    }

    private static void OnAimEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is bool enabled && !enabled
            && d is ErgometerDataPlotControl control)
        {
            control.ClearAimPosition();
        }
    }

    /// <summary>
    /// Defaults to true. The change callback does not run for the default value, so the plot starts
    /// with its default controller.
    /// </summary>
    public static readonly DependencyProperty MouseWheelZoomEnabledProperty = DependencyProperty.Register(nameof(MouseWheelZoomEnabled), typeof(bool), typeof(ErgometerDataPlotControl), new PropertyMetadata(true, OnMouseWheelZoomEnabledChanged));

    public bool MouseWheelZoomEnabled
    {
        get { return (bool)GetValue(MouseWheelZoomEnabledProperty); }
        set { SetValue(MouseWheelZoomEnabledProperty, value); }
    }

    private static void OnMouseWheelZoomEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((ErgometerDataPlotControl)d).ApplyMouseWheelZoomEnabled((bool)e.NewValue);
    }

    private void ApplyMouseWheelZoomEnabled(bool enabled)
    {
        // A null Controller lets the PlotView use its built-in default bindings, which include
        // wheel zoom.
        if (enabled)
        {
            Plot.Controller = null;
        }
        else
        {
            // A new controller with only the mouse wheel unbound keeps the other default mouse
            // bindings.
            var controller = new PlotController();
            controller.UnbindMouseWheel();
            Plot.Controller = controller;
        }
    }

    public ErgometerDataPlotControl()
    {
        InitializeComponent();
        // Registered with handledEventsToo so these handlers still run after the plot's own pan
        // and zoom handling has marked the events handled.
        this.Plot.AddHandler(Mouse.MouseMoveEvent, new MouseEventHandler(this.Plot_MouseMove), handledEventsToo: true);
        this.Plot.AddHandler(Mouse.MouseLeaveEvent, new MouseEventHandler(this.Plot_MouseLeave), handledEventsToo: true);
        this.Plot.AddHandler(Mouse.MouseDownEvent, new MouseButtonEventHandler(this.Plot_MouseDown), handledEventsToo: true);
        // Keeps the overlay line heights and the tooltip position in step when the overlay is
        // resized.
        AimOverlay.SizeChanged += AimOverlay_SizeChanged;
    }

    /// <summary>
    /// Resolved lazily. A null result is not cached, so resolution is tried again on every use
    /// until it succeeds.
    /// </summary>
    private Microsoft.Extensions.Logging.ILogger Logger => logger ?? (logger = CreateLogger());

    private static Microsoft.Extensions.Logging.ILogger CreateLogger()
    {
        try
        {
            // Returns null when no IoC provider is set. A resolve exception also yields null,
            // which turns logging into a no-op.
            return MvvmCross.Mvx.IoCProvider?.Resolve<Microsoft.Extensions.Logging.ILogger<ErgometerDataPlotControl>>();
        }
        catch
        {
            return null;
        }
    }

    private void LogWarning(string message)
    {
        var log = Logger;
        if (log is null)
        {
            return;
        }

        log.LogWarning(message);
    }

    private void LogError(Exception ex, string message)
    {
        var log = Logger;
        if (log is null)
        {
            return;
        }

        log.LogError(ex, message);
    }

    // Erste sichtbare untere lineare X-Achse des aktuellen Plot-Modells.
    private OxyPlot.Axes.LinearAxis BottomAxis()
    {
        var model = Plot.ActualModel;
        if (model is null)
        {
            return null;
        }
        // Only LinearAxis instances count. If the bottom axis is hidden or of another type, aiming
        // and click handling stay inactive.
        var x = model.Axes.OfType<OxyPlot.Axes.LinearAxis>().FirstOrDefault(a => a.Position == OxyPlot.Axes.AxisPosition.Bottom && a.IsAxisVisible);
        if (x is null && !bottomAxisMissingLogged)
        {
            bottomAxisMissingLogged = true;
            LogWarning("Profil-Diagramm: keine sichtbare untere Achse - Anvisieren/Klick inaktiv");
        }
        return x;
    }

    private (double value, OxyPlot.Axes.LinearAxis axis) XAxisValue(double mouseX)
    {
        var x = BottomAxis();
        if (x is null)
        {
            return (double.NaN, null);
        }

        // Converts pixel X to a data value. For example, on a 0–10 km axis, a pointer past the
        // right edge that maps to 10.4 becomes NaN, and so does any value below ActualMinimum.
        var value = x.InverseTransform(mouseX);
        if (value < x.ActualMinimum || value > x.ActualMaximum)
        {
            value = double.NaN;
        }

        return (value, x);
    }

    public void SetAimPosition(double value)
    {
        if (!AimEnabled)
        {
            return;
        }

        var x = BottomAxis();
        if (x is null)
        {
            return;
        }

        // Out-of-range values hide the line and tooltip and report NaN, the same as when the mouse
        // leaves the plot.
        if (double.IsNaN(value) || value < x.ActualMinimum || value > x.ActualMaximum)
        {
            HideAimLine();
            HideAimToolTip();
            AimPositionChanged?.Invoke(double.NaN);
            return;
        }

        ShowAimLine(x, value);
        // Stores the line's pixel X so that a later ShowAimToolTip places the tooltip beside the
        // line. Because Y is 0, the tooltip sits at the top edge.
        lastMouse = new Point(x.Transform(value), 0);
        AimPositionChanged?.Invoke(value);
    }

    /// <summary>
    /// Follows the same rules as SetAimPosition but never raises AimPositionChanged.
    /// </summary>
    public void SetAimPositionSilently(double value)
    {
        if (!AimEnabled)
        {
            return;
        }

        var x = BottomAxis();
        if (x is null)
        {
            return;
        }

        if (double.IsNaN(value) || value < x.ActualMinimum || value > x.ActualMaximum)
        {
            HideAimLine();
            HideAimToolTip();
            return;
        }

        ShowAimLine(x, value);
        lastMouse = new Point(x.Transform(value), 0);
    }

    public void ClearAimPosition()
    {
        HideAimLine();
        HideAimToolTip();
    }

    // Anvisier-Linie als WPF-Overlay ueber der PlotView.
    private void ShowAimLine(OxyPlot.Axes.LinearAxis axis, double value)
    {
        // Created once and reused while visible. HideAimLine removes it, so the next call builds a
        // new one.
        if (aimOverlayLine is null)
        {
            aimOverlayLine = new Line
            {
                Stroke = new SolidColorBrush(OxyColors.Orange.ToWpfColor()),
                StrokeThickness = 2,
                SnapsToDevicePixels = true
            };
            AimOverlay.Children.Add(aimOverlayLine);
        }

        aimOverlayLine.X1 = aimOverlayLine.X2 = axis.Transform(value);
        aimOverlayLine.Y1 = 0;
        // The height is read now, and AimOverlay_SizeChanged updates it later.
        aimOverlayLine.Y2 = AimOverlay.ActualHeight;
    }

    private void HideAimLine()
    {
        if (aimOverlayLine is not null)
        {
            AimOverlay.Children.Remove(aimOverlayLine);
            aimOverlayLine = null;
        }
    }

    // Roter gestrichelter Durchstart-Marker als WPF-Overlay (siehe ShowAimLine).
    public void SetStartMarker(double km)
    {
        // Without a bottom axis, any existing marker is removed.
        var x = BottomAxis();
        if (x is null)
        {
            HideStartMarker();
            return;
        }

        if (startMarker is null)
        {
            startMarker = new Line
            {
                Stroke = Brushes.Red,
                StrokeThickness = 3,
                StrokeDashArray = new DoubleCollection { 5, 3 },
                SnapsToDevicePixels = true,
                IsHitTestVisible = false
            };
            AimOverlay.Children.Add(startMarker);
        }

        // km is not range-checked, so a value outside the axis range places the marker outside the
        // plotted pixel range.
        startMarker.X1 = startMarker.X2 = x.Transform(km);
        startMarker.Y1 = 0;
        startMarker.Y2 = AimOverlay.ActualHeight;
    }

    public void HideStartMarker()
    {
        if (startMarker is not null)
        {
            AimOverlay.Children.Remove(startMarker);
            startMarker = null;
        }
    }

    private Line startMarker;

    public void ShowAimToolTip(string text)
    {
        // Null or empty text hides the tooltip instead of showing an empty box.
        if (string.IsNullOrEmpty(text))
        {
            HideAimToolTip();
            return;
        }

        if (aimToolTip is null)
        {
            aimToolTipText = new TextBlock { Foreground = Brushes.White, FontSize = 12 };
            aimToolTip = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x20, 0x20, 0x20)),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 3, 6, 3),
                Child = aimToolTipText,
                IsHitTestVisible = false
            };
            AimOverlay.Children.Add(aimToolTip);
        }

        aimToolTipText.Text = text;
        PositionAimToolTip();
    }

    public void HideAimToolTip()
    {
        if (aimToolTip is not null)
        {
            AimOverlay.Children.Remove(aimToolTip);
            aimToolTip = null;
            aimToolTipText = null;
        }
    }

    private void PositionAimToolTip()
    {
        if (aimToolTip is null)
        {
            return;
        }

        // Measures with unlimited space to get the natural text size without waiting for a layout
        // pass.
        aimToolTip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = aimToolTip.DesiredSize;
        // Places the tooltip 14 px right of and below lastMouse. It flips to the left or above
        // when it would overflow, then clamps to 0. For example, with overlay width 400, X 380 and
        // tooltip width 60: 394 + 60 > 400, so left = 380 − 14 − 60 = 306.
        var left = lastMouse.X + 14;
        if (left + size.Width > AimOverlay.ActualWidth)
        {
            left = lastMouse.X - 14 - size.Width;
        }
        if (left < 0)
        {
            left = 0;
        }

        var top = lastMouse.Y + 14;
        if (top + size.Height > AimOverlay.ActualHeight)
        {
            top = lastMouse.Y - 14 - size.Height;
        }
        if (top < 0)
        {
            top = 0;
        }

        Canvas.SetLeft(aimToolTip, left);
        Canvas.SetTop(aimToolTip, top);
    }

    private void AimOverlay_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (aimOverlayLine is not null)
        {
            aimOverlayLine.Y2 = AimOverlay.ActualHeight;
        }

        if (startMarker is not null)
        {
            startMarker.Y2 = AimOverlay.ActualHeight;
        }

        PositionAimToolTip();
    }

    private void Plot_MouseMove(object sender, MouseEventArgs e)
    {
        if (!AimEnabled)
        {
            return;
        }

        try
        {
            // The position relative to the plot is used both for the axis lookup and, through
            // lastMouse, for placing the tooltip.
            lastMouse = e.GetPosition(this.Plot);
            var (value, axis) = this.XAxisValue(lastMouse.X);
            if (double.IsNaN(value))
            {
                HideAimLine();
                HideAimToolTip();
                return;
            }

            // Line, tooltip and event are updated only for in-range values. Exceptions are logged
            // and not propagated out of the handler.
            ShowAimLine(axis, value);
            PositionAimToolTip();
            AimPositionChanged?.Invoke(value);
        }
        catch (Exception ex)
        {
            LogError(ex, "Fehler bei der Maus-Positionsauswertung im Profil-Diagramm");
        }
    }

    private void Plot_MouseLeave(object sender, MouseEventArgs e)
    {
        if (!AimEnabled)
        {
            return;
        }

        HideAimLine();
        HideAimToolTip();
        // NaN tells listeners that nothing is aimed at.
        AimPositionChanged?.Invoke(double.NaN);
    }

    private void Plot_MouseDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // Only the left button is evaluated; other buttons return before any event is raised.
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            var mouseX = e.GetPosition(this.Plot).X;
            var (value, axis) = this.XAxisValue(mouseX);
            if (!double.IsNaN(value))
            {
                // The tolerance is 12 pixels converted to data units at the click point. For
                // example, an axis spanning 10 km over 500 px gives 0.24 km. The axis is non-null
                // here because the value is not NaN.
                PlotPositionClicked?.Invoke(value, Math.Abs(axis.InverseTransform(mouseX + 12) - value));
            }

            // PlotPositionClicked fires regardless of AimEnabled, while AimPointClicked fires only
            // while aiming is on.
            if (!AimEnabled)
            {
                return;
            }

            AimPointClicked?.Invoke(value);
        }
        catch (Exception ex)
        {
            LogError(ex, "Fehler beim Klick auf das Profil-Diagramm");
        }
    }
}

internal static class OxyColorsExtensions
{
    /// <summary>
    /// Copies the alpha and RGB channels one to one.
    /// </summary>
    public static Color ToWpfColor(this OxyColor color)
    {
        return Color.FromArgb(color.A, color.R, color.G, color.B);
    }
}
