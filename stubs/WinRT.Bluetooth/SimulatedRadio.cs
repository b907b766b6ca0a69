// The simulated radio behind this Windows Runtime Bluetooth stand-in: the peripherals in range, and
// what every peripheral shares: its GATT table, its subscribed clients, and one report timer while
// anyone listens. Notifications and indications reach the clients in order on one pool thread at a
// time, as over one radio link. A peripheral whose name is a line of the file that the environment
// variable BLE_STUB_OUT_OF_RANGE names is out of range: it neither advertises nor answers, and its
// links drop, as when a trainer is switched off or carried away.
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Windows.Devices.Bluetooth;

[Flags]
internal enum GattProperty
{
    Read = 1,
    Write = 2,
    Notify = 4,
    Indicate = 8,
}

internal static class SimulatedRadio
{
    public static readonly SimulatedPeripheral[] Peripherals = [new FtmsTrainer(), new HeartRateMonitor(), new TacxFecTrainer()];

    /// <summary>A 16-bit assigned number in the Bluetooth base UUID.</summary>
    public static Guid AssignedNumber(ushort number) => new(number, 0, 0x1000, 0x80, 0, 0, 0x80, 0x5F, 0x9B, 0x34, 0xFB);
}

internal abstract class SimulatedPeripheral(ulong address, BluetoothAddressType addressType, string name, Guid serviceUuid, TimeSpan reportInterval)
{
    /// <summary>The simulated rider's gear (50/17) and wheel circumference, for speed from cadence.</summary>
    private const double MetresPerCrankTurn = 50.0 / 17 * 2.096;

    protected readonly object StateLock = new();
    private readonly List<GattCharacteristic> subscribers = [];
    private Task delivery = Task.CompletedTask;
    private Timer? reporting;
    private int links;

    /// <summary>Counts the dropped links; a handle linked before the last drop stays disconnected.</summary>
    public int LinkGeneration { get; private set; }

    public bool InRange => Environment.GetEnvironmentVariable("BLE_STUB_OUT_OF_RANGE") is not { Length: > 0 } file
        || !File.Exists(file) || !File.ReadLines(file).Contains(name);

    public ulong Address => address;

    public BluetoothAddressType AddressType => addressType;

    public string Name => name;

    public Guid ServiceUuid => serviceUuid;

    public abstract IReadOnlyDictionary<Guid, GattProperty> Characteristics { get; }

    /// <summary>The value of a readable characteristic, or null.</summary>
    public virtual byte[]? Read(Guid uuid) => null;

    /// <summary>A write of the client that the handle stands for.</summary>
    public virtual GattCommunicationStatus Write(Guid uuid, byte[] value, BluetoothLEDevice client) => GattCommunicationStatus.ProtocolError;

    /// <summary>One round of the notifications this peripheral sends by itself.</summary>
    protected abstract void Report();

    /// <summary>The last client went away: forget what it set.</summary>
    protected abstract void Reset();

    public void Connect()
    {
        lock (StateLock)
        {
            links++;
        }
    }

    public void Disconnect()
    {
        lock (StateLock)
        {
            if (--links == 0)
            {
                Reset();
            }
        }
    }

    public void Subscribe(GattCharacteristic characteristic)
    {
        lock (StateLock)
        {
            if (!subscribers.Contains(characteristic))
            {
                subscribers.Add(characteristic);
            }

            reporting ??= new Timer(_ => { if (!DroppedOutOfRange()) Report(); }, null, TimeSpan.Zero, reportInterval);
        }
    }

    /// <summary>Out of range, every link drops: no more notifications, and what the clients set is forgotten.</summary>
    public bool DroppedOutOfRange()
    {
        if (InRange)
        {
            return false;
        }

        lock (StateLock)
        {
            if (links > 0 || subscribers.Count > 0)
            {
                subscribers.Clear();
                reporting?.Dispose();
                reporting = null;
                links = 0;
                LinkGeneration++;
                Reset();
            }
        }

        return true;
    }

    public void Unsubscribe(GattCharacteristic characteristic)
    {
        lock (StateLock)
        {
            if (subscribers.Remove(characteristic) && subscribers.Count == 0)
            {
                reporting?.Dispose();
                reporting = null;
            }
        }
    }

    protected bool IsSubscribed(Guid uuid, BluetoothLEDevice client)
    {
        lock (StateLock)
        {
            return subscribers.Any(c => c.Uuid == uuid && c.Device == client);
        }
    }

    /// <summary>Sends a value to every client that subscribed to the characteristic, or to the one given.</summary>
    protected void Notify(Guid uuid, byte[] value, BluetoothLEDevice? client = null)
    {
        lock (StateLock)
        {
            var targets = subscribers.Where(c => c.Uuid == uuid && (client is null || c.Device == client)).ToArray();
            if (targets.Length > 0)
            {
                delivery = delivery.ContinueWith(_ => Array.ForEach(targets, c => c.Deliver(value)), TaskScheduler.Default);
            }
        }
    }

    protected static double SpeedMetresPerSecond(int cadenceRpm) => cadenceRpm / 60.0 * MetresPerCrankTurn;

    protected static byte[] Le16(int value) => [(byte)value, (byte)(value >> 8)];

    protected static byte[] Le32(uint value) => [(byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24)];
}
