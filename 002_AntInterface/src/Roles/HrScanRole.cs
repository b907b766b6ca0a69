using ANT_Managed_Library;
using static ANT_Managed_Library.ANT_ReferenceLibrary;
using BrinoLin.AntProtocol;
using Serilog;

namespace AntInterface.Roles;

/// <summary>
/// Kanal 3 im Puls-Scan-Modus: Sucht per ANT-Broadcast nach ANT+ Pulsmessern
/// (Device Type 120) und meldet jeden gefundenen Pulsmesser einzeln an die Ergo-App.
/// Gefundene Geräte werden von weiteren Suchen ausgeschlossen (Exclude-Liste mit bis
/// zu 4 Plätzen), sodass der Stick mehrere Pulsmesser nacheinander findet. Ist die Liste
/// voll oder die Suche endet, kommt HrmScanFinished.
/// Geräte-Nummer 0 wird ignoriert.
/// </summary>
internal class HrScanRole : IAntChannelRole
{
    private const byte NetworkNumber = 0;
    private const ushort ChannelPeriod = 8072;      // ~4 Hz
    private const byte RfFrequency = 57;            // ANT+ Kanal 57 (2457 MHz)
    private const byte DeviceType = 120;            // ANT+ HRM
    private const byte SearchTimeoutUnits = 4;      // 4 x 2,5 s = 10 s pro Durchgang
    private const int ExcludeListCapacity = 4;

    private readonly ANT_Device device;
    private ANT_Channel channel = null!;
    private bool finished;
    private readonly HashSet<ushort> foundDeviceNumbers = [];

    public HrScanRole(ANT_Device device)
    {
        this.device = device;
    }

    public void Start()
    {
        // Channel 3 is shared with FecScanRole; only one scan role may own it at a time.
        channel = device.getChannel(3);
        channel.channelResponse += Channel_channelResponse;

        // Without extended messages, no sender ID arrives and nothing can be reported.
        if (!device.enableRxExtendedMessages(true, 500))
        {
            Log.Warning("Kanal 3 (Puls-Scan): Stick lehnt erweiterte Nachrichten ab - Geräte-Nummern nicht lesbar.");
        }

        Log.Information("Kanal 3 (Puls-Scan) Liste ANT+ Pulsmesser auf (Wildcard, erweiterte Nachrichten)...");
        ConfigureAndOpen();
    }

    private void ConfigureAndOpen()
    {
        channel.assignChannel(ChannelType.BASE_Slave_Receive_0x00, NetworkNumber, 500);
        // Device number 0 and transmission type 0 are wildcards, so any HRM matches.
        channel.setChannelID(0, false, DeviceType, 0, 500);
        channel.setChannelPeriod(ChannelPeriod, 500);
        channel.setChannelFreq(RfFrequency, 500);
        channel.setChannelSearchTimeout(SearchTimeoutUnits, 500);
        channel.openChannel(500);
    }

    private void Channel_channelResponse(ANT_Response response)
    {
        // Exceptions are caught here so an error while handling a message is only logged and
        // cannot escape the library's response callback.
        try
        {
            HandleResponse(response);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Kanal 3 (Puls-Scan): Fehler bei der Auswertung einer Kanal-Nachricht");
        }
    }

