using System;
using System.Windows;
using Input = System.Windows.Input;
using BrinoLin.Core.Skins;
using BrinoLin.Core.ViewModels;

namespace BrinoLin.WPF.Windows;

/// <summary>
/// Eigenes Fenster mit dem Diagramm eines Trainings.
/// </summary>
public partial class PlotWindow : Window
{
    private PlotWindow(string title, BrinoLin.Core.Model.ErgometerDataPlotControl plotControl, TrainingStatTile average, Func<double, string> describeAt)
    {
        InitializeComponent();

        Title = title;

        // Durchschnittswert (Überschrift, Zahl und Einheit); ohne Wert wird der Bereich ausgeblendet.
        if (average is null)
        {
            AverageHost.Visibility = Visibility.Collapsed;
        }
        else
        {
            AverageHeader.Text = average.Header;
            AverageValue.Text = average.Value;
            // A leading space separates the unit from the number.
            AverageUnit.Text = " " + average.Unit;
        }

        Plot.DataContext = plotControl;

        // Bei Mausbewegung im Plotbereich zeigt ein Tooltip die Daten an der Position;
        // ohne gültige Position wird sie gelöscht.
        Plot.AimPositionChanged += x =>
        {
            // NaN means the mouse left the plot area, so the tooltip is cleared.
            if (double.IsNaN(x))
                Plot.ClearAimPosition();
            else
                Plot.ShowAimToolTip(describeAt(x));
        };

        SourceInitialized += (_, _) => WindowChromeHelper.ApplyDarkModeCaption(this, App.Skin == Skin.Dark);

        // Escape schließt das Fenster.
        KeyDown += (_, e) =>
        {
            // Escape has to be handled here because the window has no cancel button.
            if (e.Key == Input.Key.Escape)
                Close();
        };
    }

    /// <summary>
    /// Zeigt das Fenster modal an. <paramref name="average"/> ist der anzuzeigende
    /// Durchschnittswert (darf <c>null</c> sein) und
    /// <paramref name="describeAt"/> liefert den Tooltip zur Position auf der Achse.
    /// </summary>
    public static void Show(Window owner, string title, BrinoLin.Core.Model.ErgometerDataPlotControl plotControl, TrainingStatTile average, Func<double, string> describeAt)
    {
        var dlg = new PlotWindow(title, plotControl, average, describeAt) { Owner = owner };
        dlg.ShowDialog();
    }
}
