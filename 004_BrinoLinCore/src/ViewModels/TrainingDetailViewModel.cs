/*
 * Loads one recorded training by the id given to Prepare and shows it: a terrain plot and pulse,
 * power, cadence and speed plots sharing one x axis, stat tiles, a pulse-zone pie, and neighbour
 * links for stepping through the user's training list. Initialize must run after Prepare because
 * it reads trainingId, and most bindable properties stay null or empty until it finishes.
 * aimPoints, filled in Initialize, is the shared lookup table behind FindPointAtAxisValue,
 * DescribeTerrainAt and the height and slope interpolation. The note is saved after a typing pause
 * and again right before every navigation away. Exports and the Strava upload act on the loaded
 * Training through injected services.
 */
using BrinoLin.Core.Model;
using BrinoLin.Core.Skins;
using BrinoLin.Core.Services;
using BrinoLin.Core.Services.Strava;
using BrinoLin.Model.Services;
using BrinoLin.Model;
using BrinoLin.Selections;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using OxyPlot;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace BrinoLin.Core.ViewModels
{
    /// <summary>
    /// Initialize accepts a null Shell, but BackAsync and the previous and next commands need Shell
    /// to be set.
    /// </summary>
    public class TrainingDetailViewModel : MvxViewModel<int>, IShellChildViewModel
    {
        public TrainingDetailViewModel(EcContext context, BrinoLinApplication app, IMvxNavigationService navigation,
            ISettings settings, ILogger<TrainingDetailViewModel> logger, IDialogService dialogService,
            ImageService imageService,
            StravaUploadFlow stravaUploadFlow)
        {
            ImageService = imageService;
            StravaUploadFlow = stravaUploadFlow;

            Context = context;
            Logger = logger;
            App = app;
            Navigation = navigation;
            Settings = settings;
            DialogService = dialogService;
        }

        private ISettings Settings { get; }
        private IDialogService DialogService { get; }
        private StravaUploadFlow StravaUploadFlow { get; }

        public virtual ImageService ImageService { get; }
        private ILogger Logger { get; }
        /// <summary>
        /// Builds a new binder on each access, keyed to the TrainingSessionsViewModel text
        /// namespace, so this view shares its texts with the training list.
        /// </summary>
        public virtual IMvxLanguageBinder TextSource { get => new MvxLanguageBinder("", nameof(TrainingSessionsViewModel)); }
        public virtual IMvxLanguageBinder UsersTextSource { get => new MvxLanguageBinder("", nameof(UsersViewModel)); }
        private EcContext Context { get; }
        private BrinoLinApplication App { get; }
        private IMvxNavigationService Navigation { get; }


        public ShellViewModel Shell { get; set; }


        /// <summary>
        /// Leaves every injected dependency null, so any member that reads one fails on an instance
        /// built this way.
        /// </summary>
        protected TrainingDetailViewModel() { }

        public override void Prepare(int parameter)
        {
            // Only stores the id; MvvmCross calls Prepare before Initialize, which does the
            // loading.
            trainingId = parameter;
        }

        public override async Task Initialize()
        {
            // FirstAsync throws when no training has this id, so an unknown id makes Initialize
            // fail instead of leaving Training null.
            Training = await Context.Training.FirstAsync(t => t.Id == trainingId);
            // Marks this training as the pending selection on the shell, the same step BackAsync
            // takes before showing the list.
            if (Shell != null) Shell.PendingTrainingSelectionId = trainingId;
            // Writes the backing field instead of Notiz, so loading does not mark the note dirty
            // or start a debounced save.
            notiz = Training.Notiz;
            // A missing profile or a non-topographic one gives false, and then the terrain plot,
            // the distance scale and the profile tiles are all left out.
            HasRoute = Training.Profile?.ProfileType == ProfileType.Topographic;

            // This control draws the terrain; Model exposes its PlotModel. Only the pulse plot is
            // built with LiveMetrics.Pulse, the other three with LiveMetrics.All.
            PlotControl = new ErgometerDataPlotControl(App.Skin, App.ConnectedUser, true, true, 0.01, LiveMetrics.All);
            Model = PlotControl.Model;
            PulsePlot = new ErgometerDataPlotControl(App.Skin, App.ConnectedUser, true, true, 0.01, LiveMetrics.Pulse);
            PowerPlot = new ErgometerDataPlotControl(App.Skin, App.ConnectedUser, true, true, 0.01, LiveMetrics.All);
            CadencePlot = new ErgometerDataPlotControl(App.Skin, App.ConnectedUser, true, true, 0.01, LiveMetrics.All);
            SpeedPlot = new ErgometerDataPlotControl(App.Skin, App.ConnectedUser, true, true, 0.01, LiveMetrics.All);

            var plots = new List<ErgometerDataPlotControl> { PulsePlot, PowerPlot, CadencePlot, SpeedPlot };
            // The terrain plot joins the linked set only when there is a route, and goes first in
            // the list.
            if (HasRoute) plots.Insert(0, PlotControl);
            // Equal fixed margins keep the plot areas at the same width, so one x value sits at
            // the same horizontal position in every stacked plot.
            foreach (var plot in plots) plot.SetFixedPlotMargins(PlotMarginLeft, PlotMarginRight);
            // Links each pair once in one direction: 5 plots with a route give 10 links, 4 without
            // give 6.
            for (int i = 0; i < plots.Count; i++)
                for (int j = i + 1; j < plots.Count; j++)
                    plots[i].LinkXAxisWith(plots[j]);

            if (HasRoute)
            {
                // The stored scale is read only with a route. Without one the field stays false,
                // but CurrentScale uses time anyway. Setting the field directly avoids the
                // setter's save and redraw.
                scaleByTime = Settings.TrainingDetailScaleByTime;
                // With a route, only points that have a distance are kept, because the distance
                // lookups read Distance.Value. The binary searches over distance treat this time
                // order as also sorted by distance.
                aimPoints = Training.TrainingPoints
                    .Where(p => p.Distance.HasValue)
                    .OrderBy(p => p.Time)
                    .ToList();
            }
            else
                aimPoints = Training.TrainingPoints.OrderBy(p => p.Time).ToList();

            // Each flag is true as soon as one sample has a positive value, so a series of zeros
            // counts as no data.
            HasPulseData = Training.TrainingPoints.Any(p => p.ActualPulse > 0);
            HasPowerData = Training.TrainingPoints.Any(p => p.ActualPower > 0);
            HasCadenceData = Training.TrainingPoints.Any(p => p.Cadence > 0);
            HasSpeedData = Training.TrainingPoints.Any(p => p.Speed > 0);

            // Each average tile is null when its definition is missing or its value formats as
            // empty.
            AvgPulseTile = AverageTile("AvgPulse");
            AvgPowerTile = AverageTile("AvgPower");
            AvgCadenceTile = AverageTile("AvgCadence");
            AvgSpeedTile = AverageTile("AvgSpeed");

            // Must follow the plot creation and the scaleByTime assignment, because ShowPlots
            // reads both through CurrentScale.
            ShowPlots();

            CanContinueOnProfile = Training.CanContinueOnProfile;
            // The end position is read only when continuing is possible. If the converter yields
            // kilometres, 12340 m shows as "12.34" with the "n2" format.
            ContinueOnProfileText = CanContinueOnProfile
                ? TextSource.GetText("ContinueProfileAtKm", UnitConverter.Current.DistanceFromMeters((double)Training.EndPositionMeters).ToString("n2"), UnitConverter.Current.DistanceSymbol)
                : "";

            // Tiles follow the order of TileKeys, minus the keys that are skipped in BuildTiles.
            Tiles = new ObservableCollection<TrainingStatTile>(BuildTiles(Training, TileKeys));
            ProfileTiles = new ObservableCollection<TrainingStatTile>(HasRoute
                ? BuildTiles(Training, ProfileTileKeys)
                : Array.Empty<TrainingStatTile>());

            // Uses the max pulse stored with the recording first, then the user's set value, then
            // the calculated one. Without a positive value the pie is not built and HasZonePie
            // stays false.
            var maxPulseForColors = Training.MaxPulseAtRecording
                ?? App.ConnectedUser?.MaxPulse
                ?? App.ConnectedUser?.MaxPulseCalculated;
            if (maxPulseForColors.HasValue && maxPulseForColors.Value > 0)
                BuildZonePie(maxPulseForColors.Value, App.Skin);

            if (HasRoute)
            {
                RouteProfile = Training.Profile;
                // Points with a missing coordinate, or with both coordinates 0, are dropped as
                // having no position.
                DrivenPoints = Training.TrainingPoints
                    .Where(p => p.Latitude != null && p.Longitude != null && (p.Latitude != 0 || p.Longitude != 0))
                    .OrderBy(p => p.Time)
                    .ToList();
            }

            // Ids of the connected user's trainings, newest first, matching the order of the list.
            var trainingIds = await (from t in Context.Training
                                     where t.User == App.ConnectedUser
                                     orderby t.Start descending
                                     select t.Id).ToListAsync();
            var index = trainingIds.IndexOf(trainingId);
            // Previous is the newer neighbour. For ids [9, 7, 4] and current 7, previous is 9 and
            // next is 4. An id not in the list gives index -1, so both stay null.
            previousTrainingId = index > 0 ? trainingIds[index - 1] : (int?)null;
            nextTrainingId = index >= 0 && index < trainingIds.Count - 1 ? trainingIds[index + 1] : (int?)null;
        }

        // Belastung und Trainingsfokus neu berechnen & die Zonen-Tabelle sowie die
        // Grafik bauen
        internal void BuildZonePie(int maxPulse, Skin skin)
        {
            // Zone seconds and the computed load and focus come from the points, measured against
            // the given max pulse.
            var analysis = TrainingLoadCalculator.Analyze(Training.TrainingPoints, maxPulse);
            var zoneSeconds = analysis.ZoneSeconds;
            double total = analysis.TotalSeconds;
            // With no time in any zone the method returns before setting anything, so LoadText,
            // FocusText and ZonePieModel keep their old values.
            if (total <= 0) return;

            TrainingFocus? focus;
            // Values stored on the training take precedence over the recomputed ones. A stored
            // focus may be null, which hides the focus row.
            if (Training.TrainingLoad.HasValue)
            {
                LoadText = Training.TrainingLoad.Value.ToString("n0");
                focus = Training.TrainingFocus;
            }
            else
            {
                LoadText = Math.Round(analysis.Load).ToString("n0");
                // Focus Undefined counts as "no focus", so the row is hidden through FocusText being
                // null.
                focus = analysis.Focus != TrainingFocus.Undefined ? analysis.Focus : (TrainingFocus?)null;
            }
            // The text key is "Focus" followed by the enum member name.
            FocusText = focus.HasValue ? TextSource.GetText("Focus" + focus.Value) : null;

            var fills = new[]
            {
                ErgometerDataPlotControl.PulseZone1Color, ErgometerDataPlotControl.PulseZone2Color,
                ErgometerDataPlotControl.PulseZone3Color, ErgometerDataPlotControl.PulseZone4Color,
                ErgometerDataPlotControl.PulseZone5Color
            };

            // Slices carry no label text. The outside label shows the rounded percentage, and the
            // tracker shows the slice's ZoneName, its seconds and its percentage.
            var pieSeries = new PieSeries
            {
                InsideLabelFormat = null,
                OutsideLabelFormat = "{2:0} %",
                Diameter = 0.9,
                TrackerFormatString = "{ZoneName}: {2:0.###} ({3:P1})"
            };

            var legend = new ObservableCollection<PulseZoneLegendItem>();
            for (var zone = 0; zone < 5; zone++)
            {
                // ZoneKeys[zone], fills[zone] and zoneSeconds[zone] all refer to the same zone;
                // the legend numbers it zone + 1.
                var name = UsersTextSource.GetText(ZoneKeys[zone]);
                // For 600 s in a zone out of 1800 s, the fraction is 0.333 and the legend shows
                // 33.3 %.
                var fraction = zoneSeconds[zone] / total;
                var slice = new PulseZonePieSlice(name, string.Empty, zoneSeconds[zone])
                {
                    Fill = fills[zone]
                };
                // A zone with no time gets no slice but still a legend row at 0.0 %, so the legend
                // always has five rows.
                if (fraction > 0) pieSeries.Slices.Add(slice);
                legend.Add(new PulseZoneLegendItem(zone + 1, name, $"{fraction:P1}"));
            }

            // The dark skin gets a fixed near-black background. Other skins keep OxyPlot's
            // undefined background and black text.
            ZonePieModel = new PlotModel
            {
                TextColor = OxyColors.Black,
                Background = skin == Skin.Dark ? OxyColor.FromArgb(255, 17, 17, 17) : OxyColors.Undefined
            };
            if (skin == Skin.Dark) ZonePieModel.TextColor = OxyColors.LightGray;
            ZonePieModel.Series.Add(pieSeries);

            // Set after ZonePieModel, whose setter also raises HasZonePie.
            ZoneLegend = legend;
        }

        private const double PlotMarginLeft = 60;
        private const double PlotMarginRight = 15;

        private IEnumerable<TrainingStatTile> BuildTiles(Training training, string[] keys)
        {
            // Rebuilt on each call. ToDictionary throws if two definitions share a key.
            var definitionsByKey = TrainingStatDefinitions.All.ToDictionary(d => d.Key);
            foreach (var key in keys)
            {
                // A key without a definition is skipped quietly, so a misspelt key just loses its
                // tile.
                if (!definitionsByKey.TryGetValue(key, out var definition)) continue;
                var value = definition.ValueSelector(training, UnitConverter.Current);
                // An empty value hides the tile entirely rather than showing a blank one.
                if (string.IsNullOrEmpty(value)) continue;

                // Unit source in order of priority: the unit selector, then the localised UnitKey,
                // then an empty string.
                var unit = definition.UnitSelector?.Invoke(UnitConverter.Current)
                    ?? (definition.UnitKey != null ? TextSource.GetText(definition.UnitKey) : "");
                // The label is the localised definition key. The value is localised only when the
                // definition marks it as a text key, and a missing ColorKey becomes "".
                yield return new TrainingStatTile(TextSource.GetText(definition.Key), definition.ValueIsTextKey ? TextSource.GetText(value) : value, unit, definition.ColorKey ?? "");
            }
        }

        public Training Training
        {
            get => training;
            set => SetProperty(ref training, value);
        }

        private ErgometerDataPlotControl PlotControl { get; set; }

        /// <summary>
        /// Without a route this is always Time, whatever ScaleByTime holds.
        /// </summary>
        private TrainingXScale CurrentScale => !HasRoute || ScaleByTime ? TrainingXScale.Time : TrainingXScale.Distance;

        public ErgometerDataPlotControl CreateFullPlot(TrainingMetric? metric)
        {
            // A new plot that is not linked to the embedded ones. It uses the same scale and
            // averages as ShowPlots, and a null metric gives the terrain view.
            var plot = new ErgometerDataPlotControl(App.Skin, App.ConnectedUser, true, true, 0.01, metric is TrainingMetric.Pulse ? LiveMetrics.Pulse : LiveMetrics.All);
            // das Vollbild hat dieselben Ränder wie die Plots unter der Route/den Metriken
            plot.SetFixedPlotMargins(PlotMarginLeft, PlotMarginRight);
            if (metric is { } m)
                plot.ShowMetricTrainingData(Training, m, CurrentScale, AverageOf(m));
            else
                plot.ShowTerrainTrainingData(Training, CurrentScale);
            plot.Zoom();
            return plot;
        }

        // Beschreibung des Daten-Punkts an der x-Position: beim Profil
        // ueber die Gelaende-Beschreibung (Strecke + Hoehe + Steigung),
        // bei den Metriken ueber Zeit/Strecke + den gemessenen Wert.
        public string DescribeAimAt(TrainingMetric? metric, double x)
        {
            // A null metric means the terrain plot. Any metric describes the sample nearest to x.
            if (metric is not { } m) return DescribeTerrainAt(x);
            return DescribeMetricPoint(FindPointAtAxisValue(x), m);
        }

        private void ShowPlots()
        {
            // Redraws the existing controls with the current scale; the terrain plot is drawn only
            // with a route.
            var scale = CurrentScale;
            if (HasRoute)
            {
                PlotControl.ShowTerrainTrainingData(Training, scale);
                PlotControl.Zoom();
            }
            PulsePlot.ShowMetricTrainingData(Training, TrainingMetric.Pulse, scale, AverageOf(TrainingMetric.Pulse));
            PowerPlot.ShowMetricTrainingData(Training, TrainingMetric.Power, scale, AverageOf(TrainingMetric.Power));
            CadencePlot.ShowMetricTrainingData(Training, TrainingMetric.Cadence, scale, AverageOf(TrainingMetric.Cadence));
            SpeedPlot.ShowMetricTrainingData(Training, TrainingMetric.Speed, scale, AverageOf(TrainingMetric.Speed));

            PulsePlot.Zoom();
            PowerPlot.Zoom();
            CadencePlot.Zoom();
            SpeedPlot.Zoom();
        }

        // RadioButton-Paar fuer Zeit/Strecke — beide Richtungen liegen auf demselben
        // bool (true = Zeit)
        public bool ScaleByTime
        {
            get => scaleByTime;
            set
            {
                // SetProperty returns false for an unchanged value, so nothing is saved or redrawn
                // then.
                if (!SetProperty(ref scaleByTime, value)) return;
                Settings.TrainingDetailScaleByTime = value;
                RaisePropertyChanged(nameof(ScaleByDistance));
                // Redraws only with a route, because without one the scale is always time.
                // PulsePlot is null before Initialize, so no redraw happens that early.
                if (HasRoute && PulsePlot != null) ShowPlots();
            }
        }
        /// <summary>
        /// Setting false does nothing. When a radio button is unchecked, only the newly checked one
        /// changes the shared bool.
        /// </summary>
        public bool ScaleByDistance { get => !scaleByTime; set { if (value) ScaleByTime = false; } }

        // binaere Suche + "welcher Nachbar ist x am naechsten"
        public TrainingPoint FindPointAtAxisValue(double x)
        {
            if (aimPoints.Count == 0) return null;
            // Time is in seconds and the axis in minutes, hence the /60. Distance is in the
            // converter's display unit, the same as the x axis.
            Func<TrainingPoint, double> getter = ScaleByTime || !HasRoute
                ? p => (double)p.Time / 60
                : p => UnitConverter.Current.DistanceFromMeters((double)p.Distance.Value);
            // Lower-bound search: ends at the first point whose value is >= x, or at the last
            // point if every value is smaller.
            int low = 0, high = aimPoints.Count - 1;
            while (low < high)
            {
                int mid = (low + high) / 2;
                if (getter(aimPoints[mid]) < x) low = mid + 1;
                else high = mid;
            }
            // The earlier neighbour wins when it is as close or closer. For times 0, 60, 120 s and
            // x = 1.4 min, the search stops at 120 s; 0.4 <= 0.6, so it returns the 60 s point.
            if (low > 0 && Math.Abs(getter(aimPoints[low - 1]) - x) <= Math.Abs(getter(aimPoints[low]) - x)) low--;
            return aimPoints[low];
        }

        public string DescribeMetricPoint(TrainingPoint point, TrainingMetric metric)
        {
            // FindPointAtAxisValue returns null on an empty list; that null passes through here.
            if (point == null) return null;
            // Every metric other than pulse, power and cadence falls through to speed, converted
            // to display units.
            string measured = metric switch
            {
                TrainingMetric.Pulse => $"{PlotText.Pulse}: {point.ActualPulse}",
                TrainingMetric.Power => $"{PlotText.Power}: {point.ActualPower}",
                TrainingMetric.Cadence => $"{PlotText.Cadence}: {point.Cadence}",
                _ => string.Format(ProfileAreaSeries.CurrentCulture(), "{1}: {0:0.0}", UnitConverter.Current.SpeedFromMetersPerSecond((double)point.Speed), PlotText.Speed)
            };
            // Renders as "duration · distance unit", then the measured value on a second line. A
            // point without a distance shows 0.00.
            return string.Format(ProfileAreaSeries.CurrentCulture(), "{0} · {1:0.00} {3}\n{2}",
                DurationFormatter.Format(TimeSpan.FromSeconds((double)point.Time)),
                UnitConverter.Current.DistanceFromMeters((double)(point.Distance ?? 0)),
                measured,
                UnitConverter.Current.DistanceSymbol);
        }

        public string DescribeTerrainAt(double x)
        {
            if (aimPoints.Count == 0) return null;
            // x is a distance in display units here, so it is converted to metres and then to km
            // for the interpolation.
            double km = UnitConverter.Current.DistanceToMeters(x) / 1000;
            // bei der Zeit-Skalierung ist x keine Strecke — erst den Punkt finden, dann
            // die Strecke aus ihm ablesen
            string time = "";
            // Checks ScaleByTime, not CurrentScale; the terrain plot exists only with a route,
            // where the two agree.
            if (ScaleByTime)
            {
                var point = FindPointAtAxisValue(x);
                km = (double)point.Distance.Value / 1000;
                time = DurationFormatter.Format(TimeSpan.FromSeconds((double)point.Time)) + " · ";
            }
            // Converts km back to display units for the text. Height and slope come from
            // interpolation, not from a single sample.
            return time + ProfileAreaSeries.FormatPoint(UnitConverter.Current.DistanceFromMeters(km * 1000), (decimal)HeightAtKm(km), (decimal)SlopePercentAtKm(km));
        }

        private double HeightAtKm(double km)
        {
            double DistanceKm(TrainingPoint p) => (double)p.Distance.Value / 1000;
            // Outside the driven range the height is clamped to the first or last sample's
            // elevation.
            if (km <= DistanceKm(aimPoints[0])) return (double)aimPoints[0].Elevation;
            if (km >= DistanceKm(aimPoints[aimPoints.Count - 1])) return (double)aimPoints[aimPoints.Count - 1].Elevation;

            // The clamps above guarantee that point 0 lies before km, so low ends at 1 or more and
            // low - 1 is a valid index.
            int low = 0, high = aimPoints.Count - 1;
            while (low < high)
            {
                int mid = (low + high) / 2;
                if (DistanceKm(aimPoints[mid]) < km) low = mid + 1;
                else high = mid;
            }
            var next = aimPoints[low];
            var prev = aimPoints[low - 1];
            double span = DistanceKm(next) - DistanceKm(prev);
            // Two samples at the same distance would divide by zero; the later sample's elevation
            // is used instead.
            if (span <= 0) return (double)next.Elevation;
            // Linear interpolation: prev at 1.0 km and 100 m, next at 1.2 km and 110 m, km 1.05
            // gives 100 + 10 * 0.25 = 102.5 m.
            return (double)prev.Elevation + ((double)next.Elevation - (double)prev.Elevation) * ((km - DistanceKm(prev)) / span);
        }
        private double SlopePercentAtKm(double km)
        {
            // The window is km ± 15 m, clipped to the driven range. At km 2.0, heights of 200 m
            // and 201.5 m over 30 m give 1.5 / 30 * 100 = 5 %.
            double from = Math.Max((double)aimPoints[0].Distance.Value / 1000, km - SlopeHalfWindowKm);
            double to = Math.Min((double)aimPoints[aimPoints.Count - 1].Distance.Value / 1000, km + SlopeHalfWindowKm);
            // At the very ends the clipped window can shrink to nothing, and the slope is then
            // reported as 0.
            if (to <= from) return 0;
            return (HeightAtKm(to) - HeightAtKm(from)) / ((to - from) * 1000) * 100;
        }
        private const double SlopeHalfWindowKm = 0.015;

        private bool scaleByTime;
        /// <summary>
        /// Starts empty, so the lookups return null before Initialize has filled it.
        /// </summary>
        private List<TrainingPoint> aimPoints = new();

        public string XAxisScaleLabel => TextSource.GetText("XAxisScale");
        public string XAxisScaleDistanceText => TextSource.GetText("XAxisScaleDistance", UnitConverter.Current.DistanceSymbol);
        public string XAxisScaleTimeText => TextSource.GetText("XAxisScaleTime");

        public ErgometerDataPlotControl PulsePlot
        {
            get => pulsePlot;
            set => SetProperty(ref pulsePlot, value);
        }
        public ErgometerDataPlotControl PowerPlot
        {
            get => powerPlot;
            set => SetProperty(ref powerPlot, value);
        }
        public ErgometerDataPlotControl CadencePlot
        {
            get => cadencePlot;
            set => SetProperty(ref cadencePlot, value);
        }
        public ErgometerDataPlotControl SpeedPlot
        {
            get => speedPlot;
            set => SetProperty(ref speedPlot, value);
        }

        /// <summary>
        /// Builds the tile for one key; null when the key is unknown or its value is empty.
        /// </summary>
        private TrainingStatTile AverageTile(string key) => BuildTiles(Training, new[] { key }).FirstOrDefault();
        public TrainingStatTile AvgPulseTile
        {
            get => avgPulseTile;
            set => SetProperty(ref avgPulseTile, value);
        }
        public TrainingStatTile AvgPowerTile
        {
            get => avgPowerTile;
            set => SetProperty(ref avgPowerTile, value);
        }
        public TrainingStatTile AvgCadenceTile
        {
            get => avgCadenceTile;
            set => SetProperty(ref avgCadenceTile, value);
        }
        public TrainingStatTile AvgSpeedTile
        {
            get => avgSpeedTile;
            set => SetProperty(ref avgSpeedTile, value);
        }
        /// <summary>
        /// Returns null for a null metric, which stands for the terrain view.
        /// </summary>
        public TrainingStatTile AverageTileOf(TrainingMetric? metric) => metric switch
        {
            TrainingMetric.Pulse => AvgPulseTile,
            TrainingMetric.Power => AvgPowerTile,
            TrainingMetric.Cadence => AvgCadenceTile,
            TrainingMetric.Speed => AvgSpeedTile,
            _ => null
        };
        /// <summary>
        /// Supplies the average line for each plot. Any metric other than pulse, power and cadence
        /// gets the average speed in display units.
        /// </summary>
        private double AverageOf(TrainingMetric metric) => metric switch
        {
            TrainingMetric.Pulse => (double)Training.AveragePulse,
            TrainingMetric.Power => (double)Training.AveragePower,
            TrainingMetric.Cadence => (double)Training.AverageFrequency,
            _ => UnitConverter.Current.SpeedFromMetersPerSecond((double)Training.AverageSpeed)
        };

        public bool HasPulseData
        {
            get => hasPulseData;
            set => SetProperty(ref hasPulseData, value);
        }
        public bool HasPowerData
        {
            get => hasPowerData;
            set => SetProperty(ref hasPowerData, value);
        }
        public bool HasCadenceData
        {
            get => hasCadenceData;
            set => SetProperty(ref hasCadenceData, value);
        }
        public bool HasSpeedData
        {
            get => hasSpeedData;
            set => SetProperty(ref hasSpeedData, value);
        }

        public PlotModel Model
        {
            get => model;
            set => SetProperty(ref model, value);
        }
        public ObservableCollection<TrainingStatTile> Tiles
        {
            get => tiles;
            set => SetProperty(ref tiles, value);
        }
        public ObservableCollection<TrainingStatTile> ProfileTiles
        {
            get => profileTiles;
            set => SetProperty(ref profileTiles, value);
        }

        public PlotModel ZonePieModel
        {
            get => zonePieModel;
            // HasZonePie is computed, so this setter raises its change whenever the model changes.
            set { if (SetProperty(ref zonePieModel, value)) RaisePropertyChanged(() => HasZonePie); }
        }
        public ObservableCollection<PulseZoneLegendItem> ZoneLegend
        {
            get => zoneLegend;
            set => SetProperty(ref zoneLegend, value);
        }

        public string LoadText
        {
            get => loadText;
            private set => SetProperty(ref loadText, value);
        }
        // null = Zeile wird ausgeblendet
        public string FocusText
        {
            get => focusText;
            // HasFocus is computed from this value, so its change is raised here too.
            private set { if (SetProperty(ref focusText, value)) RaisePropertyChanged(() => HasFocus); }
        }
        /// <summary>
        /// False for both null and empty, so either value hides the focus row.
        /// </summary>
        public bool HasFocus => !string.IsNullOrEmpty(FocusText);
        public bool HasZonePie => ZonePieModel != null;

        public bool HasRoute
        {
            get => hasRoute;
            set => SetProperty(ref hasRoute, value);
        }

        public bool CanContinueOnProfile
        {
            get => canContinueOnProfile;
            set => SetProperty(ref canContinueOnProfile, value);
        }

        public string ContinueOnProfileText
        {
            get => continueOnProfileText;
            set => SetProperty(ref continueOnProfileText, value);
        }

        /// <summary>
        /// Created once on first access. It can run only while CanContinueOnProfile is true.
        /// </summary>
        public IMvxAsyncCommand ContinueOnProfileCommand => continueOnProfileCommand ??= new MvxAsyncCommand(ContinueOnProfileAsync, () => CanContinueOnProfile);
        private async Task ContinueOnProfileAsync()
        {
            // The note is flushed first, because navigating away would drop the pending debounced
            // save.
            SaveNotiz();
            // Profile_id.Value needs a profile on the training; this is reached only through the
            // command guarded by CanContinueOnProfile.
            var start = await ProfileStartNavigation.ChooseStartDistanceAsync(Navigation, Training.Profile_id.Value, Training.EndPositionMeters);
            if (start == null) return; // abgebrochen

            await Navigation.Navigate<FreiesTraining3DWindowViewModel, FreiesTrainingRequest>(new FreiesTrainingRequest
            {
                ProfileId = Training.Profile_id,   // genau die gefahrene Strecke
                StartDistanceMeters = start        // aber ab der gewaehlten Stelle
            });
        }

        /// <summary>
        /// The four commands differ only in extension, filter key, message keys and exporter
        /// delegate; ExportAsync does the rest.
        /// </summary>
        public IMvxAsyncCommand ExportHrmCommand => exportHrmCommand ??= new MvxAsyncCommand(() => ExportAsync("hrm", "HrmFileFilter", "HrmExportSuccessful", "HrmExportError", TrainingExportService.ExportHrm));
        public IMvxAsyncCommand ExportCsvCommand => exportCsvCommand ??= new MvxAsyncCommand(() => ExportAsync("csv", "CsvFileFilter", "SingleCsvExportSuccessful", "SingleCsvExportError", TrainingExportService.ExportCsvSingle));
        public IMvxAsyncCommand ExportTcxCommand => exportTcxCommand ??= new MvxAsyncCommand(() => ExportAsync("tcx", "TcxFileFilter", "TcxExportSuccessful", "TcxExportError", TrainingExportService.ExportTcx));
        public IMvxAsyncCommand ExportFitCommand => exportFitCommand ??= new MvxAsyncCommand(() => ExportAsync("fit", "FitFileFilter", "FitExportSuccessful", "FitExportError", TrainingExportService.ExportFit));

        // gemeinsamer "Speichern unter" + Erfolgs-/Fehler-Meldung fuer alle vier Formate —
        // Extension/Filter/Texte sind der einzige Unterschied
        private async Task ExportAsync(string extension, string fileFilterKey, string successKey, string errorKey, Action<string, Training> export)
        {
            if (Training == null) return;
            // Cancelling the save dialog ends the export silently. The suggested name is
            // "Training", then the start date as yyyyMMdd, then the extension.
            if (!DialogService.CreateFileDialog(out string path, TextSource.GetText(fileFilterKey), extension, null, $"Training{Training.Start:yyyyMMdd}.{extension}")) return;
            try
            {
                // The exporter runs synchronously. Any exception is logged and shown as the
                // localised error text, not rethrown.
                export(path, Training);
                DialogService.Info(TextSource.GetText(successKey));
            }
            catch (Exception e)
            {
                Logger.LogWarning(e, "Export von Training {TrainingId} als {Format} fehlgeschlagen", Training.Id, extension);
                DialogService.Info(TextSource.GetText(errorKey, e.Messages()));
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// False when no upload flow was injected or it reports itself disabled.
        /// </summary>
        public bool IsStravaEnabled => StravaUploadFlow?.IsEnabled ?? false;
        public bool IsUploadedToStrava => Training?.StravaActivityId != null;
        public bool CanViewOnStrava => IsStravaEnabled && IsUploadedToStrava;
        public string StravaStatusText => Training?.StravaUploadedAt is { } uploadedAt ? TextSource.GetText("UploadedToStravaOn", uploadedAt.ToLocalTime().ToString("g")) : null;

        public IMvxAsyncCommand UploadToStravaCommand => uploadToStravaCommand ??= new MvxAsyncCommand(UploadToStravaAsync);
        private async Task UploadToStravaAsync()
        {
            if (Training == null) return;
            // A one-element list is passed along with Context.SaveChanges as the callback, so the
            // flow can persist what it changes on the training.
            await StravaUploadFlow.UploadAsync([Training], () => Context.SaveChanges(), TextSource);
            // The Training reference itself does not change, so the Strava properties that depend
            // on it must be raised by hand.
            await RaisePropertyChanged(() => IsUploadedToStrava);
            await RaisePropertyChanged(() => CanViewOnStrava);
            await RaisePropertyChanged(() => StravaStatusText);
        }

        /// <summary>
        /// Opens the activity URL through the shell and its default handler, and only when an
        /// activity id is stored.
        /// </summary>
        public IMvxCommand OpenStravaActivityCommand => openStravaActivityCommand ??= new MvxCommand(() => { if (Training?.StravaActivityId is { } id) Process.Start(new ProcessStartInfo(StravaUploadFlow.ActivityUrl(id)) { UseShellExecute = true }); });
        public string UploadToStrava => TextSource.GetText(nameof(UploadToStrava));
        public string ViewOnStrava => TextSource.GetText(nameof(ViewOnStrava));

        public Profile RouteProfile { get => routeProfile; set => SetProperty(ref routeProfile, value); }
        public IReadOnlyList<TrainingPoint> DrivenPoints { get => drivenPoints; set => SetProperty(ref drivenPoints, value); }

        public string Notiz
        {
            get => notiz;
            set
            {
                // An unchanged value neither marks the note dirty nor starts a save.
                if (!SetProperty(ref notiz, value)) return;
                notizDirty = true;
                // Fire-and-forget on purpose; SaveNotizDelayedAsync catches its own exceptions.
                _ = SaveNotizDelayedAsync();
            }
        }
        // Debounce — speichert waehrend des Tippens, aber nicht nach jedem einzelnen
        // Buchstaben
        private async Task SaveNotizDelayedAsync()
        {
            // Each keystroke cancels the previous wait. Edits at 0, 300 and 600 ms lead to one
            // save at about 1400 ms.
            notizSaveCts?.Cancel();
            var cts = notizSaveCts = new CancellationTokenSource();
            try
            {
                await Task.Delay(800, cts.Token);
                SaveNotiz();
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
            Logger.LogError(e, "Bemerkung zu Training {TrainingId} konnte nicht gespeichert werden", trainingId);
            }
        }
        private void SaveNotiz()
        {
            // Cancels any pending debounce so the same text is not saved a second time later.
            notizSaveCts?.Cancel();
            if (!notizDirty || Training == null) return;
            // Blank or whitespace-only text is stored as null.
            Training.Notiz = string.IsNullOrWhiteSpace(notiz) ? null : notiz;
            Context.SaveChanges();
            // Cleared only after SaveChanges returns, so a failed save stays dirty and is tried
            // again on the next save.
            notizDirty = false;
        }

        public IMvxAsyncCommand BackCommand => backCommand ??= new MvxAsyncCommand(BackAsync);
        private Task BackAsync()
        {
            SaveNotiz();
            Shell.PendingTrainingSelectionId = trainingId;
            return Shell.ShowTrainingSessionsAsync();
        }
        // springt ein Training weiter — dieselbe Reihenfolge wie die
        // Trainings-Liste (Start absteigend); null = am Rand der Liste,
        // Knopf dann gesperrt
        public IMvxAsyncCommand PreviousCommand => previousCommand ??= new MvxAsyncCommand(() => { SaveNotiz(); return Shell.ShowTrainingDetailAsync(previousTrainingId.Value); }, () => previousTrainingId.HasValue);
        /// <summary>
        /// Value is read only after the command's can-execute check has confirmed nextTrainingId is
        /// set.
        /// </summary>
        public IMvxAsyncCommand NextCommand => nextCommand ??= new MvxAsyncCommand(() => { SaveNotiz(); return Shell.ShowTrainingDetailAsync(nextTrainingId.Value); }, () => nextTrainingId.HasValue);

        /// <summary>
        /// The label comes from the "Notiz" key, not from the property name.
        /// </summary>
        public string Bemerkung => TextSource.GetText("Notiz");
        public string Route => TextSource.GetText(nameof(Route));
        public string Back => TextSource.GetText(nameof(Back));
        public string Export => TextSource.GetText(nameof(Export));
        public string ExportToolTip => TextSource.GetText(nameof(ExportToolTip));
        public string MaximizePlotToolTip => TextSource.GetText(nameof(MaximizePlotToolTip));
        public string ExportHRM => TextSource.GetText(nameof(ExportHRM));
        public string ExportCSV => TextSource.GetText(nameof(ExportCSV));
        public string ExportTcx => TextSource.GetText(nameof(ExportTcx));
        public string ExportFit => TextSource.GetText(nameof(ExportFit));
        public string PreviousTraining => TextSource.GetText(nameof(PreviousTraining));
        public string NextTraining => TextSource.GetText(nameof(NextTraining));
        public string PulseZones => UsersTextSource.GetText(nameof(PulseZones));
        public string TrainingLoad => TextSource.GetText(nameof(TrainingLoad));
        public string TrainingFocusLabel => TextSource.GetText("TrainingFocus");

        /// <summary>
        /// Sets the order of the general tiles. The Avg keys are also looked up one at a time for
        /// the average tiles, so renaming one affects both places.
        /// </summary>
        private static readonly string[] TileKeys = new[]
        {
            "Distance", "Duration", "Calories", "AvgSpeed",
            "AvgPulse", "AvgPower", "AvgCadence",
            "FitnessNote"
        };

        /// <summary>
        /// Tiles for the driven part of the route, built only with a route.
        /// </summary>
        private static readonly string[] ProfileTileKeys = new[]
        {
            "StartKmInProfile", "EndKmInProfile", "ProfileLength",
            "HeightDrivenAscending", "HeightDrivenDescending"
        };

        /// <summary>
        /// Five entries, one for each zone index from 0 to 4 used by BuildZonePie; they are looked
        /// up in the UsersViewModel text namespace.
        /// </summary>
        private static readonly string[] ZoneKeys = new[]
        {
            "Recovery", "Light", "Medium", "Hard", "Maximum"
        };

        /// <summary>
        /// Set by Prepare; read by Initialize, the note error log and the shell selection.
        /// </summary>
        private int trainingId;
        private int? previousTrainingId;
        private int? nextTrainingId;
        private Training training;
        private ErgometerDataPlotControl pulsePlot;
        private ErgometerDataPlotControl powerPlot;
        private ErgometerDataPlotControl cadencePlot;
        private ErgometerDataPlotControl speedPlot;
        private TrainingStatTile avgPulseTile;
        private TrainingStatTile avgPowerTile;
        private TrainingStatTile avgCadenceTile;
        private TrainingStatTile avgSpeedTile;
        private bool hasPulseData;
        private bool hasPowerData;
        private bool hasCadenceData;
        private bool hasSpeedData;

        private PlotModel model;
        private ObservableCollection<TrainingStatTile> tiles = new();
        private ObservableCollection<TrainingStatTile> profileTiles = new();
        private PlotModel zonePieModel;
        private ObservableCollection<PulseZoneLegendItem> zoneLegend = new();
        private string loadText;
        private string focusText;
        private bool hasRoute;
        private bool canContinueOnProfile;
        private string continueOnProfileText;
        private IMvxAsyncCommand continueOnProfileCommand;
        private IMvxAsyncCommand exportHrmCommand;
        private IMvxAsyncCommand exportCsvCommand;
        private IMvxAsyncCommand exportTcxCommand;
        private IMvxAsyncCommand exportFitCommand;
        private IMvxAsyncCommand uploadToStravaCommand;
        private IMvxCommand openStravaActivityCommand;
        private Profile routeProfile;
        private IReadOnlyList<TrainingPoint> drivenPoints;
        /// <summary>
        /// Backing field of Notiz; SaveNotiz writes it to Training.Notiz.
        /// </summary>
        private string notiz;
        /// <summary>
        /// True between an edit and the next successful save.
        /// </summary>
        private bool notizDirty;
        /// <summary>
        /// The token source of the newest pending debounced save; cancelled by each new edit and by
        /// SaveNotiz.
        /// </summary>
        private CancellationTokenSource notizSaveCts;
        private IMvxAsyncCommand backCommand;
        private IMvxAsyncCommand previousCommand;
        private IMvxAsyncCommand nextCommand;
    }
}
