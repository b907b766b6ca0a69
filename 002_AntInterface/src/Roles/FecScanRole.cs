using ANT_Managed_Library;
using static ANT_Managed_Library.ANT_ReferenceLibrary;
using BrinoLin.AntProtocol;
using Serilog;

namespace AntInterface.Roles;

/// <summary>
/// Kanal 3 im Scan-Modus: Sucht per ANT-Broadcast nach FE-C-Trainern (Device Type 17)
/// und meldet jeden gefundenen Trainer einzeln an die Ergo-App.
/// Gefundene Geräte werden von weiteren Suchen ausgeschlossen (Exclude-Liste mit bis
/// zu 4 Plätzen), sodass der Stick mehrere Trainer nacheinander findet. Ist die Liste
/// voll oder die Suche endet, kommt FecScanFinished.
/// Geräte-Nummer 0 wird ignoriert.
/// </summary>
internal class FecScanRole : IAntChannelRole
{
    /// <summary>
    /// Network 0 is the only network number used by these roles; no network key is set in this
    /// class.
    /// </summary>
    private const byte NetworkNumber = 0;
    private const ushort ChannelPeriod = 8192;      // 4 Hz
    private const byte RfFrequency = 57;            // ANT+ Kanal 57 (2457 MHz)
    private const byte DeviceType = 17;             // ANT+ FE-C
    private const byte SearchTimeoutUnits = 4;      // 4 x 2,5 s = 10 s pro Durchgang
    private const int ExcludeListCapacity = 4;

    private readonly ANT_Device device;
    private ANT_Channel channel = null!;
    private bool finished;
    private readonly HashSet<ushort> foundDeviceNumbers = [];

    public FecScanRole(ANT_Device device)
    {
        this.device = device;
    }

    public void Start()
    {
        // Channel 3 is also claimed by HrScanRole, so only one of the two scan roles may be active
        // at a time.
        channel = device.getChannel(3);
        channel.channelResponse += Channel_channelResponse;

        // Extended messages carry the sender's channel ID. Without them, getDeviceIDfromExt throws
        // and no trainer can ever be reported.
        if (!device.enableRxExtendedMessages(true, 500))
        {
            Log.Warning("Kanal 3 (FE-C-Scan): Stick lehnt erweiterte Nachrichten ab - Geräte-Nummern nicht lesbar.");
        }

        Log.Information("Kanal 3 (FE-C-Scan): Liste ANT+ Trainer auf (Wildcard, erweiterte Nachrichten)...");
        ConfigureAndOpen();
    }

    private void ConfigureAndOpen()
    {
        channel.assignChannel(ChannelType.BASE_Slave_Receive_0x00, NetworkNumber, 500);
        // Device number 0 is a wildcard, so any FE-C trainer matches. Transmission type 0 is also
        // a wildcard.
        channel.setChannelID(0, false, DeviceType, 0, 500);
        channel.setChannelPeriod(ChannelPeriod, 500);
        channel.setChannelFreq(RfFrequency, 500);
        channel.setChannelSearchTimeout(SearchTimeoutUnits, 500);
        channel.openChannel(500);
    }

    /// <summary>
    /// The search timeout is checked first because it is the only event that ends a scan on its
    /// own.
    /// </summary>
    private void Channel_channelResponse(ANT_Response response)
    {
        // Suchzeit abgelaufen: das Ergebnis steht fest.
        if (response.responseID == (byte)ANTMessageID.RESPONSE_EVENT_0x40 &&
            response.getChannelEventCode() == ANTEventID.EVENT_RX_SEARCH_TIMEOUT_0x01)
        {
            FinishScan();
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
            Log.Warning("Kanal 3 (FE-C-Scan): Broadcast ohne Sender-ID empfangen (keine erweiterte Nachricht).");
            return;
        }

        ushort deviceNumber = sender.deviceNumber;
        // 0 ist der Sammelplatzhalter - kein FE-C-Trainer
        if (deviceNumber == 0 || !foundDeviceNumbers.Add(deviceNumber))
        {
            return;
        }

        byte transmissionType = sender.transmissionTypeID;
        DataOutputService.Send(new FecDeviceFoundMessage(deviceNumber, transmissionType));
        Log.Information("Kanal 3 (FE-C-Scan): Trainer gefunden, Geräte-Nummer {DeviceNumber}", deviceNumber);

        // When the fourth trainer is found, the scan ends instead of searching again, because
        // there is no further exclusion slot.
        if (foundDeviceNumbers.Count >= ExcludeListCapacity)
        {
            Log.Information("Kanal 3 (FE-C-Scan): Exclude-Liste voll ({Limit} Geräte), suche nicht weiter.", ExcludeListCapacity);
            FinishScan();
            return;
        }

        // The close, exclude and reopen calls run on a worker thread. They wait on the stick's
        // responses, which would otherwise be handled inside this response callback.
        _ = Task.Run(() => ExcludeAndSearchNext(deviceNumber, transmissionType));
    }

    /// <summary>
    /// Schließt den Trainer per Exclude-Liste aus und öffnet den Kanal für den
    /// nächsten Suchdurchgang des Sticks. Läuft auf einem Worker-Thread.
    /// </summary>
    private void ExcludeAndSearchNext(ushort deviceNumber, byte transmissionType)
    {
        try
        {
            channel.closeChannel(500);

            // Slots are filled in order of discovery. After the first trainer, Count is 1, so it
            // goes into slot 0; the fourth would go into slot 3.
            byte exclusionSlot = (byte)(foundDeviceNumbers.Count - 1);
            if (!channel.includeExcludeList_addChannel(deviceNumber, DeviceType, transmissionType, exclusionSlot, 500))
            {
                Log.Warning("Kanal 3 (FE-C-Scan): Gerät konnte nicht in die Exclude-Liste aufgenommen werden.");
            }

            // The list size equals the number of found trainers. Passing true makes the list
            // exclude those entries rather than include them.
            if (!channel.includeExcludeList_Configure((byte)foundDeviceNumbers.Count, true, 500))
            {
                Log.Warning("Kanal 3 (FE-C-Scan): Exclude-Liste konnte nicht konfiguriert werden.");
            }

            // Reopening starts a fresh search pass of SearchTimeoutUnits, so each new trainer
            // restarts the 10 s window.
            if (channel.openChannel(500))
            {
                Log.Information("Kanal 3 (FE-C-Scan): Suche nach weiteren Trainern...");
            }
            else
            {
                Log.Warning("Kanal 3 (FE-C-Scan): Kanal konnte für die nächste Suche nicht geöffnet werden.");
                FinishScan();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Kanal 3 (FE-C-Scan): Fehler beim Weitersuchen");
            FinishScan();
        }
    }

    /// <summary>
    /// The finished flag ensures FecScanFinished is sent at most once, whether the scan ends by
    /// timeout, by a full list, by an error or by Stop.
    /// </summary>
    private void FinishScan()
    {
        if (finished)
        {
            return;
        }

        finished = true;
        DataOutputService.Send(new FecScanFinishedMessage(foundDeviceNumbers.Count));
        Log.Information("Kanal 3 (FE-C-Scan): Suche beendet, {Count} Trainer gefunden.", foundDeviceNumbers.Count);
    }

    public void Stop()
    {
        // verhindert, dass nach dem Stoppen noch eine Abschlussmeldung gesendet wird
        if (!finished)
        {
            finished = true;
        }

        // Each cleanup call is wrapped on its own, so a failing close does not prevent the
        // unassign.
        try { channel?.closeChannel(500); } catch { }
        try { channel?.unassignChannel(500); } catch { }
    }
}
