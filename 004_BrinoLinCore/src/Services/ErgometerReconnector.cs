using BrinoLin.Core.Services.Ble;
using BrinoLin.Core.ViewModels;
using BrinoLin.Ec2;
using Microsoft.Extensions.Logging;

namespace BrinoLin.Core.Services;

/// <summary>
/// Baut eine verlorene Ergometerverbindung während des Trainings wieder auf: seriell am bekannten
/// Port, BLE an der bekannten Adresse oder per Suche. Ein ANT+-FE-C-Ergometer verbindet sich mit der
/// nächsten Telemetrie von selbst.
/// </summary>
public static class ErgometerReconnector
{
    private static readonly TimeSpan RetryPause = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Versucht es jede Sekunde, bis das Ergometer verbunden ist oder abgebrochen wird.
    /// </summary>
    public static async Task ReconnectAsync(IErgometer ergometer, string? serialPort, ulong? bleAddress,
        IBleFtmsScanner scanner, ILogger logger, CancellationToken cancellationToken)
    {
        try
        {
            // The serial probing blocks, so the attempts run on a pool thread.
            while (!cancellationToken.IsCancellationRequested && !await Task.Run(TryOnceAsync, CancellationToken.None))
                await Task.Delay(RetryPause, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Training beendet: nicht weiter versuchen.
        }

        async Task<bool> TryOnceAsync()
        {
            switch (ergometer)
            {
                case KettlerErgometer kettler when !string.IsNullOrEmpty(serialPort):
                    int? knownRate = kettler.SerialBaudRate;
                    foreach (int baudRate in ConnectToErgometerViewModel.BaudRatesWithKnownFirst(knownRate))
                    {
                        try
                        {
                            kettler.EstablishConnection(serialPort, baudRate);
                            if (kettler.Connected) break;
                        }
                        catch (Exception ex)
                        {
                            logger.LogWarning("Ergometer {Port} ({BaudRate} Baud) antwortet nicht: {Reason}",
                                serialPort, baudRate, ex.GetBaseException().Message);
                        }
                    }
                    break;
                case BleFtmsErgometer ble:
                    await ble.EstablishConnectionAsync(bleAddress, scanner, cancellationToken);
                    break;
            }
            if (ergometer.Connected)
                logger.LogInformation("Verbindung zum Ergometer wiederhergestellt.");
            return ergometer.Connected;
        }
    }
}
