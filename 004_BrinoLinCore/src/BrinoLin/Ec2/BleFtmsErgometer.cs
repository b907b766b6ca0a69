/*
 * Drives a Bluetooth LE smart ergometer: EstablishConnectionAsync finds or opens the device, then
 * either sets up the FTMS path or hands everything to a TacxFecSession when no FTMS service
 * exists. On the FTMS path, Indoor Bike Data notifications are parsed into latestData, and Control
 * Point indications are routed through PendingResponses (awaited commands) or ControlGate
 * (target-power results). SendAndReceive writes target power while the gate allows it and starts
 * background Request Control recovery once control is lost. The tacx, device, characteristic and
 * connection-token fields are shared state that EstablishConnectionAsync fills and CloseConnection
 * clears, so CloseConnection must run before each new connection attempt.
 */
using BrinoLin.Core.Services.Ble;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace BrinoLin.Ec2
{
    /// <summary>
    /// Smart Ergometer ueber Bluetooth Low Energy - zwei Protokolle:
    /// <list type="bullet">
    ///   <item><description><b>FTMS</b> (Fitness Machine Service) - Standard-Protokoll fuer
    ///     heimtrainer-artige Geraete.</description></item>
    ///   <item><description><b>Tacx FE-C</b> ("Tacx FE-C over BLE") - wird genutzt, wenn das Geraet keinen
    ///     FTMS-Service anbietet. Details siehe <see cref="TacxFecSession"/>.</description></item>
    ///   </list>
    ///   <para>
    ///   <b>(FTMS)</b> Request Control wird einmal beim Verbindungsaufbau angefragt; danach gehen die
    ///   Soll-Werte als Set Target Power an den Control Point. Geht die Steuerung verloren, wird beim
    ///   naechsten Soll-Wert (<see cref="SendAndReceive"/>) Request Control erneut angefragt.
    ///   </para>
    /// </summary>
    public class BleFtmsErgometer : IErgometer
    {
        private readonly ILogger<BleFtmsErgometer> logger;
        /// <summary>
        /// Tracks whether control is held, which features the device reports and whether recovery
        /// may run; SendAndReceive, OnControlPointResponse and the recovery task all consult it.
        /// </summary>
        private readonly ControlGate gate;
        /// <summary>
        /// Waiters for Control Point responses keyed by opcode; SendControlCommandAsync registers
        /// them and OnControlPointResponse completes them.
        /// </summary>
        private readonly PendingResponses pendingResponses;
        private CancellationTokenSource? connectionCts;
        /// <summary>
        /// Kept as a copy of connectionCts.Token so event handlers and recovery tasks can check
        /// cancellation without touching the CTS that CloseConnection disposes and nulls.
        /// </summary>
        private CancellationToken connectionToken;
        /// <summary>
        /// Last target sent, already clamped to the short range; int.MinValue can therefore never
        /// be a real target and serves as the "nothing sent yet" marker read by RecovbrinoLinAsync.
        /// </summary>
        private volatile int lastTargetPower = NoTargetPower;
        const int NoTargetPower = int.MinValue;

        private BluetoothLEDevice? device;
        private GattCharacteristic? indoorBikeDataCharacteristic;
        private GattCharacteristic? controlPointCharacteristic;
        /// <summary>
        /// Non-null only while connected over Tacx FE-C; every public member checks it first and
        /// then uses the session instead of the FTMS fields.
        /// </summary>
        private volatile TacxFecSession? tacx;
        private readonly object dataLock = new();
        private ErgometerData latestData = new(0, 0, 0, 0);
        private volatile bool connected;
        /// <summary>
        /// Stopwatch timestamp of the last parsed Indoor Bike Data packet; 0 means none yet. It is
        /// written with Interlocked so 64-bit reads in DataAge are atomic.
        /// </summary>
        private long lastDataTimestamp;

        public BleFtmsErgometer(ILogger<BleFtmsErgometer> logger)
        {
            this.logger = logger;
            // The gate uses the system clock for its timing, such as the pause between failed
            // recovery rounds.
            gate = new ControlGate(TimeProvider.System);
            pendingResponses = new PendingResponses();
        }

        /// <summary>
        /// Only set true at the end of a successful FTMS or Tacx setup and reset first in
        /// CloseConnection.
        /// </summary>
        public bool Connected => connected;

        /// <summary>Alter der letzten Messung: bei Tacx FE-C aus der TacxFecSession, sonst aus
        /// Indoor Bike Data - siehe IErgometer.DataAge.</summary>
        public TimeSpan? DataAge => tacx is { } session
            ? session.DataAge
            : Interlocked.Read(ref lastDataTimestamp) switch
            {
                0 => (TimeSpan?)null,
                var ts => Stopwatch.GetElapsedTime(ts)
            };

        /// <summary>
        /// Filled from Supported Power Range during FTMS setup; stays null on Tacx or when that
        /// characteristic is missing or unreadable.
        /// </summary>
        public PowerRange? PowerRange { get; private set; }

        /// <param name="knownAddress">Bekannte Geraeteadresse: ist sie gesetzt, wird ohne Scan direkt
        /// mit diesem Geraet verbunden.</param>
        /// <param name="scanner">Scan-Backend, das ohne bekannte Adresse das erste passende Geraet
        /// liefert.</param>
        public async Task<bool> EstablishConnectionAsync(ulong? knownAddress, IBleFtmsScanner scanner, CancellationToken cancellationToken)
        {
            try
            {
                // Clears any earlier connection first, so handlers, the gate and pending waiters
                // from a previous device don't leak into this attempt.
                CloseConnection();
                // Linked to the caller's token, so either the caller or a later CloseConnection
                // cancels everything started for this connection.
                connectionCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                connectionToken = connectionCts.Token;
                ulong address = knownAddress ?? (await scanner.ScanForFirstAsync(cancellationToken)).Address;
                // A null device means the address could not be opened; nothing else has been set
                // up yet at that point.
                device = await BleAddressResolver.OpenDeviceAsync(address, logger, "BLE-Ergometer", connectionToken);
                if (device == null)
                {
                    logger.LogWarning("BLE-Verbindung fehlgeschlagen: Gerät {Address:X} nicht erreichbar.", address);
                    return false;
                }

                // Uncached forces a fresh GATT query instead of a possibly stale Windows cache; a
                // failed status or an empty list both mean no usable FTMS service.
                var servicesResult = await device.GetGattServicesForUuidAsync(BleFtmsUuids.FitnessMachineService, BluetoothCacheMode.Uncached);
                if (servicesResult.Status != GattCommunicationStatus.Success || servicesResult.Services.Count == 0)
                {
                    // Kein FTMS-Service: Versuch ueber "Tacx FE-C over BLE", siehe TacxFecSession.
                    TacxFecSession session = new(logger);
                    if (await session.StartAsync(device, connectionToken))
                    {
                        // Only the Tacx session is stored; the FTMS characteristics stay null, so
                        // SendControlCommandAsync returns null on this path.
                        tacx = session;
                        connected = true;
                        return true;
                    }
                    session.Dispose();
                    logger.LogWarning("BLE-Verbindung fehlgeschlagen: weder FTMS-Service noch Tacx-FE-C-Service gefunden ({Status}).", servicesResult.Status);
                    return false;
                }
                GattDeviceService service = servicesResult.Services[0];

                indoorBikeDataCharacteristic = await GetCharacteristicAsync(service, BleFtmsUuids.IndoorBikeData);
                if (indoorBikeDataCharacteristic == null)
                {
                    logger.LogWarning("BLE-Verbindung fehlgeschlagen: Indoor Bike Data-Characteristic nicht gefunden.");
                    return false;
                }
                // The handler is attached before enabling notifications so the first notification
                // after subscription is not missed.
                indoorBikeDataCharacteristic.ValueChanged += OnIndoorBikeDataChanged;
                GattCommunicationStatus indoorSubscribeStatus = await indoorBikeDataCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                if (indoorSubscribeStatus != GattCommunicationStatus.Success)
                {
                    logger.LogWarning("BLE-Verbindung fehlgeschlagen: Abonnieren von Indoor Bike Data fehlgeschlagen ({Status}).", indoorSubscribeStatus);
                    return false;
                }

                // Supported Power Range is optional; when it is absent PowerRange simply stays
                // null.
                GattCharacteristic? rangeCharacteristic = await GetCharacteristicAsync(service, BleFtmsUuids.SupportedPowerRange);
                if (rangeCharacteristic != null)
                {
                    PowerRange = await ReadPowerRangeAsync(rangeCharacteristic);
                }

                GattCharacteristic? featureCharacteristic = await GetCharacteristicAsync(service, BleFtmsUuids.FitnessMachineFeature);
                if (featureCharacteristic != null)
                {
                    // The features decide gate.CanSetPower below; ReadFeaturesAsync may return
                    // null on a read or parse failure, and that null is passed to the gate as is.
                    gate.ApplyFeatures(await ReadFeaturesAsync(featureCharacteristic));
                }

                // Without a Control Point the connection still succeeds, but only for reading
                // data, since SendControlCommandAsync then does nothing.
                GattCharacteristic? controlPoint = await GetCharacteristicAsync(service, BleFtmsUuids.FitnessMachineControlPoint);
                if (controlPoint != null)
                {
                    controlPointCharacteristic = controlPoint;
                    // Indications rather than notifications are requested here, so the device
                    // confirms every Control Point response.
                    controlPointCharacteristic.ValueChanged += OnControlPointResponse;
                    GattCommunicationStatus indicateStatus = await controlPointCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Indicate);
                    if (indicateStatus != GattCommunicationStatus.Success)
                    {
                        logger.LogWarning("BLE-Verbindung fehlgeschlagen: Abonnieren des Control Points fehlgeschlagen ({Status}).", indicateStatus);
                        return false;
                    }
                    if (!gate.CanSetPower)
                    {
                        logger.LogInformation("BLE-Gerät meldet kein Power Target Setting (0x2ACC) - Verbindung nur zum Auslesen, ohne Steuerung.");
                    }
                    else if (!await EstablishControlAsync(connectionToken))
                    {
                        return false;
                    }
                }
                connected = true;
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation, including the ThrowIfCancellationRequested in
                // EstablishControlAsync, counts as a plain failed attempt and is not logged.
                return false;
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "BLE-Verbindungsversuch fehlgeschlagen.");
                return false;
            }
        }

        /// <summary>
        /// Upper bound for waiting on one Control Point indication after a write that expects a
        /// response.
        /// </summary>
        private static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan RequestControlRetryDelay = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Total time EstablishControlAsync keeps retrying a refused Request Control before giving
        /// up.
        /// </summary>
        private static readonly TimeSpan RequestControlTimeout = TimeSpan.FromSeconds(10);

        // Fragt Request Control an, bis das Geraet zustimmt, dauerhaft ablehnt oder das Zeitlimit
        // erreicht ist; danach Start/Resume.
        private async Task<bool> EstablishControlAsync(CancellationToken cancellationToken)
        {
            // Measures the time since the first request; NextConnectStep compares it with
            // RequestControlTimeout to choose between Retry and a final refusal.
            Stopwatch elapsed = Stopwatch.StartNew();
            while (true)
            {
                // A null result code means no indication arrived within ResponseTimeout or the
                // write failed; ClassifyRequestControl turns it into an outcome.
                byte? resultCode = await SendControlCommandAsync([FtmsControlProtocol.OpRequestControl], cancellationToken, awaitResponse: true);
                // Checked after the send so a wait ended by cancellation leaves the method by
                // exception instead of being classified as a device answer.
                cancellationToken.ThrowIfCancellationRequested();
                RequestControlOutcome outcome = FtmsControlProtocol.ClassifyRequestControl(resultCode);
                switch (FtmsControlProtocol.NextConnectStep(outcome, elapsed.Elapsed, RequestControlTimeout))
                {
                    case ConnectStep.Connected:
                        // The outcome is recorded in the gate before Start/Resume, so
                        // SendAndReceive may already write targets once this method returns.
                        gate.ApplyConnectOutcome(outcome);
                        // Start/Resume is sent without awaiting its indication; any non-success
                        // answer is only logged by OnControlPointResponse.
                        await SendControlCommandAsync([FtmsControlProtocol.OpStartOrResume], cancellationToken);
                        return true;
                    // Missing answers or non-refusal codes still count as connected, with a
                    // warning logging the reason.
                    case ConnectStep.ConnectedAssumed:
                        gate.ApplyConnectOutcome(outcome);
                        if (resultCode == null)
                        {
                            logger.LogWarning("BLE-Gerät bestätigt Request Control nicht - Steuerung wird angenommen (wie bisher).");
                        }
                        else
                        {
                            logger.LogWarning("BLE-Gerät antwortet auf Request Control mit Result Code {Result:X2} - Steuerung wird angenommen (wie bisher).", resultCode);
                        }
                        await SendControlCommandAsync([FtmsControlProtocol.OpStartOrResume], cancellationToken);
                        return true;
                    case ConnectStep.Retry:
                        // abgelehnt, Zeitlimit noch nicht erreicht: nach kurzer Pause erneut anfragen
                        logger.LogInformation("BLE-Gerät lehnte Request Control ab (Result Code {Result:X2}) - neuer Versuch.", resultCode);
                        // With a 1 s pause and a 10 s limit, a device that keeps refusing gets
                        // about ten attempts, depending on response time, before NextConnectStep
                        // stops retrying.
                        await Task.Delay(RequestControlRetryDelay, cancellationToken);
                        continue;
                    default:
                        logger.LogWarning("BLE-Verbindung fehlgeschlagen: Gerät lehnt Request Control dauerhaft ab (Result Code {Result:X2}).", resultCode);
                        return false;
                }
            }
        }

        private void OnIndoorBikeDataChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // Packets that cannot be decoded return null and leave the previous sample and
            // timestamp unchanged.
            ErgometerData? data = ParseIndoorBikeData(args.CharacteristicValue);
            if (data == null)
            {
                return;
            }

            // The lock keeps Receive from reading latestData while it is replaced.
            lock (dataLock)
            {
                latestData = data;
            }
            // Written after the data, so a fresh DataAge never precedes the sample it refers to.
            Interlocked.Exchange(ref lastDataTimestamp, Stopwatch.GetTimestamp());
        }

        /// <summary>Interpretiert ein Indoor Bike Data-Notification (Flags-abhaengige Feldfolge, alle
        /// Felder optional - daher wird jedes Flag-Bit in der Reihenfolge der Felder behandelt).</summary>
        internal ErgometerData? ParseIndoorBikeData(IBuffer buffer)
        {
            try
            {
                // Field layout: a 16-bit flags word, then only the fields whose flags are set, in
                // fixed order, all little-endian.
                DataReader reader = DataReader.FromBuffer(buffer);
                reader.ByteOrder = ByteOrder.LittleEndian;
                ushort flags = reader.ReadUInt16();

                // Each read is guarded by the remaining length; a field whose bytes are not there
                // is not read and its value stays at the default of 0.
                if ((flags & 0x0001) == 0 && reader.UnconsumedBufferLength >= 2) // More Data clear: Instantaneous Speed present
                {
                    reader.ReadUInt16();
                }
                int cadence = 0;
                if ((flags & 0x0002) != 0 && reader.UnconsumedBufferLength >= 2) // Average Speed present
                {
                    reader.ReadUInt16();
                }
                if ((flags & 0x0004) != 0 && reader.UnconsumedBufferLength >= 2) // Instantaneous Cadence present
                {
                    // Cadence arrives in half-revolutions per minute; raw 183 gives 91.5, which
                    // Math.Round (to even) turns into 92, while raw 181 gives 90.5 and becomes 90.
                    cadence = (int)Math.Round(reader.ReadUInt16() * 0.5);
                }
                if ((flags & 0x0008) != 0 && reader.UnconsumedBufferLength >= 2) // Average Cadence present
                {
                    reader.ReadUInt16();
                }
                if ((flags & 0x0010) != 0 && reader.UnconsumedBufferLength >= 3) // Total Distance present
                {
                    // Total Distance is a 24-bit value, so it is skipped as three single bytes.
                    reader.ReadByte();
                    reader.ReadByte();
                    reader.ReadByte();
                }
                if ((flags & 0x0020) != 0 && reader.UnconsumedBufferLength >= 2) // Resistance Level present
                {
                    reader.ReadInt16();
                }
                int power = 0;
                if ((flags & 0x0040) != 0 && reader.UnconsumedBufferLength >= 2) // Instantaneous Power present
                {
                    // Power is a signed 16-bit value in watts.
                    power = reader.ReadInt16();
                }
                if ((flags & 0x0080) != 0 && reader.UnconsumedBufferLength >= 2) // Average Power present
                {
                    reader.ReadInt16();
                }
                // The energy group is five bytes: two 16-bit values followed by one byte.
                if ((flags & 0x0100) != 0 && reader.UnconsumedBufferLength >= 5) // Expended Energy present (Total + Per Hour + Per Minute)
                {
                    reader.ReadUInt16();
                    reader.ReadUInt16();
                    reader.ReadByte();
                }
                int pulse = 0;
                if ((flags & 0x0200) != 0 && reader.UnconsumedBufferLength >= 1) // Heart Rate present
                {
                    // Heart rate is read as one byte, so values range from 0 to 255.
                    pulse = reader.ReadByte();
                }
                // weitere Felder (Metabolic Equivalent, Elapsed Time, Remaining Time) werden ignoriert.

                return new ErgometerData(power, cadence, pulse, power);
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "Indoor Bike Data-Paket konnte nicht dekodiert werden.");
                return null;
            }
        }

        private void OnControlPointResponse(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // After CloseConnection cancels the token, late indications are dropped, so they
            // neither complete new waiters nor change the reset gate.
            if (connectionToken.IsCancellationRequested)
            {
                // Verbindung wird gerade geschlossen - keine Auswertung mehr.
                return;
            }
            // Indications that FtmsControlProtocol cannot parse are ignored silently.
            if (FtmsControlProtocol.ParseResponse(ToArray(args.CharacteristicValue)) is not { } response)
            {
                return;
            }
            // Antworten auf wartende Kommandos werden ueber ihren Opcode zugeordnet.
            if (pendingResponses.Complete(response.Opcode, response.Result))
            {
                return;
            }

            // Set Target Power is written without a waiter, so its results always reach this
            // branch and update the gate state that SendAndReceive reads.
            if (response.Opcode == FtmsControlProtocol.OpSetTargetPower)
            {
                switch (gate.OnTargetPowerResult(response.Result))
                {
                    case TargetPowerOutcome.ControlLost:
                        // Request Control wird beim naechsten Soll-Wert erneut angefragt (SendAndReceive).
                        logger.LogWarning("BLE-Ergometer meldet Control Not Permitted - Request Control wird beim nächsten Soll-Wert erneut angefragt.");
                        break;
                    case TargetPowerOutcome.Unsupported:
                        logger.LogWarning("BLE-Ergometer unterstützt Set Target Power nicht - keine weiteren Soll-Werte.");
                        break;
                    // Other Ignored results are logged only when gate.FirstTimeIgnored returns
                    // true for that result code, which keeps repeated rejections from flooding the
                    // log.
                    case TargetPowerOutcome.Ignored when gate.FirstTimeIgnored(response.Result):
                        logger.LogWarning("BLE-Ergometer lehnte Set Target Power ab (Result Code {Result:X2}).", response.Result);
                        break;
                }
                return;
            }
            // Unclaimed responses to other opcodes, such as the unawaited Start/Resume, are only
            // logged when they do not report success.
            if (response.Result != FtmsControlProtocol.ResultSuccess)
            {
                logger.LogWarning("BLE-Ergometer lehnte Control-Point-Kommando {Opcode:X2} ab (Result Code {Result:X2}).", response.Opcode, response.Result);
            }
        }

        private async Task<PowerRange?> ReadPowerRangeAsync(GattCharacteristic characteristic)
        {
            try
            {
                GattReadResult result = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                if (result.Status != GattCommunicationStatus.Success)
                {
                    logger.LogWarning("Lesen von Supported Power Range fehlgeschlagen ({Status}).", result.Status);
                    return null;
                }
                DataReader reader = DataReader.FromBuffer(result.Value);
                reader.ByteOrder = ByteOrder.LittleEndian;
                // The value must hold at least six bytes: signed minimum, signed maximum and
                // unsigned increment, each 16 bits; extra bytes are ignored.
                if (reader.UnconsumedBufferLength < 6)
                {
                    logger.LogWarning("Supported Power Range: unerwartete Länge ({Length} Bytes).", reader.UnconsumedBufferLength);
                    return null;
                }
                short min = reader.ReadInt16();
                short max = reader.ReadInt16();
                ushort step = reader.ReadUInt16();
                logger.LogInformation("Supported Power Range: Min={Min} W, Max={Max} W, Increment={Increment} W.", min, max, step);
                // For example, min 25, max 1500 and step 5 give a range of 25 to 1500 W in 5 W
                // steps.
                return new PowerRange(min, max, step);
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "Supported Power Range konnte nicht gelesen werden.");
                return null;
            }
        }

        private async Task<FtmsFeatures?> ReadFeaturesAsync(GattCharacteristic characteristic)
        {
            try
            {
                GattReadResult result = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                if (result.Status != GattCommunicationStatus.Success)
                {
                    logger.LogWarning("Lesen von Fitness Machine Feature fehlgeschlagen ({Status}).", result.Status);
                    return null;
                }
                // ParseFeatures returns null when the byte count does not fit, and this is
                // reported as an unexpected length.
                if (FtmsControlProtocol.ParseFeatures(ToArray(result.Value)) is not { } features)
                {
                    logger.LogWarning("Fitness Machine Feature: unerwartete Länge ({Length} Bytes).", result.Value.Length);
                    return null;
                }
                logger.LogInformation("Fitness Machine Feature: Machine=0x{Machine:X8}, TargetSetting=0x{Target:X8}, Power Target Setting={Power}.",
                    features.MachineFeatures, features.TargetSettingFeatures, features.CanSetPower);
                return features;
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "Fitness Machine Feature konnte nicht gelesen werden.");
                return null;
            }
        }

        internal static async Task<GattCharacteristic?> GetCharacteristicAsync(GattDeviceService service, Guid uuid)
        {
            // kurzer Retry: bis zu drei Versuche mit kurzer Pause dazwischen.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                GattCharacteristicsResult result = await service.GetCharacteristicsForUuidAsync(uuid, BluetoothCacheMode.Uncached);
                if (result.Status == GattCommunicationStatus.Success && result.Characteristics.Count > 0)
                {
                    return result.Characteristics[0];
                }
                if (attempt < 3)
                {
                    await Task.Delay(200);
                }
            }
            return null;
        }

        private static byte[] ToArray(IBuffer buffer)
        {
            // Copies the whole WinRT buffer into a managed array for the FtmsControlProtocol
            // parsers.
            byte[] data = new byte[buffer.Length];
            using (DataReader reader = DataReader.FromBuffer(buffer))
            {
                reader.ReadBytes(data);
                return data;
            }
        }

        private async Task<byte?> SendControlCommandAsync(byte[] payload, CancellationToken cancellationToken = default, bool awaitResponse = false)
        {
            // Read into a local once, so a concurrent CloseConnection that nulls the field cannot
            // change the characteristic partway through.
            GattCharacteristic? characteristic = controlPointCharacteristic;
            if (characteristic == null)
            {
                return null;
            }
            // jedes Kommando wird ueber seinen Opcode seiner Antwort zugeordnet - so ueberholen sich
            // mehrere gleichzeitig laufende Requests nicht.
            byte opcode = payload[0];

            // The waiter is registered before the write, so an indication that arrives before the
            // write call returns still finds it.
            Task<byte?>? resolution = awaitResponse ? pendingResponses.Expect(opcode) : null;
            try
            {
                DataWriter writer = new();
                writer.WriteBytes(payload);
                GattCommunicationStatus status = await characteristic.WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithResponse);
                if (status != GattCommunicationStatus.Success)
                {
                    logger.LogWarning("BLE-Control-Point-Kommando fehlgeschlagen ({Status}): {Hex}", status, Convert.ToHexString(payload));
                    // Removing the waiter on failure keeps a later response with the same opcode
                    // from being matched to this failed write.
                    pendingResponses.Cancel(opcode);
                    return null;
                }
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "BLE-Control-Point-Kommando fehlgeschlagen.");
                pendingResponses.Cancel(opcode);
                return null;
            }

            if (resolution == null)
            {
                // Fire-and-forget commands return null right after a successful write, so callers
                // cannot tell success from failure by the return value.
                return null;
            }
            // Returns the device's result code, or whatever WaitAsync returns after
            // ResponseTimeout or cancellation.
            return await pendingResponses.WaitAsync(opcode, resolution, ResponseTimeout, cancellationToken);
        }

        public ErgometerData Receive()
        {
            // The volatile field is read once into a local, so a concurrent CloseConnection
            // setting it to null cannot cause a null access here.
            if (tacx is { } session)
            {
                return session.Latest;
            }
            lock (dataLock)
            {
                return latestData;
            }
        }

        public ErgometerData SendAndReceive(int power)
        {
            // Tacx FE-C: eigener Pfad ueber die TacxFecSession, ohne Request Control.
            if (tacx is { } session)
            {
                // Tacx handles the target itself; lastTargetPower and the gate are not involved.
                session.SendTargetPower(power);
                return session.Latest;
            }
            // Clamps to the signed 16-bit range of Set Target Power: 40000 becomes 32767, and
            // −40000 becomes −32768.
            short target = (short)Math.Clamp(power, short.MinValue, short.MaxValue);
            // Stored even when nothing is written, so a later recovery resends the latest
            // requested target.
            lastTargetPower = target;

            // The gate decides whether writing is allowed, for example not after an Unsupported
            // result or while control is lost.
            if (gate.ShouldWrite())
            {
                byte[] payload = [
                    FtmsControlProtocol.OpSetTargetPower,
                    (byte)(target & 0xff),
                    (byte)((target >> 8) & 0xff)
                ];
                // Blocks the caller until the write completes; no response is awaited, and the
                // result arrives later through OnControlPointResponse.
                SendControlCommandAsync(payload).GetAwaiter().GetResult();
            }
            else if (gate.State == ControlState.Lost)
            {
                // Steuerung verloren: Request Control im Hintergrund erneut anfragen.
                StartRecovery();
            }
            // Returns the latest Indoor Bike Data sample, not a reading taken after the write.
            return Receive();
        }

        private void StartRecovery()
        {
            // TryBeginRecovery returns false when recovery is already running or currently paused,
            // so repeated SendAndReceive calls start at most one task.
            if (!gate.TryBeginRecovery())
            {
                return;
            }
            // The token of the current connection is captured so that a CloseConnection during
            // recovery cancels exactly this task.
            CancellationToken token = connectionToken;
            _ = Task.Run(() => RecovbrinoLinAsync(token));
        }

        private async Task RecovbrinoLinAsync(CancellationToken cancellationToken)
        {
            // Starts as Refused, so an exception before any classification still reports a failed
            // round to EndRecovery.
            RequestControlOutcome outcome = RequestControlOutcome.Refused;
            try
            {
                byte? resultCode = await SendControlCommandAsync([FtmsControlProtocol.OpRequestControl], cancellationToken, awaitResponse: true);
                outcome = FtmsControlProtocol.ClassifyRequestControl(resultCode);
                // Only Granted restores control here; the ConnectedAssumed cases accepted during
                // EstablishControlAsync are not treated as success in recovery.
                if (outcome == RequestControlOutcome.Granted)
                {
                    await SendControlCommandAsync([FtmsControlProtocol.OpStartOrResume], cancellationToken);
                    // zuletzt gesetzten Soll-Wert erneut senden
                    int target = lastTargetPower;
                    // Resends only when a target has already been sent; right after connecting
                    // there is nothing to restore.
                    if (target != NoTargetPower)
                    {
                        byte[] payload = [
                            FtmsControlProtocol.OpSetTargetPower,
                            (byte)(target & 0xff),
                            (byte)((target >> 8) & 0xff)
                        ];
                        // As in SendAndReceive, the result comes back through
                        // OnControlPointResponse and updates the gate there.
                        await SendControlCommandAsync(payload, cancellationToken);
                    }
                    logger.LogInformation("BLE-Steuerung wiederhergestellt (Request Control).");
                }
                else
                {
                    // A missing answer is logged as text, and a present code as two hex digits.
                    logger.LogWarning("BLE-Ergometer gewährt Request Control nicht (Result Code {Result}).", resultCode == null ? "keine Antwort" : resultCode.Value.ToString("X2"));
                }
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "BLE-Recovery fehlgeschlagen.");
            }
            finally
            {
                // nach Abbruch der Verbindung keine Warnung
                if (!cancellationToken.IsCancellationRequested
                    && gate.EndRecovery(outcome))
                {
                    logger.LogWarning("BLE-Recovery {Max}x fehlgeschlagen - Pause von {Pause} s, danach neuer Versuch.", 3, ControlGate.RecoveryPause.TotalSeconds);
                }
            }
        }

        public void CloseConnection()
        {
            // The flag is cleared first, so callers see the connection as gone before the teardown
            // steps finish.
            connected = false;
            PowerRange = null;
            // Cancelling before anything else makes OnControlPointResponse ignore late indications
            // and stops waiting commands and any running recovery task.
            connectionCts?.Cancel();
            connectionCts?.Dispose();
            connectionCts = null;
            // Releases every waiter still pending on an opcode, so no SendControlCommandAsync call
            // stays blocked until its timeout.
            pendingResponses.CancelAll();
            // Gate state from the old device, such as features, control and recovery, must not
            // carry over into the next connection.
            gate.Reset();
            lastTargetPower = NoTargetPower;
            // On a Tacx connection the session owns its own handles and subscriptions and releases
            // them here.
            tacx?.Dispose();
            tacx = null;

            if (indoorBikeDataCharacteristic != null)
            {
                // Detached so packets arriving late no longer overwrite latestData after the
                // close.
                indoorBikeDataCharacteristic.ValueChanged -= OnIndoorBikeDataChanged;
            }
            if (controlPointCharacteristic != null)
            {
                // best effort: Stop/Pause (Parameter 0x01 = Stop), ohne auf das Ergebnis zu warten
                SendControlCommandAsync([FtmsControlProtocol.OpStopOrPause, 0x01]).GetAwaiter();
                controlPointCharacteristic.ValueChanged -= OnControlPointResponse;
            }
            // Disposing the BluetoothLEDevice releases the Windows link to the device; all GATT
            // references are nulled right after it.
            device?.Dispose();
            device = null;
            indoorBikeDataCharacteristic = null;
            controlPointCharacteristic = null;
            // nicht mehr referenzierte Bluetooth-Handles sofort einsammeln.
            GC.Collect();
            // Waits for the finalizers of the released WinRT objects to run, so their handles are
            // freed before CloseConnection returns.
            GC.WaitForPendingFinalizers();
        }
    }
}
