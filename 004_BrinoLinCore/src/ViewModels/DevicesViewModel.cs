/*
 * Holds the connected user's ergometer and heart-rate-monitor configurations from the database as
 * bindable rows, and lets the user add, rename, delete and activate devices and run live
 * connection tests per protocol. Initialize takes a COM-port snapshot and loads the rows.
 * OnViewActivated and OnViewDeactivated start and stop two background loops: COM-port polling
 * every 2 s, and BLE presence evaluation every second, both handing their results to the main
 * thread. The presence loop runs only while the view is active, no free training runs and no BLE
 * command is running; WithPresenceSuspendedAsync pauses it around the finder and the BLE tests.
 * Selection setters push the connection type, refresh visibility flags and command CanExecute, and
 * all saves go through the one shared EcContext.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using BrinoLin.AntProtocol;
using BrinoLin.Core.Services;
using BrinoLin.Core.Services.Ant;
using BrinoLin.Core.Services.Ble;
using BrinoLin.Ec2;
using BrinoLin.Model;
using BrinoLin.Model.Services;
using BrinoLin.Selections;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MvvmCross.Base;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using System.IO.Ports;

namespace BrinoLin.Core.ViewModels
{
    /// <summary>
    /// The shell drives this view model through the public OnViewActivated/OnViewDeactivated and
    /// Commit* methods; everything else is reached through bound properties and commands.
    /// </summary>
    public class DevicesViewModel : MvxViewModel, IShellChildViewModel
    {
        /// <summary>
        /// Leaves every injected property unset, so members that use a service cannot work on an
        /// instance built this way.
        /// </summary>
        protected DevicesViewModel()
        {
        }

        /// <summary>
        /// Only stores the dependencies; no query, scan or polling starts until Initialize and
        /// OnViewActivated are called. The bleScanner argument becomes FtmsScanner, used only by
        /// the ergometer BLE test, while hrsScanner serves presence, the heart-rate finder and the
        /// BLE heart-rate test.
        /// </summary>
        public DevicesViewModel(EcContext context, IDialogService dialogService, Prefs prefs, ImageService imageService,
            IMvxNavigationService navigationService, ILogger<KettlerErgometer> kettlerLogger,
            IConnectedUserAccessor connectedUserAccessor, IBleHrsScanner hrsScanner,
            IBleFtmsScanner bleScanner, IMvxMainThreadAsyncDispatcher mainThreadDispatcher,
            BrinoLinApplication app)
        {
            Context = context;
            DialogService = dialogService;
            Prefs = prefs;
            ImageService = imageService;
            NavigationService = navigationService;
            KettlerLogger = kettlerLogger;
            ConnectedUserAccessor = connectedUserAccessor;
            HrsScanner = hrsScanner;
            FtmsScanner = bleScanner;
            MainThreadDispatcher = mainThreadDispatcher;
            App = app;
        }


        public ShellViewModel Shell { get; set; }

        /// <summary>
        /// A new binder is built on every access, keyed by the runtime type name, so a derived
        /// class looks its texts up under its own name.
        /// </summary>
        public virtual IMvxLanguageBinder TextSource => new MvxLanguageBinder("", GetType().Name);

        /// <summary>
        /// These labels are looked up on each read and never raised as changed, so they reflect the
        /// language at binding time.
        /// </summary>
        public string ActiveLabel => TextSource.GetText("Active");

        public string SetActiveLabel => TextSource.GetText("SetActive");

        public string DeactivateLabel => TextSource.GetText("Deactivate");

        public string PresenceSeenLabel => TextSource.GetText("PresenceSeen");

        public string PresenceNotSeenLabel => TextSource.GetText("PresenceNotSeen");

        public virtual ImageService ImageService { get; }

        /// <summary>
        /// Every SaveChangesAsync in this class goes through this one context, so it persists all
        /// pending edits of tracked devices, not only those of the row that triggered it.
        /// </summary>
        private EcContext Context { get; }
        private IDialogService DialogService { get; }
        private Prefs Prefs { get; }
        private IMvxNavigationService NavigationService { get; }
        /// <summary>
        /// This logger is also passed to each KettlerErgometer created for the serial test and
        /// receives the warnings of both background loops.
        /// </summary>
        private ILogger<KettlerErgometer> KettlerLogger { get; }
        private IConnectedUserAccessor ConnectedUserAccessor { get; }
        private IBleHrsScanner HrsScanner { get; }
        private IBleFtmsScanner FtmsScanner { get; }
        private IMvxMainThreadAsyncDispatcher MainThreadDispatcher { get; }
        private BrinoLinApplication App { get; }

        /// <summary>
        /// Je BLE-Adresse die UTC-Zeit des zuletzt empfangenen Advertisements.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, DateTime> lastSeenUtc = new();

        /// <summary>
        /// Non-null exactly while the presence loop is meant to run; UpdatePresenceWatcher uses it
        /// as the running flag, so it must be cleared whenever the loop is stopped.
        /// </summary>
        private CancellationTokenSource? presenceCts;
        /// <summary>
        /// Guards activation and deactivation so that repeated calls neither subscribe the training
        /// event twice nor start a second port loop.
        /// </summary>
        private bool viewActive;
        /// <summary>
        /// True only while WithPresenceSuspendedAsync runs its action; it is one of the three
        /// inputs of the presence target state.
        /// </summary>
        private bool presenceSuspended;

        /// <summary>
        /// A row counts as present if its last advertisement is at most 8 s old at evaluation: last
        /// seen at t=10 s shows present at evaluations 11…18 s and absent at 19 s (19 − 10 = 9 &gt;
        /// 8).
        /// </summary>
        private static readonly TimeSpan PresenceTimeout = TimeSpan.FromSeconds(8);
        /// <summary>
        /// Presence is re-evaluated at this rate, so a device that goes silent disappears between 8
        /// and about 9 s after its last advertisement.
        /// </summary>
        private static readonly TimeSpan PresenceEvaluationInterval = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Pause between two port polls; a newly plugged adapter shows up after at most about this
        /// interval plus the query time.
        /// </summary>
        private static readonly TimeSpan PortRefreshInterval = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Cancels the running port loop; replaced on each StartPortWatcher and set to null on
        /// deactivation.
        /// </summary>
        private CancellationTokenSource? portCts;
        /// <summary>
        /// Last polled port snapshot; IsSelectedPortMissing checks against this list, while Ports
        /// can hold more entries, such as configured ports that have disappeared.
        /// </summary>
        private List<string> availablePorts = [];


        /// <summary>
        /// Wird vom Shell beim Hereinnavigieren auf die Geräte-Maske aufgerufen: startet Anwesenheitsanzeige und Port-Beobachtung.
        /// </summary>
        public void OnViewActivated()
        {
            // A second activation without deactivation in between does nothing.
            if (viewActive)
            {
                return;
            }

            viewActive = true;

            // Subscribing lets the presence loop pause when free training starts and resume when
            // it ends.
            App.FreiesTrainingRunningChanged += OnTrainingRunningChanged;
            // Called after viewActive is set, so the target state can become true and the loop
            // starts.
            UpdatePresenceWatcher();

            StartPortWatcher();
        }

        /// <summary>
        /// Wird vom Shell beim Hinausnavigieren aufgerufen: stoppt Anwesenheitsanzeige und Port-Beobachtung.
        /// </summary>
        public void OnViewDeactivated()
        {
            // Deactivating an inactive view does nothing, which keeps the event subscription
            // balanced.
            if (!viewActive)
            {
                return;
            }

            viewActive = false;

            // With viewActive already false, UpdatePresenceWatcher computes a false target, stops
            // the loop and clears all presence flags.
            App.FreiesTrainingRunningChanged -= OnTrainingRunningChanged;
            UpdatePresenceWatcher();

            // Cancelling makes Task.Delay or Task.Run in RunPortWatcherAsync throw
            // OperationCanceledException, which ends that loop quietly.
            portCts?.Cancel();
            portCts = null;
        }

        public override async Task Initialize()
        {
            // Synchronous first snapshot, so Ports has content before the devices are loaded;
            // LoadDevicesAsync then replaces Ports with this snapshot united with configured
            // ports.
            availablePorts = KettlerErgometer.PortNames().ToList();
            Ports = new ObservableCollection<string>(availablePorts);

            await base.Initialize();
            // Rows, Ports and the active flags are only set once this await completes; until then
            // the collections are null.
            await LoadDevicesAsync();
        }

        private void StartPortWatcher()
        {
            // Cancels any earlier loop first, so only one loop polls and writes availablePorts at
            // a time.
            portCts?.Cancel();
            portCts = new CancellationTokenSource();

            // Fire-and-forget: the loop catches its own exceptions, so nothing needs to await this
            // task.
            _ = RunPortWatcherAsync(portCts.Token);
        }

        private async Task RunPortWatcherAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // der Abruf der Portliste kann den UI-Thread blockieren (z.B. bei Bluetooth-SPP) – daher im Hintergrund
                    var current = await Task.Run(() => KettlerErgometer.PortNames().ToList(), cancellationToken);
                    // RefreshPorts changes Ports and raises property changes bound to the UI, so
                    // it runs on the main thread; awaiting it keeps polls from overlapping.
                    await MainThreadDispatcher.ExecuteOnMainThreadAsync(() => RefreshPorts(current), true);

                    await Task.Delay(PortRefreshInterval, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // normales Ende
            }
            catch (Exception exception)
            {
                // Any other failure ends polling for good until the next activation starts a new
                // loop.
                KettlerLogger.LogWarning(exception, "Aktualisierung der COM-Port-Liste beendet.");
            }
        }

        private void RefreshPorts(List<string> current)
        {
            // Same count and no new names means unchanged, regardless of order: old [COM1, COM3]
            // and new [COM3, COM1] raise nothing.
            if (current.Count == availablePorts.Count && !current.Except(availablePorts).Any())
            {
                return;
            }

            // The snapshot is replaced even when ports were only removed, so IsSelectedPortMissing
            // sees removals at once.
            availablePorts = current;

            if (Ports != null)
            {
                // Ports only grows here: with Ports [COM1, COM3] and current [COM3, COM4] it
                // becomes [COM1, COM3, COM4], so a device configured on COM1 keeps its selectable
                // entry while being flagged as missing.
                foreach (var port in current.Where(x => !Ports.Contains(x)))
                {
                    Ports.Add(port);
                }
            }

            // Raised after every real change because the selected device's port may have appeared
            // or vanished.
            RaisePropertyChanged(nameof(IsSelectedPortMissing));
        }

        private void OnTrainingRunningChanged(object? sender, EventArgs e)
        {
            // Re-evaluates the target state, since FreiesTrainingRunning is one of its inputs.
            UpdatePresenceWatcher();
        }

        /// <summary>
        /// Führt ein BLE-Kommando aus, während die dauerhafte Anwesenheitsanzeige pausiert wird.
        /// </summary>
        private async Task WithPresenceSuspendedAsync(Func<Task> action)
        {
            // Setting the flag before UpdatePresenceWatcher stops a running loop before the action
            // starts its own BLE work.
            presenceSuspended = true;
            UpdatePresenceWatcher();

            try
            {
                await action();
            }
            finally
            {
                // In finally, so the loop resumes even when the action throws; it only restarts if
                // the view is still active and no free training runs.
                presenceSuspended = false;
                UpdatePresenceWatcher();
            }
        }

        /// <summary>
        /// Startet oder stoppt die dauerhafte Anwesenheitsanzeige der Pulsmesser auf diesem Tab.
        /// Die Anzeige ruht, solange auf einem anderen Tab oder im Freien Training navigiert wird
        /// und solange ein BLE-Kommando läuft.
        /// </summary>
        private void UpdatePresenceWatcher()
        {
            // Presence runs only if the view is shown, no BLE command is running and no free
            // training runs.
            var target = viewActive && !presenceSuspended && !App.FreiesTrainingRunning;

            // Starts only when no loop exists, so repeated calls with an unchanged target do
            // nothing.
            if (target && presenceCts == null)
            {
                presenceCts = new CancellationTokenSource();
                _ = RunPresenceAsync(presenceCts.Token);
            }
            else if (!target && presenceCts != null)
            {
                // Cancelling stops both the evaluation loop and the advertisement observer, which
                // share this token.
                presenceCts.Cancel();
                presenceCts.Dispose();
                presenceCts = null;

                // Old timestamps are discarded, so after a pause every device must advertise again
                // before it shows as present.
                lastSeenUtc.Clear();
                ResetPresence();
            }
        }

        /// <summary>
        /// Beobachtet dauerhaft die zu konfigurierenden Pulsmesser: ein pulssendendes Gerät im Umkreis
        /// wird als anwesend markiert, solange sein letztes Advertisement nicht älter als PresenceTimeout ist –
        /// unabhängig davon, ob gerade die Zeile eines bestimmten Geräts selektiert ist.
        /// </summary>
        private async Task RunPresenceAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Without adapter support the loop ends silently, but presenceCts stays set, so it
                // is not retried until the watcher is stopped and started again.
                if (!await HrsScanner.CheckAdapterSupportAsync())
                {
                    return;
                }

                // The observer runs in parallel and only records the receive time per address;
                // rows are not touched here.
                var observer = HrsScanner.ObserveAdvertisementsAsync(address =>
                {
                    lastSeenUtc[address] = DateTime.UtcNow;
                }, cancellationToken);

                while (!cancellationToken.IsCancellationRequested)
                {
                    // Waiting first means the first evaluation comes about one second after the
                    // start, once some advertisements have been collected.
                    await Task.Delay(PresenceEvaluationInterval, cancellationToken);
                    // EvaluatePresence writes row properties bound to the UI, so it runs on the
                    // main thread; awaiting it keeps evaluations from overlapping.
                    await MainThreadDispatcher.ExecuteOnMainThreadAsync(EvaluatePresence, true);
                }

                // Awaiting the observer surfaces a failure of the advertisement stream into the
                // catch blocks below.
                await observer;
            }
            catch (OperationCanceledException)
            {
                // normales Ende der Anwesenheitsanzeige
            }
            catch (Exception exception)
            {
                // Any other error ends presence until the watcher is stopped and started again;
                // rows keep their last presence values until then.
                KettlerLogger.LogWarning(exception, "BLE-Anwesenheitsanzeige beendet.");
            }
        }

        private void EvaluatePresence()
        {
            // Returns when the rows are not loaded yet, which can happen if the view is activated
            // before Initialize completes.
            if (PulsmesserDevices == null)
            {
                return;
            }

            var now = DateTime.UtcNow;

            foreach (var row in PulsmesserDevices)
            {
                // Present only if the row shows presence, has a connection address, that address
                // was seen, and the last sighting is within 8 s; a device seen 3 s ago is present,
                // one seen 9 s ago is not.
                row.IsPresent = row.ShowPresence
                                && row.Device.BleAddressForConnection is { } address
                                && lastSeenUtc.TryGetValue(address, out var seen)
                                && now - seen <= PresenceTimeout;
            }
        }

        private void ResetPresence()
        {
            // Nothing to reset before the rows are loaded.
            if (PulsmesserDevices == null)
            {
                return;
            }

            foreach (var row in PulsmesserDevices)
            {
                row.IsPresent = false;
            }
        }

        private async Task LoadDevicesAsync()
        {
            // Both queries filter on this user id, so only the signed-in user's devices become
            // rows.
            var userId = ConnectedUserAccessor.ConnectedUserId;
            var ergometerDevices = await Context.Device
                .Where(x => x.Rolle == DeviceRole.Ergometer && x.User_id == userId)
                .OrderBy(x => x.Name)
                .ToListAsync();
            // Rows are loaded in database name order; later insertions and renames are re-sorted
            // with SortByName.
            ErgometerDevices = new ObservableCollection<DeviceRow>(ergometerDevices.Select(x => new DeviceRow(x)));

            // Liste = alle unter Windows sichtbaren COM-Ports + bestehende (u.U. inzwischen nicht mehr vorhandene) Gerätekonfigurationen
            Ports = new ObservableCollection<string>(availablePorts
                .Union(ergometerDevices.Select(x => x.SerialPort).Where(p => !string.IsNullOrEmpty(p))!));

            var pulsmesserDevices = await Context.Device
                .Where(x => x.Rolle == DeviceRole.Pulsmesser && x.User_id == userId)
                .OrderBy(x => x.Name)
                .ToListAsync();
            PulsmesserDevices = new ObservableCollection<DeviceRow>(pulsmesserDevices.Select(x => new DeviceRow(x)));

            // Active flags are set once both collections exist.
            UpdateActiveIndicators();
        }

        ObservableCollection<DeviceRow>? ergometerDevices;

        public ObservableCollection<DeviceRow>? ErgometerDevices
        {
            get => ergometerDevices;
            set => SetProperty(ref ergometerDevices, value);
        }

        ObservableCollection<DeviceRow>? pulsMesserDevices;

        public ObservableCollection<DeviceRow>? PulsmesserDevices
        {
            get => pulsMesserDevices;
            set => SetProperty(ref pulsMesserDevices, value);
        }

        DeviceRow? selectedErgometerDevice;

        public DeviceRow? SelectedErgometerDevice
        {
            get => selectedErgometerDevice;
            set
            {
                // Only a real change continues; reselecting the same row does nothing, which is
                // why commits set null first.
                if (SetProperty(ref selectedErgometerDevice, value))
                {
                    // Setting the connection type can run RefreshErgometerStates itself, so one
                    // selection change may refresh twice.
                    SelectedErgometerConnectionType = value?.Device.ConnectionType;
                    // Delete and test commands depend on the selection, so their CanExecute must
                    // be re-read.
                    RaiseErgometerCommandsCanExecute();
                    RefreshErgometerStates();
                }
            }
        }

        DeviceRow? selectedPulsmesserDevice;

        public DeviceRow? SelectedPulsmesserDevice
        {
            get => selectedPulsmesserDevice;
            set
            {
                if (SetProperty(ref selectedPulsmesserDevice, value))
                {
                    // Same order as for ergometers: connection type, then command state, then
                    // section flags and defaults.
                    SelectedPulsmesserConnectionType = value?.Device.ConnectionType;
                    RaisePulsmesserCommandsCanExecute();
                    RefreshPulsmesserStates();
                }
            }
        }

        /// <summary>
        /// Only selection-dependent ergometer commands are listed; the New and SetActive commands
        /// always allow execution.
        /// </summary>
        private void RaiseErgometerCommandsCanExecute()
        {
            DeleteErgometerCommand.RaiseCanExecuteChanged();
            TestSerialCommand.RaiseCanExecuteChanged();
            TestAntFecCommand.RaiseCanExecuteChanged();
            TestBleCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// The heart-rate-monitor counterpart of RaiseErgometerCommandsCanExecute, for the same
        /// reason.
        /// </summary>
        private void RaisePulsmesserCommandsCanExecute()
        {
            DeletePulsmesserCommand.RaiseCanExecuteChanged();
            TestAntHrmCommand.RaiseCanExecuteChanged();
            TestBlePulsmesserCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// A row is active only when its Id equals the id stored in Prefs; if no row matches, every
        /// row of that kind is inactive.
        /// </summary>
        private void UpdateActiveIndicators()
        {
            var activeErgometerId = Prefs.ActiveErgometerDeviceId;
            if (ErgometerDevices != null)
            {
                foreach (var row in ErgometerDevices)
                {
                    row.IsActive = row.Device.Id == activeErgometerId;
                }
            }

            var activePulsmesserId = Prefs.ActivePulsmesserDeviceId;
            if (PulsmesserDevices != null)
            {
                foreach (var row in PulsmesserDevices)
                {
                    row.IsActive = row.Device.Id == activePulsmesserId;
                }
            }
        }

        DeviceConnectionType? selectedErgometerConnectionType;

        /// <summary>
        /// The setter is private: the value changes only through selection, and a change
        /// re-evaluates the section flags.
        /// </summary>
        public DeviceConnectionType? SelectedErgometerConnectionType
        {
            get => selectedErgometerConnectionType;
            private set
            {
                if (SetProperty(ref selectedErgometerConnectionType, value))
                {
                    RefreshErgometerStates();
                }
            }
        }

        DeviceConnectionType? selectedPulsmesserConnectionType;

        public DeviceConnectionType? SelectedPulsmesserConnectionType
        {
            get => selectedPulsmesserConnectionType;
            private set
            {
                if (SetProperty(ref selectedPulsmesserConnectionType, value))
                {
                    RefreshPulsmesserStates();
                }
            }
        }

        /// <summary>
        /// Section flags follow the connection type, so exactly one or none of the two sections is
        /// visible.
        /// </summary>
        public bool IsBlePulsmesserSectionVisible => SelectedPulsmesserConnectionType == DeviceConnectionType.BleHrs;

        public bool IsAntHrmPulsmesserSectionVisible => SelectedPulsmesserConnectionType == DeviceConnectionType.AntHrm;

        /// <summary>
        /// Raises the section flags, then forces the specific-device flags of the selected monitor
        /// to true; the ANT+ FEC flag is not touched here.
        /// </summary>
        private void RefreshPulsmesserStates()
        {
            RaisePropertyChanged(nameof(IsBlePulsmesserSectionVisible));
            RaisePropertyChanged(nameof(IsAntHrmPulsmesserSectionVisible));

            if (selectedPulsmesserDevice?.Device is not { } device)
            {
                return;
            }

            // Fixierung auf das ausgewählte Gerät ist die Standardvariante
            if (!device.AntHrmUseSpecificDevice || !device.BleUseSpecificDevice)
            {
                device.AntHrmUseSpecificDevice = true;
                device.BleUseSpecificDevice = true;
                // The save is started without awaiting, so the selection change completes at once;
                // it also persists any other pending edits in the context.
                _ = Context.SaveChangesAsync();
            }
        }

        ObservableCollection<string>? ports;

        public ObservableCollection<string>? Ports
        {
            get => ports;
            set => SetProperty(ref ports, value);
        }

        public bool IsSerialSectionVisible => SelectedErgometerConnectionType == DeviceConnectionType.Seriell;

        // gesetzter Port, der unter Windows (gerade) nicht (mehr) vorhanden ist
        public bool IsSelectedPortMissing
            => !string.IsNullOrEmpty(selectedErgometerDevice?.Device.SerialPort)
               && !availablePorts.Contains(selectedErgometerDevice!.Device.SerialPort!);

        public bool IsAntFecSectionVisible => SelectedErgometerConnectionType == DeviceConnectionType.AntFec;

        public bool IsBleSectionVisible => SelectedErgometerConnectionType == DeviceConnectionType.Ble;

        /// <summary>
        /// Raises all ergometer section flags, then forces the ANT+ FEC and BLE specific-device
        /// flags of the selected ergometer to true; the ANT+ HRM flag is not touched here.
        /// </summary>
        private void RefreshErgometerStates()
        {
            RaisePropertyChanged(nameof(IsSerialSectionVisible));
            RaisePropertyChanged(nameof(IsSelectedPortMissing));
            RaisePropertyChanged(nameof(IsAntFecSectionVisible));
            RaisePropertyChanged(nameof(IsBleSectionVisible));

            if (selectedErgometerDevice?.Device is not { } device)
            {
                return;
            }

            // Fixierung auf das ausgewählte Gerät ist die Standardvariante
            if (!device.AntFecUseSpecificDevice || !device.BleUseSpecificDevice)
            {
                device.AntFecUseSpecificDevice = true;
                device.BleUseSpecificDevice = true;
                // Not awaited, like the heart-rate-monitor counterpart; pending edits of other
                // devices are saved along with it.
                _ = Context.SaveChangesAsync();
            }
        }

        // --- Neues/Löschen/Aktivieren (Ergometer wie Pulsmesser nach dem gleichen Muster) ---

        /// <summary>
        /// Gerät suchen/auswählen lassen:
        /// mit Auswahl → neue Konfiguration wird gespeichert, alphabetisch einsortiert und ausgewählt,
        /// bei Abbruch → unveränderter Zustand.
        /// </summary>
        private async Task NewDeviceAsync(DeviceRole role)
        {
            // The request object carries both the input for the finder and its result back to this
            // method after navigation.
            var finderRequest = new DeviceFinderRequest
            {
                Role = role,
                // für Pulsmesser wird der HRS-Scanner verwendet
                Scanner = role == DeviceRole.Pulsmesser ? HrsScanner : null,
                IsAlreadyAdded = found => IsKnownDevice(role, found)
            };
            // die Suche nutzt den BLE-Scan – die parallele Anwesenheitsanzeige ruht währenddessen
            await WithPresenceSuspendedAsync(() =>
                NavigationService.Navigate<DeviceFinderViewModel, DeviceFinderRequest>(finderRequest));

            // Cancelling the finder leaves the lists, selection and Prefs unchanged.
            if (finderRequest.Cancelled)
            {
                return;
            }

            // Must be computed before the row is added; the lists are assumed loaded, since the
            // command is bound only after Initialize.
            var isFirstDevice = role == DeviceRole.Ergometer
                ? ErgometerDevices!.Count == 0
                : PulsmesserDevices!.Count == 0;

            // The name is resolved first because the fallback name needs a database query.
            var device = new Device
            {
                Name = await NameForAsync(role, finderRequest),
                Rolle = role,
                ConnectionType = ConnectionTypeFor(role, finderRequest.ChosenProtocol),
                // Standard-Fixierung: ANT+ und BLE auf das jeweils ausgewählte Gerät
                AntFecUseSpecificDevice = true,
                AntHrmUseSpecificDevice = true,
                BleUseSpecificDevice = true,
                User_id = ConnectedUserAccessor.ConnectedUserId
            };
            // Copies the chosen ANT number or BLE address into the new device; a serial choice
            // copies nothing.
            ApplyFinderSelection(device, finderRequest);

            Context.Device.Add(device);
            // device.Id is read only after this save, for the row and for Prefs.
            await Context.SaveChangesAsync();

            var row = new DeviceRow(device);
            if (role == DeviceRole.Ergometer)
            {
                ErgometerDevices!.Add(row);
                // Sorted before selecting, so the selection lands on the row at its final
                // position.
                SortByName(ErgometerDevices);
                SelectedErgometerDevice = row;
            }
            else
            {
                PulsmesserDevices!.Add(row);
                SortByName(PulsmesserDevices);
                SelectedPulsmesserDevice = row;
            }

            // wurde die erste Zeile dieses Typs angelegt, wird sie automatisch Aktiv (=Default für das Freie Training)
            if (isFirstDevice)
            {
                if (role == DeviceRole.Ergometer)
                {
                    Prefs.ActiveErgometerDeviceId = device.Id;
                }
                else
                {
                    Prefs.ActivePulsmesserDeviceId = device.Id;
                }

                // Prefs are persisted at once, and the indicators refresh so the new row shows as
                // active.
                Prefs.SaveChanges();
                UpdateActiveIndicators();
            }
        }

        /// <summary>
        /// Matches by the type of the found object: ANT+ FEC and HRM by device number, BLE by
        /// address compared without case, so "AA:BB" equals "aa:bb"; any other type or unloaded
        /// rows give false.
        /// </summary>
        private bool IsKnownDevice(DeviceRole role, object found)
        {
            var collection = role == DeviceRole.Ergometer ? ErgometerDevices : PulsmesserDevices;
            if (collection == null)
            {
                return false;
            }

            return collection.Any(row =>
                found switch
                {
                    AntFecDeviceInfo antFecDeviceInfo => row.Device.AntFecDeviceNumber == antFecDeviceInfo.DeviceNumber,
                    AntHrmDeviceInfo antHrmDeviceInfo => row.Device.AntHrmDeviceNumber == antHrmDeviceInfo.DeviceNumber,
                    BleDeviceInfo bleDeviceInfo => string.Equals(row.Device.BleDeviceAddress, bleDeviceInfo.AddressHex,
                        StringComparison.OrdinalIgnoreCase),
                    _ => false
                });
        }

        /// <summary>
        /// ANT uses the display name of the FEC or HRM device by role, BLE the BLE display name,
        /// and any other protocol a generated unique name; the chosen device is expected to be set
        /// for ANT and BLE.
        /// </summary>
        private async Task<string> NameForAsync(DeviceRole role, DeviceFinderRequest finderRequest)
        {
            return finderRequest.ChosenProtocol switch
            {
                DeviceFinderProtocol.Ant => role == DeviceRole.Ergometer
                    ? finderRequest.SelectedAntFecDevice!.DisplayName
                    : finderRequest.SelectedAntHrmDevice!.DisplayName,
                DeviceFinderProtocol.Ble => finderRequest.SelectedBleDevice!.DisplayName,
                _ => await NextDeviceNameAsync(role)
            };
        }

        /// <summary>
        /// ANT for ergometers sets the FEC number, ANT for any other role the HRM number, BLE the
        /// address and name; other protocols set nothing.
        /// </summary>
        private static void ApplyFinderSelection(Device device, DeviceFinderRequest finderRequest)
        {
            switch (finderRequest.ChosenProtocol)
            {
                case DeviceFinderProtocol.Ant when finderRequest.Role == DeviceRole.Ergometer:
                    device.AntFecDeviceNumber = finderRequest.SelectedAntFecDevice!.DeviceNumber;
                    break;
                case DeviceFinderProtocol.Ant:
                    device.AntHrmDeviceNumber = finderRequest.SelectedAntHrmDevice!.DeviceNumber;
                    break;
                case DeviceFinderProtocol.Ble:
                    device.BleDeviceAddress = finderRequest.SelectedBleDevice!.AddressHex;
                    device.BleDeviceName = finderRequest.SelectedBleDevice!.Name;
                    break;
            }
        }

        /// <summary>
        /// ANT maps to AntHrm or AntFec and BLE to BleHrs or Ble by role; any other protocol gives
        /// Seriell.
        /// </summary>
        private static DeviceConnectionType ConnectionTypeFor(DeviceRole role, DeviceFinderProtocol protocol)
        {
            return protocol switch
            {
                DeviceFinderProtocol.Ant => role == DeviceRole.Pulsmesser
                    ? DeviceConnectionType.AntHrm
                    : DeviceConnectionType.AntFec,
                DeviceFinderProtocol.Ble => role == DeviceRole.Pulsmesser
                    ? DeviceConnectionType.BleHrs
                    : DeviceConnectionType.Ble,
                _ => DeviceConnectionType.Seriell
            };
        }

        /// <summary>
        /// Tries the base name, then "(1)", "(2)" and so on until no device of this role has it:
        /// with "Neuer Pulsmesser" and "Neuer Pulsmesser (1)" taken, the result is "Neuer
        /// Pulsmesser (2)". The check is per role, with no user filter, and runs one query per
        /// candidate.
        /// </summary>
        private async Task<string> NextDeviceNameAsync(DeviceRole role)
        {
            var baseName = role == DeviceRole.Pulsmesser ? "Neuer Pulsmesser" : "Neues Trainingsgerät";

            var candidate = baseName;
            var counter = 0;
            while (await Context.Device.AnyAsync(x => x.Rolle == role && x.Name == candidate))
            {
                counter++;
                candidate = $"{baseName} ({counter})";
            }

            return candidate;
        }

        /// <summary>
        /// Übernimmt die Eingaben der Ergometer-Maske (vom Shell aufgerufen).
        /// </summary>
        public async Task CommitErgometerAsync()
        {
            if (SelectedErgometerDevice?.Device is { } device)
            {
                // Clamps the power fields before saving, so the stored range is always usable.
                NormalizePowerRange(device);
            }

            await CommitAndReselectAsync(SelectedErgometerDevice, DeviceRole.Ergometer, true);
        }

        /// <summary>
        /// Order matters, because PowerMax is clamped against the already clamped PowerMin: step 0
        /// becomes 1, min −50 becomes 0, and min 300 with max 200 gives max 300.
        /// </summary>
        private static void NormalizePowerRange(Device device)
        {
            device.PowerStep = Math.Max(1, device.PowerStep);
            device.PowerMin = Math.Max(0, device.PowerMin);
            device.PowerMax = Math.Max(device.PowerMin, device.PowerMax);
        }

        /// <summary>
        /// Übernimmt die Eingaben der Pulsmesser-Maske (vom Shell aufgerufen).
        /// </summary>
        public async Task CommitPulsmesserAsync()
        {
            // Heart-rate monitors have no range to normalise, so the commit goes straight to
            // saving and reselecting.
            await CommitAndReselectAsync(SelectedPulsmesserDevice, DeviceRole.Pulsmesser, true);
        }

        /// <summary>
        /// Übernimmt einen geänderten Namen der Ergometer-Maske und speichert ihn (vom Shell aufgerufen).
        /// </summary>
        public async Task CommitErgometerNameAsync(string newName)
        {
            // Returns with no selection or an unchanged name, so no save and no reselection happen
            // for a plain focus change.
            if (SelectedErgometerDevice is not { } row || row.Device is not { } device || device.Name == newName)
            {
                return;
            }

            // A null name is stored as empty text; the row is re-sorted afterwards because the
            // name is the sort key.
            device.Name = newName ?? "";
            await CommitAndReselectAsync(row, DeviceRole.Ergometer, true);
        }

        /// <summary>
        /// Übernimmt einen geänderten Namen der Pulsmesser-Maske und speichert ihn (vom Shell aufgerufen).
        /// </summary>
        public async Task CommitPulsmesserNameAsync(string newName)
        {
            // Same rule as for ergometers: nothing happens without a selection or without a
            // change.
            if (SelectedPulsmesserDevice is not { } row || row.Device is not { } device || device.Name == newName)
            {
                return;
            }

            device.Name = newName ?? "";
            await CommitAndReselectAsync(row, DeviceRole.Pulsmesser, true);
        }

        /// <summary>
        /// Set only while CommitAndReselectAsync runs; a commit arriving during that time is
        /// dropped, not queued.
        /// </summary>
        bool commitInProgress;

        private async Task CommitAndReselectAsync(DeviceRow? row, DeviceRole role, bool sort)
        {
            // A missing row or a commit already in progress ends the call without saving.
            if (row == null || commitInProgress)
            {
                return;
            }

            commitInProgress = true;
            try
            {
                // Saves every pending change in the context, including fields edited in the form
                // beyond the name.
                await Context.SaveChangesAsync();

                // Refreshes the row's displayed text before sorting, so sorting uses the new name.
                row.RefreshDisplay();

                if (sort)
                {
                    SortByName(CollectionFor(role));
                }

                // die Zeile muss (auch bei unveränderter Gesamtliste) neu selektiert werden, damit die Maske mit dem geänderten
                // Schnittstellen-Typ (→ Verbindungs-Gruppe) und dem gesamten Objekt neu aufgebaut wird
                if (role == DeviceRole.Ergometer)
                {
                    // Setting null first makes the second assignment a real change, so the setter
                    // raises everything and the form is rebuilt even for the same row.
                    SelectedErgometerDevice = null;
                    SelectedErgometerDevice = row;
                }
                else
                {
                    SelectedPulsmesserDevice = null;
                    SelectedPulsmesserDevice = row;
                }
            }
            finally
            {
                // In finally, so a failed save does not block later commits.
                commitInProgress = false;
            }
        }

        /// <summary>
        /// Sorts in place with Move instead of replacing the collection, so bindings and selection
        /// stay. For each target index the matching row is moved there: [C, a, B] → move a to 0 →
        /// [a, C, B] → move B to 1 → [a, B, C].
        /// </summary>
        private static void SortByName(ObservableCollection<DeviceRow>? collection)
        {
            if (collection == null)
            {
                return;
            }

            // Ordering uses the current culture and ignores case, so "a" sorts before "B".
            var sorted = collection.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            for (var i = 0; i < sorted.Count; i++)
            {
                var currentIndex = collection.IndexOf(sorted[i]);
                if (currentIndex != i)
                {
                    collection.Move(currentIndex, i);
                }
            }
        }

        private ObservableCollection<DeviceRow>? CollectionFor(DeviceRole role)
        {
            // Anything other than Ergometer is treated as a heart-rate monitor.
            return role == DeviceRole.Ergometer ? ErgometerDevices : PulsmesserDevices;
        }

        /// <summary>
        /// Löschen eines Geräts aus der DB (nach Bestätigung und sofort).
        /// Das aktive Gerät seiner Art ist nicht löschbar.
        /// </summary>
        private async Task DeleteAsync(DeviceRow? row, DeviceRole role)
        {
            if (row == null)
            {
                return;
            }

            // The active device of this role is looked up from Prefs, so it cannot be deleted even
            // while not selected.
            var activeId = role == DeviceRole.Ergometer
                ? Prefs.ActiveErgometerDeviceId
                : Prefs.ActivePulsmesserDeviceId;
            if (row.Device.Id == activeId)
            {
                DialogService.Info(TextSource.GetText("ActiveDeviceNotDeletable"));
                return;
            }

            // The confirmation shows the device name; declining leaves everything unchanged.
            if (!DialogService.YesNoDialog(TextSource.GetText("DeleteDeviceTitle"),
                    TextSource.GetText("DeleteDeviceMessage", row.Device.Name!)))
            {
                return;
            }

            Context.Device.Remove(row.Device);
            // The database delete is saved before the row leaves the list, so a failed save keeps
            // the row visible.
            await Context.SaveChangesAsync();

            var collection = role == DeviceRole.Ergometer ? ErgometerDevices : PulsmesserDevices;
            collection!.Remove(row);

            if (role == DeviceRole.Ergometer)
            {
                // Selects the first remaining row, or null when the list is now empty, which also
                // updates command CanExecute.
                SelectedErgometerDevice = collection.FirstOrDefault();
            }
            else
            {
                SelectedPulsmesserDevice = collection.FirstOrDefault();
            }
        }

        /// <summary>
        /// SetActive/Deactivate: ein Ergometer wird immer auf das gewählte Gerät gesetzt;
        /// bei einem Pulsmesser wird "Deactivate" auf 0 gesetzt, sonst das gewählte Gerät.
        /// </summary>
        private async Task SetActiveAsync(DeviceRow? row, DeviceRole role)
        {
            if (row == null)
            {
                return;
            }

            // For ergometers the row simply becomes active; there is no way to clear the active
            // ergometer here.
            if (role == DeviceRole.Ergometer)
            {
                Prefs.ActiveErgometerDeviceId = row.Device.Id;
            }
            else if (row.IsActive)
            {
                // Clicking an already active monitor stores 0, which matches no loaded row, so
                // none shows as active.
                Prefs.ActivePulsmesserDeviceId = 0;
            }
            else
            {
                Prefs.ActivePulsmesserDeviceId = row.Device.Id;
            }

            // Saved immediately, with no separate commit step.
            Prefs.SaveChanges();
            UpdateActiveIndicators();
            // Nothing is really awaited; the method completes synchronously.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Commands are created on first access and cached; false disallows concurrent execution,
        /// so a second click while one run is awaiting is ignored.
        /// </summary>
        public IMvxAsyncCommand NewErgometerDeviceCommand => newErgometerDeviceCommand ??
                                                             (newErgometerDeviceCommand = new MvxAsyncCommand(() => NewDeviceAsync(DeviceRole.Ergometer),
                                                                 () => true, false));
        IMvxAsyncCommand? newErgometerDeviceCommand;

        /// <summary>
        /// The field is read when the command runs, so it deletes whatever row is selected at that
        /// moment.
        /// </summary>
        public IMvxAsyncCommand DeleteErgometerCommand => deleteErgometerCommand ??
                                                          (deleteErgometerCommand = new MvxAsyncCommand(() => DeleteAsync(selectedErgometerDevice, DeviceRole.Ergometer),
                                                              () => SelectedErgometerDevice != null, false));
        IMvxAsyncCommand? deleteErgometerCommand;

        /// <summary>
        /// Takes the row as the parameter, so a button inside each row acts on its own row rather
        /// than on the selection.
        /// </summary>
        public IMvxAsyncCommand<DeviceRow?> SetActiveErgometerCommand => setActiveErgometerCommand ??
                                                                         (setActiveErgometerCommand = new MvxAsyncCommand<DeviceRow?>(
                                                                             row => SetActiveAsync(row, DeviceRole.Ergometer),
                                                                             row => true, false));
        IMvxAsyncCommand<DeviceRow?>? setActiveErgometerCommand;

        public IMvxAsyncCommand NewPulsmesserDeviceCommand => newPulsmesserDeviceCommand ??
                                                              (newPulsmesserDeviceCommand = new MvxAsyncCommand(() => NewDeviceAsync(DeviceRole.Pulsmesser),
                                                                  () => true, false));
        IMvxAsyncCommand? newPulsmesserDeviceCommand;

        public IMvxAsyncCommand DeletePulsmesserCommand => deletePulsmesserCommand ??
                                                           (deletePulsmesserCommand = new MvxAsyncCommand(() => DeleteAsync(selectedPulsmesserDevice, DeviceRole.Pulsmesser),
                                                               () => SelectedPulsmesserDevice != null, false));
        IMvxAsyncCommand? deletePulsmesserCommand;

        public IMvxAsyncCommand<DeviceRow?> SetActivePulsmesserCommand => setActivePulsmesserCommand ??
                                                                          (setActivePulsmesserCommand = new MvxAsyncCommand<DeviceRow?>(
                                                                              row => SetActiveAsync(row, DeviceRole.Pulsmesser),
                                                                              row => true, false));
        IMvxAsyncCommand<DeviceRow?>? setActivePulsmesserCommand;

        /// <summary>
        /// Enabled for any selected ergometer; missing or unknown ports are reported by
        /// TestSerialAsync itself.
        /// </summary>
        public IMvxAsyncCommand TestSerialCommand => testSerialCommand ??
                                                     (testSerialCommand = new MvxAsyncCommand(TestSerialAsync,
                                                         () => SelectedErgometerDevice != null, false));
        IMvxAsyncCommand? testSerialCommand;

        public IMvxAsyncCommand TestAntFecCommand => testAntFecCommand ??
                                                     (testAntFecCommand = new MvxAsyncCommand(TestAntFecAsync,
                                                         () => SelectedErgometerDevice is { Device: { AntFecDeviceNumber: not null and not 0 } },
                                                         false));
        IMvxAsyncCommand? testAntFecCommand;

        public IMvxAsyncCommand TestBleCommand => testBleCommand ??
                                                  (testBleCommand = new MvxAsyncCommand(TestBleAsync,
                                                      () => SelectedErgometerDevice is { Device.HasBleSpecificDevice: true },
                                                      false));
        IMvxAsyncCommand? testBleCommand;

        public IMvxAsyncCommand TestAntHrmCommand => testAntHrmCommand ??
                                                     (testAntHrmCommand = new MvxAsyncCommand(TestAntHrmAsync,
                                                         () => SelectedPulsmesserDevice is { Device: { AntHrmDeviceNumber: not null and not 0 } },
                                                         false));
        IMvxAsyncCommand? testAntHrmCommand;

        public IMvxAsyncCommand TestBlePulsmesserCommand => testBlePulsmesserCommand ??
                                                            (testBlePulsmesserCommand = new MvxAsyncCommand(TestBlePulsmesserAsync,
                                                                () => SelectedPulsmesserDevice is { Device.BleDeviceAddress: { } address } && !string.IsNullOrEmpty(address),
                                                                false));
        IMvxAsyncCommand? testBlePulsmesserCommand;

        /// <summary>
        /// echter Verbindungstest (KEIN Simulator): Gerät muss am gesetzten Port erkennbar sein
        /// (ermitteltes Protokoll + Identifikation); eine Umstellung der Baudrate wird gespeichert
        /// </summary>
        private async Task TestSerialAsync()
        {
            // The port comes from the selected device as currently edited, even if not committed
            // yet.
            var port = selectedErgometerDevice?.Device.SerialPort;
            if (string.IsNullOrEmpty(port))
            {
                DialogService.Info(TextSource.GetText("PortNotConfigured"));
                return;
            }

            // Queries the live port list, not the polled snapshot, so a port removed within the
            // last 2 s is still caught.
            if (!KettlerErgometer.PortNames().Contains(port))
            {
                DialogService.Info(TextSource.GetText("PortNotFound", port));
                return;
            }

            // The ergometer gets the configured maximum power before connecting.
            var ergometer = new KettlerErgometer(KettlerLogger)
            {
                PowerMax = selectedErgometerDevice!.Device.PowerMax
            };
            // No simulator fallback and no persistence by the dialog; this method alone decides
            // what is saved.
            var request = new ErgometerConnectionRequest(ergometer)
            {
                Port = port,
                KnownBaudRate = selectedErgometerDevice.Device.SerialBaudRate,
                AllowSimulatorFallback = false,
                PersistOnSuccess = false,
                ErgometerName = selectedErgometerDevice.Device.Name
            };
            // Returns once the connect dialog closes; the ergometer object then tells whether the
            // connection succeeded.
            await NavigationService.Navigate<ConnectToErgometerViewModel, ErgometerConnectionRequest>(request);

            if (ergometer.Connected)
            {
                // Only a different baud rate is saved: stored 9600 and connected 2400 saves 2400;
                // equal or missing values save nothing.
                if (request.ConnectedBaudRate is { } baudRate && baudRate != selectedErgometerDevice.Device.SerialBaudRate)
                {
                    selectedErgometerDevice.Device.SerialBaudRate = baudRate;
                    await Context.SaveChangesAsync();
                }

                // A failed connection shows no message here.
                DialogService.Info(TextSource.GetText("SerialTestSuccess", port));
            }
        }

        /// <summary>
        /// echter Verbindungstest über das Gerät (KEIN Simulator): Gerätenummer MUSS konfiguriert sein,
        /// der Stick wird nur GEZIELT für diese Nummer verwendet; Quittung = Verbindung des Ergometers
        /// </summary>
        private async Task TestAntFecAsync()
        {
            if (selectedErgometerDevice?.Device is not { } device)
            {
                return;
            }

            // Checked before the number, since the test needs a configured ANT interface.
            if (!Prefs.AntInterfaceReady)
            {
                DialogService.Info(TextSource.GetText("AntInterfaceNotConfigured"));
                return;
            }

            // Same check as the command's CanExecute, repeated because the device can change
            // between enabling and running.
            if (device.AntFecDeviceNumber is null or 0)
            {
                DialogService.Info(TextSource.GetText("AntFecNoDeviceNumberConfigured"));
                return;
            }

            // Assigned inside the test delegate, which runs only after navigation.
            AntFecErgometer? ergometer = null;
            // Declared first, because the test reads the request back when it succeeds.
            TestRunningRequest request = null!;
            request = new TestRunningRequest
            {
                Title = TextSource.GetText("AntFecTestTitle"),
                Heading = TextSource.GetText("AntFecTestHeading"),
                Test = async (progress, ct) =>
                {
                    // A fresh launcher per run, with loggers resolved from the container; it is
                    // stopped in finally, so no stick stays claimed after the test.
                    var launcher = new AntInterfaceLauncher(Prefs,
                        MvvmCross.Mvx.IoCProvider.Resolve<ILogger<AntInterfaceLauncher>>());
                    ergometer = new AntFecErgometer(launcher,
                        MvvmCross.Mvx.IoCProvider.Resolve<ILogger<AntFecErgometer>>());
                    // Completes only on a fatal launcher error; asynchronous continuations keep
                    // the event handler from running awaiting code inline.
                    var stickError = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    // fatal = Stick weg/blockiert (Fatal-Fehler des Starters) → Abfrage sofort beenden
                    void OnLauncherError(ErrorMessage error)
                    {
                        if (error.Fatal)
                        {
                            stickError.TrySetResult();
                        }
                    }

                    // Subscribed before starting, so a fatal error raised during start is not
                    // missed.
                    launcher.ErrorReceived += OnLauncherError;
                    try
                    {
                        progress.Report(TextSource.GetText("AntFecSearching"));
                        launcher.StartFecTest(device);

                        // aktive Dauerabfrage bis Quittung ODER Fatal-Fehler des Starters
                        while (!ct.IsCancellationRequested && !ergometer.Connected && !stickError.Task.IsCompleted)
                        {
                            // Polls every 500 ms; cancellation throws OperationCanceledException
                            // out of the test delegate, after the finally block has run.
                            await Task.Delay(500, ct);
                        }

                        // Success wins over a fatal error if both happened; if neither did,
                        // nothing is reported.
                        if (ergometer.Connected)
                        {
                            request.Succeeded = true;
                            progress.Report(TextSource.GetText("AntFecTestSuccess"));
                        }
                        else if (stickError.Task.IsCompleted)
                        {
                            progress.Report(launcher.FatalErrorText(TextSource.GetText("AntStickError")));
                        }
                    }
                    finally
                    {
                        // Unsubscribes and stops the launcher whatever the outcome, including
                        // cancellation.
                        launcher.ErrorReceived -= OnLauncherError;
                        launcher.Stop();
                    }
                }
            };
            await NavigationService.Navigate<TestRunningViewModel, TestRunningRequest>(request);
        }

        /// <summary>
        /// echter FTMS-Verbindungstest (gezielt zur konfigurierten Adresse); ein beim Verbinden gemeldeter
        /// Gerätename wird übernommen, falls noch keiner gesetzt ist
        /// </summary>
        private async Task TestBleAsync()
        {
            if (selectedErgometerDevice?.Device is not { } device)
            {
                return;
            }

            // Without a connection address there is nothing to test, so the user is told instead.
            if (device.BleAddressForConnection is not { } targetAddress)
            {
                DialogService.Info(TextSource.GetText("BleNoDeviceConfigured"));
                return;
            }

            BleDeviceInfo? connectedDevice = null;
            // Declared first, because the test reads the request back when it succeeds.
            TestRunningRequest request = null!;
            request = new TestRunningRequest
            {
                Title = TextSource.GetText("BleTestTitle"),
                Heading = TextSource.GetText("BleTestHeading"),
                Test = async (progress, ct) =>
                {
                    // Without adapter support the test reports it and ends without success.
                    if (!await FtmsScanner.CheckAdapterSupportAsync())
                    {
                        progress.Report(TextSource.GetText("BleAdapterNotSupported"));
                        return;
                    }

                    progress.Report(TextSource.GetText("BleConnecting", device.BleDeviceName));
                    // A failed connection propagates out of the delegate; Succeeded stays false in
                    // that case.
                    connectedDevice = await FtmsScanner.ConnectAsync(targetAddress, ct);
                    request.Succeeded = true;
                    progress.Report(TextSource.GetText("BleConnected", connectedDevice.DisplayName));
                }
            };
            // Presence pauses during the dialog, since the test uses BLE.
            await WithPresenceSuspendedAsync(() =>
                NavigationService.Navigate<TestRunningViewModel, TestRunningRequest>(request));
            // A cancelled dialog skips the name update.
            if (request.Cancelled)
            {
                return;
            }

            // Adopts the reported name only if connected, the stored name is empty and the
            // reported one is not.
            if (connectedDevice is not null && string.IsNullOrEmpty(device.BleDeviceName) &&
                !string.IsNullOrEmpty(connectedDevice.Name))
            {
                device.BleDeviceName = connectedDevice.Name;
                await Context.SaveChangesAsync();
                // Anzeige-Name = summary line; deshalb Zeile für den neuen Namen neu zusammensetzen (kein RefreshDisplay hier)
                var row = selectedErgometerDevice;
                // Reselecting through null rebuilds the form so the new BLE name appears.
                SelectedErgometerDevice = null;
                SelectedErgometerDevice = row;
            }
        }

        /// <summary>
        /// echter ANT+-HRM-Verbindungstest (gezielt zur konfigurierten Nummer; Quittung = erste HRM-Message)
        /// </summary>
        private async Task TestAntHrmAsync()
        {
            if (selectedPulsmesserDevice?.Device is not { } device)
            {
                return;
            }

            // The test needs a configured ANT interface.
            if (!Prefs.AntInterfaceReady)
            {
                DialogService.Info(TextSource.GetText("AntInterfaceNotConfigured"));
                return;
            }

            // der Test erfolgt gezielt zur konfigurierten Geräte-Nummer
            device.AntHrmUseSpecificDevice = true;
            // The flag is saved before the test, together with any other pending edits in the
            // context.
            await Context.SaveChangesAsync();

            // Stays −1 unless a first pulse arrives inside the test.
            int pulse = -1;
            // Declared first, because the test reads the request back when it succeeds.
            TestRunningRequest request = null!;
            request = new TestRunningRequest
            {
                Title = TextSource.GetText("AntHrmTestTitle"),
                Heading = TextSource.GetText("AntHrmTestHeading"),
                Test = async (progress, ct) =>
                {
                    // A fresh launcher per run, stopped in finally.
                    var launcher = new AntInterfaceLauncher(Prefs,
                        MvvmCross.Mvx.IoCProvider.Resolve<ILogger<AntInterfaceLauncher>>());
                    // Completed by the first telemetry value; later values try again and are
                    // ignored.
                    var firstPulse = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                    var fatalError = new TaskCompletionSource<ErrorMessage>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    // Only the first bpm counts as the acknowledgement.
                    void OnTelemetry(int bpm) => firstPulse.TrySetResult(bpm);
                    void OnError(ErrorMessage error)
                    {
                        if (error.Fatal)
                        {
                            fatalError.TrySetResult(error);
                        }
                    }

                    // Both handlers are subscribed before starting, so early messages are not
                    // lost.
                    launcher.HrTelemetryReceived += OnTelemetry;
                    launcher.ErrorReceived += OnError;
                    try
                    {
                        progress.Report(TextSource.GetText("AntHrmWaitingForPulse"));
                        launcher.StartHrTest(device);

                        try
                        {
                            // Quittung = erste HRM-Message (30-s-Limit); Fatal-Fehler beendet sofort
                            if (await Task.WhenAny(firstPulse.Task, fatalError.Task)
                                    .WaitAsync(TimeSpan.FromSeconds(30), ct) == firstPulse.Task)
                            {
                                // Safe to read, since this task has already completed.
                                pulse = firstPulse.Task.Result;
                                request.Succeeded = true;
                                progress.Report(TextSource.GetText("HrTestSuccess", pulse));
                            }
                            else
                            {
                                // The only other finished task is the fatal error.
                                progress.Report(launcher.FatalErrorText(TextSource.GetText("AntStickError")));
                            }
                        }
                        catch (TimeoutException)
                        {
                            // Cancellation is not caught here and leaves the delegate after the
                            // finally block.
                            progress.Report(TextSource.GetText("HrTestNoSignal"));
                        }
                    }
                    finally
                    {
                        // Handlers are removed and the launcher is stopped in every case.
                        launcher.HrTelemetryReceived -= OnTelemetry;
                        launcher.ErrorReceived -= OnError;
                        launcher.Stop();
                    }
                }
            };
            await NavigationService.Navigate<TestRunningViewModel, TestRunningRequest>(request);
        }

        /// <summary>
        /// echter BLE-HR-Verbindungstest (gezielt zur konfigurierten Adresse; Quittung = erster HRS-Wert);
        /// ein aufgelöster Gerätename wird übernommen, falls noch keiner gesetzt ist
        /// </summary>
        private async Task TestBlePulsmesserAsync()
        {
            if (selectedPulsmesserDevice?.Device is not { } device)
            {
                return;
            }

            // Without an address the test reports no signal and does not open a dialog.
            if (device.BleAddressForConnection is not { } targetAddress)
            {
                DialogService.Info(TextSource.GetText("BleTestNoSignal"));
                return;
            }

            int pulse = -1;
            // Declared first, because the test reads the request back when it succeeds.
            TestRunningRequest request = null!;
            request = new TestRunningRequest
            {
                Title = TextSource.GetText("BlePulsmesserTestTitle"),
                Heading = TextSource.GetText("BlePulsmesserTestHeading"),
                Test = async (progress, ct) =>
                {
                    // Linked source: the caller's token and the 30-s limit both cancel the
                    // connection and the wait.
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    cts.CancelAfter(TimeSpan.FromSeconds(30));

                    var pulsMesser = new Core.Services.Ble.BlePulsmesser(
                        MvvmCross.Mvx.IoCProvider.Resolve<ILogger<Core.Services.Ble.BlePulsmesser>>());
                    try
                    {
                        progress.Report(TextSource.GetText("BlePulsmesserConnecting", device.BleDeviceName));
                        // A failed connection attempt is reported as no signal, not as an error.
                        if (!await pulsMesser.EstablishConnectionAsync(targetAddress, HrsScanner, cts.Token))
                        {
                            progress.Report(TextSource.GetText("BleTestNoSignal"));
                            return;
                        }

                        progress.Report(TextSource.GetText("BlePulsmesserWaitingForPulse"));
                        // Polls every 200 ms until a pulse value exists; the 30-s limit ends the
                        // wait otherwise.
                        while (pulsMesser.CurrentPulse == null)
                        {
                            await Task.Delay(200, cts.Token);
                        }

                        pulse = pulsMesser.CurrentPulse.Value;
                        request.Succeeded = true;
                        progress.Report(TextSource.GetText("BleTestSuccessPulse", pulse));
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        progress.Report(TextSource.GetText("BleTestNoSignal"));
                    }
                    finally
                    {
                        // nach dem Test wird die Verbindung wieder getrennt
                        pulsMesser.CloseConnection();
                    }
                }
            };
            // die Verbindung belegt den geteilten BLE-Scan – die parallele Anwesenheitsanzeige ruht währenddessen
            await WithPresenceSuspendedAsync(() =>
                NavigationService.Navigate<TestRunningViewModel, TestRunningRequest>(request));
            // A cancelled dialog skips the name update.
            if (request.Cancelled)
            {
                return;
            }

            // Anzeige-Name = summary line; deshalb Zeile für den neuen Namen neu zusammensetzen (kein RefreshDisplay hier)
            if (pulse >= 0 && string.IsNullOrEmpty(device.BleDeviceName) &&
                await HrsScanner.ResolveNameAsync(targetAddress) is { } advertisedName &&
                !string.IsNullOrEmpty(advertisedName))
            {
                device.BleDeviceName = advertisedName;
                await Context.SaveChangesAsync();
                var row = selectedPulsmesserDevice;
                // Reselecting through null rebuilds the form with the adopted name.
                SelectedPulsmesserDevice = null;
                SelectedPulsmesserDevice = row;
            }
        }
    }
}
