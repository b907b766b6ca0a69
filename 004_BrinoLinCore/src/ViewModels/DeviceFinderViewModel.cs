/*
 * Lets the user pick a device for one role by scanning over ANT+ or BLE, or choose the serial
 * path, and writes the result back into the DeviceFinderRequest given to Prepare. Prepare stores
 * the request and derives the starting protocol. Initialize then starts the scan, and every change
 * of SelectedProtocol stops the running scan, empties the list and scans again. Scanner and timer
 * callbacks go through the main-thread dispatcher before they touch Devices or StatusText, and
 * UpsertDevice keeps one entry per physical device. The select, serial and abort commands set
 * choiceMade, stop the scan and close the view, while ViewDisappearing marks the request cancelled
 * when none of them ran.
 */
using BrinoLin.AntProtocol;
using BrinoLin.Core.Services;
using BrinoLin.Core.Services.Ant;
using BrinoLin.Core.Services.Ble;
using BrinoLin.Model;
using BrinoLin.Model.Services;
using BrinoLin.Selections;
using Microsoft.Extensions.Logging;
using MvvmCross.Base;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace BrinoLin.Core.ViewModels;

/// <summary>
/// Gemeinsamer Geräte-Finder für Bike-Dialog, DeviceList und Trainingseinstellungen.
/// Liefert den gewählten Weg plus das gewählte Gerät über den DeviceFinderRequest.
///
/// ANT+ startet den FEC- bzw. HRM-Scan, BLE die Suche, Seriell den Hinweis.
/// </summary>
public class DeviceFinderViewModel : MvxViewModel<DeviceFinderRequest>
{
    /// <summary>
    /// Set in Prepare and null until then, so every member that reads Request assumes Prepare ran
    /// first.
    /// </summary>
    private DeviceFinderRequest Request = null!;
    /// <summary>
    /// Used both for the BLE scan and for name resolution; Prepare sets it, falling back to the
    /// injected FtmsScanner.
    /// </summary>
    private IBleFtmsScanner? Scanner;

    // Laufender ANT+-Scan
    private AntInterfaceLauncher? launcher;
    /// <summary>
    /// One source per BLE scan; StopScan cancels it to end ScanForAllAsync, and StartBleScanAsync
    /// swallows the resulting cancellation.
    /// </summary>
    private CancellationTokenSource? bleCts;
    /// <summary>
    /// Gives a one-shot watchdog of 90 * 1000 = 90000 ms per ANT+ scan.
    /// </summary>
    private const int ScanTimeoutSeconds = 90;
    private Timer? watchdogTimer;
    /// <summary>
    /// Set by every command that closes the view, so ViewDisappearing does not also mark the
    /// request as cancelled.
    /// </summary>
    private bool choiceMade;

    public DeviceFinderViewModel(
        IMvxNavigationService navigationService,
        Prefs prefs,
        IMvxMainThreadAsyncDispatcher mainThreadDispatcher,
        ImageService imageService,
        ILogger<DeviceFinderViewModel> logger,
        IBleFtmsScanner ftmsScanner)
    {
        Logger = logger;
        NavigationService = navigationService;
        Prefs = prefs;
        MainThreadDispatcher = mainThreadDispatcher;
        ImageService = imageService;
        FtmsScanner = ftmsScanner;
    }

    protected DeviceFinderViewModel() { }

    private ILogger<DeviceFinderViewModel> Logger { get; }
    private IMvxNavigationService NavigationService { get; }
    private Prefs Prefs { get; }
    private IMvxMainThreadAsyncDispatcher MainThreadDispatcher { get; }
    public virtual ImageService ImageService { get; }
    private IBleFtmsScanner FtmsScanner { get; }

