// Stand-in for the ANT USB stick's driver library (a device, not served here): a simulated stick
// with eight channels and the ANT+ devices in its range (two FE-C trainers, five heart-rate
// straps, see SimulatedDevices.cs). Channel responses arrive on background threads, as the real
// driver's do. The simulated devices do not check the network key.
// ANT_STUB_NO_STICK (any value) makes the constructor fail as with no stick plugged in.
// ANT_STUB_TX_LOG names a file that gets one line per message the stick transmits: channel
// number, channel ID of the sender or the addressed device, payload in hex, so that a client can
// see what went on the air.
namespace ANT_Managed_Library;

public class ANT_Device : IDisposable
{
    private readonly ANT_Channel[] channels;

    public ANT_Device()
    {
        if (Environment.GetEnvironmentVariable("ANT_STUB_NO_STICK") is { Length: > 0 })
            throw new ANT_Exception("No ANT USB stick found (ANT_STUB_NO_STICK is set)");
        channels = Enumerable.Range(0, 8).Select(number => new ANT_Channel(this, (byte)number)).ToArray();
    }

    internal IReadOnlyList<SimulatedAntDevice> DevicesInRange { get; } =
    [
        new SimulatedFecTrainer(2345), new SimulatedFecTrainer(2346),
        new SimulatedHeartRateStrap(1001, 72), new SimulatedHeartRateStrap(1002, 96),
        new SimulatedHeartRateStrap(1003, 118), new SimulatedHeartRateStrap(1004, 134),
        new SimulatedHeartRateStrap(1005, 151),
    ];

    internal volatile bool ExtendedMessages;

    // The simulated stick raises no device-level responses.
    public event Action<ANT_Response>? deviceResponse { add { } remove { } }

    public bool setNetworkKey(byte netNumber, byte[] networkKey, uint responseWaitTime) =>
        netNumber < 8 && networkKey.Length == 8;

    public ANT_Channel getChannel(int num) => channels[num];

    public bool enableRxExtendedMessages(bool enable, uint responseWaitTime)
    {
        ExtendedMessages = enable;
        return true;
    }

    // Continuous scan mode runs on channel 0 and hears every device that its channel ID matches.
    public bool openRxScanMode(uint responseWaitTime) => channels[0].OpenScanMode();

    public void Dispose()
    {
        foreach (var channel in channels) channel.closeChannel(0);
    }
}
