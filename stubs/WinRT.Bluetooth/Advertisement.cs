// Stand-in for the Windows Runtime's Windows.Devices.Bluetooth.Advertisement: a watcher that, while
// started, hears every peripheral of SimulatedRadio in range advertise ten times a second.
using Windows.Foundation;

namespace Windows.Devices.Bluetooth.Advertisement;

public enum BluetoothLEScanningMode
{
    Passive,
    Active,
}

public sealed class BluetoothLEAdvertisement
{
    internal BluetoothLEAdvertisement(string localName, IList<Guid> serviceUuids)
    {
        LocalName = localName;
        ServiceUuids = serviceUuids;
    }

    public string LocalName { get; }

    public IList<Guid> ServiceUuids { get; }
}

public sealed class BluetoothLEAdvertisementReceivedEventArgs
{
    internal BluetoothLEAdvertisementReceivedEventArgs(ulong address, BluetoothAddressType addressType, BluetoothLEAdvertisement advertisement)
    {
        BluetoothAddress = address;
        BluetoothAddressType = addressType;
        Advertisement = advertisement;
    }

    public ulong BluetoothAddress { get; }

    public BluetoothAddressType BluetoothAddressType { get; }

    public BluetoothLEAdvertisement Advertisement { get; }
}

public sealed class BluetoothLEAdvertisementWatcher
{
    private static readonly TimeSpan AdvertisingInterval = TimeSpan.FromMilliseconds(100);
    private readonly object sync = new();
    private Timer? timer;

    public BluetoothLEScanningMode ScanningMode { get; set; } = BluetoothLEScanningMode.Passive;

    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;

    public void Start()
    {
        lock (sync)
        {
            timer ??= new Timer(_ => Hear(), null, TimeSpan.Zero, AdvertisingInterval);
        }
    }

    public void Stop()
    {
        lock (sync)
        {
            timer?.Dispose();
            timer = null;
        }
    }

    /// <summary>
    /// The local name comes in the scan response, which only an active scan asks for; a passive
    /// scan hears the address and the service ids alone.
    /// </summary>
    private void Hear()
    {
        foreach (var peripheral in SimulatedRadio.Peripherals.Where(p => !p.DroppedOutOfRange()))
        {
            lock (sync)
            {
                if (timer is null)
                {
                    return;
                }
            }

            var name = ScanningMode == BluetoothLEScanningMode.Active ? peripheral.Name : "";
            Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(
                peripheral.Address, peripheral.AddressType, new BluetoothLEAdvertisement(name, [peripheral.ServiceUuid])));
        }
    }
}
