// Stand-in for the ANT USB stick's driver library (a device, not served here): one channel of the
// simulated stick. A master channel puts its data on the air; a slave channel searches for the
// first device in range that its channel ID, frequency and include/exclude list allow, reports a
// search time-out when none is found in time, and else receives that device's pages at the
// channel period. Acknowledged data goes to the tracked device.
using static ANT_Managed_Library.ANT_ReferenceLibrary;

namespace ANT_Managed_Library;

public class ANT_Channel
{
    private const int ListCapacity = 4;
    private const byte InfiniteSearch = 255;
    private static readonly TimeSpan ScanModeInterval = TimeSpan.FromMilliseconds(250);
    private static readonly string? TxLog = Environment.GetEnvironmentVariable("ANT_STUB_TX_LOG");
    private static readonly object TxLogGate = new();

    private readonly ANT_Device device;
    private readonly byte number;
    private readonly object gate = new();
    private bool assigned, master, open;
    private ushort deviceNumber;
    private byte deviceType, transmissionType;
    private ushort period = 8192;
    private byte frequency = 66;
    private byte searchTimeout = 10;
    private readonly (ushort DeviceNumber, byte DeviceType, byte TransmissionType)[] list = new (ushort, byte, byte)[ListCapacity];
    private byte listSize;
    private bool exclude;
    private CancellationTokenSource? radio;
    private volatile SimulatedAntDevice? tracked;

    internal ANT_Channel(ANT_Device device, byte number)
    {
        this.device = device;
        this.number = number;
    }

    public event Action<ANT_Response>? channelResponse;

    public bool assignChannel(ChannelType channelType, byte networkNumber, uint responseWaitTime) =>
        assignChannelExt(channelType, networkNumber, default, responseWaitTime);

    /// <summary>
    /// Every call here answers at once, ignores responseWaitTime and ignores the extended
    /// assignment. The real library sends each command to the stick and waits up to
    /// responseWaitTime for its response.
    /// </summary>
    public bool assignChannelExt(ChannelType channelType, byte networkNumber, ChannelTypeExtended extended, uint responseWaitTime)
    {
        lock (gate)
        {
            if (open) return false;
            assigned = true;
            master = channelType == ChannelType.BASE_Master_Transmit_0x10;
            return true;
        }
    }

    public bool unassignChannel(uint responseWaitTime)
    {
        lock (gate)
        {
            if (open || !assigned) return false;
            assigned = false;
            return true;
        }
    }

    /// <summary>
    /// pairingEnabled is ignored here, unlike the real library, which passes it on to the stick
    /// with the channel ID.
    /// </summary>
    public bool setChannelID(ushort deviceNumber, bool pairingEnabled, byte deviceTypeID, byte transmissionTypeID, uint responseWaitTime)
    {
        lock (gate) (this.deviceNumber, deviceType, transmissionType) = (deviceNumber, deviceTypeID, transmissionTypeID);
        return true;
    }

    public bool setChannelPeriod(ushort messagePeriod, uint responseWaitTime)
    {
        period = messagePeriod;
        return true;
    }

    public bool setChannelFreq(byte rfFrequency, uint responseWaitTime)
    {
        frequency = rfFrequency;
        return true;
    }

    // In 2.5 s units; 255 searches without end.
    public bool setChannelSearchTimeout(byte searchTimeout, uint responseWaitTime)
    {
        this.searchTimeout = searchTimeout;
        return true;
    }

    // The simulated search has a single priority; its length is the one set above.
    public bool setLowPrioritySearchTimeout(byte searchTimeout, uint responseWaitTime) => true;

    public bool includeExcludeList_addChannel(ushort deviceNumber, byte deviceTypeID, byte transmissionTypeID, byte listIndex, uint responseWaitTime)
    {
        if (listIndex >= ListCapacity) return false;
        lock (gate) list[listIndex] = (deviceNumber, deviceTypeID, transmissionTypeID);
        return true;
    }

