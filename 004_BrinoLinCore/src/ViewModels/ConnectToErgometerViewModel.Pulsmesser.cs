using BrinoLin.Core.Services;
using BrinoLin.Core.Services.Ble;
using BrinoLin.Selections;
using Microsoft.Extensions.Logging;
using MvvmCross;

namespace BrinoLin.Core.ViewModels
{
    public partial class ConnectToErgometerViewModel
    {
        /// <summary>
        /// Verbindet den Pulsmesser des Trainings: BLE über <see cref="BlePulsmesser"/>, ANT+ HRM über
        /// die Puls-Telemetrie des Starters. Ohne Pulsmesser endet die Schleife sofort.
        /// </summary>
        private async Task ConnectPulsmesserLoopAsync(CancellationToken cancellationToken)
        {
            try
            {
                if (Request.PulsmesserConnectionType == DeviceConnectionType.BleHrs)
                    await ConnectBlePulsmesserAsync(cancellationToken);
                else if (Request.PulsmesserConnectionType == DeviceConnectionType.AntHrm && Request.AntInterface is { } launcher)
                    await WaitForAntHrmAsync(launcher, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Dialog closed or a choice made: stop looking for the pulse monitor.
            }
        }

        private async Task ConnectBlePulsmesserAsync(CancellationToken cancellationToken)
        {
            var pulsmesser = new BlePulsmesser(Mvx.IoCProvider!.Resolve<ILogger<BlePulsmesser>>());
            PulsmesserStatusText = TextSource.GetText("PulsmesserConnecting", Request.PulsmesserName);
            try
            {
                if (await pulsmesser.EstablishConnectionWithRetryAsync(Request.PulsmesserBleAddress, HrsScanner, cancellationToken))
                {
                    Request.ConnectedPulsmesser = pulsmesser;
                    PulsmesserConnected = true;
                    PulsmesserStatusText = TextSource.GetText("PulsmesserConnected", Request.PulsmesserName);
                }
            }
            finally
            {
                // A monitor that did not connect must not keep the radio busy.
                if (Request.ConnectedPulsmesser != pulsmesser)
                    pulsmesser.CloseConnection();
            }
        }

        /// <summary>
        /// The ANT+ strap counts as connected once the launcher reports a pulse above zero.
        /// </summary>
        private async Task WaitForAntHrmAsync(AntInterfaceLauncher launcher, CancellationToken cancellationToken)
        {
            var pulseSeen = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            void OnPulse(int bpm)
            {
                if (bpm > 0) pulseSeen.TrySetResult();
            }

            launcher.HrTelemetryReceived += OnPulse;
            try
            {
                PulsmesserStatusText = TextSource.GetText("PulsmesserConnecting", Request.PulsmesserName);
                if (launcher.CurrentHrPulse > 0) pulseSeen.TrySetResult();
                await pulseSeen.Task.WaitAsync(cancellationToken);
                Request.PulsmesserAntHrmConfirmed = true;
                PulsmesserConnected = true;
                PulsmesserStatusText = TextSource.GetText("PulsmesserConnected", Request.PulsmesserName);
            }
            finally
            {
                launcher.HrTelemetryReceived -= OnPulse;
            }
        }
    }
}
