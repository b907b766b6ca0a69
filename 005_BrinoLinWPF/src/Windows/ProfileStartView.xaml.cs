using System.ComponentModel;
using System.Windows;
using BrinoLin.Core.Services;
using BrinoLin.Core.ViewModels;
using BrinoLin.Model;
using BrinoLin.WPF.Services;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;

namespace BrinoLin.WPF.Windows;

/// <summary>
/// Modales Dialogfenster zur Auswahl der Startdistanz eines Streckenprofils. Zeigt das
/// Profil mit dem aktuell gewählten Startpunkt; ein Klick auf das Profil setzt den Startpunkt.
/// </summary>
[MvxWindowPresentation(Modal = true)]
public partial class ProfileStartView : MvxWindow
{
    public ProfileStartView()
    {
        InitializeComponent();
        Loaded += (_, _) => WindowScreenCentering.CenterOnOwnersScreen(this);
        DataContextChanged += ProfileStartView_DataContextChanged;
        ProfilePlot.AimPositionChanged += ProfilePlot_AimPositionChanged;
        ProfilePlot.AimPointClicked += ProfilePlot_AimPointClicked;
    }

    private void ProfilePlot_AimPositionChanged(double km)
    {
        if (DataContext is ProfileStartViewModel vm && vm.SelectedProfile is not null)
        {
            // NaN means the pointer left the plot; the last tooltip is left as it is and not
            // hidden.
            if (double.IsNaN(km))
                return;
            ProfilePlot.ShowAimToolTip(BuildToolTip(vm.SelectedProfile, km));
        }
        else
        {
            // Without a view model or profile there is nothing to describe, so the tooltip is
            // hidden.
            ProfilePlot.HideAimToolTip();
        }
    }

    private void ProfilePlot_AimPointClicked(double km)
    {
        if (DataContext is ProfileStartViewModel vm)
            vm.SetStartDistanceFromAxis(km);
    }

    /// <summary>
    /// Tooltip zur Position: Distanz in der Streckeneinheit, Höhe und Steigung; die Position
    /// wird auf die Profillänge begrenzt.
    /// </summary>
    private static string BuildToolTip(Profile profile, double km)
    {
        // The axis is in the display unit; the profile works in metres, so km is converted first.
        decimal posInM = (decimal)UnitConverter.Current.DistanceToMeters(km);
        // Clamping keeps positions past the end or before the start inside the profile; a length
        // of 0 gives 0.
        if (posInM > profile.Length) posInM = profile.Length;
        if (posInM < 0) posInM = 0;
        decimal hoehe = profile.HeightAt(posInM, interpolate: true);
        decimal steigung = profile.Steigung(posInM);
        // The tooltip shows km unclamped, while height and gradient come from the clamped
        // position.
        return BrinoLin.Core.Model.ProfileAreaSeries.FormatPoint(km, hoehe, steigung);
    }

    private void ProfileStartView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribing the old view model stops it from keeping this window alive and from moving
        // the marker.
        if (e.OldValue is ProfileStartViewModel old)
            old.PropertyChanged -= ViewModel_PropertyChanged;

        if (e.NewValue is ProfileStartViewModel vm)
            vm.PropertyChanged += ViewModel_PropertyChanged;

        // A new view model already has a start distance, so the marker is set without waiting for
        // a change event.
        if (e.NewValue is ProfileStartViewModel curr)
            UpdateStartMarker(curr);
    }

    private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (DataContext is ProfileStartViewModel vm && e.PropertyName == nameof(ProfileStartViewModel.StartDistanceMeters))
            UpdateStartMarker(vm);
    }

    /// <summary>
    /// Setzt den Startpunkt als Marker im Profil-Diagramm. Die Aktualisierung erfolgt verzögert
    /// mit <see cref="System.Windows.Threading.DispatcherPriority.ContextIdle"/>, damit ausstehende
    /// Plot-Aktualisierungen vorher abgeschlossen sind; hat sich der Datenkontext inzwischen
    /// geändert, entfällt sie.
    /// </summary>
    private void UpdateStartMarker(ProfileStartViewModel viewModel)
    {
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new System.Action(() =>
        {
            // Only the view model that queued the call may set the marker; a later one has queued
            // its own.
            if (DataContext is ProfileStartViewModel currentVm && currentVm == viewModel)
                ProfilePlot.SetStartMarker(UnitConverter.Current.DistanceFromMeters((double)viewModel.StartDistanceMeters));
        }));
    }
}
