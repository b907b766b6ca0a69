/*
 * Logs every distinct ANT transmitter heard on 2457 MHz using channel 0. Start enables extended
 * messages so that sender IDs are attached to each broadcast. It then assigns the channel with a
 * wildcard ID and always-search, and switches the stick to RX scan mode. Each broadcast's sender
 * triple goes into a set, and only new entries are logged. The set is never cleared.
 */
using ANT_Managed_Library;
using static ANT_Managed_Library.ANT_ReferenceLibrary;
using Serilog;

namespace AntInterface.Roles;

/// <summary>
/// Diagnose-Kanal 0: lauscht im RAW-Scan-Modus auf dem 2457-MHz-Frequenzband (Kanal 57)
/// und protokolliert jede neu empfangene Sender-ID einmal.
/// </summary>
internal class RawScanRole : IAntChannelRole
{
    private const byte NetworkNumber = 0;
    private const byte RfFrequency = 57;            // ANT+ Kanal 57 (2457 MHz)

    private readonly ANT_Device device;
    private ANT_Channel channel = null!;
    /// <summary>
    /// Keyed on all three values, so one device number heard with two types is logged twice.
    /// </summary>
    private readonly HashSet<(ushort deviceNumber, byte deviceType, byte transmissionType)> seen = [];

    public RawScanRole(ANT_Device device)
    {
        this.device = device;
    }

    public void Start()
    {
        channel = device.getChannel(0);
        channel.channelResponse += Channel_channelResponse;

        // These results are only logged; Start continues whatever they return.
        bool extOk = device.enableRxExtendedMessages(true, 500);
        bool assignOk = channel.assignChannelExt(ChannelType.BASE_Slave_Receive_0x00, NetworkNumber, ChannelTypeExtended.ADV_AlwaysSearch_0x01, 500);
        bool idOk = channel.setChannelID(0, false, 0, 0, 500);
        bool freqOk = channel.setChannelFreq(RfFrequency, 500);
        // Opening uses the device's scan mode, not channel.openChannel.
        bool openOk = device.openRxScanMode(500);

        Log.Information("RAW-Scan: ext={E} assign={A} id={I} freq={F} openRxScanMode={O} - lausche auf 2457 MHz...",
            extOk, assignOk, idOk, freqOk, openOk);
    }

    private void Channel_channelResponse(ANT_Response response)
    {
        try
        {
            if (response.responseID != (byte)ANTMessageID.BROADCAST_DATA_0x4E)
            {
                return;
            }

            // Throws without extended data; the catch below turns that into a log entry.
            var id = response.getDeviceIDfromExt();
            if (seen.Add((id.deviceNumber, id.deviceTypeID, id.transmissionTypeID)))
            {
                Log.Information("RAW-Scan: Sender gehört - Geräte-Nummer {Dev}, Device Type {Type} (0x{Type:X2}), Transmission Type 0x{Trans:X2}",
                    id.deviceNumber, id.deviceTypeID, id.deviceTypeID, id.transmissionTypeID);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "RAW-Scan: Fehler bei der Auswertung");
        }
    }

    public void Stop()
    {
        try { channel?.closeChannel(500); } catch { }
        // Unassigning frees channel 0 for another role's assignChannel.
        try { channel?.unassignChannel(500); } catch { }
    }
}
