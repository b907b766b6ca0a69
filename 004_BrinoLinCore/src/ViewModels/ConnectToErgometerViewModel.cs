/*
 * Keeps trying to connect the ergometer handed over in the navigation request while a pulse-meter
 * task runs alongside, and closes the dialog by itself once both tasks have finished with the
 * ergometer connected. Prepare must run before anything reads Request; Initialize then creates one
 * cancellation source that is shared by both loops. The ergometer loop is chosen by the
 * ergometer's runtime type (BLE FTMS, ANT+ FE-C or serial Kettler), and each loop reports its
 * progress through StatusText. The abort command, the simulator command and the view disappearing
 * all cancel that source. Results go back to the caller through the shared request object.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using BrinoLin.Core.Services;
using BrinoLin.Core.Services.Ble;
using BrinoLin.Ec2;
using BrinoLin.Model.Services;
using BrinoLin.Selections;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;

namespace BrinoLin.Core.ViewModels
{
    public partial class ConnectToErgometerViewModel : MvxViewModel<ErgometerConnectionRequest>
    {
        /// <summary>
        /// The caller's request object. Cancelled and ConnectedBaudRate are written back into it
        /// instead of being returned.
        /// </summary>
        private ErgometerConnectionRequest Request;
        private IErgometer Ergometer;
        private ILogger<ConnectToErgometerViewModel> logger;
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Kept so that both commands can await the pulse-meter task before they close the dialog.
        /// </summary>
        private Task pulsmesserTask;
        /// <summary>
        /// Set only by the two commands. It stops the automatic close and keeps ViewDisappearing
        /// from marking the request as cancelled.
        /// </summary>
        private bool choiceMade;
        private IMvxAsyncCommand continueWithSimulatorCommand;
        private IMvxAsyncCommand abortCommand;
        private bool ergometerConnected;
        private bool pulsmesserConnected;
        private string statusText;
        private string pulsmesserStatusText;

        /// <summary>
        /// Parameterless construction leaves the injected services unset.
        /// </summary>
        protected ConnectToErgometerViewModel()
        {
        }

        public ConnectToErgometerViewModel(IMvxNavigationService navigationService,
            Prefs prefs, ImageService imageService,
            IBleFtmsScanner bleScanner, IBleHrsScanner hrsScanner)
        {
            this.NavigationService = navigationService;
            this.Prefs = prefs;
            this.ImageService = imageService;
            this.BleScanner = bleScanner;
            this.HrsScanner = hrsScanner;
        }
        private IMvxNavigationService NavigationService { get; }
        private Prefs Prefs { get; }

        public virtual ImageService ImageService { get; }

        private IBleFtmsScanner BleScanner { get; }
        private IBleHrsScanner HrsScanner { get; }
        /// <summary>
        /// A new binder is built on every access and keyed by the runtime type name, so a subclass
        /// looks up its texts under its own name.
        /// </summary>
        public virtual IMvxLanguageBinder TextSource => new MvxLanguageBinder("", GetType().Name);
        public string WindowTitle => TextSource.GetText(nameof(WindowTitle));

        /// <summary>
        /// These properties read Request, so they are only valid after Prepare has run.
        /// </summary>
        public bool AllowSimulatorFallback => Request.AllowSimulatorFallback;

        /// <summary>
        /// Returns null rather than an empty string when no name is given. For example,
        /// ErgometerName "" gives null, so HasErgometerInfo is false.
        /// </summary>
        public string ErgometerInfoText => string.IsNullOrEmpty(Request.ErgometerName)
            ? null
            : TextSource.GetText("TrainingsgeraetInfo", Request.ErgometerName);

        public bool HasErgometerInfo => !string.IsNullOrEmpty(ErgometerInfoText);

        public string PulsmesserInfoText => string.IsNullOrEmpty(Request.PulsmesserName)
            ? null
            : TextSource.GetText("PulsmesserInfo", Request.PulsmesserName);

        public bool HasPulsmesserInfo => !string.IsNullOrEmpty(PulsmesserInfoText);

        /// <summary>
        /// This is the default order in which baud rates are tried: 57600 first, then 9600.
        /// </summary>
        internal static readonly int[] BaudRates = [57600, 9600];


        public override void Prepare(ErgometerConnectionRequest parameter)
        {
            Request = parameter;
            Ergometer = parameter.Ergometer;
        }

        /// <summary>
        /// OrderBy is stable and moves only the matching rate to the front. A known value of 9600
        /// gives 9600, 57600. A known value of 57600, or null, keeps 57600, 9600. A value of 19200
        /// is not in the list, so the order stays the same and 19200 is never tried.
        /// </summary>
        internal static IEnumerable<int> BaudRatesWithKnownFirst(int? known)
            => known is { } rate ? BaudRates.OrderBy(x => x == rate ? 0 : 1) : BaudRates;

        /// <summary>
        /// Resolved from the IoC container on first use and cached in the field.
        /// </summary>
        private ILogger<ConnectToErgometerViewModel> Logger => logger
            ??= Mvx.IoCProvider.Resolve<ILogger<ConnectToErgometerViewModel>>();

        public override Task Initialize()
        {
            cancellationTokenSource = new CancellationTokenSource();

            // Neither loop is awaited here, so Initialize returns at once while the connection
            // attempts keep running.
            Task ergometerTask = ConnectLoopAsync(cancellationTokenSource.Token);
            pulsmesserTask = ConnectPulsmesserLoopAsync(cancellationTokenSource.Token);
            // Once both tasks have completed and the ergometer is connected,
            // close the dialog without further user input.
            _ = CloseWhenAllConnectedAsync(ergometerTask, pulsmesserTask);

            return base.Initialize();
        }

        private async Task ConnectLoopAsync(CancellationToken cancellationToken)
        {
            // An ergometer of any other type skips every loop and goes straight to reading
            // Connected.
            switch (Ergometer)
            {
                case BleFtmsErgometer ble:
                    await ConnectBleLoopAsync(ble, cancellationToken);
                    break;
                case AntFecErgometer fec:
                    await ConnectAntFecLoopAsync(fec, cancellationToken);
                    break;
                case KettlerErgometer serial:
                    await ConnectSerialLoopAsync(serial, cancellationToken);
                    break;
            }

            // Runs after success, after cancellation and after a loop gives up, so the property
            // always shows the final state.
            ErgometerConnected = Ergometer.Connected;
        }

        private async Task CloseWhenAllConnectedAsync(Task ergometerTask, Task pulsmesserTask)
        {
            // The choiceMade check keeps this path from closing a dialog that a command has
            // already closed.
            await Task.WhenAll(ergometerTask, pulsmesserTask);
            if (!choiceMade && Ergometer.Connected)
                await NavigationService.Close(this);
        }

        /// <summary>
        /// Runs on a pool thread because EstablishConnection and Thread.Sleep block. Each pass
        /// checks that the port is configured, then that it exists, and then tries every baud rate.
        /// A cancel that arrives during a sleep is only noticed when the sleep ends.
        /// </summary>
        private async Task ConnectSerialLoopAsync(KettlerErgometer serial, CancellationToken cancellationToken)
        {
            try
            {
                await Task.Run(() =>
                {
                    while (!cancellationToken.IsCancellationRequested && !serial.Connected)
                    {
                        string port = Request.Port;
                        if (string.IsNullOrEmpty(port))
                        {
                            StatusText = TextSource.GetText("PortNotConfigured");
                            Thread.Sleep(1000); // wait until another device registers its port
                            continue;
                        }
                        if (!KettlerErgometer.PortNames().Contains(port))
                        {
                            StatusText = TextSource.GetText("PortNotFound", port);
                            Thread.Sleep(1000); // wait until the USB device reappears
                            continue;
                        }

                        foreach (int baudRate in BaudRatesWithKnownFirst(Request.KnownBaudRate))
                        {
                            // Checked between baud rates. Returning here leaves Task.Run normally,
                            // and the code after it runs with Connected still false.
                            if (cancellationToken.IsCancellationRequested) return;
                            try
                            {
                                StatusText = TextSource.GetText("Connecting", port, baudRate);
                                serial.EstablishConnection(port, baudRate);
                                if (serial.Connected)
                                {
                                    Logger.LogInformation("Ergometer {Port} verbunden ({BaudRate} Baud).", port, baudRate);
                                    return;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failing baud rate does not end the pass; the next rate is
                                // tried, and StatusText shows the last error until it is
                                // overwritten.
                                StatusText = ex.Message;
                                Logger.LogWarning("Ergometer {Port} ({BaudRate} Baud) antwortet nicht: {Reason}",
                                    port, baudRate, ex.GetBaseException().Message);
                            }
                        }
                        // Pause after a full failed round. If both rates fail, the loop waits 500
                        // ms and then checks the port again.
                        if (!serial.Connected) Thread.Sleep(500);
                    }
                }, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Reached when the token is already cancelled before Task.Run starts. In that case
                // neither ConnectedBaudRate nor the preferences are touched.
                return;
            }

            // Takes the rate from the ergometer itself, which is the one that actually answered.
            if (serial.Connected)
                Request.ConnectedBaudRate = serial.SerialBaudRate;

            // Store the resolved port only on success: never store an invalid one.
            if (serial.Connected && Request.PersistOnSuccess)
            {
                Prefs.SerialPort = serial.SerialPortName;
                Prefs.SaveChanges();
            }
        }

        private async Task ConnectBleLoopAsync(BleFtmsErgometer ble, CancellationToken cancellationToken)
        {
            try
            {
                // With no usable adapter the loop ends without retrying. ErgometerConnected stays
                // false and the dialog waits for a user choice.
                if (!await BleScanner.CheckAdapterSupportAsync())
                {
                    StatusText = TextSource.GetText("BleAdapterNotAvailable");
                    return;
                }

                // A null address means a scan; otherwise the known device is addressed and its
                // name is shown.
                var knownAddress = Request.BleAddress;
                while (!cancellationToken.IsCancellationRequested && !ble.Connected)
                {
                    StatusText = knownAddress is not null
                        ? TextSource.GetText("BleConnecting", Request.BleDeviceName)
                        : TextSource.GetText("BleSearching");
                    // A false result waits one second and tries again. Task.Delay throws
                    // OperationCanceledException on cancel, and the catch below ends the loop
                    // quietly.
                    if (await ble.EstablishConnectionAsync(knownAddress, BleScanner, cancellationToken))
                    {
                        return;
                    }
                    await Task.Delay(1000, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Dialog closed or item tapped: silently stop scanning.
            }
        }

        private async Task ConnectAntFecLoopAsync(AntFecErgometer fec, CancellationToken cancellationToken)
        {
            // Without a launcher, stickError never completes, and the loop only polls
            // fec.Connected.
            AntInterfaceLauncher launcher = Request.AntInterface;
            // RunContinuationsAsynchronously keeps TrySetResult, called from the ErrorReceived
            // handler, from running the loop's continuation inline on the thread that raised the
            // event.
            var stickError = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            if (launcher is not null)
            {
                // A fatal stick error stops the search immediately, including
                // one that was reported before the search started.
                launcher.ErrorReceived += FatalErrorReceived;
                // Subscribing before checking LastFatalError means an error raised between the two
                // steps is not lost.
                if (launcher.LastFatalError is not null)
                    stickError.TrySetResult();
            }
            try
            {
                // This loop does not connect the device itself. It waits for fec.Connected to turn
                // true, waking every second or at once on a stick error.
                while (!cancellationToken.IsCancellationRequested && !fec.Connected)
                {
                    if (stickError.Task.IsCompleted)
                    {
                        // launcher is non-null here, because stickError can only complete after a
                        // subscription or a LastFatalError check.
                        StatusText = launcher.FatalErrorText(TextSource.GetText("AntStickError"));
                        return;
                    }

                    StatusText = TextSource.GetText("AntFecSearching");
                    // WhenAny does not rethrow a cancelled delay, so a cancel ends the loop
                    // through its condition rather than through the catch.
                    await Task.WhenAny(Task.Delay(1000, cancellationToken), stickError.Task);
                }
            }
            catch (OperationCanceledException)
            {
                // Dialog closed or item tapped: silently stop the search.
            }
            finally
            {
                // Unsubscribing in finally means the shared launcher keeps no handler of this
                // dialog once the loop ends.
                if (launcher is not null)
                    launcher.ErrorReceived -= FatalErrorReceived;
            }

            void FatalErrorReceived(AntProtocol.ErrorMessage error)
            {
                // Non-fatal errors are ignored. Repeated fatal errors are harmless because
                // TrySetResult only succeeds once.
                if (error.Fatal) stickError.TrySetResult();
            }
        }

        // Closing through the cancel dialog (close button or escape) counts as abort.
        public override void ViewDisappearing()
        {
            // The request is marked cancelled only when no command made a choice and the ergometer
            // is not connected. After the automatic close, Connected is true, so Cancelled stays
            // false.
            cancellationTokenSource?.Cancel();
            if (!choiceMade && !Ergometer.Connected)
            {
                Request.Cancelled = true;
            }
        }

        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public IMvxAsyncCommand ContinueWithSimulatorCommand =>
            continueWithSimulatorCommand ??= new MvxAsyncCommand(ContinueWithSimulatorAsync);

        /// <summary>
        /// Leaves Cancelled false even when the ergometer never connected. It waits for the
        /// pulse-meter task to finish before closing.
        /// </summary>
        private async Task ContinueWithSimulatorAsync()
        {
            choiceMade = true;
            cancellationTokenSource?.Cancel();
            if (pulsmesserTask is not null) await pulsmesserTask;
            await NavigationService.Close(this);
        }

        public IMvxAsyncCommand AbortCommand => abortCommand ??= new MvxAsyncCommand(AbortAsync);

        /// <summary>
        /// Marks the request as cancelled whatever the connection state is.
        /// </summary>
        private async Task AbortAsync()
        {
            choiceMade = true;
            Request.Cancelled = true;
            cancellationTokenSource?.Cancel();
            if (pulsmesserTask is not null) await pulsmesserTask;
            await NavigationService.Close(this);
        }

        /// <summary>
        /// Set only at the end of ConnectLoopAsync. SetProperty notifies only when the value
        /// changes.
        /// </summary>
        public bool ErgometerConnected
        {
            get { return ergometerConnected; }
            set { SetProperty(ref ergometerConnected, value); }
        }

        public bool PulsmesserConnected
        {
            get { return pulsmesserConnected; }
            set { SetProperty(ref pulsmesserConnected, value); }
        }

        public string StatusText
        {
            get => statusText;
            set => SetProperty(ref statusText, value);
        }

        public string PulsmesserStatusText
        {
            get => pulsmesserStatusText;
            set => SetProperty(ref pulsmesserStatusText, value);
        }

    }
}
