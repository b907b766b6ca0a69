/*
 * Drives one OxyPlot model for ergometer charts: live cadence, power and pulse during a session,
 * the desired curves of pulse or power profiles, the terrain of topographic profiles, and recorded
 * trainings drawn over time or distance. The constructor builds every series and axis once. The
 * Show methods then switch axes and series between time mode and distance (terrain) mode, refill
 * the points and rebuild the annotations before invalidating the plot. Live samples arrive through
 * AddErgoDataPoints, which widens the vertical axes and scrolls the time window, while
 * ShowWholeProfile and SetTimeWindow fix a window the user chose. Several instances can share
 * x-axis zoom and pan through LinkXAxisWith.
 */
using BrinoLin.Core.Model;
using BrinoLin.Core.Services;
using BrinoLin.Core.Skins;
using BrinoLin.Model;
using BrinoLin.Model.Services;
using BrinoLin.Selections;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrinoLin.Core.Model
{
    /// <summary>
    /// Keeps state across calls: the shown profile and its highlight, the zone range of the
    /// heart-rate axis, the latest live time, the window flags and the linked plots. Callers bind
    /// Model to a view and drive the chart only through the public methods.
    /// </summary>
    public class ErgometerDataPlotControl
    {
        /// <summary>
        /// Chooses which live lines are fed and how the axes are laid out. Pulse puts the
        /// heart-rate axis on the left and hides the value axis. PowerCadence adds a cadence axis
        /// and hides the heart-rate axis. Any other value keeps both the left value axis and the
        /// right heart-rate axis.
        /// </summary>
        private readonly LiveMetrics liveMetrics;
        /// <summary>
        /// Starting top of the cadence axis. Each live cadence at or above the top raises it by
        /// CadenceStep, so a cadence of 90 lifts 85 to 105.
        /// </summary>
        private const double InitialCadenceMaximum = 85.0;
        private const double CadenceStep = 20.0;
        private const string CadenceAxisKey = "Cadence";
        /// <summary>
        /// True after ShowDesiredCurve stretched the time axis to the profile end. While it is set
        /// and the newest sample lies inside that window, HorizontalAutoScroll leaves the window
        /// alone. ShowWholeProfile and SetTimeWindow clear it.
        /// </summary>
        private Boolean profileFillsTimeAxis;
        /// <summary>
        /// Fixed top of the value axis for live charts, and also its minimum span. VerticalAutoZoom
        /// grows the top in VerticalStep units.
        /// </summary>
        private const double InitialValueMaximum = 200.0;
        private const double VerticalStep = 50.0;
        /// <summary>
        /// The live time window starts at 0 to 20 minutes. Once it scrolls, the upper and lower
        /// bounds each advance by at most these intervals, capped at half of the current span.
        /// </summary>
        private const double StartIntervalMinutes = 20.0;
        private const double AddIntervalMinutesUpper = 10.0;
        private const double AddIntervalMinutesLower = 10.0;
        /// <summary>
        /// Fraction of the time window the newest sample may reach before the window scrolls;
        /// SetTimeWindow also places the latest time at this fraction.
        /// </summary>
        private const double MaxHorizontalPosition = 0.95;
        private const string TimeAxisKey = "Time";
        private const string DistanceAxisKey = "Distance";
        private const string PulseAxisKey = "Pulse";
        /// <summary>
        /// The profile last passed to ShowProfile; UpdatePointHighlight checks the highlighted
        /// point against its point list.
        /// </summary>
        private Profile shownProfile;
        /// <summary>
        /// The point requested by HighlightProfilePoint. The field below holds the annotation
        /// currently drawn for it, which is null whenever no highlight is in the model.
        /// </summary>
        private ProfilePoint highlightedPoint;
        private PointAnnotation pointHighlight;
        private readonly static OxyColor PulseLineColor = OxyColor.FromRgb(255, 0, 0);
        private readonly static OxyColor SpeedLineColor = OxyColor.FromRgb(148, 0, 211);
        private const double PulseAxisMargin = 5.0;
        private readonly static OxyColor PulseCurveColor = OxyColor.FromRgb(255, 190, 190);
        private readonly static OxyColor PulseCurveFill = OxyColor.FromRgb(255, 224, 224);
        private readonly static OxyColor PowerCurveColor = OxyColor.FromRgb(190, 190, 255);
        private readonly static OxyColor PowerCurveFill = OxyColor.FromRgb(224, 224, 255);
        private readonly static OxyColor TopoLineColor = OxyColors.Gray;
        private readonly static OxyColor TopoFillColor = OxyColor.FromRgb(205, 242, 168);
        private readonly static OxyColor TopoSkyColor = OxyColor.FromRgb(210, 235, 255);
        internal readonly static OxyColor PulseZone1Color = OxyColor.FromRgb(142, 154, 175);
        internal readonly static OxyColor PulseZone2Color = OxyColor.FromRgb(76, 155, 232);
        internal readonly static OxyColor PulseZone3Color = OxyColor.FromRgb(76, 175, 80);
        internal readonly static OxyColor PulseZone4Color = OxyColor.FromRgb(242, 169, 59);
        internal readonly static OxyColor PulseZone5Color = OxyColor.FromRgb(228, 87, 46);
        /// <summary>
        /// Heart-rate range of the last zone bands in beats per minute. ShowDesiredCurve reapplies
        /// it after the target curve changes; null lets the heart-rate axis scale by itself.
        /// </summary>
        private (double Minimum, double Maximum)? pulseZoneRange;
        /// <summary>
        /// Opacity of the zone bands. The dark skin uses the stronger alpha on its near-black
        /// background.
        /// </summary>
        private const byte LightZoneBandAlpha = 65;
        private const byte DarkZoneBandAlpha = 110;
        private readonly byte zoneBandAlpha;
        /// <summary>
        /// Gradient-coloured terrain fill. It is inserted at index 0 of the series so it is drawn
        /// beneath all lines, and ClearTopographicColorSegments removes it before each rebuild.
        /// </summary>
        private GradientAreaSeries? topographicGradientSeries;
        private readonly static OxyColor TopoDownhillColor = OxyColor.FromRgb(140, 180, 220);
        private readonly static OxyColor TopoModerateColor = OxyColor.FromRgb(230, 210, 90);
        private readonly static OxyColor TopoSteepColor = OxyColor.FromRgb(230, 150, 70);
        private readonly static OxyColor TopoVerySteepColor = OxyColor.FromRgb(210, 70, 60);
        private readonly static OxyColor TopoExtremeColor = OxyColor.FromRgb(120, 30, 30);
        /// <summary>
        /// ShowPulseOrPowerProfile pads the desired curve by 10 % of its value span, but by at
        /// least 5 for pulse profiles and 10 for power profiles.
        /// </summary>
        private const double ValueAxisRelativeMargin = 0.1;
        private const double PulseAxisMinMargin = 5.0;
        private const double PowerAxisMinMargin = 10.0;
        private readonly static OxyColor TopoPositionColor = OxyColors.Red;
        private const double TopoPositionStrokeThickness = 3.0;
        /// <summary>
        /// Created on the first position update and afterwards only moved, so repeated updates do
        /// not stack lines.
        /// </summary>
        private LineAnnotation? topographicPositionLine;
        /// <summary>
        /// Time of the latest live sample in minutes. ShowWholeProfile and SetTimeWindow use it to
        /// keep that sample in view.
        /// </summary>
        private double lastTimeMinutes;
        /// <summary>
        /// Set once the user picked a time window; from then on ShowDesiredCurve no longer resets
        /// the window to the profile length.
        /// </summary>
        private Boolean timeWindowZoomed;
        /// <summary>
        /// ShowWholeProfile stretches the window to 105 % of the later of the profile end and the
        /// latest sample.
        /// </summary>
        private const double WholeProfileMargin = 1.05;
        /// <summary>
        /// Set on a linked plot while it applies a mirrored zoom, so its own axis event does not
        /// forward the change back.
        /// </summary>
        private Boolean syncingXAxis;
        /// <summary>
        /// Plots whose matching x axis follows this plot's zoom and pan; LinkXAxisWith fills the
        /// list on both sides.
        /// </summary>
        private readonly List<ErgometerDataPlotControl> linkedPlots = new List<ErgometerDataPlotControl>();
        /// <summary>
        /// Builds the series and axes once for the plot's lifetime; later calls only change their
        /// points, keys, ranges and visibility. Without pan or zoom, the axes start at fixed
        /// live-chart ranges.
        /// </summary>
        public ErgometerDataPlotControl(Skin skin, User connectedUser, bool panEnabled = false, bool zoomEnabled = false,
            double distanceMinimumMajorStep = 1.0, LiveMetrics liveMetrics = LiveMetrics.All)
        {
            this.User = connectedUser;
            this.liveMetrics = liveMetrics;

            // Every live line starts on the time axis. Lines without a YAxisKey are measured on
            // the plot's default vertical axis.
            CadenceLine = new TrainingMetricsLineSeries { Color = OxyColor.FromRgb(0, 128, 0), XAxisKey = TimeAxisKey, MetricLabel = PlotText.Cadence };
            PowerLine = new TrainingMetricsLineSeries { Color = OxyColor.FromRgb(0, 0, 255), XAxisKey = TimeAxisKey, MetricLabel = PlotText.Power };
            PulseLine = new TrainingMetricsLineSeries { Color = PulseLineColor, XAxisKey = TimeAxisKey, YAxisKey = PulseAxisKey, MetricLabel = PlotText.Pulse };
            SpeedLine = new TrainingMetricsLineSeries { Color = SpeedLineColor, XAxisKey = TimeAxisKey, MetricLabel = PlotText.Speed };
            // The desired curve is one series reused for three purposes: the pulse or power target
            // of a profile, the terrain elevation of a topographic profile, and the target pulse
            // of a recorded training.
            DesiredPulseLine = new ProfileAreaSeries
                { StrokeThickness = 5, CanTrackerInterpolatePoints = true, ConstantY2 = 0 };

            // Series are drawn in collection order, so the desired curve is added first and lies
            // beneath the pulse, power, cadence and speed lines.
            Model = new PlotModel();
            Model.Series.Add(DesiredPulseLine);
            Model.Series.Add(PulseLine);
            Model.Series.Add(PowerLine);
            Model.Series.Add(CadenceLine);
            Model.Series.Add(SpeedLine);

            OxyColor foregroundColor = OxyColors.Black;
            OxyColor gridlineColor = OxyColors.LightGray;
            // Light-skin defaults; the dark skin replaces them below.
            zoneBandAlpha = LightZoneBandAlpha;
            if (skin == Skin.Dark)
            {
                zoneBandAlpha = DarkZoneBandAlpha;
                gridlineColor = OxyColors.DarkGray;
                foregroundColor = OxyColors.LightGray;
                Model.Background = OxyColor.FromArgb(255, 17, 17, 17); 
            }
            Model.TextColor = foregroundColor;
            Model.PlotAreaBorderColor = foregroundColor;

            var valueAxis = new LinearAxis
            {
                AxislineColor = foregroundColor,
                TextColor = foregroundColor,
                Position = AxisPosition.Left,
                Minimum = 0,
                AbsoluteMinimum = 0,
                MajorGridlineStyle = LineStyle.Dot,
                MajorGridlineColor = gridlineColor,
                IsPanEnabled = false,
                IsZoomEnabled = false,
                // A minimum span keeps plot scaling independent of the series fitted in the
                // axis, including when the plot area has no size yet.
                MinimumRange = InitialValueMaximum
            };

            // Values on the time axis are minutes. Every X value is converted with
            // SecondsToMinutes before it reaches this axis, and FormatTimeAxisLabel turns the
            // values back into minutes and seconds.
            var timeAxis = new LinearAxis
            {
                Key = TimeAxisKey,
                AxislineColor = foregroundColor,
                TextColor = foregroundColor,
                Position = AxisPosition.Bottom,
                MajorGridlineStyle = LineStyle.Dot,
                MajorGridlineColor = gridlineColor,
                Minimum = 0,
                MinimumRange = 1,
                MinimumMajorStep = 0.5,
                StartPosition = 0,
                AbsoluteMinimum = 0,
                IsPanEnabled = panEnabled,
                IsZoomEnabled = zoomEnabled,
                LabelFormatter = FormatTimeAxisLabel
            };

            // Hidden until a terrain view is shown. Its values are in the unit converter's
            // distance unit, so with distanceMinimumMajorStep 1 the grid never gets finer than one
            // unit of that distance.
            var distanceAxis = new LinearAxis
            {
                Key = DistanceAxisKey,
                AxislineColor = foregroundColor,
                TextColor = foregroundColor,
                Position = AxisPosition.Bottom,
                MajorGridlineStyle = LineStyle.Dot,
                MajorGridlineColor = gridlineColor,
                Minimum = 0,
                MinimumMajorStep = distanceMinimumMajorStep,
                AbsoluteMinimum = 0,
                IsPanEnabled = panEnabled,
                IsZoomEnabled = zoomEnabled,
                IsAxisVisible = false,
                LabelFormatter = FormatDistanceAxisLabel
            };

            // Heart-rate axis on the right, coloured like the pulse line. ApplyPulseAxisRange sets
            // its bounds; when they are NaN it scales automatically.
            var pulseAxis = new LinearAxis
            {
                Key = PulseAxisKey,
                Position = AxisPosition.Right,
                Title = PlotText.PulseBpm,
                TextColor = PulseLineColor,
                AxislineColor = PulseLineColor,
                TicklineColor = PulseLineColor,
                AbsoluteMinimum = 0,
                IsPanEnabled = false,
                IsZoomEnabled = false
            };

            Model.Axes.Add(valueAxis);
            Model.Axes.Add(timeAxis);
            Model.Axes.Add(distanceAxis);
            Model.Axes.Add(pulseAxis);

            // Pulse-only charts move the heart-rate axis to the left, give it grid lines and the
            // normal foreground colour, and hide the value axis, so pulse becomes the main scale.
            if (liveMetrics == LiveMetrics.Pulse)
            {
                pulseAxis.Position = AxisPosition.Left;
                valueAxis.IsAxisVisible = false;
                pulseAxis.AxislineColor = foregroundColor;
                pulseAxis.TextColor = foregroundColor;
                pulseAxis.TicklineColor = foregroundColor;
                pulseAxis.MajorGridlineStyle = LineStyle.Dot;
                pulseAxis.MajorGridlineColor = gridlineColor;
            }
            else if (liveMetrics == LiveMetrics.PowerCadence)
            {
                valueAxis.Title = PlotText.Power;
                pulseAxis.IsAxisVisible = false;

                var cadenceAxis = new LinearAxis
                {
                    Key = CadenceAxisKey,
                    Position = AxisPosition.Right,
                    Title = PlotText.Cadence,
                    TextColor = foregroundColor,
                    AxislineColor = foregroundColor,
                    Minimum = 0,
                    AbsoluteMinimum = 0,
                    Maximum = InitialCadenceMaximum,
                    IsPanEnabled = false,
                    IsZoomEnabled = false
                };
                CadenceAxis = cadenceAxis;
                Model.Axes.Add(CadenceAxis);

                // Binds the cadence line to the new axis; otherwise the line would be scaled with
                // power on the default vertical axis.
                CadenceLine.YAxisKey = CadenceAxisKey;
            }

            PulseAxis = pulseAxis;
            ValueAxis = valueAxis;
            TimeAxis = timeAxis;
            DistanceAxis = distanceAxis;
            if (panEnabled | zoomEnabled)
            {
                // Rescale the visible height for the current window while panning or zooming.
                distanceAxis.AxisChanged += DistanceAxis_AxisChanged;
            }
            // Live charts without pan or zoom start with fixed ranges: 0 to 200 for values and 0
            // to 20 minutes for time, which VerticalAutoZoom and HorizontalAutoScroll later move.
            // Unless only power and cadence are shown, no maximum pulse is passed here, so the
            // bands come from the user's own zone bounds and their range fixes the heart-rate
            // axis. Without usable zones the axis stays automatic.
            if (!panEnabled && !zoomEnabled)
            {
                valueAxis.Maximum = InitialValueMaximum;
                timeAxis.Maximum = StartIntervalMinutes;
                if (liveMetrics != LiveMetrics.PowerCadence)
                {
                    ApplyPulseAxisRange(AddHeartRateZoneAnnotations(false));
                }
            }
        }
        /// <summary>
        /// Set only for PowerCadence charts and null otherwise; AddErgoDataPoints checks it before
        /// growing it.
        /// </summary>
        private LinearAxis? CadenceAxis { get; set; }

        /// <summary>
        /// 60 seconds per minute, so 90 seconds becomes 1.5 minutes.
        /// </summary>
        private static double SecondsToMinutes(double seconds) => seconds / 60.0;

        /// <summary>
        /// Formats a distance axis value: sub-kilometre steps of metric plots in whole
        /// meters, all other steps with the unit converter's distance symbol.
        /// </summary>
        private static string FormatDistanceAxisLabel(double value)
        {
            var unitConverter = UnitConverter.Current;
            // Examples with kilometres: 0.25 becomes 250m, 2.5 becomes 2.5 with the symbol (up to
            // three decimals are kept), and 3 becomes 3 with the symbol. In other distance units,
            // values below 1 skip the metre form.
            if (unitConverter.Distance == DistanceUnit.Kilometers && value < 1.0)
            {
                return $"{value * 1000.0:0}m";
            }
            if (value % 1.0 != 0.0)
            {
                return $"{value:0.###}{unitConverter.DistanceSymbol}";
            }
            return $"{value:0}{unitConverter.DistanceSymbol}";
        }

        /// <summary>
        /// Both read UnitConverter.Current at call time. Points that are already converted keep the
        /// units that were active when they were built.
        /// </summary>
        private static double MetersToDistance(double meters) => UnitConverter.Current.DistanceFromMeters(meters);
        private static double MetersToHeight(double meters) => UnitConverter.Current.ElevationFromMeters(meters);

        /// <summary>
        /// Rounds the minute value to whole seconds first, then splits it with integer division and
        /// remainder. So 2.5 reads 2min 30s, 0.25 reads 15s, 3 reads 3min and 0 reads 0min.
        /// </summary>
        private static string FormatTimeAxisLabel(double minutes)
        {
            long totalSeconds = (long)Math.Round(minutes * 60.0);
            if (totalSeconds == 0)
            {
                return "0min";
            }
            if (totalSeconds < 60)
            {
                return $"{totalSeconds}s";
            }
            if (totalSeconds % 60 != 0)
            {
                return $"{totalSeconds / 60}min {totalSeconds % 60}s";
            }
            return $"{totalSeconds / 60}min";
        }

        /// <summary>
        /// Converts positions in seconds (X values of profile and recorded point lists) to the
        /// minute based values used by the time axis.
        /// </summary>
        private static IEnumerable<DataPoint> ToTimeAxisPoints(IEnumerable<DataPoint> pointsInSeconds) =>
            pointsInSeconds.Select(p => new DataPoint(SecondsToMinutes(p.X), p.Y));

        /// <summary>
        /// Converts positions and heights in meters (topographic profiles) to the distance
        /// and elevation units used by the distance axis.
        /// </summary>
        private static IEnumerable<DataPoint> ToDistanceAxisPoints(IEnumerable<DataPoint> pointsInMeters) =>
            pointsInMeters.Select(p => new DataPoint(MetersToDistance(p.X), MetersToHeight(p.Y)));

        /// <summary>
        /// Kept as properties so the Show methods can retarget series and switch axis visibility
        /// without looking the axes up by key.
        /// </summary>
        private LinearAxis PulseAxis { get; }
        private LinearAxis ValueAxis { get; }
        private LinearAxis TimeAxis { get; }

        private LinearAxis DistanceAxis { get; }

        /// <summary>
        /// The connected user supplies the zone heart rates for the bands and the data for
        /// converting pulse profiles to bpm.
        /// </summary>
        private User User { get; }

        /// <summary>
        /// Shows a recorded topographic training as terrain. Annotations and the gradient series
        /// are cleared first so bands and labels of the previous view do not remain. The value-axis
        /// bounds are reset to NaN to drop the previous range before UpdateTopographicHeightScale
        /// sets a new one.
        /// </summary>
        public void ShowTerrainTrainingData(Training t, TrainingXScale scale)
        {
            Model.Annotations.Clear();
            ClearTopographicColorSegments();
            ValueAxis.Maximum = double.NaN;
            ValueAxis.Minimum = double.NaN;
            ShowTopographicTrainingData(t, scale);
            // true makes OxyPlot recompute the data ranges, which is needed after points are
            // replaced.
            Model.InvalidatePlot(true);
        }

        /// <summary>
        /// Shows a recorded training developed over the given X scale.
        /// </summary>
        public void ShowMetricTrainingData(Training? t, TrainingMetric metric, TrainingXScale scale, double? average = null)
        {
            Model.Annotations.Clear();
            ClearTopographicColorSegments();

            // All metric lines are emptied, so only the chosen metric is drawn even if the
            // previous chart showed another one.
            foreach (var line in new[] { PulseLine, PowerLine, CadenceLine, SpeedLine })
            {
                line.Points.Clear();
            }
            // Picks the line and the value read from each training point. Any metric not listed
            // falls through to speed, converted from metres per second to the current speed unit.
            var (metricLine, getMetricValue) = metric switch
            {
                TrainingMetric.Pulse => (PulseLine, (Func<TrainingPoint, double>)(p => p.ActualPulse)),
                TrainingMetric.Power => (PowerLine, (Func<TrainingPoint, double>)(p => p.ActualPower)),
                TrainingMetric.Cadence => (CadenceLine, (Func<TrainingPoint, double>)(p => p.Cadence)),
                _ => (SpeedLine, (Func<TrainingPoint, double>)(p => UnitConverter.Current.SpeedFromMetersPerSecond((double)p.Speed)))
            };

            // The distance scale places points by recorded distance and skips points without a
            // distance, so the line can hold fewer points than the training has.
            bool terrainScale = scale == TrainingXScale.Distance;
            if (t != null)
            {
                // Ordered by time so the line follows the recording order.
                foreach (var trainingPoint in t.TrainingPoints.OrderBy(x => x.Time))
                {
                    double x;
                    if (terrainScale)
                    {
                        if (trainingPoint.Distance is not decimal distance)
                        {
                            continue;
                        }
                        x = MetersToDistance((double)distance);
                    }
                    else
                    {
                        x = SecondsToMinutes((double)trainingPoint.Time);
                    }
                    metricLine.Points.Add(new DataPoint(x, getMetricValue(trainingPoint)));
                }
            }

            // Only the chosen line is moved to the distance axis; the other lines keep their keys
            // but hold no points.
            metricLine.XAxisKey = terrainScale ? DistanceAxisKey : TimeAxisKey;
            metricLine.XIsDistance = terrainScale;
            TimeAxis.IsAxisVisible = !terrainScale;
            DistanceAxis.IsAxisVisible = terrainScale;

            // The desired pulse curve and the zone bands, based on the maximum heart rate at
            // recording time, are only shown for pulse charts; other metric charts show no curve.
            DesiredPulseLine.Points.Clear();
            DesiredPulseLine.YAxisKey = null;
            DesiredPulseLine.XAxisKey = TimeAxisKey;
            DesiredPulseLine.IsTerrainProfile = false;
            DesiredPulseLine.TrackerValueTitle = null;
            // Pulse charts draw the zone bands from the maximum pulse stored with the recording,
            // or from the user's zones when none is stored. The band range then fixes the
            // heart-rate axis and is widened by the recorded pulses, which are already in
            // PulseLine at this point.
            if (metric == TrainingMetric.Pulse)
            {
                SetDesiredPulseCurveFromTrainingData(t);
                DesiredPulseLine.Fill = OxyColors.Undefined;
                ApplyPulseAxisRange(AddHeartRateZoneAnnotations(false, t?.MaxPulseAtRecording));
            }
            else
            {
                // Other metrics hide the heart-rate axis and let the value axis scale from zero to
                // the data, titled with the metric's label.
                PulseAxis.IsAxisVisible = false;
                ValueAxis.MinimumRange = 0;
                ValueAxis.AbsoluteMinimum = 0;
                ValueAxis.Title = metricLine.MetricLabel;
            }

            // Average line over the recorded data.
            if (average.HasValue && average.Value > 0)
            {
                // A pulse average is drawn on the heart-rate axis and any other average on the
                // default vertical axis. A missing or non-positive average draws no line.
                Model.Annotations.Add(new LineAnnotation
                {
                    Type = LineAnnotationType.Horizontal,
                    Y = average.Value,
                    Color = OxyColor.FromAColor(200, Model.TextColor),
                    LineStyle = LineStyle.Dash,
                    StrokeThickness = 1,
                    Layer = AnnotationLayer.AboveSeries,
                    YAxisKey = metric == TrainingMetric.Pulse ? PulseAxisKey : null
                });
            }

            Model.InvalidatePlot(true);
        }

        /// <summary>
        /// Shows the desired pulse curve of a recorded pulse-controlled training from the
        /// target pulses of its training points, drawn on the heart-rate axis. Other
        /// trainings show no curve.
        /// </summary>
        private void SetDesiredPulseCurveFromTrainingData(Training? t)
        {
            // The curve is cleared before the type check, so any training that is not
            // pulse-controlled leaves it empty and on the default vertical axis.
            DesiredPulseLine.Points.Clear();
            DesiredPulseLine.YAxisKey = null;
            if (t?.Profile?.ProfileType != ProfileType.PulseControlled)
            {
                return;
            }
            DesiredPulseLine.YAxisKey = PulseAxisKey;
            DesiredPulseLine.Color = PulseCurveColor;
            DesiredPulseLine.Fill = PulseCurveFill;
            // Only points with a target pulse are plotted, in time order, as beats per minute on
            // the heart-rate axis.
            foreach (var trainingPoint in
                     t.TrainingPoints.Where(x => x.TargetPulse.HasValue).OrderBy(x => x.Time))
            {
                DesiredPulseLine.Points.Add(new DataPoint(SecondsToMinutes((double)trainingPoint.Time),
                    (double)trainingPoint.TargetPulse!.Value));
            }
        }

        /// <summary>
        /// Shows a recorded topographic training using the given X scale, including
        /// the elevation based coloring of the recorded segments.
        /// </summary>
        private void ShowTopographicTrainingData(Training t, TrainingXScale scale)
        {
            // The live lines are emptied, because the terrain is drawn by the desired-curve
            // series.
            CadenceLine.Points.Clear();
            PowerLine.Points.Clear();
            PulseLine.Points.Clear();
            // TrainingXScale.Time draws the terrain over a time axis; any other scale draws it
            // over distance.
            bool terrainScale = scale == TrainingXScale.Time;
            if (terrainScale)
            {
                EnterTerrainTimeAxisMode();
            }
            else
            {
                EnterDistanceAxisMode();
            }
            DesiredPulseLine.Color = TopoLineColor;
            DesiredPulseLine.Points.Clear();

            // Only points with a recorded distance are used, in time order. The same list feeds
            // the gradient colouring, so the curve and the colouring stay aligned.
            List<TrainingPoint> points = t.TrainingPoints
                .Where(x => x.Distance.HasValue)
                .OrderBy(x => x.Time)
                .ToList();

            DesiredPulseLine.Fill = OxyColors.Undefined;
            foreach (var trainingPoint in points)
            {
                // Example: a point at 600 s and 3000 m lies at 10 minutes on the time scale, or at
                // 3 on a kilometre distance scale. Y is the elevation in the current height unit.
                double x = terrainScale
                    ? SecondsToMinutes((double)trainingPoint.Time)
                    : MetersToDistance((double)trainingPoint.Distance!.Value);
                DesiredPulseLine.Points.Add(new DataPoint(x, MetersToHeight((double)trainingPoint.Elevation)));
            }
            // UpdateTopographicHeightScale reads the points just added. Passing null to
            // UpdateAxisTitles clears both axis titles.
            SetTopographicColorSegmentsFromTrainingData(points, scale);
            UpdateTopographicHeightScale();
            UpdateAxisTitles(null);
        }

        /// <summary>
        /// Shows a profile: processes topographic profiles as terrain, as well as pulse
        /// zone and power controlled profiles as time over pulse or power series.
        /// </summary>
        public void ShowProfile(Profile? profile)
        {
            // Clears all live lines, annotations and the gradient fill, so a new profile never
            // inherits the bands, labels or highlight of the previous one.
            CadenceLine.Points.Clear();
            PowerLine.Points.Clear();
            PulseLine.Points.Clear();
            Model.Annotations.Clear();
            ClearTopographicColorSegments();

            // A null profile takes the pulse-or-power path, where SetDesiredCurve leaves the curve
            // empty.
            if (profile?.ProfileType == ProfileType.Topographic)
            {
                ShowTopographicProfile(profile);
            }
            else
            {
                ShowPulseOrPowerProfile(profile);
            }

            // Pulse-controlled profiles are drawn in percent here, so their bands are drawn in
            // percent on the value axis. The call returns null and does not touch the heart-rate
            // axis.
            if (profile?.ProfileType == ProfileType.PulseControlled)
            {
                AddHeartRateZoneAnnotations(true);
            }

            shownProfile = profile;
            // The previous highlight annotation was removed by Annotations.Clear above. Dropping
            // the reference keeps UpdatePointHighlight from removing it a second time before it
            // draws the highlight for the new profile.
            pointHighlight = null;
            UpdatePointHighlight();
            UpdateAxisTitles(profile?.ProfileType, profile?.IsRelative ?? false);
            Model.InvalidatePlot(true);
        }

        /// <summary>
        /// Highlights the given profile point on the desired curve, or removes the highlight
        /// when null is given.
        /// </summary>
        public void HighlightProfilePoint(ProfilePoint? point)
        {
            // false redraws without recomputing data ranges, since only an annotation changed.
            highlightedPoint = point;
            UpdatePointHighlight();
            Model.InvalidatePlot(false);
        }

        private void UpdatePointHighlight()
        {
            // The marker is replaced rather than moved. The old annotation is always removed, and
            // a new one is added only when a point is set, a pulse or PowbrinoLinled profile is
            // shown, and the point belongs to that profile.
            if (pointHighlight != null)
            {
                Model.Annotations.Remove(pointHighlight);
                pointHighlight = null;
            }
            if (highlightedPoint == null || shownProfile == null ||
                (shownProfile.ProfileType != ProfileType.PulseControlled && shownProfile.ProfileType != ProfileType.PowbrinoLinled) ||
                !shownProfile.ProfilePoints.Contains(highlightedPoint))
            {
                return;
            }
            // Orange with a white rim and placed above the series, so it stays visible over the
            // desired curve.
            pointHighlight = new PointAnnotation
            {
                X = (double)highlightedPoint.Position,
                Y = (double)highlightedPoint.Height,
                Shape = MarkerType.Circle,
                Size = 7,
                Fill = OxyColors.Orange,
                Stroke = OxyColors.White,
                StrokeThickness = 2,
                Layer = AnnotationLayer.AboveSeries,
                XAxisKey = TimeAxisKey
            };
            Model.Annotations.Add(pointHighlight);
        }

        /// <summary>
        /// Draws the five zone bands, as percentages, from the given maximum heart rate or
        /// from the user's pulse zone heart rates, and returns the plotted heart rate range.
        /// </summary>
        private (double Minimum, double Maximum)? AddHeartRateZoneAnnotations(
            bool asPercentage, int? maxPulseBpm = null)
        {
            (double Lower, double Upper, OxyColor Color)[] zones;
            // Percentage bands are fixed at 50 to 100 % in steps of 10 points.
            if (asPercentage)
            {
                zones =
                [
                    (50.0, 60.0, PulseZone1Color),
                    (60.0, 70.0, PulseZone2Color),
                    (70.0, 80.0, PulseZone3Color),
                    (80.0, 90.0, PulseZone4Color),
                    (90.0, 100.0, PulseZone5Color)
                ];
            }
            else if (maxPulseBpm is int maxPulse && maxPulse > 0)
            {
                zones =
                [
                    (maxPulse * 0.5, maxPulse * 0.6, PulseZone1Color),
                    (maxPulse * 0.6, maxPulse * 0.7, PulseZone2Color),
                    (maxPulse * 0.7, maxPulse * 0.8, PulseZone3Color),
                    (maxPulse * 0.8, maxPulse * 0.9, PulseZone4Color),
                    (maxPulse * 0.9, (double)maxPulse, PulseZone5Color)
                ];
            }
            else if (User?.MaxPulse > 0)
            {
                zones =
                [
                    (User.PulsErholungUnten.Value, User.PulsErholungOben.Value, PulseZone1Color),
                    (User.PulsLeichtUnten.Value, User.PulsLeichtOben.Value, PulseZone2Color),
                    (User.PulsMittelUnten.Value, User.PulsMittelOben.Value, PulseZone3Color),
                    (User.PulsHartUnten.Value, User.PulsHartOben.Value, PulseZone4Color),
                    (User.PulsMaximumUnten.Value, User.PulsMaximumOben.Value, PulseZone5Color)
                ];
            }
            else
            {
                return null;
            }
            // With no X bounds set, each band spans the plot width below the series. Percentage
            // bands use the default vertical axis; the others use the heart-rate axis.
            foreach (var zone in zones)
            {
                Model.Annotations.Add(new RectangleAnnotation
                {
                    MinimumY = zone.Lower,
                    MaximumY = zone.Upper,
                    Fill = OxyColor.FromAColor(zoneBandAlpha, zone.Color),
                    Layer = AnnotationLayer.BelowSeries,
                    XAxisKey = TimeAxisKey,
                    YAxisKey = asPercentage ? null : PulseAxisKey
                });
            }
            // Percentage bands return null, so callers never fix the heart-rate axis from percent
            // values.
            if (asPercentage)
            {
                return null;
            }
            // The range runs from the lower bound of the first band to the upper bound of the last
            // band.
            return (zones[0].Lower, zones[^1].Upper);
        }

        /// <summary>
        /// Sets the heart rate axis bounds to the given zone range, widened to include the
        /// shown pulses; without a range the axis scales automatically.
        /// </summary>
        private void ApplyPulseAxisRange((double Minimum, double Maximum)? zoneRange)
        {
            // Stored even when it is null, so ShowDesiredCurve reapplies exactly the last
            // decision.
            pulseZoneRange = zoneRange;
            if (zoneRange == null)
            {
                PulseAxis.Minimum = double.NaN;
                PulseAxis.Maximum = double.NaN;
                return;
            }
            (double minimum, double maximum) = zoneRange.Value;
            PulseAxis.Minimum = minimum;
            PulseAxis.Maximum = maximum;
            // Pulses already plotted and, when it is on the heart-rate axis, the target curve can
            // widen the range. Example: a range of 90–180 with a pulse of 185 gives a maximum of
            // 190.
            foreach (var point in PulseLine.Points)
            {
                IncludeInPulseAxis(point.Y);
            }
            if (DesiredPulseLine.YAxisKey == PulseAxisKey)
            {
                foreach (var point in DesiredPulseLine.Points)
                {
                    IncludeInPulseAxis(point.Y);
                }
            }
        }

        /// <summary>
        /// Widens the fixed heart rate axis if a pulse exceeds the current bounds.
        /// </summary>
        private void IncludeInPulseAxis(double pulse)
        {
            // Values of zero or below are ignored, so they never lower the minimum.
            if (pulse <= 0)
            {
                return;
            }
            // With NaN bounds (automatic scaling), both comparisons are false and nothing changes.
            // Each call widens only one side, by a 5 bpm margin, and the minimum never goes below
            // zero: a pulse of 88 under a minimum of 90 gives 83.
            if (pulse > PulseAxis.Maximum)
            {
                PulseAxis.Maximum = pulse + PulseAxisMargin;
            }
            else if (pulse < PulseAxis.Minimum)
            {
                PulseAxis.Minimum = Math.Max(0, pulse - PulseAxisMargin);
            }
        }

        private static OxyColor ColorForGradient(double gradientPercent)
        {
            // Sorts the gradient percentage into buckets: below 0 is downhill, below 3 is the
            // plain terrain fill, then below 6, 9 and 12 the colours grow stronger, and 12 or more
            // gets the darkest colour. For example, 4.5 % is moderate, and exactly 9 % is very
            // steep.
            if (gradientPercent < 0)
            {
                return TopoDownhillColor;
            }
            if (gradientPercent < 3)
            {
                return TopoFillColor;
            }
            if (gradientPercent < 6)
            {
                return TopoModerateColor;
            }
            if (gradientPercent < 9)
            {
                return TopoSteepColor;
            }
            if (gradientPercent < 12)
            {
                return TopoVerySteepColor;
            }
            return TopoExtremeColor;
        }

        private void ClearTopographicColorSegments()
        {
            // Does nothing when no gradient series is present, so every Show path can call it
            // unconditionally.
            if (topographicGradientSeries != null)
            {
                Model.Series.Remove(topographicGradientSeries);
                topographicGradientSeries = null;
            }
        }

        /// <summary>
        /// Colors the segments of a topographic profile by the gradient between point sides,
        /// using a gradient area series instead of one series per segment.
        /// </summary>
        private void SetTopographicColorSegments(Profile p)
        {
            // Sorting by position makes the segments run left to right even if the profile points
            // are stored out of order.
            SetTopographicColorSegments(p.ProfilePoints.OrderBy(x => x.Position)
                .Select(x => (Distance: x.Position, Elevation: x.Height)).ToList());
        }

        /// <summary>
        /// Colors the segments of a recorded topographic training by gradient, drawn over
        /// the recorded distance or over the elapsed recording time.
        /// </summary>
        private void SetTopographicColorSegmentsFromTrainingData(List<TrainingPoint> points, TrainingXScale scale)
        {
            if (scale == TrainingXScale.Distance)
            {
                // On the distance scale, recorded points take the same route as profile points,
                // and the list overload converts them from metres.
                SetTopographicColorSegments(points.Select(x =>
                    (Distance: x.Distance!.Value, Elevation: x.Elevation)).ToList());
                return;
            }
            ClearTopographicColorSegments();
            // At least two points are needed to form one segment.
            if (points.Count < 2)
            {
                return;
            }
            // The X values here are minutes. The matching distances go separately as the second
            // argument of SetData; the distance-scale overload passes null there instead.
            var x = new List<DataPoint>(points.Count);
            var gradientDistances = new List<double>(points.Count);
            foreach (var p in points)
            {
                x.Add(new DataPoint(SecondsToMinutes((double)p.Time), MetersToHeight((double)p.Elevation)));
                gradientDistances.Add(MetersToDistance((double)p.Distance!.Value));
            }
            topographicGradientSeries = new GradientAreaSeries
            {
                XAxisKey = TimeAxisKey,
                ColorForGradient = ColorForGradient
            };
            topographicGradientSeries.SetData(x, gradientDistances);
            // Index 0 draws the fill beneath the curve and the live lines.
            Model.Series.Insert(0, topographicGradientSeries);
        }

        /// <summary>
        /// Colors the segments of a topographic profile from plain distance and elevation
        /// pairs in meters by the gradient between the sides, using a gradient area series
        /// instead of one series per segment.
        /// </summary>
        private void SetTopographicColorSegments(List<(decimal Distance, decimal Elevation)> points)
        {
            ClearTopographicColorSegments();
            if (points.Count < 2)
            {
                return;
            }
            // Both coordinates are converted here, so callers pass raw metres.
            var x = new List<DataPoint>(points.Count);
            foreach (var p in points)
            {
                x.Add(new DataPoint(MetersToDistance((double)p.Distance), MetersToHeight((double)p.Elevation)));
            }
            topographicGradientSeries = new GradientAreaSeries
            {
                XAxisKey = DistanceAxisKey,
                ColorForGradient = ColorForGradient
            };
            topographicGradientSeries.SetData(x, null);
            Model.Series.Insert(0, topographicGradientSeries);
        }

        private void ShowPulseOrPowerProfile(Profile? p)
        {
            // Resets to time mode, frees the top of the value axis and hides the heart-rate axis.
            // convertPulseToBpm is false, so the curve stays on the value axis.
            EnterTimeAxisMode();
            ValueAxis.Maximum = double.NaN;
            ValueAxis.MinimumRange = 0;
            PulseAxis.IsAxisVisible = false;
            SetDesiredCurve(p, convertPulseToBpm: false);
            if (DesiredPulseLine.Points.Count > 0)
            {
                // Example: an absolute power curve from 100 to 250 gets headroom of max(15, 10) =
                // 15, and the axis ends at 0 to max(200, 265) = 265. A pulse curve from 50 to 90
                // gets headroom of 5 and stays at 0 to 100.
                double axisMinimum = DesiredPulseLine.Points.Min(pt => pt.Y);
                double axisMaximum = DesiredPulseLine.Points.Max(pt => pt.Y);
                bool pulseControlled = p?.ProfileType == ProfileType.PulseControlled;
                double headroom = Math.Max((axisMaximum - axisMinimum) * ValueAxisRelativeMargin,
                    pulseControlled ? PulseAxisMinMargin : PowerAxisMinMargin);
                ValueAxis.Minimum = Math.Max(0, axisMinimum - headroom);
                ValueAxis.Maximum = axisMaximum + headroom;
                // Keep the plot scaling constant across window sizes by fixing the axis
                // range; profiles that fit into the initial range are left unchanged.
                ValueAxis.Minimum = 0;
                // Starting tops are 100 for pulse profiles, 150 for relative power profiles and
                // 200 for absolute power profiles.
                double initialMaximum = pulseControlled ? 100.0 : (p?.IsRelative == true ? 150.0 : InitialValueMaximum);
                ValueAxis.Maximum = Math.Max(initialMaximum, axisMaximum + headroom);
            }
            else
            {
                // An empty curve leaves the minimum automatic; the maximum was already made
                // automatic above.
                ValueAxis.Minimum = double.NaN;
            }
        }

        /// <summary>
        /// Shows the curve of a pulse or power controlled profile; a pulse controlled
        /// profile shares the heart rate axis, a topographic profile is shown as terrain.
        /// </summary>
        public void ShowDesiredCurve(Profile? profile)
        {
            if (profile?.ProfileType == ProfileType.Topographic)
            {
                ShowTopographicProfile(profile);

                // Topographic profiles show no zone bands.
                foreach (var annotation in
                         Model.Annotations.OfType<RectangleAnnotation>().ToList())
                {
                    Model.Annotations.Remove(annotation);
                }
            }
            else
            {
                // Pulse profiles go onto the heart-rate axis in bpm, using the user's data. The
                // stored zone range is then reapplied so targets outside it widen the axis.
                EnterTimeAxisMode();
                SetDesiredCurve(profile, true);
                ApplyPulseAxisRange(pulseZoneRange);
                // The last X value of the curve, in minutes, becomes the profile end. It is taken
                // before the curve may be cleared, so ProfileEndMinutes still matches the profile.
                double? profileEnd = DesiredPulseLine.Points.Count > 0
                    ? DesiredPulseLine.Points.Max(p => p.X)
                    : null;
                ProfileEndMinutes = profileEnd;
                // Pulse-only charts keep only pulse-controlled curves, and power/cadence charts
                // keep only PowbrinoLinled ones.
                if ((liveMetrics == LiveMetrics.Pulse && profile?.ProfileType != ProfileType.PulseControlled)
                    || (liveMetrics == LiveMetrics.PowerCadence && profile?.ProfileType != ProfileType.PowbrinoLinled))
                {
                    // Irrelevant profiles are not shown on device charts.
                    DesiredPulseLine.Points.Clear();
                }
                // Until the user picks a window, the time axis spans exactly 0 to the profile end.
                // profileFillsTimeAxis then holds the window still while live samples stay inside
                // it.
                if (profileEnd is double end && !timeWindowZoomed)
                {
                    TimeAxis.Minimum = 0;
                    TimeAxis.Maximum = end;
                    profileFillsTimeAxis = true;
                }
                DesiredPulseLine.Fill = OxyColors.Undefined;
            }
            Model.InvalidatePlot(true);
        }

        /// <summary>
        /// Shows the sport position on an elevation profile as a line in meter distance values.
        /// </summary>
        public void UpdateTopographicPosition(double positionMeters)
        {
            SetTopographicPositionLine(positionMeters);
            Model.InvalidatePlot(false);
        }

        private void SetTopographicPositionLine(double positionMeters)
        {
            if (topographicPositionLine == null)
            {
                topographicPositionLine = new LineAnnotation
                {
                    Type = LineAnnotationType.Vertical,
                    Color = TopoPositionColor,
                    StrokeThickness = TopoPositionStrokeThickness,
                    XAxisKey = DistanceAxisKey,
                    Layer = AnnotationLayer.AboveSeries
                };
                Model.Annotations.Add(topographicPositionLine);
            }
            // The position is converted from metres to the distance unit because the line lies on
            // the distance axis.
            topographicPositionLine.X = MetersToDistance(positionMeters);
        }

        /// <summary>
        /// Switches the markers on the points of the desired curve on or off.
        /// </summary>
        public void ToggleMarkerSymbols()
        {
            // Flips between no markers and circles.
            DesiredPulseLine.MarkerType = DesiredPulseLine.MarkerType == MarkerType.None
                ? MarkerType.Circle
                : MarkerType.None;
            Model.InvalidatePlot(false);
        }

        /// <summary>
        /// Centers the visible distance window on the sport position and switches the
        /// map from fixed full-profile scaling to elevation scaling matching the window.
        /// </summary>
        public void UpdateTopographicZoomWindow(double positionMeters, double windowMeters)
        {
            SetTopographicPositionLine(positionMeters);
            double windowDistance = MetersToDistance(windowMeters);
            double centerDistance = MetersToDistance(positionMeters);
            // The position sits 20 % into the window. At 5000 m with a 2000 m window on a
            // kilometre axis, the window runs from 4.6 to 6.6. Near the start the minimum is
            // clamped at 0, which places the position left of the 20 % mark.
            double minimum = Math.Max(0, centerDistance - windowDistance * 0.2);
            DistanceAxis.Minimum = minimum;
            DistanceAxis.Maximum = minimum + windowDistance;
            RescaleTopographicHeightForVisibleRange(minimum, minimum + windowDistance);
            Model.InvalidatePlot(false);
        }

        /// <summary>
        /// Reacts to changes of the distance axis by rescaling the visible height range of
        /// the topography for the visible distance window.
        /// </summary>
        private void DistanceAxis_AxisChanged(object? sender, AxisChangedEventArgs e)
        {
            // Acts only while terrain is shown on the distance axis and there are points to
            // measure.
            if (!DistanceAxis.IsAxisVisible || DesiredPulseLine.Points.Count == 0)
            {
                return;
            }
            double minimum = DistanceAxis.ActualMinimum;
            double maximum = DistanceAxis.ActualMaximum;
            // A reset, or a window covering the first and last X of the curve, restores the
            // full-profile height scale instead of following the visible part.
            if (e.ChangeType == AxisChangeTypes.Reset ||
                (minimum <= DesiredPulseLine.Points[0].X && maximum >= DesiredPulseLine.Points[^1].X))
            {
                // The whole topography fits into the window: keep the height constant.
                UpdateTopographicHeightScale();
                return;
            }
            RescaleTopographicHeightForVisibleRange(minimum, maximum);
        }

        /// <summary>
        /// 40 m in the current elevation unit; the height range never shrinks below this while
        /// zoomed.
        /// </summary>
        private static double ZoomMinimumHeightSpan => MetersToHeight(40.0);

        /// <summary>
        /// Fits the visible height window to the elevations of the topography in the
        /// given visible distance window. Height follows only while zoomed in.
        /// </summary>
        private void RescaleTopographicHeightForVisibleRange(double minDistance, double maxDistance)
        {
            // Both values start out inverted. If no point falls inside the window, min stays above
            // max and the axis is left unchanged.
            double min = double.MaxValue;
            double max = double.MinValue;
            foreach (var point in DesiredPulseLine.Points)
            {
                if (point.X < minDistance || point.X > maxDistance)
                {
                    continue;
                }
                min = Math.Min(min, point.Y);
                max = Math.Max(max, point.Y);
            }
            if (min > max)
            {
                return;
            }
            // Headroom is 20 % of the visible height span, but at least 10 m. Example in metres:
            // 100 to 120 gives 90 to 130. 100 to 105 gives 90 to 115, a span of 25, which is below
            // 40, so it is recentred on 102.5 and runs from 82.5 to 122.5.
            double headroom = Math.Max(MetersToHeight(10), (max - min) * 0.2);
            // Terrain at or above zero never shows negative heights; with negative elevations the
            // lower bound is not restricted.
            double floor = min >= 0 ? 0 : double.NegativeInfinity;
            double lower = Math.Max(floor, min - headroom);
            double upper = max + headroom;
            if (upper - lower < ZoomMinimumHeightSpan)
            {
                double middle = (upper + lower) / 2;
                // The lower bound may be lifted to the floor, and the upper bound is then set from
                // it, so the span stays exactly the minimum.
                lower = Math.Max(floor, middle - ZoomMinimumHeightSpan / 2);
                upper = lower + ZoomMinimumHeightSpan;
            }
            ValueAxis.Minimum = lower;
            ValueAxis.Maximum = upper;
        }

        private void SetDesiredCurve(Profile? p, bool convertPulseToBpm)
        {
            // The curve is emptied and its axis reset first, so null or unsupported profiles leave
            // nothing drawn.
            DesiredPulseLine.Points.Clear();
            DesiredPulseLine.YAxisKey = null;
            if (p == null ||
                (p.ProfileType != ProfileType.PulseControlled && p.ProfileType != ProfileType.PowbrinoLinled))
            {
                return;
            }
            bool powbrinoLinled = p.ProfileType == ProfileType.PowbrinoLinled;
            // Only pulse profiles with conversion go on the heart-rate axis; power profiles and
            // percentage pulse curves stay on the default vertical axis.
            if (!powbrinoLinled && convertPulseToBpm)
            {
                DesiredPulseLine.YAxisKey = PulseAxisKey;
            }
            DesiredPulseLine.Color = powbrinoLinled ? PowerCurveColor : PulseCurveColor;
            DesiredPulseLine.Fill = powbrinoLinled ? PowerCurveFill : OxyColors.Undefined;
            // GetDrawingPoints receives the user only when converting, and its X values in seconds
            // are turned into minutes.
            DesiredPulseLine.Points.AddRange(ToTimeAxisPoints(p.GetDrawingPoints(convertPulseToBpm ? User : null)));
        }

        private void ShowTopographicProfile(Profile? p)
        {
            // The points must be in place before the height scale and the labels are built,
            // because both read them.
            EnterDistanceAxisMode();
            DesiredPulseLine.Color = TopoLineColor;
            DesiredPulseLine.Fill = OxyColors.Undefined;
            DesiredPulseLine.Points.Clear();
            // A null profile leaves an empty terrain view in distance mode.
            if (p == null)
            {
                return;
            }
            DesiredPulseLine.Points.AddRange(ToDistanceAxisPoints(p.GetDrawingPoints(null)));
            SetTopographicColorSegments(p);
            UpdateTopographicHeightScale();
            AddStartFinishLabels(p);
            AddPointDescriptionLabels(p);
        }

        private void UpdateTopographicHeightScale()
        {
            // Works from the drawn curve. Its lowest and highest Y values are converted back to
            // metres, HeightScale.Compute chooses the range in metres, and the result is converted
            // to the current elevation unit. An empty curve passes 0 and 0.
            double minimum = 0;
            double maximum = 0;
            if (DesiredPulseLine.Points.Count > 0)
            {
                minimum = DesiredPulseLine.Points.Min(pt => pt.Y);
                maximum = DesiredPulseLine.Points.Max(pt => pt.Y);
            }
            var unitConverter = UnitConverter.Current;
            var (heightMinimum, heightMaximum) = HeightScale.Compute(
                unitConverter.ElevationToMeters(minimum), unitConverter.ElevationToMeters(maximum));
            ValueAxis.Minimum = unitConverter.ElevationFromMeters(heightMinimum);
            ValueAxis.Maximum = unitConverter.ElevationFromMeters(heightMaximum);
        }

        private void AddStartFinishLabels(Profile p)
        {
            if (DesiredPulseLine.Points.Count == 0)
            {
                return;
            }
            // Both labels sit at the height of the highest point: Start at X 0 aligned to the
            // left, and Finish at the largest X aligned to the right.
            double end = DesiredPulseLine.Points.Max(pt => pt.X);
            double top = DesiredPulseLine.Points.Max(pt => pt.Y);
            Model.Annotations.Add(new TextAnnotation
            {
                Text = PlotText.Start,
                TextPosition = new DataPoint(0, top),
                TextHorizontalAlignment = HorizontalAlignment.Left,
                TextVerticalAlignment = VerticalAlignment.Top,
                XAxisKey = DistanceAxisKey
            });
            Model.Annotations.Add(new TextAnnotation
            {
                Text = PlotText.Finish,
                TextPosition = new DataPoint(end, top),
                TextHorizontalAlignment = HorizontalAlignment.Right,
                TextVerticalAlignment = VerticalAlignment.Top,
                XAxisKey = DistanceAxisKey
            });
        }

        private void AddPointDescriptionLabels(Profile p)
        {
            foreach (var point in p.ProfilePoints)
            {
                // Only points with a description get a label. ShowHeight puts the formatted
                // elevation on its own line first, and the text is placed above the point at its
                // converted position and height.
                if (string.IsNullOrEmpty(point.Description))
                {
                    continue;
                }
                string label = point.ShowHeight
                    ? UnitConverter.Current.FormatElevation((double)point.Height) + "\n" + point.Description
                    : point.Description;
                Model.Annotations.Add(new TextAnnotation
                {
                    Text = label,
                    TextPosition = new DataPoint(MetersToDistance((double)point.Position), MetersToHeight((double)point.Height)),
                    TextHorizontalAlignment = HorizontalAlignment.Center,
                    TextVerticalAlignment = VerticalAlignment.Bottom,
                    XAxisKey = DistanceAxisKey
                });
            }
        }

        private void EnterTimeAxisMode()
        {
            // Undoes the terrain settings of EnterDistanceAxisMode: plain background, default
            // value labels, a value axis floored at zero again, and the live lines and desired
            // curve back on the time axis.
            TimeAxis.IsAxisVisible = true;
            DistanceAxis.IsAxisVisible = false;
            PulseAxis.IsAxisVisible = liveMetrics != LiveMetrics.PowerCadence;
            SetMetricsLinesXAxis(TimeAxisKey);
            DesiredPulseLine.XAxisKey = TimeAxisKey;
            DesiredPulseLine.IsTerrainProfile = false;
            DesiredPulseLine.TrackerValueTitle = null;
            Model.PlotAreaBackground = OxyColors.Undefined;
            ValueAxis.LabelFormatter = null;
            ValueAxis.AbsoluteMinimum = 0;
            ValueAxis.Minimum = double.NaN;
        }

        private void EnterDistanceAxisMode()
        {
            // Terrain styling: the distance axis, sky background and elevation labels are on, and
            // the heart-rate axis is off. The live lines keep their axis keys.
            TimeAxis.IsAxisVisible = false;
            DistanceAxis.IsAxisVisible = true;
            PulseAxis.IsAxisVisible = false;
            DesiredPulseLine.YAxisKey = null;
            DesiredPulseLine.XAxisKey = DistanceAxisKey;
            DesiredPulseLine.IsTerrainProfile = true;
            DesiredPulseLine.TrackerValueTitle = null;
            Model.PlotAreaBackground = TopoSkyColor;
            ValueAxis.LabelFormatter = (double value)
                => $"{value:0}{UnitConverter.Current.ElevationSymbol}";
            // Elevations may be negative.
            ValueAxis.AbsoluteMinimum = double.MinValue;
            ValueAxis.MinimumRange = 0;
        }

        /// <summary>
        /// Topographic recorded training whose X scale is time: the terrain is drawn over
        /// a time axis with the recorded distance's gradient coloring and tracker values.
        /// </summary>
        private void EnterTerrainTimeAxisMode()
        {
            // Reuses the terrain styling, then swaps the visible x axis back to time, moves the
            // curve onto it and titles the tracker value with the height label.
            EnterDistanceAxisMode();
            TimeAxis.IsAxisVisible = true;
            DistanceAxis.IsAxisVisible = false;
            DesiredPulseLine.XAxisKey = TimeAxisKey;
            DesiredPulseLine.IsTerrainProfile = false;
            DesiredPulseLine.TrackerValueTitle = PlotText.Height;
        }

        private void SetMetricsLinesXAxis(string axisKey)
        {
            // Speed is not in this list; ShowMetricTrainingData sets the speed line's axis
            // directly.
            foreach (var line in new[] { CadenceLine, PowerLine, PulseLine })
            {
                line.XAxisKey = axisKey;
                line.XIsDistance = axisKey == DistanceAxisKey;
            }
        }

        private void UpdateAxisTitles(ProfileType? profileType, bool isRelative = false)
        {
            // Pulse profiles get a percent title. PowbrinoLinled profiles get the FTP title when
            // relative and the power title otherwise. Any other type, including null, clears both
            // titles.
            if (profileType == ProfileType.PulseControlled)
            {
                ValueAxis.Title = PlotText.PulsePercent;
                TimeAxis.Title = PlotText.TimeMinutes;
                return;
            }
            if (profileType == ProfileType.PowbrinoLinled)
            {
                ValueAxis.Title = isRelative ? PlotText.PowerFtp : PlotText.Power;
                TimeAxis.Title = PlotText.TimeMinutes;
                return;
            }
            ValueAxis.Title = null;
            TimeAxis.Title = null;
        }

        public void InitializeFreiesTraining()
        {
            // Empties the live lines for a new session; the axes and the desired curve are left as
            // they are.
            CadenceLine.Points.Clear();
            PowerLine.Points.Clear();
            PulseLine.Points.Clear();
        }

        public void AddErgoDataPoints(double timeInSeconds, int cadence, int power, int pulse)
        {
            // Seconds are converted to minutes once and remembered for ShowWholeProfile and
            // SetTimeWindow.
            double minutes = SecondsToMinutes(timeInSeconds);
            lastTimeMinutes = minutes;
            // Every mode except Pulse records cadence and power. The value axis grows for power,
            // and the cadence axis, when present, grows in steps of 20: a cadence of 90 under a
            // top of 85 gives 105.
            if (liveMetrics != LiveMetrics.Pulse)
            {
                CadenceLine.Points.Add(new DataPoint(minutes, cadence));
                PowerLine.Points.Add(new DataPoint(minutes, power));
                VerticalAutoZoom(power);
                if (CadenceAxis != null)
                {
                    while (cadence >= CadenceAxis.Maximum)
                    {
                        CadenceAxis.Maximum += CadenceStep;
                    }
                }
            }
            // Every mode except PowerCadence records the pulse and may widen a fixed heart-rate
            // axis.
            if (liveMetrics != LiveMetrics.PowerCadence)
            {
                PulseLine.Points.Add(new DataPoint(minutes, pulse));
                IncludeInPulseAxis(pulse);
            }
            // Scrolling runs after the points are added, and false redraws without recomputing
            // data ranges.
            HorizontalAutoScroll(minutes);
            Model.InvalidatePlot(false);
        }

        private void VerticalAutoZoom(int power)
        {
            // Raises the top in steps of 50 until it exceeds the power: 260 under a top of 200
            // gives 300, and exactly 200 gives 250. The top is never lowered.
            while (power >= ValueAxis.Maximum)
            {
                ValueAxis.Maximum += VerticalStep;
            }
        }

        private void HorizontalAutoScroll(double timeInMinutes)
        {
            // While the profile fills the axis, samples inside it cause no scroll.
            if (profileFillsTimeAxis && timeInMinutes <= TimeAxis.Maximum)
            {
                return;
            }
            // Keep the span the user chose, only shifting the window once the newest
            // point reaches MaxHorizontalPosition of it.
            double currentMinimum = TimeAxis.Minimum;
            double currentSpan = TimeAxis.Maximum - currentMinimum;
            if (timeInMinutes <= currentMinimum + currentSpan * MaxHorizontalPosition)
            {
                return;
            }
            // Example with the starting 0–20 window: the threshold is 19. A sample at 19.5 moves
            // the top to 20 + min(10, 10) = 30 and the bottom to 10, keeping the 20-minute span.
            double currentMaximum = TimeAxis.Maximum + Math.Min(AddIntervalMinutesUpper, currentSpan / 2);
            double previous = 0;
            if (currentMaximum < timeInMinutes)
            {
                // The newest point lies beyond the window (e.g. after relaxed real-time
                // pacing): ride it at the usual relative position instead of falling behind
                // by one step per added point.
                previous = timeInMinutes - currentMaximum;
                currentMaximum = timeInMinutes;
            }
            // Example: the same window with a sample at 45 gives a top of 45, previous 15 and a
            // bottom of 0 + 10 + 15 = 25, so the span stays 20 with the sample at the right edge.
            TimeAxis.Maximum = currentMaximum;
            TimeAxis.Minimum = currentMinimum + Math.Min(AddIntervalMinutesLower, currentSpan / 2) + previous;
        }

        /// <summary>
        /// Current span of the plot's time axis in minutes.
        /// </summary>
        public double TimeWindowMinutes => TimeAxis.Maximum - TimeAxis.Minimum;

        /// <summary>
        /// End of the profile in minutes, null while no profile is shown.
        /// </summary>
        public double? ProfileEndMinutes { get; private set; }

        /// <summary>
        /// End of the profile extended by a small margin, null while no profile is shown.
        /// </summary>
        public double? WholeProfileMinutes => ProfileEndMinutes * WholeProfileMargin;

        /// <summary>
        /// Extends the visible time window to show the whole profile.
        /// </summary>
        public void ShowWholeProfile()
        {
            // Does nothing until a profile end is known.
            if (ProfileEndMinutes is not double end)
            {
                return;
            }
            // Both flags change, so a later ShowDesiredCurve keeps this window and auto-scroll
            // treats it as an ordinary window.
            timeWindowZoomed = true;
            profileFillsTimeAxis = false;
            TimeAxis.Minimum = 0;
            // Example: a profile end of 40 and a latest sample at 50 give a window of 0 to 52.5
            // minutes.
            TimeAxis.Maximum = Math.Max(end, lastTimeMinutes) * WholeProfileMargin;
            Model.InvalidatePlot(false);
        }

        /// <summary>
        /// Sets the visible time window to the given span in minutes, placing the latest
        /// recorded time near its right edge.
        /// </summary>
        public void SetTimeWindow(double windowMinutes)
        {
            timeWindowZoomed = true;
            profileFillsTimeAxis = false;
            // Example: a latest sample at 30 and a 10-minute window give 20.5 to 30.5, with the
            // sample at 95 %. Early in a session the minimum clamps to 0, giving 0 to 10 at 5
            // minutes.
            double minimum = Math.Max(0, lastTimeMinutes - windowMinutes * MaxHorizontalPosition);
            TimeAxis.Minimum = minimum;
            TimeAxis.Maximum = minimum + windowMinutes;
            Model.InvalidatePlot(false);
        }

        /// <summary>
        /// The model a view binds to; every change above is made on it and published through
        /// InvalidatePlot.
        /// </summary>
        public PlotModel Model { get; }
        private TrainingMetricsLineSeries PulseLine { get; }
        private TrainingMetricsLineSeries CadenceLine { get; }
        private TrainingMetricsLineSeries PowerLine { get; }
        private TrainingMetricsLineSeries SpeedLine { get; }
        private ProfileAreaSeries DesiredPulseLine { get; }
        /// <summary>
        /// Sets the model's plot margins from fixed left and right offsets (for
        /// synchronizing the margins of two plots), with the usual top and bottom offsets.
        /// </summary>
        public void SetFixedPlotMargins(double left, double right)
        {
            // The top margin is fixed at 10 and the bottom at 30; only the left and right values
            // come from the caller.
            Model.PlotMargins = new OxyThickness(left, 10, right, 30);
        }

        /// <summary>
        /// The x axis currently responsible for the resolution, time or distance.
        /// </summary>
        private LinearAxis ActiveXAxis => DistanceAxis.IsAxisVisible ? DistanceAxis : TimeAxis;

        /// <summary>
        /// Links the x axes of this plot and the given one so zooming or panning either
        /// plot moves the other one too, independent of which plot the user acts on.
        /// </summary>
        public void LinkXAxisWith(ErgometerDataPlotControl other)
        {
            // Links both ways and ignores repeated links, so each list holds a partner only once.
            if (!linkedPlots.Contains(other))
            {
                linkedPlots.Add(other);
            }
            if (!other.linkedPlots.Contains(this))
            {
                other.linkedPlots.Add(this);
            }
            // Each plot listens on both of its x axes; the handler then acts only for the visible
            // one.
            foreach (var plot in new[] { this, other })
            {
                // Remove first so linking again does not subscribe the handlers twice.
                plot.DistanceAxis.AxisChanged -= plot.LinkedXAxis_AxisChanged;
                plot.TimeAxis.AxisChanged -= plot.LinkedXAxis_AxisChanged;
                plot.DistanceAxis.AxisChanged += plot.LinkedXAxis_AxisChanged;
                plot.TimeAxis.AxisChanged += plot.LinkedXAxis_AxisChanged;
            }
        }

        private void LinkedXAxis_AxisChanged(object? sender, AxisChangedEventArgs e)
        {
            // Ignores changes while this plot is applying a mirrored change itself, and changes of
            // the hidden x axis.
            if (syncingXAxis || sender is not LinearAxis source || !source.IsAxisVisible)
            {
                return;
            }
            foreach (var plot in linkedPlots)
            {
                LinearAxis target = plot.ActiveXAxis;
                // Only a partner showing the same kind of x axis follows, so a time plot does not
                // mirror a distance plot.
                if (target.Key == source.Key)
                {
                    // The flag is set on the target before it changes, because Zoom and Reset
                    // raise the target's own AxisChanged event, which would otherwise forward the
                    // change back to this plot.
                    plot.syncingXAxis = true;
                    try
                    {
                        if (e.ChangeType == AxisChangeTypes.Reset)
                        {
                            target.Reset();
                        }
                        else
                        {
                            // Zooming to the source's actual bounds copies both its pan and its
                            // zoom.
                            target.Zoom(source.ActualMinimum, source.ActualMaximum);
                        }
                        plot.Model.InvalidatePlot(false);
                    }
                    finally
                    {
                        // finally clears the flag even if the zoom throws.
                        plot.syncingXAxis = false;
                    }
                }
            }
        }

        public void Zoom()
        {
            // Resets every axis to its configured bounds, undoing any user zoom and pan. Each
            // reset raises AxisChanged, so linked plots and the distance-axis handler restore
            // their full views as well.
            Model.ResetAllAxes();
            Model.InvalidatePlot(true);
        }
    }
}