    /// <summary>
    /// A new binder is built on each access, keyed by the runtime type name, so a subclass looks up
    /// its texts under its own name.
    /// </summary>
    public virtual IMvxLanguageBinder TextSource => new MvxLanguageBinder("", GetType().Name);
    public string WindowTitle => TextSource.GetText("WindowTitle");

#nullable enable
    /// <summary>
    /// Maps the preset to a finder protocol, for example AntHrm to Ant and Seriell to Serial; every
    /// other value, Ble and BleHrs included, starts with Ble.
    /// </summary>
    public override void Prepare(DeviceFinderRequest parameter)
    {
        Request = parameter;
        // Der übergebene Scanner ist die zentral gehaltene Instanz (siehe IBleFtmsScanner);
        // ohne Übergabe die System-Instanz.
        Scanner = parameter.Scanner ?? FtmsScanner;
        // PresetProtocol ist die Auswahl, mit der die Dialoge die View abrufbar machen.
        // FEC und Pulsgurt laufen beide über ANT+.
        selectedProtocol = parameter.PresetProtocol == DeviceConnectionType.AntFec || parameter.PresetProtocol == DeviceConnectionType.AntHrm
            ? DeviceFinderProtocol.Ant
            : parameter.PresetProtocol == DeviceConnectionType.Seriell
                ? DeviceFinderProtocol.Serial
                : DeviceFinderProtocol.Ble;
    }
#nullable restore

    public override Task Initialize()
    {
        // Scan startet hier (nicht in Prepare/Start), damit ViewDisappearing
        // ihn immer sauber stoppen kann.
        StartScanForCurrentProtocol();
        return base.Initialize();
    }

    // --- Protokollwahl-Optionsknöpfe ---

    private DeviceFinderProtocol selectedProtocol;

    /// <summary>
    /// Die getroffene Protokollwahl. Ein Wechsel startet den Scan neu.
    /// </summary>
    public DeviceFinderProtocol SelectedProtocol
    {
        get => selectedProtocol;
        set
        {
            // Re-setting the same value from a binding returns here, so the running scan is not
            // restarted needlessly.
            if (selectedProtocol == value)
                return;

            selectedProtocol = value;
            // All five dependent properties are computed from selectedProtocol, so each gets its
            // own notification before the scan restarts.
            RaisePropertyChanged(nameof(SelectedProtocol));
            RaisePropertyChanged(nameof(AntOptionSelected));
            RaisePropertyChanged(nameof(BleOptionSelected));
            RaisePropertyChanged(nameof(SerialOptionSelected));
            RaisePropertyChanged(nameof(IsScanSectionVisible));
            RaisePropertyChanged(nameof(IsSerialSectionVisible));

            RestartScan();
        }
    }

    /// <summary>Seriell ist nur für Ergometer verfügbar.</summary>
    public bool IsSerialOptionVisible => Request.Role == DeviceRole.Ergometer;

    /// <summary>
    /// Only a true value changes the selection, so the radio button that unchecks itself when
    /// another is checked has no effect.
    /// </summary>
    public bool AntOptionSelected
    {
        get => selectedProtocol == DeviceFinderProtocol.Ant;
        set { if (value) SelectedProtocol = DeviceFinderProtocol.Ant; }
    }

    public bool BleOptionSelected
    {
        get => selectedProtocol == DeviceFinderProtocol.Ble;
        set { if (value) SelectedProtocol = DeviceFinderProtocol.Ble; }
    }

    public bool SerialOptionSelected
    {
        get => selectedProtocol == DeviceFinderProtocol.Serial;
        set { if (value) SelectedProtocol = DeviceFinderProtocol.Serial; }
    }

    public bool IsScanSectionVisible => selectedProtocol != DeviceFinderProtocol.Serial;

    public bool IsSerialSectionVisible => selectedProtocol == DeviceFinderProtocol.Serial;

    // --- Scan ---

    private void StartScanForCurrentProtocol()
    {
        switch (SelectedProtocol)
        {
            case DeviceFinderProtocol.Ant:
                StartAntScan();
                break;
            case DeviceFinderProtocol.Ble:
                // Not awaited; the task runs until the scanner returns or StopScan cancels bleCts.
                _ = StartBleScanAsync();
                break;
            case DeviceFinderProtocol.Serial:
                // Serial does no scanning at all and only shows the hint.
                StatusText = TextSource.GetText("SerialHint");
                break;
        }
    }

