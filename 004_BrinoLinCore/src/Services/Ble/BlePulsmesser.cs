/*
 * Manages one BLE heart-rate sensor connection and keeps its most recent pulse reading available
 * to other threads. EstablishConnectionAsync opens the device by a saved address or by the first
 * result from a scan, then finds the Heart Rate service and its Measurement characteristic and
 * subscribes to notifications. Each notification goes to OnHeartRateChanged, which decodes the
 * packet with ParseHeartRate and stores the pulse and a UTC timestamp under pulseLock. The
 * getters, IsAlive and CloseConnection read or reset that shared state, and each connection
 * attempt calls CloseConnection first so that it starts from a clean state.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace BrinoLin.Core.Services.Ble;

/// <summary>
/// Kapselt die Verbindung zu einem BLE-Pulssensor und hält den aktuellen Puls
/// synchron vor (aktualisiert durch Event-Handler bei jeder Benachrichtigung).
/// </summary>
public class BlePulsmesser
{
    private ILogger<BlePulsmesser> lg;
    private BluetoothLEDevice? device;
    private GattCharacteristic? heartRateCharacteristic;

    /// <summary>
    /// Guards currentPulse and lastPulseUtc so that readers always see a pulse and its timestamp as
    /// a matching pair. The connected flag is volatile and is read outside the lock by Connected.
    /// </summary>
    private readonly object pulseLock;
    private int? currentPulse;
    /// <summary>
    /// The default value means no pulse has been stored since construction or since the last
    /// CloseConnection, which DataAge reports as null.
    /// </summary>
    private DateTime lastPulseUtc;
    /// <summary>
    /// Null means the last packet carried no contact information. Only the notification handler
    /// uses this field, to log contact changes once instead of on every packet.
    /// </summary>
    private bool? lastContact;
    private volatile bool connected;

    public BlePulsmesser(ILogger<BlePulsmesser> logger)
    {
        lg = logger;
        pulseLock = new object();
    }

    public bool Connected => connected;

    public int? CurrentPulse
    {
        get
        {
            lock (pulseLock)
                return currentPulse;
        }
    }

    /// <summary>Zeitspanne seit dem letzten gültigen Pulswert (null wenn noch keiner empfangen wurde).</summary>
    public TimeSpan? DataAge
    {
        get
        {
            lock (pulseLock)
                return lastPulseUtc == default ? null : DateTime.UtcNow - lastPulseUtc;
        }
    }

    /// <summary>Prüft, ob die Verbindung grundsätzlich besteht und innerhalb der angegebenen Zeit ein Pulswert empfangen wurde.</summary>
    public bool IsAlive(TimeSpan maxAge)
    {
        // Before any pulse arrives, lastPulseUtc is default, so the elapsed time spans centuries
        // and the result is false for any realistic maxAge. Example: connected, last pulse 3 s
        // ago, maxAge 5 s gives true.
        lock (pulseLock)
            return connected && DateTime.UtcNow - lastPulseUtc <= maxAge;
    }

    /// <summary>
    /// Versucht eine Verbindung aufzubauen; wiederholt bis ein Gerät geöffnet werden konnte oder der Abbruch-Token ausgelöst wird.
    /// </summary>
    public async Task<bool> EstablishConnectionWithRetryAsync(ulong? knownAddress, IBleHrsScanner scanner, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            if (await EstablishConnectionAsync(knownAddress, scanner, cancellationToken))
                return true;
            // If cancellation happens during this delay, Task.Delay throws, so cancellation
            // usually ends the loop with an OperationCanceledException rather than a false result.
            await Task.Delay(1000, cancellationToken);
        }
        return false;
    }

    public async Task<bool> EstablishConnectionAsync(ulong? knownAddress, IBleHrsScanner scanner, CancellationToken cancellationToken)
    {
        // A device or handler left over from an earlier, partly failed attempt is released here
        // before the new attempt starts.
        CloseConnection();
        // The address is set before the try block so the cancellation log still has a value, which
        // is 0 if the scan was cancelled.
        ulong address = knownAddress.GetValueOrDefault();
        var sw = Stopwatch.StartNew();

        try
        {
            // Bevorzugt die gespeicherte Adresse (ohne Suchvorgang). Fehlt sie, wird einmalig gescannt.
            if (knownAddress is { } saved)
                address = saved;
            else
            {
                var hrs = await scanner.ScanForFirstAsync(cancellationToken);
                address = hrs.Address;
            }
            lg.LogInformation("BLE-Pulsmesser {Address:X12}: Verbindungsversuch gestartet ({Source}, {AddressType}).",
                address,
                knownAddress is null ? "per Scan" : "gespeicherte Adresse",
                BleAddressResolver.IsStaticRandom(address) ? "statische Zufallsadresse" : "öffentliche/andere Adresse");

            device = await BleAddressResolver.OpenDeviceAsync(address, lg, "BLE-Pulsmesser", cancellationToken);
            var openedMs = sw.ElapsedMilliseconds;
            cancellationToken.ThrowIfCancellationRequested();
            if (device == null)
            {
                lg.LogWarning("BLE-Pulsmesser {Address:X12}: Gerät nicht erreichbar, FromBluetoothAddressAsync lieferte null ({Elapsed} ms).",
                    address, sw.ElapsedMilliseconds);
                return false;
            }
            lg.LogInformation("BLE-Pulsmesser {Address:X12}: Gerät '{Name}' von Windows geliefert (ConnectionStatus {ConnectionStatus}, {Elapsed} ms).",
                address, device.Name, device.ConnectionStatus, sw.ElapsedMilliseconds);

            // Uncached forces a query to the device instead of using cached GATT data. Only the
            // first matching service is used below.
            var servicesResult = await device.GetGattServicesForUuidAsync(BleHeartRateUuids.Service, BluetoothCacheMode.Uncached);
            cancellationToken.ThrowIfCancellationRequested();
            if (servicesResult.Status != GattCommunicationStatus.Success || servicesResult.Services.Count == 0)
            {
                lg.LogWarning("BLE-Pulsmesser {Address:X12}: Heart-Rate-Service nicht gefunden (Status {Status}, ProtocolError {ProtocolError}, {Count} Services, ConnectionStatus {ConnectionStatus}, {Elapsed} ms).",
                    address, servicesResult.Status, servicesResult.ProtocolError, servicesResult.Services.Count, device.ConnectionStatus, sw.ElapsedMilliseconds);
                return false;
            }
            var servicesMs = sw.ElapsedMilliseconds;

            heartRateCharacteristic = await GetCharacteristicAsync(servicesResult.Services[0], BleHeartRateUuids.Measurement);
            cancellationToken.ThrowIfCancellationRequested();
            var characteristicMs = sw.ElapsedMilliseconds;
            if (heartRateCharacteristic == null)
            {
                lg.LogWarning("BLE-Pulsmesser {Address:X12}: Heart Rate Measurement-Characteristic nicht gefunden ({Elapsed} ms).",
                    address, sw.ElapsedMilliseconds);
                return false;
            }

            // The handler is attached before notifications are enabled, so the first notification
            // sent after the write already reaches it.
            heartRateCharacteristic.ValueChanged += OnHeartRateChanged;
            var status = await heartRateCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                GattClientCharacteristicConfigurationDescriptorValue.Notify);
            cancellationToken.ThrowIfCancellationRequested();
            if (status != GattCommunicationStatus.Success)
            {
                lg.LogWarning("BLE-Pulsmesser {Address:X12}: Abonnieren von Heart Rate Measurement fehlgeschlagen (Status {Status}, {Elapsed} ms).",
                    address, status, sw.ElapsedMilliseconds);
                return false;
            }

            // Set only after every step has succeeded. Each early false return leaves connected
            // false.
            connected = true;
            lg.LogInformation("BLE-Pulsmesser {Address:X12}: Verbunden, Notifications abonniert ({Elapsed} ms; Gerät geöffnet {Opened} ms, Service {Services} ms, Characteristic {Characteristic} ms).",
                address, sw.ElapsedMilliseconds, openedMs, servicesMs, characteristicMs);
            return true;
        }
        catch (OperationCanceledException)
        {
            lg.LogInformation("BLE-Pulsmesser {Address:X12}: Verbindungsversuch abgebrochen ({Elapsed} ms).", address, sw.ElapsedMilliseconds);
            // Undoes the partial setup before rethrowing, so a cancelled attempt leaves no handler
            // or open device behind.
            if (heartRateCharacteristic != null)
                heartRateCharacteristic.ValueChanged -= OnHeartRateChanged;
            device?.Dispose();
            device = null;
            heartRateCharacteristic = null;
            throw;
        }
        catch (Exception ex)
        {
            lg.LogWarning(ex, "BLE-Pulsmesser: Verbindungsversuch mit Ausnahme fehlgeschlagen.");
            return false;
        }
    }

    /// <summary>
    /// Liefert eine Characteristic per UUID mit wenigen kurzen Wiederholungen.
    /// Nach einer frischen Geräteöffnung kann die GATT-Datenbank einen Moment brauchen.
    /// </summary>
    private static async Task<GattCharacteristic?> GetCharacteristicAsync(GattDeviceService service, Guid uuid)
    {
        // Makes up to three queries with 200 ms pauses between them, which adds at most 400 ms of
        // waiting before returning null.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            var result = await service.GetCharacteristicsForUuidAsync(uuid, BluetoothCacheMode.Uncached);
            if (result.Status == GattCommunicationStatus.Success && result.Characteristics.Count > 0)
                return result.Characteristics[0];
            if (attempt < 3)
                await Task.Delay(200);
        }
        return null;
    }

    private void OnHeartRateChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        var pulse = ParseHeartRate(args.CharacteristicValue, out var contact);
        if (pulse == null)
            return;

        // Hautkontakt nur bei Änderung melden; bei fehlender Kontaktinformation gilt der Wert.
        if (contact != lastContact)
        {
            lastContact = contact;
            if (contact == false)
                lg.LogInformation("BLE-Pulsmesser: Kein Hautkontakt gemeldet, Puls {Pulse} wird ignoriert.", pulse);
            else if (contact == true)
                lg.LogInformation("BLE-Pulsmesser: Hautkontakt wieder erkannt.");
        }
        if (contact == false)
            return;

        lock (pulseLock)
        {
            currentPulse = pulse;
            lastPulseUtc = DateTime.UtcNow;
        }
    }

    /// <summary>Dekodiert ein Heart Rate Measurement Packet nach Bluetooth SIG (Flags Bit0: UInt8/UInt16, Bit2..1: Kontaktbit).</summary>
    internal static int? ParseHeartRate(IBuffer buffer, out bool? contact)
    {
        contact = null;
        try
        {
            var reader = DataReader.FromBuffer(buffer);
            reader.ByteOrder = ByteOrder.LittleEndian;
            // The smallest valid packet is one flag byte plus an 8-bit value.
            if (reader.UnconsumedBufferLength < 2)
                return null;

            var flags = reader.ReadByte();
            if ((flags & Flags.Contact) != 0)
                contact = (flags & Flags.ContactDetected) != 0;
            // Example: bytes 06 48 give contact true and 72 bpm. Bytes 01 2C 01 read as the
            // little-endian value 0x012C, which is 300. If the 16-bit flag is set with only two
            // bytes present, the read throws and the catch returns null.
            return (flags & Flags.Bpm16) != 0 ? reader.ReadUInt16() : reader.ReadByte();
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void CloseConnection()
    {
        // Cleared first so that Connected and IsAlive report false while the rest of the teardown
        // runs.
        connected = false;
        lock (pulseLock)
        {
            currentPulse = null;
            lastPulseUtc = default;
        }
        // The handler is removed before the device is disposed, so no notification callback can
        // write a pulse after the state has been reset above.
        if (heartRateCharacteristic != null)
            heartRateCharacteristic.ValueChanged -= OnHeartRateChanged;
        device?.Dispose();
        device = null;
        heartRateCharacteristic = null;
        // Gesperrten Handle und verbundene Event-Stream-Objekte zügig freigeben.
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    /// <summary>
    /// Bit masks for the Heart Rate Measurement flags byte. Bit 0 selects a 16-bit value, bit 2
    /// marks that contact status is supported, and bit 1 shows whether contact is detected. Bit 1
    /// is read only when bit 2 is set.
    /// </summary>
    private static class Flags
    {
        public const byte Bpm16 = 1;
        public const byte ContactDetected = 2;
        public const byte Contact = 4;
    }
}
