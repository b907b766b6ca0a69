/*
 * Drives ANT channel 1 as a receiver for an FE-C trainer. Start configures and opens the channel
 * and makes SendTargetPower the pipe receiver's target-power sink; Stop removes the sink and
 * closes the channel. Broadcast pages arrive on the ANT library's callback. Pages 0x10 and 0x19
 * update the cached fields and each one queues a telemetry message on the output pipe. Target
 * powers from the pipe thread are sent back as acknowledged page 0x31 messages.
 */
using ANT_Managed_Library;
using BrinoLin.AntProtocol;
using static ANT_Managed_Library.ANT_ReferenceLibrary;
using Serilog;

namespace AntInterface.Roles;

// Rolle 2 - FE-C: empfängt einen ANT+ FE-C Trainer auf Kanal 1 (Slave/
// Empfänger) und steuert ihn.
//
// Jede empfangene Datenseite (0x10 General FE Data, 0x19 Specific Trainer
// Data) aktualisiert den zwischengespeicherten Zustand und löst eine
// FecTelemetryMessage aus.
//
// Der Trainer überträgt verstrichene Zeit (1/4 s) und Strecke (m) nur
// modulo 256; die Deltas werden daher zu fortlaufenden Summen addiert.
//
// Die Ziel-Leistung aus der Named Pipe geht als Acknowledged Data
// (Page 0x31) an den Trainer.
internal class FecControlRole : IAntChannelRole
{
    private const byte NetworkNumber = 0;
    /// <summary>
    /// In ANT units of 1/32768 s, this gives 32768 / 8192 = 4 messages per second.
    /// </summary>
    private const ushort ChannelPeriod = 8192;
    /// <summary>
    /// The ANT RF channel offset from 2400 MHz, so 2457 MHz.
    /// </summary>
    private const byte RfFrequency = 57;
    private const byte DeviceType = 17;
    private const uint ExpectedReplyTimeoutMs = 500;
    /// <summary>
    /// The ANT message IDs for channel events and broadcast data. Only broadcast data is parsed;
    /// all other message IDs are dropped.
    /// </summary>
    private const byte ResponseEventId = 0x40;
    private const byte BroadcastDataId = 0x4E;

    private readonly ANT_Device device;
    private readonly ushort deviceNumber;
    private ANT_Channel? channel;

    // Letzte Rohwerte der modulo-256-Zähler aus Page 0x10.
    private byte lastElapsedUnits;
    private byte lastDistanceUnits;

    private uint accumulatedElapsedUnits;
    private uint accumulatedElapsedSeconds;
    private uint accumulatedDistanceMeters;
    private bool initializedAccumulators;

    private int? lastPower;
    private int? lastCadence;
    private double? lastSpeedKmh;
    private int? lastHeartRate;
    private int lastFeState;

    public FecControlRole(ANT_Device device, ushort deviceNumber)
    {
        this.device = device;
        this.deviceNumber = deviceNumber;
    }

    public void Start()
    {
        // Channel 1 is fixed for this role; the other roles use other channel numbers.
        channel = device.getChannel(1);
        channel.channelResponse += Channel_channelResponse;

        Log.Information("Kanal 1 (FE-C): Konfiguriere als FE-C-Empfänger (Device Number {DeviceNumber})...", deviceNumber);
        channel.assignChannel(ChannelType.BASE_Slave_Receive_0x00, NetworkNumber, ExpectedReplyTimeoutMs);
        // Pairing bit off and transmission type 0; the device number is 0 unless --fec-device was
        // given.
        channel.setChannelID(deviceNumber, false, DeviceType, 0, ExpectedReplyTimeoutMs);
        channel.setChannelPeriod(ChannelPeriod, ExpectedReplyTimeoutMs);
        channel.setChannelFreq(RfFrequency, ExpectedReplyTimeoutMs);
        // 255 requests an unlimited search in ANT. The results of these calls and of openChannel
        // are only logged and do not stop startup.
        var searchResult = channel.setChannelSearchTimeout(255, ExpectedReplyTimeoutMs);
        var lowPriorityResult = channel.setLowPrioritySearchTimeout(255, ExpectedReplyTimeoutMs);
        var openResult = channel.openChannel(ExpectedReplyTimeoutMs);

        // Replaces any earlier sink; the receiver holds only one target at a time.
        ErgometerDataReceiver.TargetPowerSink = SendTargetPower;

        Log.Information("Kanal 1 (FE-C) offen (SearchTimeout={T}, LP-Timeout={L}, open={O}), suche Trainer...",
            searchResult, lowPriorityResult, openResult);
    }

    public void Stop()
    {
        // The sink is removed before the channel closes, so no new target is sent to a closing
        // channel.
        ErgometerDataReceiver.TargetPowerSink = null;
        try { channel?.closeChannel(ExpectedReplyTimeoutMs); } catch { }
    }