    private void RestartScan()
    {
        // Stopping first detaches the old scan's handlers before the list is emptied, so the new
        // list holds devices of the new protocol only.
        StopScan();
        Devices.Clear();
        SelectedDevice = null;
        // Emptied so that a new BLE scan can resolve names for the same addresses again.
        resolvingBleAddresses.Clear();
        StartScanForCurrentProtocol();
    }

    private void StopScan()
    {
        watchdogTimer?.Stop();
        watchdogTimer = null;

        bleCts?.Cancel();
        bleCts = null;

        // Handlers are detached before Stop, and launcher is set to null so that queued timeout or
        // error callbacks see the scan as finished.
        if (launcher != null)
        {
            launcher.FecDeviceFound -= OnFecDeviceFound;
            launcher.FecScanFinished -= OnFecScanFinished;
            launcher.HrmDeviceFound -= OnHrmDeviceFound;
            launcher.HrmScanFinished -= OnHrmScanFinished;
            launcher.ErrorReceived -= OnAntError;
            launcher.Stop();
            launcher = null;
        }
    }

    // --- ANT+ ---

    private void StartAntScan()
    {
        // Without a configured interface only the status is set; no launcher and no watchdog are
        // created.
        if (!Prefs.AntInterfaceReady)
        {
            StatusText = TextSource.GetText("AntInterfaceNotConfigured");
            return;
        }

        StatusText = TextSource.GetText("Scanning");

        launcher = new AntInterfaceLauncher(Prefs, MvvmCross.Mvx.IoCProvider.Resolve<ILogger<AntInterfaceLauncher>>());
        // Subscribed for both roles; only fatal errors end the scan.
        launcher.ErrorReceived += OnAntError;

        // Ergometer suchen → FEC; Pulsgurt suchen → HRM.
        if (Request.Role == DeviceRole.Ergometer)
        {
            launcher.FecDeviceFound += OnFecDeviceFound;
            launcher.FecScanFinished += OnFecScanFinished;
            launcher.StartFecScan();
        }
        else
        {
            launcher.HrmDeviceFound += OnHrmDeviceFound;
            launcher.HrmScanFinished += OnHrmScanFinished;
            launcher.StartHrScan();
        }

        // Watchdog fuer den Fall, dass das Finished-Signal ausbleibt
        watchdogTimer = new Timer(ScanTimeoutSeconds * 1000) { AutoReset = false };
        // System.Timers.Timer raises Elapsed on a pool thread, so the timeout is passed to the
        // main thread, once because AutoReset is false.
        watchdogTimer.Elapsed += (_, _) =>
            MainThreadDispatcher.ExecuteOnMainThreadAsync(OnScanTimeout);
        watchdogTimer.Start();
    }

    // --- BLE ---

