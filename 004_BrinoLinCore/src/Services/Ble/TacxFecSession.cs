/*
 * Connects to a Tacx trainer through a vendor GATT service. StartAsync finds the service and its
 * notify and write characteristics, subscribes to notifications and marks the session connected.
 * Each notification is fed to a frame reader under a lock, parsed into pages and merged into
 * power, cadence and heart rate, which are published as a new ErgometerData snapshot with a
 * timestamp. SendTargetPower blocks until a target power frame is written. Dispose unsubscribes,
 * flushes the cadence statistics and, unless the last data is more than five seconds old, sends a
 * release frame without waiting.
 */
using BrinoLin.Ec2;
using Microsoft.Extensions.Logging;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace BrinoLin.Core.Services.Ble;

/// <summary>Dienst und Characteristics des Tacx-FE-C-over-BLE-Profils:
///   FEC1 (fec1)  Service
///   ├ FEC2 (fec2) Notify → FE-C-Frames vom Trainer
///   └ FEC3 (fec3) Write  → FE-C-Frames zum Trainer</summary>
public static class TacxFecUuids
{
    public static readonly Guid Service = new("6e40fec1-b5a3-f393-e0a9-e50e24dcca9e");
    public static readonly Guid Notify = new("6e40fec2-b5a3-f393-e0a9-e50e24dcca9e");
    public static readonly Guid Write = new("6e40fec3-b5a3-f393-e0a9-e50e24dcca9e");
}

/// <summary>Verbindung zum Tacx-Trainer über das herstellerspezifische FE-C-over-BLE-
/// Profil: Daten kommen über die FEC2-Characteristic, gesteuert wird per FE-C-Frame an die
/// FEC3-Characteristic.</summary>
internal sealed class TacxFecSession : IDisposable
{
    /// <summary>
    /// Guards the frame reader, the merged values, latest and the cadence counters, because
    /// notifications may arrive on a different thread than the one calling Latest or Dispose.
    /// </summary>
    private readonly object dataLock = new();
    /// <summary>
    /// Kept for the whole session; each notification's bytes are passed to Add, which yields the
    /// complete frames found so far.
    /// </summary>
    private readonly TacxFecProtocol.FrameReader reader = new();
    /// <summary>
    /// Each distinct pair of command and result is warned about only once per session, so a
    /// repeated status does not flood the log.
    /// </summary>
    private readonly HashSet<(byte Command, byte Status)> statusLogged = [];
    private ILogger lg;
    private GattCharacteristic notifyCharacteristic;
    private GattCharacteristic writeCharacteristic;
    /// <summary>
    /// Volatile so Connected can be read without taking the lock.
    /// </summary>
    private volatile bool connected;
    /// <summary>
    /// Last known values; a page updates only its own field, and the others keep their earlier
    /// value.
    /// </summary>
    private int power;
    private int cadence;
    private int heartRate;
    private ErgometerData latest = new(0, 0, 0, 0);
    /// <summary>
    /// Stopwatch ticks of the last data-bearing page, 0 until the first one; used through
    /// Interlocked because DataAge reads it outside the lock.
    /// </summary>
    private long lastDataTimestamp;
    /// <summary>
    /// Set by the first failed write and cleared by the next successful one, so a run of failures
    /// logs a single warning.
    /// </summary>
    private bool writeFailureLogged;

    // Häufigkeit der Trittfrequenzen 0 bzw. ungültig (0xFF) auf Seite 0x19; die Statistik
    // wird je Zeitraum protokolliert.
    private const double CadenceStatsIntervalSeconds = 60;
    private int trainerPages;
    private int cadenceZeroPages;
    private int cadenceInvalidPages;
    /// <summary>
    /// Set at construction, so the first statistics interval counts from session creation.
    /// </summary>
    private long lastCadenceStatsTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();

    /// <summary>
    /// If the last data is older than this, Dispose does not send the release frame.
    /// </summary>
    private static readonly TimeSpan ConnectionLostAfter = TimeSpan.FromSeconds(5);

    public TacxFecSession(ILogger logger) => lg = logger;

    public bool Connected => connected;

    /// <summary>Abstand zum letzten empfangenen Datenpaket vom Trainer (null = noch keins).</summary>
    public TimeSpan? DataAge =>
        Interlocked.Read(in lastDataTimestamp) == 0 ? null : System.Diagnostics.Stopwatch.GetElapsedTime(Interlocked.Read(in lastDataTimestamp));

    public ErgometerData Latest
    {
        get
        {
            lock (dataLock)
            {
                return latest;
            }
        }
    }