    private void Channel_channelResponse(ANT_Response response)
    {
        if (response.responseID == ResponseEventId)
        {
            var eventId = response.getChannelEventCode();
            // RX_FAIL events are left out of the log; every other event is logged, and no event
            // changes any state.
            if (eventId != ANTEventID.EVENT_RX_FAIL_0x02)
            {
                Log.Information("Kanal 1 (FE-C): Kanal-Event {Event}", eventId);
            }
            return;
        }

        if (response.responseID != BroadcastDataId) return;

        var data = response.getDataPayload();
        // Both page handlers read up to index 7, so shorter payloads are dropped.
        if (data is null || data.Length < 8) return;

        switch (data[0])
        {
            case 0x10:
                HandleGeneralFeData(data);
                break;
            case 0x19:
                HandleSpecificTrainerData(data);
                break;
        }
    }

    private void HandleGeneralFeData(byte[] payload)
    {
        var elapsedUnits = payload[2];
        var distanceUnits = payload[3];
        int speedRaw = payload[4] | (payload[5] << 8);
        int heartRateRaw = payload[6];
        // The FE state sits in bits 4 to 6 of byte 7.
        int stateBits = (payload[7] >> 4) & 0b111;

        if (initializedAccumulators)
        {
            // The mask absorbs the wrap: going from 250 to 4 adds (4 - 250 + 256) & 255 = 10
            // quarter seconds, and the seconds value becomes the total divided by 4, rounded down.
            accumulatedElapsedUnits += (uint)((elapsedUnits - lastElapsedUnits + 256) & 255);
            accumulatedElapsedSeconds = accumulatedElapsedUnits / 4;
            // & binds weaker than + and -, so this is ((d - l + 256) & 255). The unsigned wrap
            // cancels out: going from 250 to 3 adds 9 metres.
            accumulatedDistanceMeters += (uint)distanceUnits - (uint)lastDistanceUnits + 256 & 255;
        }
        else
        {
            // The first page only sets the baseline, so the totals count from the first page seen,
            // not from the trainer's own start.
            accumulatedElapsedUnits = 0;
            accumulatedElapsedSeconds = 0;
            accumulatedDistanceMeters = 0;
            initializedAccumulators = true;
        }
        lastElapsedUnits = elapsedUnits;
        lastDistanceUnits = distanceUnits;

        // The raw value is in 0.001 m/s, so multiplying by 0.0036 gives km/h; 8333 becomes about
        // 30.0. 0xFFFF becomes null.
        lastSpeedKmh = speedRaw == 0xFFFF ? null : speedRaw * 0.0036;
        lastHeartRate = heartRateRaw == 0xFF ? null : heartRateRaw;
        lastFeState = stateBits;

        SendTelemetry();
    }

    private void HandleSpecificTrainerData(byte[] payload)
    {
        // Power is 12 bits: byte 5 plus the low nibble of byte 6. For example, 0x2C and 0x31 give
        // 0x12C = 300 W, and the high nibble of byte 6 is masked off.
        lastCadence = payload[2];
        lastPower = payload[5] | ((payload[6] & 0x0F) << 8);
        SendTelemetry();
    }

    private void SendTelemetry()
    {
        // Combines the latest values from both pages; power and cadence stay null until a 0x19
        // page arrives, speed and heart rate until a 0x10 page.
        DataOutputService.Send(new FecTelemetryMessage(
            Power: lastPower,
            Cadence: lastCadence,
            SpeedKmh: lastSpeedKmh,
            HeartRate: lastHeartRate,
            FitnessEquipmentState: lastFeState,
            ElapsedTimeSeconds: accumulatedElapsedSeconds,
            DistanceMeters: accumulatedDistanceMeters));
    }

    // Target Power (FE-C Page 0x31): Bytes 1-5 reserviert (0xFF), Bytes 6-7
    // Ziel-Leistung in 0,25-W-Schritten (begrenzt auf 0-1000 W).
    private void SendTargetPower(int watts)
    {
        // Targets that arrive before Start has run are dropped.
        if (channel is null) return;

        // 250 W gives 1000 units, which are written little-endian as 0xE8, 0x03. The 1000 W limit
        // caps the value at 4000, which fits in two bytes.
        var units = Math.Clamp(watts, 0, 1000) * 4;
        var data = new byte[8];
        data[0] = 0x31;
        data[1] = 0xFF;
        data[2] = 0xFF;
        data[3] = 0xFF;
        data[4] = 0xFF;
        data[5] = 0xFF;
        data[6] = (byte)(units & 0xFF);
        data[7] = (byte)((units >> 8) & 0xFF);

        // Runs on the pipe receiver thread. The result is only logged, and nothing is retried.
        var result = channel.sendAcknowledgedData(data, ExpectedReplyTimeoutMs);
        Log.Information("Kanal 1 (FE-C): Ziel-Leistung {Watts} W gesendet -> {Result}", watts, result);
    }
}
