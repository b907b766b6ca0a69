/*
 * Runs one training session: it drives a connected ergometer, or a simulator when none is
 * connected, turns each reading into speed, distance, averages and calories, records it in a
 * Training entity and pushes it to plots and bound display properties. Prepare stores the request.
 * Initialize then loads the profile or the continued training, connects through
 * ConnectToErgometerViewModel, builds the plots and starts the display clock and either the poll
 * timer or the simulator. Each poll sends a power target chosen by profile type, gear shifter or
 * PC mode and hands the reply to DataSender, whose SendingData event runs DataSender_SendingData
 * for all per-sample work. PrepareClose stops timers and connections, then saves, discards or
 * trims the training. View settings live in ISettings, and changes to Prefs are saved after a
 * short debounce.
 */
using BrinoLin.Core.Model;
using BrinoLin.Core.Services;
using BrinoLin.Core.Services.Ble;
using BrinoLin.Core.Services.Strava;
using BrinoLin.Model;
using BrinoLin.Model.Services;
using BrinoLin.Selections;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using OxyPlot;
using System.ComponentModel;
using System.Diagnostics;
using System.Timers;

namespace BrinoLin.Core.ViewModels
{
	/// <summary>
	/// Receives its FreiesTrainingRequest through Prepare before Initialize runs. Request holds
	/// either a profile id with an optional start distance, or the id of a stored training to
	/// continue.
	/// </summary>
	public class FreiesTrainingWindowViewModel : MvxViewModel<FreiesTrainingRequest>
	{
		/// <summary>
		/// Assigns none of the get-only services, so an instance built this way has no Prefs,
		/// Context, ergometer or plot control. Only subclasses can call it.
		/// </summary>
		protected FreiesTrainingWindowViewModel() { }
		public Profile? Profile { get; private set; }
		private ProfileLookup? profileLookup;
		/// <summary>
		/// Caches one ProfileLookup per Profile instance and rebuilds it when Profile is replaced.
		/// The null-forgiving Profile! means it may only be read while a profile is set; every
		/// reader in this class first checks the profile type.
		/// </summary>
		private ProfileLookup ProfileLookup
			=> (profileLookup?.Profile == Profile)
			   ? profileLookup!
			   : (profileLookup = new ProfileLookup(Profile!));
		public override void Prepare(FreiesTrainingRequest parameter)
		{
			Request = parameter;
		}
		/// <summary>
		/// Prepare assigns this before Initialize reads it, which is why it can start as null!.
		/// </summary>
		private FreiesTrainingRequest Request = null!;
		/// <summary>
		/// The stored duration of a continued training, in seconds. It is added to the wall-clock
		/// time so that new samples continue after the old ones instead of starting at zero.
		/// </summary>
		private TimeSpan durationOffset;
		/// <summary>
		/// Set once the position passes the profile length. For time-based profiles this happens in
		/// RecordTrainingPoint, and for topographic profiles also in DataSender_SendingData.
		/// Nothing in this class clears it again.
		/// </summary>
		private bool profileFinished;
		/// <summary>
		/// Only a finished topographic profile stops distance counting and point recording. A
		/// finished power or pulse profile keeps recording as free riding.
		/// </summary>
		private bool TopographicProfileFinished => profileFinished && Profile?.ProfileType == ProfileType.Topographic;
		public const int ValueBarScaleMinPercent = 50;
		public const int ValueBarScaleMaxPercent = 300;
		public const int ValueBarScaleStepPercent = 5;
		public const int PulseHeightMinPercent = 30;
		public const int PulseHeightMaxPercent = 80;
		public int ValueBarScalePercent
		{
			// Falls back to 100 % when no settings exist and clamps stored values, so an
			// out-of-range saved value still displays within 50 to 300 %.
			get => Math.Clamp(Settings?.ValueBarScalePercent ?? 100, ValueBarScaleMinPercent, ValueBarScaleMaxPercent);
			set
			{
				// The value is clamped before the equality test, so a request beyond a limit at
				// that limit changes nothing and raises nothing. For example, 300 plus one step
				// asks for 305, which clamps back to 300.
				value = Math.Clamp(value, ValueBarScaleMinPercent, ValueBarScaleMaxPercent);
				if (value == ValueBarScalePercent) return;
				Settings!.ValueBarScalePercent = value;
				RaisePropertyChanged(nameof(ValueBarScalePercent));
				// ValueBarScale is derived from the percentage, so it must be re-raised too, or
				// bindings to the factor would keep the old value.
				RaisePropertyChanged(nameof(ValueBarScale));
			}
		}
		// Persisted alongside the scale percentage: whether the average (true) or the
		// instantaneous values (false) are shown.
		public bool ShowAverageValues
		{
			get => Settings?.ShowAverageValues ?? true;
			set
			{
				if (value == ShowAverageValues) return;
				Settings!.ShowAverageValues = value;
				RaisePropertyChanged(nameof(ShowAverageValues));
			}
		}
		// Persisted alongside the settings and clamped so the pulse strip
		// cannot outgrow the strip above it.
		public int PulseHeightPercent
		{
			get => Math.Clamp(Settings?.LivePulseHeightPercent ?? 60, PulseHeightMinPercent, PulseHeightMaxPercent);
			set
			{
				value = Math.Clamp(value, PulseHeightMinPercent, PulseHeightMaxPercent);
				if (value == PulseHeightPercent) return;
				Settings!.LivePulseHeightPercent = value;
				RaisePropertyChanged(nameof(PulseHeightPercent));
			}
		}
		public double ValueBarScale => ValueBarScalePercent / 100.0;
		/// <summary>
		/// Each step is 5 %. Two steps down from 100 give 90, and the setter's clamp stops the
		/// value at 50 or 300.
		/// </summary>
		public void ChangeValueBarScale(int steps) => ValueBarScalePercent += steps * ValueBarScaleStepPercent;
		private bool isSettingsPanelOpen;
		public bool IsSettingsPanelOpen
		{
			get => isSettingsPanelOpen;
			// SetProperty returns true only on an actual change, so only a real opening closes the
			// help overlay. Closing the panel leaves help alone.
			set { if (SetProperty(ref isSettingsPanelOpen, value) && value) IsHelpOpen = false; }
		}
		public void ToggleSettingsPanel() => IsSettingsPanelOpen = !IsSettingsPanelOpen;
		private bool isHelpOpen;
		public bool IsHelpOpen
		{
			get => isHelpOpen;
			set
			{
				// The help list is rebuilt each time it opens, so it reflects the current profile,
				// gear shifter and PC mode. Opening help also closes the settings panel. That
				// setter, called with false, does not touch help again, so the two never loop.
				if (value)
				{
					HotkeyHelpEntries = BuildHotkeyHelp();
					IsSettingsPanelOpen = false;
				}
				SetProperty(ref isHelpOpen, value);
			}
		}
		public void ToggleHelp() => IsHelpOpen = !IsHelpOpen;
		// The displays of the window that the display keys (ToggleCountDown to TogglePower) have hidden.
		private readonly HashSet<TrainingHotkey> hiddenDisplays = new();
		public IReadOnlyCollection<TrainingHotkey> HiddenDisplays => hiddenDisplays;
		private IReadOnlyList<HotkeyHelpEntry> hotkeyHelpEntries = Array.Empty<HotkeyHelpEntry>();
		public IReadOnlyList<HotkeyHelpEntry> HotkeyHelpEntries
		{
			get => hotkeyHelpEntries;
			private set => SetProperty(ref hotkeyHelpEntries, value);
		}
		// Which help text the help shows for the topographic zoom keys.
		protected virtual string TopographicZoomHelpKey => "HelpMapZoom";
		/// <summary>
		/// Builds the key reference in display order. The same NumPad keys mean different things by
		/// profile type: 1/2/3 zoom the map on a topographic profile but change intensity on other
		/// profiles. 4/6 zoom the height profile or the timeline. Free training gets neither a
		/// 1/2/3 nor a NumPad 5 row.
		/// </summary>
		private IReadOnlyList<HotkeyHelpEntry> BuildHotkeyHelp()
		{
			var entries = new List<HotkeyHelpEntry>();
			void Add(string keys, string descriptionKey) => entries.Add(new HotkeyHelpEntry(keys, TextSource.GetText(descriptionKey)));
			if (Profile != null)
			{
				if (IsTopographicProfile)
				{
					Add("NumPad 1 / 2 / 3", TopographicZoomHelpKey);
					Add("NumPad 4 / 6", "HelpProfileZoom");
					Add("NumPad 5", "HelpProfileMarkers");
				}
				else
				{
					Add("NumPad 1 / 2 / 3", "HelpIntensity");
				}
			}
			if (!IsTopographicProfile)
			{
				Add("NumPad 4 / 6", "HelpTimeZoom");
				if (Profile != null) Add("NumPad 5", "HelpShowWholeProfile");
			}
			if (CanUseGearshifter)
			{
				Add("NumPad 0", "HelpGearshifter");
				Add("NumPad + / NumPad -", Prefs.UseOnlyPCMode ? "HelpGearUpDownPc" : "HelpGearUpDown");
				if (AutomaticGearShifterAllowed) Add("NumPad 9", "HelpAutomatic");
			}
			else if (Prefs.UseOnlyPCMode)
			{
				Add("NumPad + / NumPad -", "HelpPowerUpDown");
			}
			Add("NumPad 7", "HelpStop");
			Add("NumPad * / NumPad /", "HelpValueBar");
			// The Ctrl+wheel key label is itself a localized text, so this row bypasses the Add
			// helper, which takes a literal key string.
			entries.Add(new HotkeyHelpEntry(TextSource.GetText("HelpKeyCtrlWheel"), TextSource.GetText("HelpValueBar")));
			Add("NumPad ,", "HelpSettings");
			Add("F1", "HelpToggle");
			Add("Esc", "HelpEsc");
			return entries;
		}
		private void Prefs_PropertyChanged(object? sender, PropertyChangedEventArgs e) => SchedulePrefsSave();
		private CancellationTokenSource? prefsSaveCts;
		/// <summary>
		/// Debounces saves: every Prefs change cancels the pending 500 ms delay and starts a new
		/// one, so three changes within 300 ms lead to one save 500 ms after the last. The
		/// continuation runs on the thread pool and also runs for a cancelled delay, where
		/// IsCanceled makes it skip the save.
		/// </summary>
		private void SchedulePrefsSave()
		{
			prefsSaveCts?.Cancel();
			prefsSaveCts = new CancellationTokenSource();
			var token = prefsSaveCts.Token;
			Task.Delay(500, token).ContinueWith(t =>
			{
				if (!t.IsCanceled) SavePrefs();
			}, TaskScheduler.Default);
		}
		/// <summary>
		/// Failures are only logged, because this runs from a background continuation and from
		/// PrepareClose, and neither should stop on a save error.
		/// </summary>
		private void SavePrefs()
		{
			try { Prefs.SaveChanges(); }
			catch (Exception ex) { Mvx.IoCProvider.Resolve<ILogger<FreiesTrainingWindowViewModel>>().LogError(ex, "Einstellungen konnten nicht gespeichert werden"); }
		}
		// Usable on profile trainings too:  handing the wheel over means the resulting power is applied
		// directly to the ergometer, ignoring the profile target (which still feeds the profile curve).
		public bool CanUseGearshifter => Profile?.ProfileType != ProfileType.PowbrinoLinled && Profile?.ProfileType != ProfileType.PulseControlled;
		/// <summary>
		/// The gear shifter always shows its computed target. Power and pulse profiles show theirs
		/// only until the profile is finished.
		/// </summary>
		public bool ShowTargetPower => UseGearshifter || (!profileFinished && (Profile?.ProfileType == ProfileType.PowbrinoLinled || Profile?.ProfileType == ProfileType.PulseControlled));
		public bool ShowTargetPulse => !profileFinished && Profile?.ProfileType == ProfileType.PulseControlled;
		private bool useGearshifter;
		public bool UseGearshifter
		{
			get => useGearshifter;
			set
			{
				// A power or pulse profile forces the value to false, because there the profile
				// owns the power. While the gear shifter drives the power, the simulator's manual
				// power slider is disabled.
				value &= CanUseGearshifter;
				if (!SetProperty(ref useGearshifter, value)) return;
				if (SimulatorViewModel != null) SimulatorViewModel.PowerSliderEnabled = !value;
				RaisePropertyChanged(nameof(CanChangeAutomaticGearShifter));
				RaisePropertyChanged(nameof(ShowTargetPower));
				LogTrainingMode();
			}
		}
		private bool automaticGearShifter;
		public bool AutomaticGearShifter
		{
			get => automaticGearShifter;
			set
			{
				if (!SetProperty(ref automaticGearShifter, value)) return;
				// Written to Prefs so that the next session's Initialize starts with the same
				// choice.
				Prefs.AutomaticGearShift = value;
			}
		}
		/// <summary>
		/// Automatic shifting needs a profile. In free training it stays off, and
		/// AutomaticHintVisible shows a hint instead.
		/// </summary>
		private bool AutomaticGearShifterAllowed => Profile != null;
		public bool CanChangeAutomaticGearShifter => AutomaticGearShifterAllowed && UseGearshifter;
		public bool AutomaticHintVisible => !AutomaticGearShifterAllowed;
		/// <summary>
		/// Gear 1 is the starting gear; Initialize resets it for each session. ShiftGear moves it
		/// up or down one at a time.
		/// </summary>
		private int SelectedGear { get; set; } = 1;
		private ErgometerDataPlotControl? ProfileMetricsPlotControl;
		private ErgometerDataPlotControl? PowerCadencePlotControl;
		private ErgometerDataPlotControl? ProfileZoomPlotControl;
		/// <summary>
		/// Assigned in Initialize. It stays null when Initialize returns early, which PrepareClose
		/// checks before touching connections or data.
		/// </summary>
		private Training Training = null!;
		/// <summary>
		/// Ids of points and recovery pulses that already existed when a training was continued. If
		/// the user declines saving, PrepareClose removes only entries outside these sets.
		/// </summary>
		private HashSet<int> existingTrainingPointIds = new HashSet<int>();
		private HashSet<int> existingRecoveryPulseIds = new HashSet<int>();
		/// <summary>
		/// Seconds pedalled with cadence above zero. Divided by 60, this is the minute position on
		/// power and pulse profiles, so pauses do not advance the profile.
		/// </summary>
		private decimal profileSeconds;
		/// <summary>
		/// Speed in metres per second. It is multiplied by elapsed seconds to add distance and fed
		/// back into the next speed calculation.
		/// </summary>
		private decimal lastSpeed;
		private decimal distanceMeters;
		private decimal lastPointSeconds;
		/// <summary>
		/// Unrounded calorie sum. Training.Calories holds its rounded value, so fractions from
		/// one-second samples are not lost.
		/// </summary>
		private decimal caloriesAccumulator;
		/// <summary>
		/// Start position on a topographic path. The live position is distance ridden plus this
		/// offset.
		/// </summary>
		private decimal topoStartOffsetMeters;
		private TimeSpan lastWallClockTime;
		/// <summary>
		/// lastWallClockTime is the wall time of the previous sample. runningTime adds only the
		/// intervals in which the rider was moving.
		/// </summary>
		private TimeSpan runningTime;
		/// <summary>
		/// pendingGearPower is the ramped gear power that the next poll sends. lastSentGearPower is
		/// the base for the ramp limit.
		/// </summary>
		private int? pendingGearPower;
		private int? lastSentGearPower;
		private DateTime Started;
		private bool cancelled;
		/// <summary>
		/// Builds the ANT launcher first because the ergometer factory needs it. A default
		/// all-metrics plot is created here; for non-topographic sessions Initialize replaces it
		/// with the pulse plot.
		/// </summary>
		public FreiesTrainingWindowViewModel(
			IMvxNavigationService navigation,
			EcContext context,
			BrinoLinApplication app,
			IErgometerFactory ergometerFactory,
			Prefs prefs,
			IDialogService dialogService,
			ImageService imageService,
			IMvxMainThreadAsyncDispatcher mainThreadDispatcher,
			ISettings settings,
			StravaUploadFlow stravaUploadFlow)
		{
			StravaUploadFlow = stravaUploadFlow;
			Navigation = navigation;
			Context = context;
			App = app;
			Prefs = prefs;
			Settings = settings;
			MainThreadDispatcher = mainThreadDispatcher;
			AntInterface = new AntInterfaceLauncher(Prefs, Mvx.IoCProvider!.Resolve<ILogger<AntInterfaceLauncher>>());
			// Configured means both enabled and ready. Whether it is actually connected is read
			// live through AntInterfaceConnected.
			AntInterfaceConfigured = Prefs.AntInterfaceEnabled && Prefs.AntInterfaceReady;
			(Ergometer, ActiveDevice) = ergometerFactory.Create(AntInterface);
			DialogService = dialogService;
			ImageService = imageService;
			PlotControl = new ErgometerDataPlotControl(app.Skin, app.ConnectedUser, false, false, 1, LiveMetrics.All);
			Model = PlotControl.Model;
		}
		/// <summary>
		/// The single channel for readings: both the poll path and the simulator send into it, and
		/// Initialize subscribes DataSender_SendingData to it.
		/// </summary>
		private DataSender DataSender { get; } = new DataSender();
		private IMvxNavigationService Navigation { get; }
		private ISettings Settings { get; }
		private StravaUploadFlow StravaUploadFlow { get; }
		private IMvxMainThreadAsyncDispatcher MainThreadDispatcher { get; }
		private AntInterfaceLauncher AntInterface { get; }
		private EcContext Context { get; }
		private BrinoLinApplication App { get; }
		private Device ActiveDevice { get; }
		private Ec2.IErgometer Ergometer { get; }
		public Prefs Prefs { get; }
		private IDialogService DialogService { get; }
		public virtual ImageService ImageService { get; }
		// The ergometer's power range when it announces one, otherwise the device data
		// (serial/ANT) or a fixed fallback up to 400 W.
		private (int Min, int Max, int Increment) EffectivePowerRange(int fallbackMin) =>
			Ergometer.PowerRange is { } range
				? (range.Min, range.Max, range.Increment)
				: (ActiveDevice?.ConnectionType == DeviceConnectionType.Seriell || ActiveDevice?.ConnectionType == DeviceConnectionType.AntFec
					? (fallbackMin == 0 ? 0 : ActiveDevice.PowerMin, ActiveDevice.PowerMax, ActiveDevice.PowerStep)
					: (fallbackMin, 400, 5));
		protected virtual ErgometerDataPlotControl PlotControl { get; set; }
		// Widens or narrows the visible timeline, snapping to the next bigger/smaller fixed step so the
		// curve and the live strip always show the same window.
		private static readonly double[] LiveTimeWindowSteps = { 2, 5, 10, 20, 30, 60 };
		/// <summary>
		/// Step examples: at a 10 min window, zooming in picks 5 and zooming out picks 20. With a
		/// 45 min profile and a 30 min window, zooming out picks 45, the smallest of 45 and 60. The
		/// 0.01 tolerance keeps the current width from being picked again because of floating-point
		/// error. At either end there is no candidate and nothing changes.
		/// </summary>
		private void ZoomLiveTimeWindow(bool zoomIn)
		{
			if (PowerCadencePlotControl == null) return;
			var width = PlotControl.TimeWindowMinutes;
			var wholeProfile = PlotControl.WholeProfileMinutes;
			IEnumerable<double> steps = LiveTimeWindowSteps;
			if (wholeProfile is double whole) steps = steps.Append(whole);
			IEnumerable<double> candidates = zoomIn ? steps.Where(s => s < width - 0.01) : steps.Where(s => s > width + 0.01);
			if (!candidates.Any()) return;
			var target = zoomIn ? candidates.Max() : candidates.Min();
			PlotControl.SetTimeWindow(target);
			PowerCadencePlotControl.SetTimeWindow(target);
			// A target equal to the whole-profile length is stored as 0. ApplyLiveTimeWindow then
			// restores the whole-profile view instead of a fixed number of minutes.
			SaveLiveTimeWindow(wholeProfile is { } whole2 && Math.Abs(target - whole2) < 0.01 ? 0 : (int)Math.Round(target));
		}
		// Free training and profile training each keep their own timeline window.
		private void SaveLiveTimeWindow(int minutes)
		{
			if (Profile != null) Settings!.LiveTimeWindowProfileMinutes = minutes;
			else Settings!.LiveTimeWindowFreeMinutes = minutes;
		}
		/// <summary>
		/// A stored 0 in free training leaves both plots at their default window, because there is
		/// no whole profile to show.
		/// </summary>
		private void ApplyLiveTimeWindow()
		{
			if (PowerCadencePlotControl == null) return;
			var minutes = Profile != null ? Settings!.LiveTimeWindowProfileMinutes : Settings!.LiveTimeWindowFreeMinutes;
			if (minutes > 0)
			{
				PlotControl.SetTimeWindow(minutes);
				PowerCadencePlotControl.SetTimeWindow(minutes);
			}
			else if (Profile != null)
			{
				PlotControl.ShowWholeProfile();
				PowerCadencePlotControl.ShowWholeProfile();
			}
		}
		/// <summary>
		/// Both live plots receive the same curve. They must be refreshed together after each
		/// intensity change, or they would disagree.
		/// </summary>
		private void ShowDesiredCurves()
		{
			PlotControl.ShowDesiredCurve(Profile);
			PowerCadencePlotControl?.ShowDesiredCurve(Profile);
		}
		public ITopographicMapView? MapView { get; private set; }
		/// <summary>
		/// The track and position are drawn only if the profile is already known to be topographic
		/// when the view attaches. Later positions arrive through UpdateTopographicLiveViews.
		/// </summary>
		public void AttachMapView(ITopographicMapView mapView)
		{
			MapView = mapView;
			if (IsTopographicProfile)
			{
				MapView.ShowTrack(Profile!);
				MapView.UpdateCurrentPosition((double)ProfilePositionMeters);
			}
		}
		protected virtual void TopographicZoomIn() => MapView?.ZoomIn();
		protected virtual void TopographicZoomReset() => MapView?.ResetZoom();
		protected virtual void TopographicZoomOut() => MapView?.ZoomOut();
		/// <summary>
		/// Zoom widths in metres for the height-profile zoom plot. The stored index is clamped, so
		/// a stale saved index still selects a valid step: index 2 gives 1000 m.
		/// </summary>
		private static readonly double[] ZoomRangeSteps = { 200, 500, 1000, 2000, 5000, 10000, 20000, 50000 };
		private int ZoomRangeIndex
		{
			get => Math.Clamp(Settings?.ProfileZoomRangeIndex ?? 0, 0, ZoomRangeSteps.Length - 1);
			set => Settings!.ProfileZoomRangeIndex = value;
		}
		private double ZoomWindowMeters => ZoomRangeSteps[ZoomRangeIndex];
		// Limits how fast the sent gear power may rise from one poll to the next.
		private const int GearPowerRampWattPerSecond = 80;
		/// <summary>
		/// Drops apply at once, but rises are capped at 80 W per sample. With 150 W sent before and
		/// a raw 300 W, this sends 230 W, then 300 W on the next sample.
		/// </summary>
		private static int RampGearPower(int rawPower, int previousSentPower)
		{
			if (rawPower <= previousSentPower) return rawPower;
			return Math.Min(rawPower, previousSentPower + GearPowerRampWattPerSecond);
		}
		/// <summary>
		/// Returns true only when the user has no positive FTP and the profile is relative and of
		/// type PowbrinoLinled. When a training is continued, the profile id is read from that
		/// stored training. A null FTP fails the "is &gt; 0" pattern.
		/// </summary>
		private async Task<bool> ProfileNeedsFtpAsync()
		{
			if (App.ConnectedUser.Ftp is > 0) return false;
			var profileId = Request.ProfileId ?? (Request.ContinueTrainingId is int continueTrainingId
				? (await Context.Training.Where(x => x.Id == continueTrainingId).Select(x => x.Profile_id).FirstOrDefaultAsync())
				: null);
			if (profileId == null) return false;
			return await Context.Profile.AnyAsync(x => x.Id == profileId && x.IsRelative && x.ProfileType == ProfileType.PowbrinoLinled);
		}
		/// <summary>
		/// Each early return sets cancelled, so ViewAppeared closes the window. The order matters:
		/// the pulse device is resolved before ANT starts and before the connection request, and
		/// the profile is loaded before the plots, targets and simulator depend on it.
		/// </summary>
		public override async Task Initialize()
		{
			if (await ProfileNeedsFtpAsync())
			{
				DialogService.Info(TextSource.GetText("ProfileNeedsFtpMessage"));
				cancelled = true;
				return;
			}
			App.FreiesTrainingRunning = true;
			var activePulsmesser = await GetActivePulsmesserDeviceAsync();
			activePulsmesserDevice = activePulsmesser;
			AntInterface.Start(ActiveDevice, activePulsmesserDevice);
			var connectRequest = new ErgometerConnectionRequest(Ergometer)
			{
				Port = ActiveDevice.SerialPort,
				KnownBaudRate = ActiveDevice.SerialBaudRate,
				BleAddress = ActiveDevice.BleAddressForConnection,
				BleDeviceName = ActiveDevice.BleDeviceName,
				ErgometerName = ActiveDevice.Name,
				PulsmesserName = activePulsmesserDevice?.Name,
				PulsmesserConnectionType = activePulsmesserDevice?.ConnectionType,
				PulsmesserBleAddress = activePulsmesserDevice?.BleAddressForConnection,
				AntInterface = AntInterface
			};
			await Navigation.Navigate<ConnectToErgometerViewModel, ErgometerConnectionRequest>(connectRequest);
			// A baud rate found while connecting is written to the device in memory and, through
			// ExecuteUpdateAsync, straight to the database. This happens before the cancel check,
			// so it is kept even if the user then cancels.
			if (connectRequest.ConnectedBaudRate is int baudRate && baudRate != ActiveDevice.SerialBaudRate)
			{
				var deviceId = ActiveDevice.Id;
				ActiveDevice.SerialBaudRate = baudRate;
				await Context.Device.Where(x => x.Id == deviceId)
					.ExecuteUpdateAsync(x => x.SetProperty(d => d.SerialBaudRate, baudRate));
			}
			if (connectRequest.Cancelled)
			{
				cancelled = true;
				App.FreiesTrainingRunning = false;
				AntInterface.Stop();
				return;
			}
			// A BLE heart-rate sensor is read through the connected object. An ANT HRM pushes
			// values through the telemetry event. externalPulseConfigured is true only when the
			// source actually came up; an ANT HRM needs confirmation. Without it, stale detection
			// would zero the pulse for a sensor that never delivered.
			if (activePulsmesserDevice?.ConnectionType == DeviceConnectionType.BleHrs)
			{
				pulsMesser = connectRequest.ConnectedPulsmesser;
			}
			else if (activePulsmesserDevice?.ConnectionType == DeviceConnectionType.AntHrm)
			{
				antHrmPulse = 0;
				AntInterface.HrTelemetryReceived += OnHrTelemetry;
			}
			externalPulseConfigured = pulsMesser != null || (activePulsmesserDevice?.ConnectionType == DeviceConnectionType.AntHrm && connectRequest.PulsmesserAntHrmConfirmed);
			Started = DateTime.Now;
			SelectedGear = 1;
			// Continuing restores distance, duration, clock and calories from the stored training,
			// so new samples carry on from them. Setting sessionRecordingStarted stops the first
			// movement from resetting distance and running time to zero.
			if (Request.ContinueTrainingId is int trainingId)
			{
				Training = await Context.Training
					.Include(x => x.TrainingPoints)
					.Include(x => x.RecoveryPulses)
					.Include(x => x.Profile)
					.FirstAsync(x => x.Id == trainingId);
				existingTrainingPointIds = Training.TrainingPoints.Select(x => x.Id).ToHashSet();
				existingRecoveryPulseIds = Training.RecoveryPulses.Select(x => x.Id).ToHashSet();
				Profile = Training.Profile;
				var lastTrainingPoint = Training.TrainingPoints.OrderBy(x => x.Time).LastOrDefault();
				distanceMeters = lastTrainingPoint?.Distance ?? 0;
				sessionRecordingStarted = true;
				durationOffset = TimeSpan.FromSeconds(Training.Duration);
				lastWallClockTime = durationOffset;
				runningTime = durationOffset;
				displayTime = durationOffset;
				lastPointSeconds = lastTrainingPoint?.Time ?? 0;
				caloriesAccumulator = Training.Calories;
			}
			else
			{
				if (Request.ProfileId is int profileId)
				{
					Profile = await Context.Profile.FirstAsync(x => x.Id == profileId);
				}
				// The new training is added to the context at once. RecordTrainingPoint then saves
				// it periodically while riding.
				Training = new Training
				{
					Description = TrainingDescription(),
					Start = Started,
					User_id = App.ConnectedUser.Id,
					MaxPulseAtRecording = App.ConnectedUser.MaxPulse ?? App.ConnectedUser.MaxPulseCalculated,
					RestingPulseAtRecording = App.ConnectedUser.RestingPulse,
					FtpAtRecording = App.ConnectedUser.Ftp,
					ErgometerType = Prefs.ErgoType,
					EfficiencyFactor = (decimal)Prefs.EfficiencyFactor,
					ProfileType = Profile == null ? null : (string)Profile.ProfileType,
					Profile_id = Profile?.Id,
					TrainingPoints = new List<TrainingPoint>(),
					RecoveryPulses = new List<RecoveryPulse>()
				};
				Context.Add(Training);
				if (Request.StartDistanceMeters is decimal start)
				{
					// Negative starts become 0, values are rounded to 2 decimals and capped at the
					// profile length. For example, 250.456 on a 10000 m path gives 250.46, and
					// 12000 gives 10000.
					topoStartOffsetMeters = Math.Min(Math.Round(Math.Max(start, 0), 2), Profile?.Length ?? start);
				}
			}
			// Non-topographic sessions get a pulse plot and a power/cadence plot with equal fixed
			// margins so their time axes line up. Topographic sessions keep the constructor's
			// plot, which receives the position updates.
			if (Profile?.ProfileType != ProfileType.Topographic)
			{
				PlotControl = new ErgometerDataPlotControl(App.Skin, App.ConnectedUser, false, false, 1, LiveMetrics.Pulse);
				PowerCadencePlotControl = new ErgometerDataPlotControl(App.Skin, App.ConnectedUser, false, false, 1, LiveMetrics.PowerCadence);
				const double LivePlotMargin = 60d;
				PlotControl.SetFixedPlotMargins(LivePlotMargin, LivePlotMargin);
				PowerCadencePlotControl.SetFixedPlotMargins(LivePlotMargin, LivePlotMargin);
				Model = PlotControl.Model;
				PowerCadenceModel = PowerCadencePlotControl.Model;
			}
			if (Profile != null)
			{
				ShowDesiredCurves();
				if (Profile.ProfileType == ProfileType.PulseControlled)
				{
					pulseProfileControl = new PulseProfileControl(App.ConnectedUser.StartingPower);
				}
				if (Profile.ProfileType == ProfileType.Topographic)
				{
					if (TopographicMetricsCurveVisible)
					{
						ProfileMetricsPlotControl = new ErgometerDataPlotControl(App.Skin, App.ConnectedUser, false, false, 1, LiveMetrics.All);
					}
					ProfileZoomPlotControl = new ErgometerDataPlotControl(App.Skin, App.ConnectedUser, false, false, 0.01, LiveMetrics.All);
					ProfileZoomPlotControl.ShowDesiredCurve(Profile);
					// ProfileMetricsModel stays null when the metrics curve is hidden, so bindings
					// see no model.
					ProfileMetricsModel = ProfileMetricsPlotControl?.Model;
					ProfileZoomModel = ProfileZoomPlotControl.Model;
				}
			}
			LogTrainingMode();
			// Replays stored points of a continued training into the plots, in time order, so the
			// history shows before new samples arrive.
			if (Training.TrainingPoints.Count > 0)
			{
				var topographic = Profile?.ProfileType == ProfileType.Topographic;
				foreach (var point in Training.TrainingPoints.OrderBy(x => x.Time))
				{
					if (topographic)
					{
						ProfileMetricsPlotControl?.AddErgoDataPoints((double)point.Time, point.Cadence, point.ActualPower, point.ActualPulse);
					}
					else
					{
						PlotControl.AddErgoDataPoints((double)point.Time, point.Cadence, point.ActualPower, point.ActualPulse);
						PowerCadencePlotControl!.AddErgoDataPoints((double)point.Time, point.Cadence, point.ActualPower, point.ActualPulse);
					}
				}
				if (topographic)
				{
					var positionMeters = (double)ProfilePositionMeters;
					PlotControl.UpdateTopographicPosition(positionMeters);
					ProfileZoomPlotControl!.UpdateTopographicZoomWindow(positionMeters, ZoomWindowMeters);
				}
			}
			ApplyLiveTimeWindow();
			// The field is assigned directly, bypassing the setter, so restoring the preference
			// does not write it back to Prefs.
			automaticGearShifter = AutomaticGearShifterAllowed && Prefs.AutomaticGearShift;
			Prefs.PropertyChanged += Prefs_PropertyChanged;
			// Bindings may have read these before the profile was known, so they are refreshed
			// once the session state is final.
			foreach (var property in new[] { nameof(CanUseGearshifter), nameof(CanChangeAutomaticGearShifter), nameof(AutomaticHintVisible), nameof(AutomaticGearShifter), nameof(ShowTargetPower), nameof(ShowTargetPulse) })
				RaisePropertyChanged(property);
			DataSender.SendingData += DataSender_SendingData;
			StartDisplayClock();
			// With a live connection the poll timer produces samples. Otherwise the simulator
			// sends into the same DataSender, with a minimum of 25 W as fallback.
			if (Ergometer.Connected)
			{
				StartErgometerPolling();
			}
			else
			{
				var (simulatorPowerMin, simulatorPowerMax, simulatorPowerStep) = EffectivePowerRange(25);
				SimulatorViewModel = new ErgometerSimulatorViewModel(MainThreadDispatcher)
				{
					PowerMin = simulatorPowerMin,
					PowerMax = simulatorPowerMax,
					PowerStep = simulatorPowerStep
				};
				SimulatorViewModel.Prepare(DataSender);
				await SimulatorViewModel.Initialize();
				// On power and pulse profiles the profile sets the power, so the slider is locked.
				// The pulse profile starts from the user's starting power when one is set.
				if (Profile?.ProfileType == ProfileType.PowbrinoLinled)
				{
					SimulatorViewModel.PowerSliderEnabled = false;
					SimulatorViewModel.Power = (int)Profile.GivenPowerAt(0, App.ConnectedUser);
				}
				else if (Profile?.ProfileType == ProfileType.PulseControlled)
				{
					SimulatorViewModel.PowerSliderEnabled = false;
					SimulatorViewModel.Power = App.ConnectedUser.StartingPower ?? SimulatorViewModel.Power;
				}
				// A real external pulse source replaces the simulated pulse, so its slider is
				// locked.
				if (pulsMesser != null || (activePulsmesserDevice?.ConnectionType == DeviceConnectionType.AntHrm && connectRequest.PulsmesserAntHrmConfirmed))
				{
					SimulatorViewModel.PulseSliderEnabled = false;
				}
				ShowSimulator = true;
			}
		}
		/// <summary>
		/// The last argument reports whether this session imposes a target power: any power or
		/// pulse profile, the gear shifter or PC mode. Otherwise the ergometer sets its resistance
		/// itself.
		/// </summary>
		private void LogTrainingMode()
		{
			Logger.LogInformation(
				"Trainingsmodus: Profil {ProfileType}, Gangschaltung {Gearshifter}, nur PC-Modus {PcMode}, Ergometer {Ergometer} - Zielleistung {Target}.",
				Profile?.ProfileType.ToString() ?? "keins (Freies Training)",
				UseGearshifter ? "an" : "aus",
				Prefs.UseOnlyPCMode ? "an" : "aus",
				Ergometer?.GetType().Name ?? "keins",
				Profile?.ProfileType == ProfileType.PowbrinoLinled || Profile?.ProfileType == ProfileType.PulseControlled || UseGearshifter || Prefs.UseOnlyPCMode ? "wird vorgegeben" : "wird NICHT vorgegeben (Ergometer bestimmt den Widerstand selbst)");
		}
		// ANT HRM pulse telemetry handed over by the central interface; the value is read
		// (and aged) together with the timestamp.
		private void OnHrTelemetry(int bpm)
		{
			antHrmPulse = bpm;
			Interlocked.Exchange(ref antHrmPulseTimestamp, Stopwatch.GetTimestamp());
		}
		// Every reading carries its arrival time (BLE) or gets a timestamp on arrival (ANT), so a
		// dropped link shows up as missing data: the values themselves decide whether they are fresh.
		private BlePulsmesser? pulsMesser;
		private int antHrmPulse;
		private long antHrmPulseTimestamp;
		private static readonly TimeSpan PulseStaleAfter = TimeSpan.FromSeconds(5);
		/// <summary>
		/// A BLE sensor counts as alive only with a known DataAge of at most 5 s; a null age counts
		/// as dead. For ANT, a reading from 6 s ago makes this false.
		/// </summary>
		private bool ExternalPulseAlive()
		{
			if (pulsMesser is { } pulsmesser) return pulsmesser.DataAge is { } age && age <= PulseStaleAfter;
			var timestamp = Interlocked.Read(ref antHrmPulseTimestamp);
			return timestamp != 0 && Stopwatch.GetElapsedTime(timestamp) <= PulseStaleAfter;
		}
		private Device? activePulsmesserDevice;
		private bool externalPulseConfigured;
		private bool pulseLost;
		private const double PulseReconnectPauseMs = 10000;
		private double nextPulseReconnectMs;
		/// <summary>
		/// The warning and recovery messages are logged only on state changes. Reconnects are
		/// attempted only for a BLE sensor, one at a time and at most every 10 s of poll-clock
		/// time. If the sensor is lost at 20 s, one attempt starts and the next may start at 30 s.
		/// </summary>
		private void UpdatePulseSource(bool lost)
		{
			if (lost != pulseLost)
			{
				pulseLost = lost;
				if (lost) Logger.LogWarning("Pulsmesser liefert keine Werte mehr (Puls 0), versuche neu zu verbinden."); else Logger.LogInformation("Pulsmesser liefert wieder Werte.");
			}
			if (!lost || pulsMesser == null || !pulseReconnectTask.IsCompleted) return;
			var now = pollClock.Elapsed.TotalMilliseconds;
			if (now < nextPulseReconnectMs) return;
			nextPulseReconnectMs = now + PulseReconnectPauseMs;
			var address = activePulsmesserDevice?.BleAddressForConnection;
			var pulsmesser = pulsMesser;
			var scanner = Mvx.IoCProvider.Resolve<IBleHrsScanner>();
			var token = pulseReconnectCts.Token;
			// The reconnect runs on the thread pool with the shared token. PrepareClose cancels
			// that token, and the resulting cancellation exception is swallowed here.
			pulseReconnectTask = Task.Run(async () =>
			{
				try { await pulsmesser.EstablishConnectionWithRetryAsync(address, scanner, token); } catch (OperationCanceledException) { }
			});
		}
		private CancellationTokenSource pulseReconnectCts = new CancellationTokenSource();
		private Task pulseReconnectTask = Task.CompletedTask;
		/// <summary>
		/// An id of 0 or less means no pulse sensor is selected. A device with that id but a
		/// different role is ignored.
		/// </summary>
		private async Task<Device?> GetActivePulsmesserDeviceAsync()
		{
			if (Prefs.ActivePulsmesserDeviceId <= 0) return null;
			return await Context.Device.FirstOrDefaultAsync(x => x.Id == Prefs.ActivePulsmesserDeviceId
				&& x.Rolle == DeviceRole.Pulsmesser);
		}
		/// <summary>
		/// The fixed description stored with the training. Any profile type other than power or
		/// pulse gets the topographic label.
		/// </summary>
		private string TrainingDescription()
		{
			if (Profile == null) return "Freies Training";
			if (Profile.ProfileType == ProfileType.PowbrinoLinled) return "Leistungsprofil (" + Profile.Name + ")";
			if (Profile.ProfileType == ProfileType.PulseControlled) return "Pulsprofil (" + Profile.Name + ")";
			return "Topographisches Profil (" + Profile.Name + ")";
		}
		public bool IsTopographicProfile => Profile?.ProfileType == ProfileType.Topographic;
		protected virtual bool TopographicMetricsCurveVisible => true;
		protected double CurrentPositionMeters => (double)ProfilePositionMeters;
		private decimal ProfilePositionMeters => distanceMeters + topoStartOffsetMeters;
		protected virtual void UpdateTopographicLiveViews(double positionMeters) => MapView?.UpdateCurrentPosition(positionMeters);
		private ErgometerSimulatorViewModel simulatorViewModel;
		public ErgometerSimulatorViewModel SimulatorViewModel { get => simulatorViewModel; private set => SetProperty(ref simulatorViewModel, value); }
		private bool showSimulator;
		public bool ShowSimulator { get => showSimulator; private set => SetProperty(ref showSimulator, value); }
		/// <summary>
		/// Initialize only sets cancelled; the window closes here once the view has appeared.
		/// </summary>
		public override void ViewAppeared()
		{
			base.ViewAppeared();
			if (cancelled) Navigation.Close(this);
		}
		/// <summary>
		/// The poll timer does not auto-reset. It is restarted only after a poll finishes, so polls
		/// never overlap.
		/// </summary>
		private System.Timers.Timer? ergometerPollTimer;
		private const double PollIntervalMs = 1000;
		// Delays are measured from the previous scheduled poll, so a slow poll does not push the
		// next one out and the poll rate stays steady.
		private const double MinPollDelayMs = 500;
		private readonly Stopwatch pollClock = Stopwatch.StartNew();
		private double nextPollDueMs;
		// A persistent gap in the stream (e.g. a suspended network link on a wireless ergometer)
		// reconnects the ergometer in the background instead of failing permanently.
		private CancellationTokenSource reconnectCts = new CancellationTokenSource();
		private Task reconnectTask = Task.CompletedTask;
		/// <summary>
		/// Time of the last reply with data. Connection loss is measured from it, and
		/// StartErgometerPolling resets it so connect time does not count as loss.
		/// </summary>
		private long lastValidDataTimestamp = Stopwatch.GetTimestamp();
		private Task pollIoTask = Task.CompletedTask;
		private static readonly TimeSpan DataStaleAfter = TimeSpan.FromSeconds(5);
		// An ergometer that stops answering for this long is a lost connection and gets the same
		// reconnect as a dead network link.
		private static readonly TimeSpan SerialConnectionLostAfter = TimeSpan.FromSeconds(5);
		private void StartErgometerPolling()
		{
			ergometerPollTimer = new System.Timers.Timer { Interval = PollIntervalMs, AutoReset = false };
			nextPollDueMs = pollClock.Elapsed.TotalMilliseconds + PollIntervalMs;
			lastValidDataTimestamp = Stopwatch.GetTimestamp();
			ergometerPollTimer.Elapsed += ErgometerPollTimer_Elapsed;
			ergometerPollTimer.Start();
		}
		/// <summary>
		/// The due time advances on a fixed 1000 ms grid, but never less than 500 ms ahead. Due at
		/// 1000 and done at 1300 gives an interval of 700. Done at 2700, the next grid point 2000
		/// is under 500 ms away, so the due time becomes 3200 and the interval 500.
		/// </summary>
		private void ScheduleNextPoll()
		{
			var now = pollClock.Elapsed.TotalMilliseconds;
			nextPollDueMs += PollIntervalMs;
			if (nextPollDueMs - now < MinPollDelayMs) nextPollDueMs = now + MinPollDelayMs;
			ergometerPollTimer!.Interval = nextPollDueMs - now;
			ergometerPollTimer.Start();
		}
		/// <summary>
		/// The timer fires on a pool thread, so the poll runs on the main thread. The finally block
		/// reschedules even after a failed poll; once the view has disappeared, nothing is
		/// rescheduled.
		/// </summary>
		private void ErgometerPollTimer_Elapsed(object? sender, ElapsedEventArgs e)
		{
			MainThreadDispatcher.ExecuteOnMainThreadAsync(async () =>
			{
				try
				{
					if (!viewDisappeared) await PollErgometerAsync();
				}
				finally
				{
					if (!viewDisappeared) ScheduleNextPoll();
				}
			});
		}
		public bool ErgometerConnectionLost => ergometerConnectionLost;
		private bool ergometerConnectionLost;
		private bool ergometerConnectionRestored;
		private ILogger<FreiesTrainingWindowViewModel>? logger;
		private ILogger<FreiesTrainingWindowViewModel> Logger => logger ??= Mvx.IoCProvider!.Resolve<ILogger<FreiesTrainingWindowViewModel>>();
		/// <summary>
		/// A lost connection freezes the display clock. The next sample's SyncDisplayClock starts
		/// it again.
		/// </summary>
		private void SetErgometerConnectionLost(bool lost)
		{
			if (ergometerConnectionLost == lost) return;
			ergometerConnectionLost = lost;
			RaisePropertyChanged(nameof(ErgometerConnectionLost));
			if (lost) displayClockRunning = false;
		}
		// The workout clock ticks locally between polls so the seconds column advances at a steady
		// rate; it never runs backwards and at most 1.5 s ahead of the last poll.
		private const double DisplayClockIntervalMs = 100;
		private const double DisplayClockMaxAheadMs = 1500;
		private System.Timers.Timer? displayClockTimer;
		private TimeSpan displayBaseTime;
		private double displayBaseMs;
		private bool displayClockRunning;
		public TimeSpan DisplayTime => displayTime;
		private TimeSpan displayTime;
		private void SetDisplayTime(TimeSpan time)
		{
			if (displayTime == time) return;
			displayTime = time;
			RaisePropertyChanged(nameof(DisplayTime));
		}
		/// <summary>
		/// While the clock was running, a poll time below the shown time does not move it back. If
		/// the clock ran to 12.8 s and the poll says 12.5 s, 12.8 stays. A stopped clock takes the
		/// poll value as is.
		/// </summary>
		private void SyncDisplayClock(TimeSpan time, bool running)
		{
			var previous = displayClockRunning;
			displayBaseTime = time;
			displayBaseMs = pollClock.Elapsed.TotalMilliseconds;
			displayClockRunning = running;
			SetDisplayTime(previous && time < displayTime ? displayTime : time);
		}
		private void StartDisplayClock()
		{
			displayClockTimer = new System.Timers.Timer { Interval = DisplayClockIntervalMs, AutoReset = true };
			displayClockTimer.Elapsed += (_, _) => MainThreadDispatcher.ExecuteOnMainThreadAsync(UpdateDisplayClock);
			displayClockTimer.Start();
		}
		/// <summary>
		/// Extrapolates from the last poll, capped at 1.5 s ahead. With a base of 10 s and 2 s
		/// elapsed since, it shows 11.5 s until the next poll.
		/// </summary>
		private void UpdateDisplayClock()
		{
			if (viewDisappeared || !displayClockRunning) return;
			var elapsedMs = Math.Min(pollClock.Elapsed.TotalMilliseconds - displayBaseMs, DisplayClockMaxAheadMs);
			var time = displayBaseTime + TimeSpan.FromMilliseconds(elapsedMs);
			if (time > displayTime) SetDisplayTime(time);
		}
		/// <summary>
		/// Polls are skipped while a reconnect runs. Receive errors count as failed ticks and
		/// become a lost connection once 5 s pass without valid data, or at once if the connection
		/// is already marked lost.
		/// </summary>
		private async Task PollErgometerAsync()
		{
			if (!reconnectTask.IsCompleted) return;
			try
			{
				await HandlePollTickAsync();
			}
			catch (Ec2.ReceiveDataException ex)
			{
				failedPollTicks++;
				var lostFor = Stopwatch.GetElapsedTime(lastValidDataTimestamp);
				if (ergometerConnectionLost || lostFor >= SerialConnectionLostAfter)
				{
					OnErgometerConnectionLost(ex);
				}
				else
				{
					Logger.LogWarning("Ergometer antwortet nicht (Tick {FailedTicks} in Folge, seit {Seconds:F1} s keine Daten): {Reason}. Neuer Versuch im nächsten Takt.", failedPollTicks, lostFor.TotalSeconds, ex.GetBaseException().Message);
				}
			}
		}
		/// <summary>
		/// The error is logged and the flag set only on the first loss. Every caller runs only when
		/// the previous reconnect has finished, so at most one reconnect runs at a time.
		/// </summary>
		private void OnErgometerConnectionLost(Exception? exception)
		{
			if (!ergometerConnectionLost)
			{
				Logger.LogError(exception, "Verbindung zum Ergometer verloren, versuche sie neu aufzubauen.");
				SetErgometerConnectionLost(true);
			}
			reconnectTask = ErgometerReconnector.ReconnectAsync(
				Ergometer, ActiveDevice?.SerialPort, ActiveDevice?.BleAddressForConnection, Mvx.IoCProvider!.Resolve<IBleFtmsScanner>(), Logger, reconnectCts.Token);
		}
		/// <summary>
		/// Picks what the poll sends. A power profile with cadence sends the clamped profile power.
		/// A pulse profile with cadence adjusts the power to the pulse; on pulse loss it keeps the
		/// last target, or takes the current power when there is none yet. A pulse profile without
		/// cadence sends the starting power when it lies in range. Otherwise it sends the gear
		/// power, the PC-mode power or nothing. ErgoData here is the previous sample.
		/// </summary>
		private async Task HandlePollTickAsync()
		{
			Func<Ec2.ErgometerData?> receive;
			if (Profile?.ProfileType == ProfileType.PowbrinoLinled && !profileFinished && ErgoData?.Cadence > 0)
			{
				var (powerMin, powerMax, powerStep) = EffectivePowerRange(25);
				var profilePower = ErgometerSpeedCalculator.ClampAndRoundPower(Profile.GivenPowerAt(profileSeconds / 60, App.ConnectedUser), powerMin, powerMax, powerStep);
				// Values are computed into locals before the lambda runs on the thread pool, so
				// the I/O does not read fields that a later sample may change.
				receive = () => Ergometer.SendAndReceive(profilePower);
			}
			else if (Profile?.ProfileType == ProfileType.PulseControlled && !profileFinished && ErgoData?.Cadence > 0)
			{
				var (powerMin, powerMax, powerStep) = EffectivePowerRange(0);
				var profilePulse = Profile.GivenPulseAt(profileSeconds / 60, App.ConnectedUser);
				if (!ErgoData.PulseLost)
				{
					var adjustedPower = pulseProfileControl!.AdjustPower(ErgoData.PowerActual, ErgoData.Pulse, (int)profilePulse);
					pulseTargetPower = ErgometerSpeedCalculator.ClampAndRoundPower(adjustedPower, powerMin, powerMax, powerStep);
				}
				else if (pulseTargetPower == 0)
				{
					pulseTargetPower = ErgoData.Power;
				}
				var target = pulseTargetPower;
				receive = () => Ergometer.SendAndReceive(target);
			}
			else if (Profile?.ProfileType == ProfileType.PulseControlled && !profileFinished)
			{
				var (powerMin, powerMax, powerStep) = EffectivePowerRange(25);
				var startPower = App.ConnectedUser.StartingPower ?? 0;
				if (startPower >= powerMin && startPower <= powerMax)
				{
					pulseTargetPower = ErgometerSpeedCalculator.ClampAndRoundPower(startPower, powerMin, powerMax, powerStep);
					var startTarget = pulseTargetPower;
					receive = () => Ergometer.SendAndReceive(startTarget);
				}
				else
				{
					receive = Ergometer.Receive;
				}
			}
			else
			{
				int gearPower;
				if (UseGearshifter && pendingGearPower is int gearTarget)
				{
					gearPower = gearTarget;
					receive = () => Ergometer.SendAndReceive(gearPower);
				}
				else if (Prefs.UseOnlyPCMode && ErgoData is { } currentData)
				{
					var power = currentData.Power;
					receive = () => Ergometer.SendAndReceive(power);
				}
				else
				{
					receive = Ergometer.Receive;
				}
			}
			var ioTask = Task.Run(receive);
			// Kept so PrepareClose can wait for an in-flight read before closing the connection.
			pollIoTask = ioTask;
			var data = await ioTask;
			// A null reply leaves the last-valid timestamp unchanged, so a series of empty replies
			// still counts toward the 5 s loss limit when an error follows.
			if (viewDisappeared || data == null) return;
			lastValidDataTimestamp = Stopwatch.GetTimestamp();
			failedPollTicks = 0;
			// A reply whose data is older than 5 s means the ergometer is repeating stale values.
			// It is treated as a lost connection, and the values are not used.
			if (Ergometer.DataAge is { } dataAge && dataAge > DataStaleAfter)
			{
				OnErgometerConnectionLost(null);
				return;
			}
			if (ergometerConnectionLost)
			{
				Logger.LogInformation("Verbindung zum Ergometer wiederhergestellt.");
				SetErgometerConnectionLost(false);
				ergometerConnectionRestored = true;
			}
			// Passes the reading to DataSender, whose SendingData event runs
			// DataSender_SendingData.
			DataSender.SendData(data.Frequency, data.Power, data.Pulse, data.PowerActual);
		}
		// Number of poll ticks in a row that produced no valid data.
		private int failedPollTicks;
		private bool viewDisappeared;
		private bool trainingStarted;
		private bool sessionRecordingStarted;
		private bool recoveryOpen;
		private bool awaitingCadenceResume;
		public override void ViewDisappearing()
		{
			PrepareClose();
		}
		private long lastTrainingSaveTimestamp;
		private static readonly TimeSpan TrainingSaveInterval = TimeSpan.FromSeconds(5);
		/// <summary>
		/// Runs once; later calls return at once. Timers stop first, then the reconnect and the
		/// in-flight read are awaited with limits of 5 s and 2 s, so the connection is not closed
		/// under a running read. The pulse sensor, simulator and ANT follow. A training without
		/// points is left as it is.
		/// </summary>
		public void PrepareClose()
		{
			if (viewDisappeared) return;
			viewDisappeared = true;
			var stopwatch = Stopwatch.StartNew();
			App.FreiesTrainingRunning = false;
			Prefs.PropertyChanged -= Prefs_PropertyChanged;
			prefsSaveCts?.Cancel();
			SavePrefs();
			if (Training == null) return;
			ergometerPollTimer?.Stop();
			displayClockTimer?.Stop();
			reconnectCts.Cancel();
			try { reconnectTask.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
			try { pollIoTask.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
			if (Ergometer.Connected)
			{
				Ergometer.CloseConnection();
				Logger.LogInformation("Ergometer-Verbindung getrennt.");
			}
			AntInterface.HrTelemetryReceived -= OnHrTelemetry;
			antHrmPulse = 0;
			pulseReconnectCts.Cancel();
			try { pulseReconnectTask.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
			pulsMesser?.CloseConnection();
			pulsMesser = null;
			simulatorViewModel?.Stop();
			AntInterface.Stop();
			Logger.LogInformation("Training beendet, Verbindungen geschlossen ({Seconds:F1} s).", stopwatch.Elapsed.TotalSeconds);
			if (Training.TrainingPoints.Count == 0) return;
			// With AutomaticSave the dialog is skipped. Saving recalculates totals and training
			// load, stores the topographic start offset and sets the end time before the final
			// SaveChanges.
			if (Prefs.AutomaticSave || DialogService.YesNoDialog(TextSource.GetText("SavingTrainingTitle"), TextSource.GetText("SavingTrainingMessage")))
			{
				Training.RecalculateRedundantValues(Profile?.ProfileType == ProfileType.Topographic);
				TrainingLoadCalculator.Update(Training, App.ConnectedUser.MaxPulse ?? App.ConnectedUser.MaxPulseCalculated);
				if (Profile?.ProfileType == ProfileType.Topographic)
				{
					Training.StartOffsetMeters = topoStartOffsetMeters;
				}
				Training.End = DateTime.Now;
				Context.SaveChanges();
				App.NotifyTrainingSaved();
				StravaUploadFlow?.AutoUploadAsync(Training, () => Context.SaveChanges(), new MvxLanguageBinder("", nameof(TrainingSessionsViewModel)));
			}
			else if (Request.ContinueTrainingId == null)
			{
				Context.Remove(Training);
				Context.SaveChanges();
			}
			else
			{
				foreach (var point in Training.TrainingPoints.Where(x => !existingTrainingPointIds.Contains(x.Id)).ToList())
				{
					Training.TrainingPoints.Remove(point);
					Context.Remove(point);
				}
				foreach (var pulse in Training.RecoveryPulses.Where(x => !existingRecoveryPulseIds.Contains(x.Id)).ToList())
				{
					Training.RecoveryPulses.Remove(pulse);
					Context.Remove(pulse);
				}
				Training.RecalculateRedundantValues(Profile?.ProfileType == ProfileType.Topographic);
				Context.SaveChanges();
			}
		}

		/// <summary>
		/// Two passes: the first handles keys for every session, the second only profile keys.
		/// ZoomIn, ZoomOut and ToggleProfileMarkers appear in both; each pass acts only for the
		/// matching profile kind, so the key never does both things.
		/// </summary>
		public void HandleHotkey(TrainingHotkey hotkey)
		{
			switch (hotkey)
			{
				case TrainingHotkey.ToggleGearshifter:
					if (CanUseGearshifter) UseGearshifter = !UseGearshifter;
					break;
				case TrainingHotkey.GearUp:
					if (UseGearshifter)
					{
						ShiftGear(1);
						NotifyGearChangedImmediately();
					}
					else if (Prefs.UseOnlyPCMode && ErgoData is { } gearUpData)
					{
						var (powerMin, powerMax, powerStep) = EffectivePowerRange(25);
						gearUpData.Power = ErgometerSpeedCalculator.ClampAndRoundPower(gearUpData.Power + powerStep, powerMin, powerMax, powerStep);
					}
					break;
				case TrainingHotkey.GearDown:
					if (UseGearshifter)
					{
						ShiftGear(-1);
						NotifyGearChangedImmediately();
					}
					else if (Prefs.UseOnlyPCMode && ErgoData is { } gearDownData)
					{
						var (powerMin, powerMax, powerStep) = EffectivePowerRange(25);
						gearDownData.Power = ErgometerSpeedCalculator.ClampAndRoundPower(gearDownData.Power - powerStep, powerMin, powerMax, powerStep);
					}
					break;
				case TrainingHotkey.Stop:
					// Zeroing the speed lets a coasting rider stop: with cadence 0 the next sample
					// counts as stopped.
					lastSpeed = 0;
					break;
				case TrainingHotkey.ValueBarScaleUp:
					ChangeValueBarScale(1);
					break;
				case TrainingHotkey.ValueBarScaleDown:
					ChangeValueBarScale(-1);
					break;
				case TrainingHotkey.ToggleSettingsPanel:
					ToggleSettingsPanel();
					break;
				case TrainingHotkey.ToggleHelp:
					ToggleHelp();
					break;
				case TrainingHotkey.ZoomReset:
					if (IsTopographicProfile) TopographicZoomReset();
					break;
				// Relies on enum order: every hotkey from ToggleCountDown onward toggles its
				// display's visibility. Remove returns false when the key was not hidden, which
				// then adds it.
				case >= TrainingHotkey.ToggleCountDown:
					// Each display key shows or hides its display.
					if (!hiddenDisplays.Remove(hotkey)) hiddenDisplays.Add(hotkey);
					RaisePropertyChanged(nameof(HiddenDisplays));
					break;
				case TrainingHotkey.ZoomIn:
					if (!IsTopographicProfile) ZoomLiveTimeWindow(true);
					break;
				case TrainingHotkey.ZoomOut:
					if (!IsTopographicProfile) ZoomLiveTimeWindow(false);
					break;
				case TrainingHotkey.ToggleProfileMarkers:
					// Shows the whole profile and stores 0, so the whole-profile view is restored
					// at the next session.
					if (!IsTopographicProfile && Profile != null && PowerCadencePlotControl != null)
					{
						PlotControl.ShowWholeProfile();
						PowerCadencePlotControl!.ShowWholeProfile();
						SaveLiveTimeWindow(0);
					}
					break;
			}
			if (Profile == null) return;
			switch (hotkey)
			{
				case TrainingHotkey.DecreaseIntensity:
					if (IsTopographicProfile) TopographicZoomIn(); else { Profile.DecreaseHeight(); ShowDesiredCurves(); }
					break;
				case TrainingHotkey.ResetIntensity:
					if (IsTopographicProfile) TopographicZoomReset(); else { Profile.ResetHeight(); ShowDesiredCurves(); }
					break;
				case TrainingHotkey.IncreaseIntensity:
					if (IsTopographicProfile) TopographicZoomOut(); else { Profile.IncreaseHeight(); ShowDesiredCurves(); }
					break;
				case TrainingHotkey.ZoomIn:
					if (IsTopographicProfile)
					{
						// Lower index means a narrower window. Both directions stop at the ends of
						// ZoomRangeSteps, and the position is capped at the profile length for a
						// finished path.
						ZoomRangeIndex = Math.Max(0, ZoomRangeIndex - 1);
						ProfileZoomPlotControl!.UpdateTopographicZoomWindow((double)Math.Min(ProfilePositionMeters, Profile.Length), ZoomWindowMeters);
					}
					break;
				case TrainingHotkey.ZoomOut:
					if (IsTopographicProfile)
					{
						ZoomRangeIndex = Math.Min(ZoomRangeSteps.Length - 1, ZoomRangeIndex + 1);
						ProfileZoomPlotControl!.UpdateTopographicZoomWindow((double)Math.Min(ProfilePositionMeters, Profile.Length), ZoomWindowMeters);
					}
					break;
				case TrainingHotkey.ToggleProfileMarkers:
					if (IsTopographicProfile) ProfileZoomPlotControl!.ToggleMarkerSymbols();
					break;
				case TrainingHotkey.ToggleAutomaticGearShifter:
					AutomaticGearShifter = !AutomaticGearShifter;
					break;
			}
		}
		/// <summary>
		/// The grade counts only on an unfinished topographic profile; elsewhere the grade is 0.
		/// </summary>
		private decimal CurrentSteigung => Profile?.ProfileType == ProfileType.Topographic && !profileFinished ? ProfileLookup.Steigung(ProfilePositionMeters) : 0;
		/// <summary>
		/// Uses the user weight rounded half away from zero, or 75 kg when unknown. Any ergometer
		/// type other than Fahrradergometer uses the crosstrainer formula. Returns the power and
		/// whether the rider is coasting.
		/// </summary>
		private (int Power, bool IsCoasting) CalculateGearPower(int gear, int cadence)
		{
			var weightKg = (int)Math.Round(App.ConnectedUser.Weight ?? DefaultUserWeightKg, MidpointRounding.AwayFromZero);
			var steigungPercent = CurrentSteigung;
			var (powerMin, powerMax, powerStep) = EffectivePowerRange(25);
			if (Prefs.ErgoType != ErgometerType.Fahrradergometer)
			{
				return ErgometerSpeedCalculator.CalculateCrosstrainerGearPower(gear, cadence, Prefs.GearBasePowerWatt, Prefs.GearStepWatt, Prefs.GearRealityFactorPercent, weightKg, (decimal)Prefs.EfficiencyFactor, steigungPercent, powerMin, powerMax, powerStep);
			}
			return ErgometerSpeedCalculator.CalculateBikeGearPower(gear, cadence, Prefs.GearBasePowerWatt, Prefs.GearStepWatt, Prefs.GearRealityFactorPercent, Prefs.MaxBikeSpeedKmh, lastSpeed, weightKg, (decimal)Prefs.Cr, (decimal)Prefs.CwA, steigungPercent, powerMin, powerMax, powerStep);
		}
		/// <summary>
		/// Compares the raw power at the current SelectedGear with the power range. An upshift is
		/// refused once it reaches the maximum, a downshift once it reaches the minimum, so the
		/// gear cannot move past the range.
		/// </summary>
		private void ShiftGear(int direction)
		{
			var weightKg = (int)Math.Round(App.ConnectedUser.Weight ?? DefaultUserWeightKg, MidpointRounding.AwayFromZero);
			var steigungPercent = CurrentSteigung;
			var rawPowerAtCandidateGear = Prefs.ErgoType == ErgometerType.Fahrradergometer
				? ErgometerSpeedCalculator.CalculateBikeGearPowerRaw(SelectedGear, Prefs.GearBasePowerWatt, Prefs.GearStepWatt, Prefs.GearRealityFactorPercent, weightKg, (decimal)Prefs.Cr, (decimal)Prefs.CwA, steigungPercent)
				: ErgometerSpeedCalculator.CalculateCrosstrainerGearPowerRaw(SelectedGear, Prefs.GearBasePowerWatt, Prefs.GearStepWatt, Prefs.GearRealityFactorPercent, weightKg, (decimal)Prefs.EfficiencyFactor, steigungPercent);
			var (powerMin, powerMax, _) = EffectivePowerRange(25);
			if (direction > 0 && rawPowerAtCandidateGear >= powerMax) return;
			if (direction < 0 && rawPowerAtCandidateGear <= powerMin) return;
			SelectedGear += direction;
		}
		// Pushes the new gear and its power to the screen immediately.
		private void NotifyGearChangedImmediately()
		{
			if (ErgoData == null) return;
			ErgoData.Gear = SelectedGear;
			var (power, _) = CalculateGearPower(SelectedGear, ErgoData.Cadence);
			ErgoData.TargetPower = power;
			Mvx.IoCProvider.Resolve<IMvxMainThreadAsyncDispatcher>().ExecuteOnMainThreadAsync(() => RaisePropertyChanged(nameof(ErgoData)));
		}
		private const int DefaultUserWeightKg = 75;
		/// <summary>
		/// A new binder on every read. Texts are looked up under the runtime type name, so a
		/// subclass reads its own text set.
		/// </summary>
		public virtual IMvxLanguageBinder TextSource => new MvxLanguageBinder("", GetType().Name);
		public string Title
		{
			get
			{
				if (Profile?.ProfileType == ProfileType.PowbrinoLinled) return TextSource.GetText("Leistungstraining");
				if (Profile?.ProfileType == ProfileType.PulseControlled) return TextSource.GetText("Pulstraining");
				if (Profile?.ProfileType == ProfileType.Topographic) return TextSource.GetText("Streckentraining");
				return TextSource.GetText("Title");
			}
		}
		/// <summary>
		/// Per-sample pipeline: pulse source, start and stop detection, recovery measurement, time,
		/// gear and speed, distance, profile targets and end, plots, ANT output, simulator,
		/// recording and display. The steps depend on this order; for example, distance must be
		/// updated before the topographic end check and before recording.
		/// </summary>
		private void DataSender_SendingData(ErgometerData data)
		{
			// Pulse priority: a lost external sensor gives 0; otherwise the BLE value, then an ANT
			// value above 0, otherwise the ergometer's own pulse stays.
			var pulseLost = externalPulseConfigured && !ExternalPulseAlive();
			UpdatePulseSource(pulseLost);
			data.PulseLost = pulseLost;
			if (pulseLost) data.Pulse = 0;
			else if (pulsMesser?.CurrentPulse is { } measured) data.Pulse = measured;
			else if (antHrmPulse > 0) data.Pulse = antHrmPulse;
			if (data.Cadence > 0)
			{
				trainingStarted = true;
				awaitingCadenceResume = false;
			}
			// Without cadence, speed drops to 0, except on an unfinished topographic profile,
			// where the speed formulas keep rolling, for example downhill. A sample counts as
			// stopped only when cadence and speed are both 0.
			if (data.Cadence == 0 && (profileFinished || !IsTopographicProfile)) lastSpeed = 0;
			var isStopped = data.Cadence == 0 && lastSpeed == 0;
			// Opens at most one recovery window per stop. After a window closes without cadence
			// resuming, awaitingCadenceResume blocks reopening until cadence returns.
			if (Prefs.RecoveryPulseMeasurement && isStopped && trainingStarted && !recoveryOpen && !awaitingCadenceResume)
			{
				OpenRecoveryPulseWindowAsync(data.Pulse);
			}
			var time = DateTime.Now - Started + durationOffset;
			// After a reconnect, the wall time restarts from now, so a 30 s outage adds 0 s rather
			// than 30 s to running time and distance.
			if (ergometerConnectionRestored)
			{
				lastWallClockTime = time;
				ergometerConnectionRestored = false;
			}
			var elapsedSeconds = (time - lastWallClockTime).TotalSeconds;
			lastWallClockTime = time;
			if (!isStopped) runningTime += TimeSpan.FromSeconds(elapsedSeconds);
			var elapsedTime = runningTime;
			var steigung = CurrentSteigung;
			if (UseGearshifter)
			{
				var weightKg = (int)Math.Round(App.ConnectedUser.Weight ?? DefaultUserWeightKg, MidpointRounding.AwayFromZero);
				var (power, isCoasting) = CalculateGearPower(SelectedGear, data.Cadence);
				data.IsFreilauf = isCoasting;
				data.TargetPower = power;
				// The first sample has no previous value and sends the full power. Later samples
				// ramp from the last sent value.
				var sentPower = RampGearPower(power, lastSentGearPower ?? power);
				lastSentGearPower = sentPower;
				pendingGearPower = sentPower;
				// Shifts one gear down when power exceeds the upper bound and one up below the
				// lower bound, but not while coasting. With bounds 120 and 250, a 260 W result
				// shifts down.
				if (AutomaticGearShifter && !isCoasting && power > Prefs.AutomaticGearShiftUpperBound)
				{
					ShiftGear(-1);
				}
				else if (AutomaticGearShifter && !isCoasting && power < Prefs.AutomaticGearShiftLowerBound)
				{
					ShiftGear(1);
				}
				if (ShowSimulator)
				{
					// In the simulator the sent power also becomes the actual power, so speed and
					// recording use it.
					data.Power = sentPower;
					data.PowerActual = sentPower;
					SimulatorViewModel.Power = sentPower;
				}
				lastSpeed = Prefs.ErgoType == ErgometerType.Fahrradergometer
					? (isCoasting ? ErgometerSpeedCalculator.CalculateCoastingBikeSpeed(lastSpeed, weightKg, (decimal)Prefs.Cr, (decimal)Prefs.CwA, steigung) : ErgometerSpeedCalculator.CalculateNextBikeSpeed(data.PowerActual, data.Cadence, lastSpeed, weightKg, (decimal)Prefs.Cr, (decimal)Prefs.CwA, steigung))
					: ErgometerSpeedCalculator.CalculateCrosstrainerSpeed(data.PowerActual, weightKg, (decimal)Prefs.EfficiencyFactor, steigung);
				// Coasting is reported only while the bike is still rolling.
				data.IsFreilauf = isCoasting && lastSpeed > 0;
			}
			else
			{
				data.IsFreilauf = false;
				var weightKg = (int)Math.Round(App.ConnectedUser.Weight ?? DefaultUserWeightKg, MidpointRounding.AwayFromZero);
				lastSpeed = Prefs.ErgoType == ErgometerType.Fahrradergometer
					? ErgometerSpeedCalculator.CalculateNextBikeSpeed(data.PowerActual, data.Cadence, lastSpeed, weightKg, (decimal)Prefs.Cr, (decimal)Prefs.CwA, steigung)
					: ErgometerSpeedCalculator.CalculateCrosstrainerSpeed(data.PowerActual, weightKg, (decimal)Prefs.EfficiencyFactor, steigung);
			}
			// Distance grows by speed times elapsed seconds: 8 m/s over 1.0 s adds 8 m. It stops
			// once a topographic path is finished.
			if (!TopographicProfileFinished) distanceMeters += lastSpeed * (decimal)elapsedSeconds;
			// A new session's clock and distance count from the first moving sample, so time spent
			// waiting before the first pedal stroke is dropped.
			if (!sessionRecordingStarted && !isStopped)
			{
				sessionRecordingStarted = true;
				distanceMeters = 0;
				runningTime = TimeSpan.Zero;
				elapsedTime = TimeSpan.Zero;
			}
			data.Gear = UseGearshifter ? SelectedGear : 0;
			if (Profile?.ProfileType == ProfileType.PulseControlled)
			{
				data.TargetPower = ShowSimulator ? SimulatorViewModel.Power : pulseTargetPower;
				data.TargetPulse = (int)Profile.GivenPulseAt(profileSeconds / 60, App.ConnectedUser);
			}
			else if (Profile?.ProfileType == ProfileType.PowbrinoLinled)
			{
				data.TargetPower = (int)Profile.GivenPowerAt(profileSeconds / 60, App.ConnectedUser);
			}
			// Caps the distance so the position equals the path length exactly. With a 10000 m
			// path, an offset of 2000 and a position of 10003, distance becomes 8000.
			if (Profile?.ProfileType == ProfileType.Topographic && !profileFinished && ProfilePositionMeters > ProfileLookup.Length)
			{
				profileFinished = true;
				distanceMeters = ProfileLookup.Length - topoStartOffsetMeters;
			}
			if (Profile?.ProfileType == ProfileType.Topographic)
			{
				var clampedPosition = Math.Min(ProfilePositionMeters, ProfileLookup.Length);
				data.Steigung = steigung;
				data.Height = (int)UnitConverter.Current.ElevationFromMeters((double)ProfileLookup.HeightAt(clampedPosition));
				data.DistanceLeft = (decimal)UnitConverter.Current.DistanceFromMeters((double)Math.Max(0, ProfileLookup.Length - ProfilePositionMeters));
				PlotControl.UpdateTopographicPosition((double)clampedPosition);
				// On a topographic profile the metrics plot gets points only while moving. The
				// height plot, zoom window and map follow the capped position on every sample.
				if (!isStopped) ProfileMetricsPlotControl?.AddErgoDataPoints((double)elapsedTime.TotalSeconds, data.Cadence, data.PowerActual, data.Pulse);
				ProfileZoomPlotControl!.UpdateTopographicZoomWindow((double)clampedPosition, ZoomWindowMeters);
				UpdateTopographicLiveViews((double)clampedPosition);
			}
			else if (!isStopped)
			{
				PlotControl.AddErgoDataPoints((double)elapsedTime.TotalSeconds, data.Cadence, data.PowerActual, data.Pulse);
				PowerCadencePlotControl!.AddErgoDataPoints((double)elapsedTime.TotalSeconds, data.Cadence, data.PowerActual, data.Pulse);
			}
			AntInterface.Send(data.PowerActual, data.Cadence);
			Mvx.IoCProvider.Resolve<IMvxMainThreadAsyncDispatcher>().ExecuteOnMainThreadAsync(() => RaisePropertyChanged(nameof(AntInterfaceConnected)));
			// Mirrors the profile control into the simulator while pedalling. On a pulse profile
			// the power clamps to a minimum of 0, and on pulse loss the power is held.
			if (ShowSimulator && Profile != null && !profileFinished && data.Cadence > 0)
			{
				if (Profile.ProfileType == ProfileType.PowbrinoLinled)
				{
					SimulatorViewModel.Power = (int)Profile.GivenPowerAt(profileSeconds / 60, App.ConnectedUser);
				}
				else if (Profile.ProfileType == ProfileType.PulseControlled)
				{
					var targetPulse = Profile.GivenPulseAt(profileSeconds / 60, App.ConnectedUser);
					if (!data.PulseLost)
					{
						var adjustedPower = pulseProfileControl!.AdjustPower(data.Power, data.Pulse, (int)targetPulse);
						var (_, powerMax, powerStep) = EffectivePowerRange(0);
						SimulatorViewModel.Power = ErgometerSpeedCalculator.ClampAndRoundPower(adjustedPower, 0, powerMax, powerStep);
					}
				}
			}
			// Recording updates the training totals, which the following lines copy into the
			// sample for display.
			RecordTrainingPoint(data, elapsedTime, (decimal)elapsedSeconds, isStopped);
			data.Calories = Training.Calories;
			data.Speed = (decimal)UnitConverter.Current.SpeedFromMetersPerSecond((double)lastSpeed);
			data.Distance = (decimal)UnitConverter.Current.DistanceFromMeters((double)distanceMeters);
			data.AverageSpeed = (decimal)UnitConverter.Current.SpeedFromMetersPerSecond((double)Training.AverageSpeed);
			data.AveragePulse = Training.AveragePulse;
			data.AveragePower = Training.AveragePower;
			data.AverageCadence = Training.AverageFrequency;
			// The clock runs between polls only while moving, so it freezes during stops.
			SyncDisplayClock(elapsedTime, !isStopped);
			// The sample is assigned through SetProperty, stamped with the running time, then
			// raised again on the main thread together with PulseZoneIndex.
			ErgoData = data;
			ErgoData.Time = elapsedTime;
			Mvx.IoCProvider.Resolve<IMvxMainThreadAsyncDispatcher>().ExecuteOnMainThreadAsync(() =>
			{
				RaisePropertyChanged(nameof(ErgoData));
				RaisePropertyChanged(nameof(PulseZoneIndex));
			});
		}
		/// <summary>
		/// recoveryOpen is set before the first await, so the next sample cannot open a second
		/// window; Task.Yield lets the sample handler finish first. Measured pulses are appended to
		/// the training when the window returns.
		/// </summary>
		private async Task OpenRecoveryPulseWindowAsync(int startingPulse)
		{
			recoveryOpen = true;
			await Task.Yield();
			await RaisePropertyChanged(nameof(RecoveryMeasurementInProgress));
			var recoveryWatch = Stopwatch.StartNew();
			Logger.LogInformation("Erholungspulsmessung geöffnet (Startpuls {Pulse}).", startingPulse);
			var request = new RecoveryPulseRequest(DataSender, startingPulse)
			{
				Closed = () =>
				{
					recoveryOpen = false;
					Logger.LogInformation("Erholungspulsmessung geschlossen ({Seconds:F1} s nach dem Öffnen).", recoveryWatch.Elapsed.TotalSeconds);
				}
			};
			await Navigation.Navigate<RecoveryPulseWindowViewModel, RecoveryPulseRequest>(request);
			Logger.LogInformation("Erholungspulsmessung: Navigation zurückgekehrt ({Seconds:F1} s nach dem Öffnen).", recoveryWatch.Elapsed.TotalSeconds);
			if (request.Result != null)
			{
				foreach (var pulse in request.Result)
				{
					Training.RecoveryPulses.Add(pulse);
				}
			}
			if (!request.CadenceResumed)
			{
				awaitingCadenceResume = true;
			}
			recoveryOpen = false;
			await RaisePropertyChanged(nameof(RecoveryMeasurementInProgress));
		}
		public bool RecoveryMeasurementInProgress => recoveryOpen;
		/// <summary>
		/// Profile progress advances only with cadence. For time-based profiles the position is in
		/// minutes: 90 pedalled seconds give 1.5, and the profile finishes once this exceeds the
		/// profile length. A point is added only when its rounded time is later than the last
		/// point, so duplicate times are dropped.
		/// </summary>
		private void RecordTrainingPoint(ErgometerData data, TimeSpan time, decimal elapsedSeconds, bool isStopped)
		{
			if (TopographicProfileFinished) return; // past the end of the path, no further points
			if (isStopped) return; // no interesting data once the ergometer is stopped
			if (data.Cadence > 0) profileSeconds += elapsedSeconds;
			var previousTime = lastPointSeconds;
			var newTime = Math.Round((decimal)time.TotalSeconds, 3);
			decimal newPosition = 0;
			decimal newElevation = 0;
			int? newPulse = null;
			decimal? newLatitude = null;
			decimal? newLongitude = null;
			if (Profile != null)
			{
				var topographic = Profile.ProfileType == ProfileType.Topographic;
				newPosition = topographic ? ProfilePositionMeters : (profileSeconds / 60);
				if (!profileFinished && newPosition > ProfileLookup.Length)
				{
					profileFinished = true;
					RaisePropertyChanged(nameof(ShowTargetPower));
					RaisePropertyChanged(nameof(ShowTargetPulse));
					if (!topographic && ShowSimulator) SimulatorViewModel.PowerSliderEnabled = true;
				}
				if (topographic)
				{
					newElevation = Math.Round(ProfileLookup.HeightAt(newPosition), 2);
					var location = ProfileLookup.GetLatLonFromPosition(ProfilePositionMeters);
					newLatitude = location.Item1;
					newLongitude = location.Item2;
					newLatitude = Math.Round(newLatitude!.Value, 6);
					newLongitude = Math.Round(newLongitude!.Value, 6);
				}
				else if (Profile.ProfileType == ProfileType.PulseControlled)
				{
					// A pulse profile stores its target pulse with each point for later
					// comparison.
					newPulse = (int)Profile.GivenPulseAt(newPosition, App.ConnectedUser);
				}
			}
			if (Training.TrainingPoints.Count == 0 || newTime > previousTime)
			{
				Training.TrainingPoints.Add(new TrainingPoint
				{
					Time = newTime,
					ActualPulse = data.Pulse,
					Cadence = data.Cadence,
					ActualPower = data.PowerActual,
					Distance = Math.Round(distanceMeters, 2),
					Speed = Math.Round(lastSpeed, 3),
					Latitude = newLatitude,
					Longitude = newLongitude,
					Elevation = newElevation,
					TargetPulse = newPulse
				});
			}
			// Averages are weighted by time, and they start from the second point, when an
			// interval exists.
			if (Training.TrainingPoints.Count > 1 && newTime > previousTime)
			{
				Training.AveragePulse = WeightedAverage(previousTime, newTime, Training.AveragePulse, data.Pulse);
				Training.AverageFrequency = WeightedAverage(previousTime, newTime, Training.AverageFrequency, data.Cadence);
				Training.AveragePower = WeightedAverage(previousTime, newTime, Training.AveragePower, data.PowerActual);
				Training.AverageSpeed = WeightedAverage(previousTime, newTime, Training.AverageSpeed, lastSpeed);
				// Energy in joules is seconds times watts. Dividing by the efficiency fraction
				// gives energy spent, then by 1000 for kJ and by 4.184 (the decimal has scale 3)
				// for kcal. 1 s at 200 W with an efficiency of 25 gives 800 J, about 0.19 kcal.
				caloriesAccumulator += (newTime - previousTime) * (decimal)data.PowerActual / (Training.EfficiencyFactor / 100) / 1000 / new decimal(4184, 0, 0, false, 3);
				Training.Calories = (int)Math.Round(caloriesAccumulator);
			}
			if (newTime > previousTime || Training.TrainingPoints.Count == 1) lastPointSeconds = newTime;
			Training.Duration = (int)newTime;
			Training.DistanceDriven = Math.Round(distanceMeters, 2);
			// The training is saved on the first call and then at most every 5 s, so an abrupt end
			// loses little data.
			if (lastTrainingSaveTimestamp == 0
				|| Stopwatch.GetElapsedTime(lastTrainingSaveTimestamp) >= TrainingSaveInterval)
			{
				Context.SaveChanges();
				lastTrainingSaveTimestamp = Stopwatch.GetTimestamp();
			}
		}
		/// <summary>
		/// Time-weighted running mean. An average of 100 over 10 s, with a value of 130 up to 12 s,
		/// gives (1000 + 260) / 12 = 105.
		/// </summary>
		private static decimal WeightedAverage(decimal previousDuration, decimal duration, decimal average, decimal currentValue)
		{
			return (average * previousDuration + currentValue * (duration - previousDuration)) / duration;
		}
		private ErgometerData? ergoData;
		private PulseProfileControl? pulseProfileControl;
		private int pulseTargetPower;
		private bool antInterfaceConfigured;
		public ErgometerData? ErgoData
		{
			get => ergoData;
			set => SetProperty(ref ergoData, value);
		}
		/// <summary>
		/// Null until the first sample arrives, or when there is no connected user.
		/// </summary>
		public int? PulseZoneIndex => ErgoData == null ? null : App.ConnectedUser?.PulseZoneIndex(ErgoData.Pulse);
		public bool AntInterfaceConfigured { get => antInterfaceConfigured; protected set => SetProperty(ref antInterfaceConfigured, value); }
		/// <summary>
		/// Read live from the ANT launcher. Each sample raises its change notice, so the indicator
		/// follows the link.
		/// </summary>
		public virtual bool AntInterfaceConnected => AntInterface.IsConnected;
		/// <summary>
		/// Plot models bound by the view. Initialize replaces Model for non-topographic sessions
		/// and sets the other models as the session type needs.
		/// </summary>
		private PlotModel model;
		public PlotModel Model { get => model; set => SetProperty(ref model, value); }
		private PlotModel powerCadenceModel;
		public PlotModel PowerCadenceModel { get => powerCadenceModel; set => SetProperty(ref powerCadenceModel, value); }
		private PlotModel profileMetricsModel;
		public PlotModel ProfileMetricsModel { get => profileMetricsModel; set => SetProperty(ref profileMetricsModel, value); }
		private PlotModel profileZoomModel;
		public PlotModel ProfileZoomModel { get => profileZoomModel; set => SetProperty(ref profileZoomModel, value); }
		public int HeaderFontSize { get => headerFontSize; set => SetProperty(ref headerFontSize, value); }
		private int headerFontSize;
		public double HeadingFontSize { get => headingFontSize; set => SetProperty(ref headingFontSize, value); }
		private double headingFontSize;
	}
}