    public async Task<bool> StartAsync(BluetoothLEDevice device, CancellationToken cancellationToken)
    {
        GattDeviceServicesResult services;
        services = await device.GetGattServicesForUuidAsync(TacxFecUuids.Service, BluetoothCacheMode.Uncached);
        // A failed query or a missing service returns false without logging and leaves connected
        // false.
        if (services.Status != GattCommunicationStatus.Success || services.Services.Count == 0)
        {
            return false;
        }

        var service = services.Services[0];
        // The token is checked only here, between the service lookup and the characteristic
        // lookups.
        cancellationToken.ThrowIfCancellationRequested();
        notifyCharacteristic = await BleFtmsErgometer.GetCharacteristicAsync(service,
            TacxFecUuids.Notify);
        if (notifyCharacteristic is null)
        {
            lg.LogWarning("BLE-Verbindung fehlgeschlagen: Tacx-FE-C-Characteristic FEC2 nicht gefunden.");
            return false;
        }

        writeCharacteristic = await BleFtmsErgometer.GetCharacteristicAsync(service,
            TacxFecUuids.Write);
        // Not fatal: writeCharacteristic stays null, so SendTargetPower and Dispose then send
        // nothing.
        if (writeCharacteristic is null)
        {
            lg.LogWarning("Tacx-FE-C-Characteristic FEC3 nicht gefunden - Verbindung nur zum Auslesen, ohne Steuerung.");
        }

        // The handler is attached before notifications are enabled, and it is detached again if
        // enabling fails.
        notifyCharacteristic.ValueChanged += OnNotify;
        var status = await notifyCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue.Notify);
        if (status != GattCommunicationStatus.Success)
        {
            lg.LogWarning("BLE-Verbindung fehlgeschlagen: Abonnieren von Tacx FEC2 fehlgeschlagen ({Status}).",
                status);
            notifyCharacteristic.ValueChanged -= OnNotify;
            return false;
        }

