/*
 * Sends the ergometer's power as ANT+ Bike Power from channel 0. Start configures the channel as a
 * master transmitter and then starts a background thread that sends one 8-byte page every 250 ms.
 * Most pages are power-only pages built from ErgometerDataReceiver.CurrentPower and
 * CurrentCadence, and one page in each 121-message cycle is replaced by page 80 or page 81. The
 * counters are touched only on the send thread. Stop clears the running flag and closes the
 * channel, and the loop ends at its next check.
 */
using ANT_Managed_Library;
using static ANT_Managed_Library.ANT_ReferenceLibrary;
using BrinoLin.AntProtocol;
using Serilog;

namespace AntInterface.Roles;

/// <summary>
/// Kanal 0: Gibt die vom Ergometer empfangene Leistung als ANT+ Bike Power
/// (Device Type 0x0B) weiter.
/// </summary>
internal class PowerBroadcastRole : IAntChannelRole
{
    /// <summary>
    /// 32768 / 8182 gives about 4.005 messages per second.
    /// </summary>
    private const ushort ChannelPeriod = 8182;      // ~4 Hz, typische Wahl für Bike Power
    private const byte RfFrequency = 57;            // ANT+ Kanal 57 (2457 MHz)
    private const byte DeviceType = 11;             // Bike Power
    private const byte TransmissionType = 5;

    private readonly ANT_Device device;
    private readonly ushort deviceNumber;
    private ANT_Channel channel = null!;
    private Thread sendThread = null!;
    /// <summary>
    /// volatile lets the send thread see the false written by Stop.
    /// </summary>
    private volatile bool running;
    /// <summary>
    /// A byte, so it wraps from 255 to 0.
    /// </summary>
    private byte eventCount;
    /// <summary>
    /// A ushort, so the running sum wraps modulo 65536.
    /// </summary>
    private ushort accumulatedPower;
    private int messageCounter;

    public PowerBroadcastRole(ANT_Device device, ushort deviceNumber)
    {
        this.device = device;
        this.deviceNumber = deviceNumber;
    }

    public void Start()
    {
        channel = device.getChannel(0);
        channel.channelResponse += Channel_channelResponse;

        Log.Information("Kanal 0 (Power-Broadcast): Konfiguriere als Bike-Power-Sender (Device Number {DeviceNumber})...", deviceNumber);

        channel.assignChannel(ChannelType.BASE_Master_Transmit_0x10, 0, 500);
        channel.setChannelID(deviceNumber, false, DeviceType, TransmissionType, 500);
        channel.setChannelPeriod(ChannelPeriod, 500);
        channel.setChannelFreq(RfFrequency, 500);
        channel.openChannel(500);

        // Must be set before the thread starts, or SendLoop would exit at once.
        running = true;
        // A background thread does not keep the process alive.
        sendThread = new Thread(SendLoop) { IsBackground = true };
        sendThread.Start();
        Log.Information("Kanal 0 (Power-Broadcast) offen. Sende Leistungsdaten...");
    }

    public void Stop()
    {
        running = false;
        try { channel?.closeChannel(500); } catch { }
    }

    private void SendLoop()
    {
        // 4 Hz: alle 250 ms die nächste Leistung, alle 121 Nachrichten Info-Seiten
        while (running)
        {
            SendNextMessage();
            // Send time adds to the 250 ms, so the real rate is slightly below 4 Hz.
            Thread.Sleep(250);
        }
    }

    private void SendNextMessage()
    {
        messageCounter++;
        // Messages 1-63 carry power, 64 is page 81, 65-120 carry power, 121 is page 80, and 122
        // starts again at phase 1.
        int phase = messageCounter % 121;
        if (phase == 0)
        {
            SendManufacturerInfoPage();
            return;
        }
        if (phase == 64)
        {
            SendProductInfoPage();
            return;
        }

        SendPowerOnlyPage();
    }

    /// <summary>
    /// 0x10 Standard Power-Only: Pedal-Power-Bilanz, Kadenz, kumulierte Leistung, Leistung (W).
    /// </summary>
    private void SendPowerOnlyPage()
    {
        // The count only advances on power pages; info pages leave it unchanged.
        eventCount++;
        int power = ErgometerDataReceiver.CurrentPower;
        int cadence = ErgometerDataReceiver.CurrentCadence;
        // Example of the wrap: 65500 + 100 stores 64.
        accumulatedPower = (ushort)(accumulatedPower + power);

        var payload = new byte[8];
        payload[0] = 0x10;                                      // Seite 16
        payload[1] = eventCount;
        payload[2] = 0xFF;                                      // Pedal Power Balance invalid
        // Cadence above 255 is truncated by the byte cast.
        payload[3] = (byte)cadence;                             // Kadenz (U/min)
        payload[4] = (byte)(accumulatedPower & 0xFF);
        payload[5] = (byte)((accumulatedPower >> 8) & 0xFF);
        // Power is little-endian: 300 W becomes 0x2C, 0x01.
        payload[6] = (byte)(power & 0xFF);
        payload[7] = (byte)((power >> 8) & 0xFF);
        channel.sendBroadcastData(payload);
    }

    private void SendManufacturerInfoPage()
    {
        var payload = new byte[8];
        payload[0] = 0x50;                                      // Seite 80
        payload[1] = 0xFF; payload[2] = 0xFF;                   // reserviert
        payload[3] = 0x01;                                      // Hardware-Revision
        payload[4] = 0xFF; payload[5] = 0xFF;                   // Hersteller-ID: nicht angegeben
        payload[6] = 0x01; payload[7] = 0x00;                   // Modell-Nummer
        channel.sendBroadcastData(payload);
    }

    private void SendProductInfoPage()
    {
        var payload = new byte[8];
        payload[0] = 0x51;                                      // Seite 81
        payload[1] = 0xFF;                                      // reserviert
        payload[2] = 0xFF; payload[3] = 0x01;                   // Software-Revision
        payload[4] = 0x01;
        payload[5] = 0x00; payload[6] = 0x00; payload[7] = 0x00;
        channel.sendBroadcastData(payload);
    }

    /// <summary>
    /// Subscribed in Start but intentionally empty.
    /// </summary>
    private void Channel_channelResponse(ANT_Response response)
    {
        // Sender: Kanal-Antworten werden nicht verarbeitet.
    }
}