    private async Task StartBleScanAsync()
    {
        bleCts = new CancellationTokenSource();
        try
        {
            // An unsupported adapter ends here with a status text and no scan.
            if (!await Scanner!.CheckAdapterSupportAsync())
            {
                StatusText = TextSource.GetText("AdapterNotSupported");
                return;
            }

            StatusText = TextSource.GetText("Scanning");
            // Each find starts HandleFoundBleAsync without awaiting it, so a slow name resolution
            // does not hold up the scan callback.
            await Scanner.ScanForAllAsync(device => _ = HandleFoundBleAsync(device), bleCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Gewollter Abbruch bei Wechsel des Protokolls oder Schließen der View
        }
    }

    private void OnFecDeviceFound(FecDeviceFoundMessage message) =>
        AddAntDevice(new AntFecDeviceInfo(message.DeviceNumber, message.TransmissionType));

    private void OnHrmDeviceFound(HrmDeviceFoundMessage message) =>
        AddAntDevice(new AntHrmDeviceInfo(message.DeviceNumber, message.TransmissionType));

    /// <summary>
    /// The count is read after the upsert, so a device reported twice leaves the number unchanged.
    /// </summary>
    private void AddAntDevice(object device) =>
        MainThreadDispatcher.ExecuteOnMainThreadAsync(() =>
        {
            UpsertDevice(device);
            StatusText = TextSource.GetText("ScanStatus", Devices.Count);
        });

    private void OnFecScanFinished(FecScanFinishedMessage message) =>
        FinishAntScan(message.DeviceCount);

    private void OnHrmScanFinished(HrmScanFinishedMessage message) =>
        FinishAntScan(message.DeviceCount);

    /// <summary>
    /// Stops the watchdog but keeps the launcher; the shown count comes from the message, for
    /// example 0 gives NoDevicesFound and 3 gives ScanFinished with 3.
    /// </summary>
    private void FinishAntScan(int deviceCount) =>
        MainThreadDispatcher.ExecuteOnMainThreadAsync(() =>
        {
            watchdogTimer?.Stop();
            StatusText = deviceCount == 0
                ? TextSource.GetText("NoDevicesFound")
                : TextSource.GetText("ScanFinished", deviceCount);
        });

    private void OnAntError(ErrorMessage error)
    {
        // Non-fatal errors are ignored and the scan goes on.
        if (!error.Fatal)
            return;

        // Fataler ANT-Stickfehler: Scan abbrechen, Statuszeile erklärt sich selbst.
        MainThreadDispatcher.ExecuteOnMainThreadAsync(() =>
        {
            // By the time the dispatched action runs, the scan may already be stopped by a
            // protocol change or by closing the view.
            if (launcher is null)
                return;
            // The text is read before StopScan, which sets launcher to null.
            string statusText = launcher.FatalErrorText(TextSource.GetText("AntStickError"));
            StopScan();
            StatusText = statusText;
        });
    }

    private void OnScanTimeout()
    {
        // A null launcher means the scan already ended through a fatal error, a protocol change or
        // closing the view.
        if (launcher is null)
            return;
        StatusText = TextSource.GetText("ScanTimeout");
        StopScan();
    }

    #region Geräteliste

    /// <summary>
    /// Addresses whose name lookup has started; HashSet.Add returns false for a repeat, so each
    /// address is resolved at most once per scan.
    /// </summary>
    private readonly HashSet<ulong> resolvingBleAddresses = [];

    public ObservableCollection<DeviceFinderItem> Devices { get; } = [];

    /// <summary>
    /// The device is first listed as found, possibly without a name, and is replaced by the named
    /// copy once resolution succeeds.
    /// </summary>
    private async Task HandleFoundBleAsync(BleDeviceInfo device)
    {
        await MainThreadDispatcher.ExecuteOnMainThreadAsync(() => UpsertDevice(device));

        // Trainer ohne Advertising-Namen liefern den Namen ggf. erst nach der Verbindung
        if (string.IsNullOrEmpty(device.Name) && resolvingBleAddresses.Add(device.Address))
        {
            try
            {
                string? resolvedName = await Scanner!.ResolveNameAsync(device.Address);
                if (!string.IsNullOrEmpty(resolvedName))
                {
                    BleDeviceInfo named = device with { Name = resolvedName };
                    await MainThreadDispatcher.ExecuteOnMainThreadAsync(() =>
                    {
                        // Nur in die BLE-Liste übernehmen, solange BLE noch gewählt ist
                        if (selectedProtocol == DeviceFinderProtocol.Ble)
                            UpsertDevice(named);
                    });
                }
            }
            catch (Exception ex)
            {
                // On failure the unnamed entry stays, and because the address stays in the set it
                // is not retried during this scan.
                Logger.LogWarning(ex, "BLE-Namensauflösung für {Address:X} fehlgeschlagen.", device.Address);
            }
        }
    }

    private void UpsertDevice(object device)
    {
        // Without an IsAlreadyAdded delegate every device counts as new and is selectable.
        bool alreadyAdded = Request.IsAlreadyAdded?.Invoke(device) ?? false;
        DeviceFinderItem newItem = new(device, alreadyAdded ? TextSource.GetText("AlreadyAdded") : null);

        // Ein bereits gelistetes Gerät wird ersetzt statt doppelt angezeigt.
        for (int i = 0; i < Devices.Count; i++)
        {
            var existing = Devices[i].Device;
            // Devices match only when they have the same type and SameDevice agrees; for any other
            // type SameDevice is false, so such devices are always appended.
            if (existing.GetType() == device.GetType() && SameDevice(existing, device))
            {
                // Replacing at the same index keeps the list order and updates text and the
                // AlreadyAdded note.
                Devices[i] = newItem;
                return;
            }
        }
        Devices.Add(newItem);
    }

    /// <summary>
    /// Identity is the DeviceNumber for ANT+ FEC and HRM and the Address for BLE; transmission type
    /// and name are ignored.
    /// </summary>
    private static bool SameDevice(object a, object b) =>
        a switch
        {
            AntFecDeviceInfo x => b is AntFecDeviceInfo y && x.DeviceNumber == y.DeviceNumber,
            AntHrmDeviceInfo x => b is AntHrmDeviceInfo y && x.DeviceNumber == y.DeviceNumber,
            BleDeviceInfo x => b is BleDeviceInfo y && x.Address == y.Address,
            _ => false
        };

    private DeviceFinderItem? selectedDevice;
    public DeviceFinderItem? SelectedDevice
    {
        get => selectedDevice;
        set
        {
            // SetProperty returns true only on a real change, and only then is CanExecute of the
            // select command re-evaluated.
            if (SetProperty(ref selectedDevice, value))
                selectCommand?.RaiseCanExecuteChanged();
        }
    }

    private IMvxAsyncCommand? selectCommand;
    /// <summary>
    /// Created lazily; it can execute only while the selected item is selectable.
    /// </summary>
    public IMvxAsyncCommand SelectCommand => selectCommand ??=
        new MvxAsyncCommand(
            SelectAsync,
            () => SelectedDevice?.IsSelectable == true);

    private async Task SelectAsync()
    {
        // Checked again because a command can be executed without its CanExecute being consulted.
        if (SelectedDevice is not { IsSelectable: true })
            return;

        object device = SelectedDevice.Device;
        // The casts rely on the list holding only devices of the current protocol and role, which
        // RestartScan ensures by clearing it on every protocol change.
        switch (SelectedProtocol)
        {
            case DeviceFinderProtocol.Ant:
                if (Request.Role == DeviceRole.Ergometer)
                    Request.SelectedAntFecDevice = (AntFecDeviceInfo)device;
                else
                    Request.SelectedAntHrmDevice = (AntHrmDeviceInfo)device;
                break;
            case DeviceFinderProtocol.Ble:
                Request.SelectedBleDevice = (BleDeviceInfo)device;
                break;
            // Serial has no device to pick here and returns without closing; CreateSerialCommand
            // covers that path.
            default:
                // Kein gültige Auswahl
                return;
        }

        Request.ChosenProtocol = SelectedProtocol;
        choiceMade = true;
        // Stopped before closing so that no scan callback reaches the view model after the dialog
        // is gone.
        StopScan();
        await NavigationService.Close(this);
    }

    private IMvxAsyncCommand? createSerialCommand;
    public IMvxAsyncCommand CreateSerialCommand => createSerialCommand ??=
        new MvxAsyncCommand(CreateSerialAsync);

    private async Task CreateSerialAsync()
    {
        // No device is stored for serial; the caller sees only the chosen protocol.
        Request.ChosenProtocol = DeviceFinderProtocol.Serial;
        choiceMade = true;
        StopScan();
        await NavigationService.Close(this);
    }

    private IMvxAsyncCommand? abortCommand;
    public IMvxAsyncCommand AbortCommand => abortCommand ??=
        new MvxAsyncCommand(AbortAsync);

    private async Task AbortAsync()
    {
        choiceMade = true;
        Request.Cancelled = true;
        StopScan();
        await NavigationService.Close(this);
    }

    private string? statusText;
    public string? StatusText
    {
        get => statusText;
        set => SetProperty(ref statusText, value);
    }

    #endregion

    public override void ViewDisappearing()
    {
        // The scan always stops here, and the request counts as cancelled unless one of the
        // closing commands ran first.
        StopScan();
        if (!choiceMade)
            Request.Cancelled = true;
    }
}
