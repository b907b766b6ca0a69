/*
 * Receives heart-rate broadcasts on ANT channel 2 and forwards them to the Ergo app. Start
 * subscribes the response handler and then configures the channel as a slave receiver for device
 * type 120 with endless search. Each broadcast payload is read by the handler, which takes byte 7
 * as the heart rate and drops the values 0 and 255. It sends a reading only when the value changes
 * or the heartbeat interval has passed. The last-value and timestamp fields are read and written
 * only inside that handler.
 */
using System.Diagnostics;
using ANT_Managed_Library;
using static ANT_Managed_Library.ANT_ReferenceLibrary;
using BrinoLin.AntProtocol;
using Serilog;

namespace AntInterface.Roles;

/// <summary>
/// Kanal 2 im Puls-Modus: ANT+ HRM-Empfänger. Sucht den konfigurierten Pulsmesser per
/// Channel-ID, wertet jede Herzfrequenz-Seite aus und
/// gibt sie der Ergo-App weiter.
/// </summary>
internal class HrDisplayRole : IAntChannelRole
{
    private const byte NetworkNumber = 0;
    private const ushort ChannelPeriod = 8072;      // ~4 Hz
    private const byte RfFrequency = 57;            // ANT+ Kanal 57 (2457 MHz)
    private const byte DeviceType = 120;            // ANT+ HRM
    /// <summary>
    /// An unchanged heart rate is passed on at most once per this interval.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(1);

    private readonly ANT_Device device;
    private readonly ushort deviceNumber;
    private ANT_Channel channel = null!;
    private long lastSentTimestamp;
    /// <summary>
    /// -1 never equals a byte reading, so the first valid value is always sent.
    /// </summary>
    private int lastHeartRate = -1;
    /// <summary>
    /// 0xFF cannot equal a page masked to 0..0x7F, so the first broadcast is always logged.
    /// </summary>
    private byte lastLoggedPage = 0xFF;

    public HrDisplayRole(ANT_Device device, ushort deviceNumber = 0)
    {
        this.device = device;
        this.deviceNumber = deviceNumber;
    }

    public void Start()
    {
        // The handler is subscribed before configuration so that events raised while opening are
        // not missed.
        channel = device.getChannel(2);
        channel.channelResponse += Channel_channelResponse;

        Log.Information("Kanal 2 (Puls): Konfiguriere als ANT+ HRM-Empfänger (Device Number {DeviceNumber})...", deviceNumber);

        channel.assignChannel(ChannelType.BASE_Slave_Receive_0x00, NetworkNumber, 500);
        // Transmission type 0 acts as the ANT wildcard, so any transmission type of the configured
        // sensor is accepted.
        channel.setChannelID(deviceNumber, false, DeviceType, 0, 500);
        channel.setChannelPeriod(ChannelPeriod, 500);
        channel.setChannelFreq(RfFrequency, 500);
        // 255 = Endlossuche ab dem Öffnen
        bool searchSet = channel.setChannelSearchTimeout(255, 500);
        // Low-Priority-Suche ebenfalls endlos
        bool lowPrioritySet = channel.setLowPrioritySearchTimeout(255, 500);
        // Each step's result is only logged; Start carries on even if an earlier step failed.
        bool opened = channel.openChannel(500);

        Log.Information("Kanal 2 (Puls) offen (SearchTimeout={T}, LP-Timeout={L}, open={O}), suche Pulsbrustgurt...",
            searchSet, lowPrioritySet, opened);
    }

    public void Stop()
    {
        // Only closes the channel; the handler stays subscribed, and any error is swallowed so
        // that Stop does not throw.
        try { channel?.closeChannel(500); } catch { }
    }

    private void Channel_channelResponse(ANT_Response response)
    {
        if (response.responseID == (byte)ANTMessageID.RESPONSE_EVENT_0x40)
        {
            var evt = response.getChannelEventCode();
            // RX fail events are skipped so that each missed message does not produce a log line.
            if (evt != ANTEventID.EVENT_RX_FAIL_0x02)
            {
                Log.Information("Kanal 2 (Puls): Kanal-Event {Event}", evt);
            }
            return;
        }

        if (response.responseID != (byte)ANTMessageID.BROADCAST_DATA_0x4E)
        {
            return;
        }

        var payload = response.getDataPayload();
        // This guard is needed before payload[7] is indexed.
        if (payload == null || payload.Length < 8)
        {
            return;
        }

        // ANT+ Heart Rate Payload: Page-Nummer + 6 Daten-Bytes + Herzfrequenz (Byte 7)
        byte page = (byte)(payload[0] & 0x7F);
        // Bit 7 is masked off, so 0x84 and 0x04 both count as page 4, and a toggling top bit does
        // not log on every message.
        if (page != lastLoggedPage)
        {
            Log.Information("Kanal 2 (Puls): Broadcast empfangen, Seite 0x{0:X2}", page);
            lastLoggedPage = page;
        }

        int heartRate = payload[7];
        // 0 = kein Messwert verfügbar, 255 = invalid
        if (heartRate == 255 || heartRate == 0)
        {
            return;
        }

        // Übernahme nur bei geänderter Frequenz, bzw. alle ~1 Sek als Herzschlag
        long now = Stopwatch.GetTimestamp();
        // Example: 72 at 0 s is sent, 72 at 0.4 s is dropped, 72 at 1.1 s is sent, and 73 at 1.2 s
        // is sent at once.
        if (heartRate == lastHeartRate && Stopwatch.GetElapsedTime(lastSentTimestamp, now) < HeartbeatInterval)
        {
            return;
        }

        lastHeartRate = heartRate;
        lastSentTimestamp = now;
        DataOutputService.Send(new HrTelemetryMessage(heartRate, 0));
        Log.Verbose("Kanal 2 (Puls): Puls {Bpm} bpm empfangen", heartRate);
    }
}