        connected = true;
        lg.LogInformation("Tacx-Trainer über FE-C over BLE verbunden.");
        return true;
    }

    private void OnNotify(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        // The buffer is copied into an array before taking the lock.
        var data = new byte[args.CharacteristicValue.Length];

        using (var dataReader = DataReader.FromBuffer(args.CharacteristicValue))
        {
            dataReader.ReadBytes(data);
        }

        lock (dataLock)
        {
            foreach (var frame in reader.Add(data))
            {
                var page = TacxFecProtocol.ParseFrame(frame);
                // Frames that ParseFrame cannot turn into a page change neither latest nor the
                // timestamp.
                if (page is null)
                {
                    continue;
                }

                switch (page)
                {
                    case TacxTrainerData trainer:
                        // Null becomes 0. A page with a null cadence therefore gives cadence 0 in
                        // latest, while CountCadence still counts it as invalid.
                        power = trainer.PowerWatts ?? 0;
                        cadence = trainer.CadenceRpm ?? 0;
                        CountCadence(trainer);
                        break;

                    case TacxGeneralFeData general:
                        heartRate = general.HeartRate ?? 0;
                        break;

                    case TacxCommandStatus status:
                        LogCommandStatus(status);
                        // Continue instead of break: a status page holds no measurements, so it
                        // neither rebuilds latest nor refreshes the timestamp. Any other page type
                        // falls through and does both.
                        continue;
                }
                // A new snapshot is built under the lock, so readers of Latest never see a
                // half-updated set of values.
                latest = new ErgometerData(power, cadence, heartRate, power);
                Interlocked.Exchange(ref lastDataTimestamp, System.Diagnostics.Stopwatch.GetTimestamp());
            }
        }
    }

    /// <summary>Zählt die Häufigkeit von 0 und ungültigen (0xFF) Trittfrequenzen auf
    /// Seite 0x19 je Beobachtungszeitraum und protokolliert die Statistik.</summary>
    private void CountCadence(TacxTrainerData trainer)
    {
        trainerPages++;
        // A null cadence counts as invalid; only a real 0 counts as zero.
        if (trainer.CadenceRpm is null)
        {
            cadenceInvalidPages++;
        }
        else if (trainer.CadenceRpm == 0)
        {
            cadenceZeroPages++;
        }

        // Checked only when a trainer page arrives, so without such pages nothing is logged until
        // Dispose.
        if (System.Diagnostics.Stopwatch.GetElapsedTime(lastCadenceStatsTimestamp).TotalSeconds
            >= CadenceStatsIntervalSeconds)
        {
            LogCadenceStats();
        }
    }

    private void LogCadenceStats()
    {
        // Reset even when nothing was counted, so an empty interval is skipped silently and the
        // next one starts now.
        lastCadenceStatsTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        if (trainerPages == 0)
        {
            return;
        }

        // Example: 120 pages with 30 zeros and 6 invalid log 25 % and 5 %.
        lg.LogInformation(
            "Tacx-Trainer Seite 0x19: {Pages} Pakete, davon Trittfrequenz 0: {Zero} ({ZeroPercent:F0} %), " +
            "ungültig (0xFF): {Invalid} ({InvalidPercent:F0} %), letzte Leistung {Power} W.",
            trainerPages,
            cadenceZeroPages, 100.0 * cadenceZeroPages / trainerPages,
            cadenceInvalidPages, 100.0 * cadenceInvalidPages / trainerPages,
            power);
        // Counters start from zero for the next interval.
        trainerPages = 0;
        cadenceZeroPages = 0;
        cadenceInvalidPages = 0;
    }

    private void LogCommandStatus(TacxCommandStatus status)
    {
        // Results 0 and 4 are not logged; the warning text names 0 as pass.
        if (status.Result is 0 or 4)
        {
            return;
        }

        var key = (status.LastCommand, status.Result);
        if (statusLogged.Add(key))
        {
            lg.LogWarning("Tacx-Trainer meldet für Befehl 0x{Command:X2} den Status {Status} (0 = Pass).",
                status.LastCommand, status.Result);
        }
    }

    /// <summary>Sendet die Zielleistung als FE-C-Frame und wartet synchron auf das Ergebnis.</summary>
    public void SendTargetPower(int watts)
    {
        // Read once into a local, so a concurrent Dispose that nulls the field cannot cause a null
        // access between check and use.
        var ch = writeCharacteristic;
        if (ch is null)
        {
            return;
        }

        // Blocks the caller until the write completes; write errors are caught and logged in
        // WriteAsync, not thrown here.
        WriteAsync(ch, TacxFecProtocol.TargetPowerFrame(watts)).GetAwaiter().GetResult();
    }

    private async Task WriteAsync(GattCharacteristic characteristic, byte[] frame)
    {
        try
        {
            var writer = new DataWriter();
            writer.WriteBytes(frame);
            // With WriteWithResponse, the returned status reflects the device's acknowledgement of
            // the write.
            var status = await characteristic.WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithResponse);
            if (status == GattCommunicationStatus.Success)
            {
                writeFailureLogged = false;
            }
            else if (!writeFailureLogged)
            {
                writeFailureLogged = true;
                lg.LogWarning("Senden an den Tacx-Trainer fehlgeschlagen ({Status}): {Hex}",
                    status, Convert.ToHexString(frame));
            }
        }
        catch (Exception e)
        {
            // Exceptions are swallowed after at most one warning per run of failures, so callers
            // never see a write error.
            if (!writeFailureLogged)
            {
                writeFailureLogged = true;
                lg.LogWarning(e, "Senden an den Tacx-Trainer fehlgeschlagen.");
            }
        }
    }

    /// <summary>Trennt die Verbindung: meldet das Notify ab, protokolliert die
    /// Trittfrequenz-Statistik und löst den Widerstand des Trainers, sofern er zuletzt
    /// noch Daten geliefert hat.</summary>
    public void Dispose()
    {
        // Cleared first, so Connected reports false while teardown is still running.
        connected = false;
        var ch = writeCharacteristic;
        var notify = notifyCharacteristic;
        // Nulling the fields makes later SendTargetPower calls return without writing.
        writeCharacteristic = null;
        notifyCharacteristic = null;
        if (notify is not null)
        {
            notify.ValueChanged -= OnNotify;
        }

        // The lock keeps a notification that is still being handled from changing the counters
        // while they are logged and reset.
        lock (dataLock)
        {
            LogCadenceStats();
        }

        // Kommen seit längerem keine Daten mehr, ist der Trainer nicht mehr erreichbar und
        // der Freibefehl ginge ins Leere.
        if (DataAge is TimeSpan dataAge && dataAge > ConnectionLostAfter)
        {
            lg.LogInformation(
                "Tacx-Trainer: Verbindung bereits verloren (seit {Seconds:F0} s keine Daten), der Widerstand wird nicht mehr gelöst.",
                dataAge.TotalSeconds);
            return;
        }

        // Freibefehl senden, ohne auf das Ergebnis zu warten.
        if (ch is not null)
        {
            // Also reached when no data ever arrived, since DataAge is then null. The task is
            // discarded, so a failure shows up only as a log warning.
            _ = WriteAsync(ch, TacxFecProtocol.ReleaseResistanceFrame());
        }
    }
}
