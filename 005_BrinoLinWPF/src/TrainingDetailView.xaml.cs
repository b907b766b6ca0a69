/*
 * Code-behind for one training session's detail view: it hosts a shared route map, opens an
 * enlarged window for any plot, and keeps the aim lines of up to five plots in step. Every plot
 * reports aim moves to AimPositionChanged along with itself as the source. That method moves the
 * other plots silently, asks the view model for each tooltip, then places or clears the map
 * marker. The marker position comes from the hovered point when the axis is time, or from linear
 * interpolation along distance. The single shared map is attached when a view model with a route
 * arrives and is detached on unload.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BrinoLin.Core.Model;
using BrinoLin.Core.ViewModels;
using BrinoLin.Model;
using BrinoLin.WPF.Controls;
using BrinoLin.WPF.Windows;
using MvvmCross.Platforms.Wpf.Views;
using ErgometerDataPlotControl = BrinoLin.WPF.Controls.ErgometerDataPlotControl;
using Decorator = System.Windows.Controls.Decorator;
using FrameworkElement = System.Windows.FrameworkElement;
using RoutedEventArgs = System.Windows.RoutedEventArgs;

namespace BrinoLin.WPF
{
    /// <summary>
    ///     Détail d'une séance : un plot par métrique, profil d'altitude et carte du tracé.
    /// </summary>
    public partial class TrainingDetailView : MvxWpfView
    {
        public TrainingDetailView()
        {
            InitializeComponent();
            DataContextChanged += TrainingDetailView_DataContextChanged;
            Unloaded += TrainingDetailView_Unloaded;
            // TrainingPlot uses a named handler and the metric plots use lambdas, but all of them
            // pass themselves as the source so they are not moved back onto themselves.
            TrainingPlot.AimPositionChanged += TrainingPlot_AimPositionChanged;
            PulsePlotView.AimPositionChanged += x => AimPositionChanged(x, PulsePlotView);
            PowerPlotView.AimPositionChanged += x => AimPositionChanged(x, PowerPlotView);
            CadencePlotView.AimPositionChanged += x => AimPositionChanged(x, CadencePlotView);
            SpeedPlotView.AimPositionChanged += x => AimPositionChanged(x, SpeedPlotView);
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button) sender;
            // Setting PlacementTarget makes the context menu open next to the button on a normal
            // left click.
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.IsOpen = true;
        }

        /// <summary>
        ///     Affiche la carte d'itinéraire (mode aperçu) dès que le ViewModel — le DataContext de la vue
        ///     — a chargé un tracé. Un unique <see cref="TrackMapControl" /> partagé est logé dans MapHost.
        /// </summary>
        private void TrainingDetailView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // When the new context is not this view model or it has no route, the map is left
            // untouched.
            if (!(e.NewValue is TrainingDetailViewModel viewModel) || !viewModel.HasRoute) return;
            TrackMapControl map = TrackMapControl.Shared;
            // A WPF element can only have one parent, so the shared map is taken out of any other
            // Decorator host before it is placed here.
            if (map.Parent is Decorator previousHost && previousHost != MapHost)
                previousHost.Child = null;
            MapHost.Child = map;
            map.OverviewMode = true;
            map.ScrollWheelForward = true;
            map.Profile = viewModel.RouteProfile;
            map.DrivenPoints = viewModel.DrivenPoints;
        }

        private void TrainingDetailView_Unloaded(object sender, RoutedEventArgs e)
        {
            // The map is only cleared if it is still in this host, because another view may
            // already have taken it.
            if (ReferenceEquals(MapHost.Child, TrackMapControl.Shared))
                MapHost.Child = null;
        }

        private void MaximizePlot_Click(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is TrainingDetailViewModel viewModel)) return;
            // Tag = métrique du plot, « Terrain » pour le profil d'altitude.
            TrainingMetric? metric =
                ((string) ((FrameworkElement) sender).Tag) == "Terrain"
                    ? null
                    : System.Enum.Parse<TrainingMetric>((string) ((FrameworkElement) sender).Tag);
            // A null metric, as with the "Terrain" tag, falls through to the height title.
            string title = metric switch
            {
                TrainingMetric.Pulse => PlotText.PulseBpm,
                TrainingMetric.Power => PlotText.Power,
                TrainingMetric.Cadence => PlotText.Cadence,
                TrainingMetric.Speed => PlotText.Speed,
                _ => PlotText.Height
            };
            // The owner window, title, full plot, average tile and a callback for the aim text are
            // passed to the enlarged window.
            PlotWindow.Show(Window.GetWindow(this), title, viewModel.CreateFullPlot(metric),
                viewModel.AverageTileOf(metric), x => viewModel.DescribeAimAt(metric, x));
        }

        private void TrainingPlot_AimPositionChanged(double x)
        {
            AimPositionChanged(x, TrainingPlot);
        }

        private IEnumerable<(ErgometerDataPlotControl plot, TrainingMetric? metric)> Plots(bool hasRoute)
        {
            // The terrain plot is only included when there is a route, so without one it is
            // neither moved nor given a tooltip.
            if (hasRoute)
                yield return (TrainingPlot, null);
            yield return (PulsePlotView, TrainingMetric.Pulse);
            yield return (PowerPlotView, TrainingMetric.Power);
            yield return (CadencePlotView, TrainingMetric.Cadence);
            yield return (SpeedPlotView, TrainingMetric.Speed);
        }

        private void AimPositionChanged(double x, ErgometerDataPlotControl source)
        {
            if (!(DataContext is TrainingDetailViewModel viewModel)) return;

            (ErgometerDataPlotControl plot, TrainingMetric? metric)[] plots = Plots(viewModel.HasRoute).ToArray();

            // Axe vidé : on efface la ligne de visée et la bulle.
            if (double.IsNaN(x))
            {
                // An empty axis clears every plot, including the source.
                foreach ((ErgometerDataPlotControl plot, TrainingMetric? metric) in plots)
                    plot.ClearAimPosition();

                if (viewModel.HasRoute)
                    TrackMapControl.Shared.ClearPoint();
                return;
            }

            // The point may be null, and it is passed on to DescribeMetricPoint as it is.
            TrainingPoint? point = viewModel.FindPointAtAxisValue(x);

            // Les plots se suivent mutuellement : on déplace les lignes de visée sans déclencher d'échange d'événement.
            foreach ((ErgometerDataPlotControl plot, TrainingMetric? metric) in plots)
            {
                // The source plot is skipped because its aim is already at x.
                if (!ReferenceEquals(plot, source))
                    plot.SetAimPositionSilently(x);

                // The terrain plot, which has no metric, is described by axis value, while each
                // metric plot is described from the shared point.
                plot.ShowAimToolTip(metric is { } value
                    ? viewModel.DescribeMetricPoint(point, value)
                    : viewModel.DescribeTerrainAt(x));
            }

            if (!viewModel.HasRoute) return;

            // En échelle de temps, on prend la position du point survolé ; sinon on interpole sur la distance.
            double latitude = 0;
            double longitude = 0;
            // On a time axis, the point's own coordinates are used only if both are set and not
            // both zero, and the tuple assigns the outputs inside the expression. Otherwise x is
            // treated as a distance.
            bool found = viewModel.ScaleByTime
                ? point?.Latitude is decimal lat && point.Longitude is { } lon && (lat != 0 || lon != 0) &&
                  (latitude = (double) lat, longitude = (double) lon, true).Item3
                : TryGetLatLonAtKm(viewModel.DrivenPoints, x, out latitude, out longitude);
            if (found)
                TrackMapControl.Shared.ShowPoint(latitude, longitude);
            else
                TrackMapControl.Shared.ClearPoint();
        }

        /// <summary>
        ///     Position GPS à une distance donnée, par interpolation linéaire des coordonnées entre les points
        ///     du tracé (triés par distance).
        /// </summary>
        private static bool TryGetLatLonAtKm(IReadOnlyList<TrainingPoint>? points, double distance,
            out double latitude, out double longitude)
        {
            latitude = 0;
            longitude = 0;
            // At least two points are needed to form a segment.
            if (points is null || points.Count < 2) return false;

            // Points with missing coordinates or distance, or at exactly 0,0, are dropped, and the
            // rest are sorted because the binary search relies on that order.
            List<TrainingPoint> located = points
                .Where(p => p.Latitude is not null && p.Longitude is not null &&
                            p.Distance is not null && (p.Latitude != 0 || p.Longitude != 0))
                .OrderBy(p => p.Distance)
                .ToList();
            if (located.Count < 2) return false;

            // The axis value is in the display unit and is converted to meters to match the point
            // distances.
            double distanceMeters =
                Core.Services.UnitConverter.Current.DistanceToMeters(distance); // points[].distance est en mètres
            double first = (double) located[0].Distance!.Value;
            double last = (double) located[^1].Distance!.Value;
            // A value outside the covered range returns false, so the marker is cleared rather
            // than clamped.
            if (distanceMeters < first || distanceMeters > last) return false;

            // Dichotomie sur la suite triée par distance : trouve le segment couvrant l'abscisse survolée.
            int low = 0;
            int high = located.Count - 1;
            // This is a lower-bound search: low ends on the first index whose distance is at least
            // the target. For example, with distances 0, 100 and 250 and a target of 180, low
            // becomes 2, which gives the 100–250 segment.
            while (low < high)
            {
                int mid = (low + high) / 2;
                if ((double) located[mid].Distance!.Value < distanceMeters) low = mid + 1;
                else high = mid;
            }

            // A target equal to the first distance leaves low at 0, so it is raised to 1 to give a
            // previous point, and then t is 0.
            if (low == 0) low = 1;

            TrainingPoint next = located[low];
            TrainingPoint prev = located[low - 1];
            double span = (double) next.Distance!.Value - (double) prev.Distance!.Value;
            // With the example above, t is (180 - 100) / 150 ≈ 0.53. Duplicate distances give a
            // span of 0, so t is 0 and the previous point's position is used.
            double t = span <= 0 ? 0 : (distanceMeters - (double) prev.Distance.Value) / span;

            latitude = (double) prev.Latitude!.Value +
                       ((double) next.Latitude!.Value - (double) prev.Latitude.Value) * t;
            longitude = (double) prev.Longitude!.Value +
                        ((double) next.Longitude!.Value - (double) prev.Longitude.Value) * t;
            // An interpolated result of exactly 0,0 is reported as not found, in line with the
            // filter above.
            return latitude != 0 || longitude != 0;
        }
    }
}