    public bool includeExcludeList_Configure(byte listSize, bool isExclusionList, uint responseWaitTime)
    {
        if (listSize > ListCapacity) return false;
        lock (gate) (this.listSize, exclude) = (listSize, isExclusionList);
        return true;
    }

    public bool openChannel(uint responseWaitTime) => Open(master ? null : Search);

    internal bool OpenScanMode() => !master && Open(Scan);

    public bool closeChannel(uint responseWaitTime)
    {
        lock (gate)
        {
            if (!open) return false;
            open = false;
            radio?.Cancel();
            tracked = null;
            return true;
        }
    }

    public bool sendBroadcastData(byte[] data) => Transmit(data);

    public bool sendAcknowledgedData(byte[] data, uint responseWaitTime) => Transmit(data);

    private bool Open(Action<CancellationToken>? run)
    {
        lock (gate)
        {
            if (!assigned || open) return false;
            open = true;
            if (run is null) return true;
            var source = radio = new CancellationTokenSource();
            new Thread(() => run(source.Token)) { IsBackground = true }.Start();
            return true;
        }
    }

    // A master's data goes on the air; a slave's goes to the device it tracks.
    private bool Transmit(byte[] data)
    {
        var target = tracked;
        if (!open || (!master && target is null)) return false;
        target?.Receive(data);
        if (TxLog is not null)
        {
            var id = target is null ? $"{deviceNumber}/{deviceType}/{transmissionType}" : $"{target.DeviceNumber}/{target.DeviceType}/{target.TransmissionType}";
            lock (TxLogGate) File.AppendAllText(TxLog, $"{number} {id} {Convert.ToHexString(data)}\n");
        }
        return true;
    }

    private void Search(CancellationToken token)
    {
        var interval = TimeSpan.FromSeconds(period / 32768.0);
        var searchEnd = searchTimeout == InfiniteSearch ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(searchTimeout * 2.5);
        SimulatedAntDevice? found;
        while ((found = device.DevicesInRange.FirstOrDefault(Matches)) is null)
        {
            if (DateTime.UtcNow >= searchEnd)
            {
                lock (gate)
                {
                    if (token.IsCancellationRequested) return;
                    open = false;
                }
                // The channel closes here with only the search time-out event. On a real stick, an
                // EVENT_CHANNEL_CLOSED event follows it.
                Respond(new ANT_Response(ANTMessageID.RESPONSE_EVENT_0x40, [number, 1, (byte)ANTEventID.EVENT_RX_SEARCH_TIMEOUT_0x01]));
                return;
            }
            if (token.WaitHandle.WaitOne(interval)) return;
        }

        lock (gate)
        {
            if (token.IsCancellationRequested) return;
            tracked = found;
        }
        while (!token.WaitHandle.WaitOne(interval)) Respond(Broadcast(found));
    }

    private void Scan(CancellationToken token)
    {
        while (!token.WaitHandle.WaitOne(ScanModeInterval))
            foreach (var sender in device.DevicesInRange.Where(Matches)) Respond(Broadcast(sender));
    }

    private bool Matches(SimulatedAntDevice candidate)
    {
        lock (gate)
        {
            if (candidate.Frequency != frequency
                || deviceNumber != 0 && deviceNumber != candidate.DeviceNumber
                || deviceType != 0 && deviceType != candidate.DeviceType
                || transmissionType != 0 && transmissionType != candidate.TransmissionType) return false;
            var listed = list.Take(listSize).Contains((candidate.DeviceNumber, candidate.DeviceType, candidate.TransmissionType));
            return listSize == 0 || listed != exclude;
        }
    }

    private ANT_Response Broadcast(SimulatedAntDevice sender)
    {
        byte[] message = [number, .. sender.NextPage()];
        if (device.ExtendedMessages)
            message = [.. message, 0x80, (byte)sender.DeviceNumber, (byte)(sender.DeviceNumber >> 8), sender.DeviceType, sender.TransmissionType];
        return new ANT_Response(ANTMessageID.BROADCAST_DATA_0x4E, message);
    }

    private void Respond(ANT_Response response) => channelResponse?.Invoke(response);
}