    private void HandleResponse(ANT_Response response)
    {
        // Suchzeit abgelaufen: das Ergebnis steht fest.
        if (response.responseID == (byte)ANTMessageID.RESPONSE_EVENT_0x40)
        {
            var evt = response.getChannelEventCode();
            if (evt == ANTEventID.EVENT_RX_SEARCH_TIMEOUT_0x01)
            {
                FinishScan();
            }
            else if (evt != ANTEventID.EVENT_RX_FAIL_0x02)
            {
                Log.Information("Kanal 3 (Puls-Scan): Kanal-Event {Event}", evt);
            }
            return;
        }

        if (response.responseID != (byte)ANTMessageID.BROADCAST_DATA_0x4E)
        {
            return;
        }

        ANT_ChannelID sender;
        try
        {
            sender = response.getDeviceIDfromExt();
        }
        catch (ANT_Exception)
        {
            // ohne erweiterte Nachricht fehlt die Geräte-Nummer - nichts melden
            Log.Warning("Kanal 3 (Puls-Scan): Broadcast ohne Sender-ID empfangen (keine erweiterte Nachricht).");
            return;
        }

        ushort deviceNumber = sender.deviceNumber;
        // 0 ist der Sammelplatzhalter - kein HRM-Pulsmesser
        if (deviceNumber == 0 || !foundDeviceNumbers.Add(deviceNumber))
        {
            return;
        }

        byte transmissionType = sender.transmissionTypeID;
        DataOutputService.Send(new HrmDeviceFoundMessage(deviceNumber, transmissionType));
        Log.Information("Kanal 3 (Puls-Scan): Pulsmesser gefunden, Geräte-Nummer {DeviceNumber}", deviceNumber);

        // Four entries fill the exclusion list, so the scan ends instead of opening another pass.
        if (foundDeviceNumbers.Count >= ExcludeListCapacity)
        {
            Log.Information("Kanal 3 (Puls-Scan): Exclude-Liste voll ({Limit} Geräte), suche nicht weiter.", ExcludeListCapacity);
            FinishScan();
            return;
        }

        // This runs on a worker thread because the channel commands wait for responses that are
        // handled in this callback path.
        _ = Task.Run(() => ExcludeAndSearchNext(deviceNumber, transmissionType));
    }

    /// <summary>
    /// Schließt den Pulsmesser per Exclude-Liste aus und öffnet den Kanal für den
    /// nächsten Suchdurchgang des Sticks. Läuft auf einem Worker-Thread.
    /// </summary>
    private void ExcludeAndSearchNext(ushort deviceNumber, byte transmissionType)
    {
        try
        {
            channel.closeChannel(500);

            // The slot index is the discovery order minus one: the first strap goes to slot 0 and
            // the third to slot 2.
            byte exclusionSlot = (byte)(foundDeviceNumbers.Count - 1);
            if (!channel.includeExcludeList_addChannel(deviceNumber, DeviceType, transmissionType, exclusionSlot, 500))
            {
                Log.Warning("Kanal 3 (Puls-Scan): Gerät konnte nicht in die Exclude-Liste aufgenommen werden.");
            }

            // The list size equals the count of found straps. Passing true makes the entries
            // excluded rather than included.
            if (!channel.includeExcludeList_Configure((byte)foundDeviceNumbers.Count, true, 500))
            {
                Log.Warning("Kanal 3 (Puls-Scan): Exclude-Liste konnte nicht konfiguriert werden.");
            }

            // Each reopen starts a new 10 s search pass.
            if (channel.openChannel(500))
            {
                Log.Information("Kanal 3 (Puls-Scan): Suche nach weiteren Pulsmessern...");
            }
            else
            {
                Log.Warning("Kanal 3 (Puls-Scan): Kanal konnte für die nächste Suche nicht geöffnet werden.");
                FinishScan();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Kanal 3 (Puls-Scan): Fehler beim Weitersuchen");
            FinishScan();
        }
    }

    /// <summary>
    /// The finished guard keeps HrmScanFinished to a single message across timeout, a full list,
    /// errors and Stop.
    /// </summary>
    private void FinishScan()
    {
        if (finished)
        {
            return;
        }

        finished = true;
        DataOutputService.Send(new HrmScanFinishedMessage(foundDeviceNumbers.Count));
        Log.Information("Kanal 3 (Puls-Scan): Suche beendet, {Count} Pulsmesser gefunden.", foundDeviceNumbers.Count);
    }

    public void Stop()
    {
        // verhindert, dass nach dem Stoppen noch eine Abschlussmeldung gesendet wird
        if (!finished)
        {
            finished = true;
        }

        // Close and unassign are wrapped separately so that one failing does not skip the other.
        try { channel?.closeChannel(500); } catch { }
        try { channel?.unassignChannel(500); } catch { }
    }
}
