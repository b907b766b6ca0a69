// Stand-in for the Windows Runtime's Windows.Devices.Bluetooth and Windows.Devices.Radios: the
// adapter of a simulated radio (low energy, central role, switched on) and the devices in its range,
// which are the peripherals of SimulatedRadio.
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode
    {
        Cached,
        Uncached,
    }

    public enum BluetoothAddressType
    {
        Public,
        Random,
        Unspecified,
    }

    public enum BluetoothConnectionStatus
    {
        Disconnected,
        Connected,
    }

    public sealed class BluetoothAdapter
    {
        private BluetoothAdapter()
        {
        }

        public bool IsLowEnergySupported => true;

        public bool IsCentralRoleSupported => true;

        public static IAsyncOperation<BluetoothAdapter> GetDefaultAsync() => AsyncOperation<BluetoothAdapter>.Completed(new BluetoothAdapter());

        public IAsyncOperation<Radio> GetRadioAsync() => AsyncOperation<Radio>.Completed(new Radio());
    }

    /// <summary>
    /// A handle on one peripheral. The link comes up with the first service query and goes down
    /// when the handle is disposed or the peripheral goes out of range; the peripheral forgets its
    /// client once no handle is connected. A handle whose link dropped stays disconnected.
    /// </summary>
    public sealed class BluetoothLEDevice : IDisposable
    {
        private readonly List<GattDeviceService> services = [];
        private bool linked;
        private bool disposed;
        private int linkGeneration;

        private BluetoothLEDevice(SimulatedPeripheral peripheral) => Peripheral = peripheral;

        internal SimulatedPeripheral Peripheral { get; }

        public string Name => Peripheral.Name;

        public BluetoothConnectionStatus ConnectionStatus => linked && !disposed && Reachable
            ? BluetoothConnectionStatus.Connected
            : BluetoothConnectionStatus.Disconnected;

        public static IAsyncOperation<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong bluetoothAddress) =>
            FromBluetoothAddressAsync(bluetoothAddress, BluetoothAddressType.Unspecified);

        /// <summary>Null for an address no peripheral has, or for the other address type than its own.</summary>
        public static IAsyncOperation<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong bluetoothAddress, BluetoothAddressType bluetoothAddressType)
        {
            var peripheral = SimulatedRadio.Peripherals.FirstOrDefault(p => p.Address == bluetoothAddress
                && (bluetoothAddressType == BluetoothAddressType.Unspecified || bluetoothAddressType == p.AddressType));
            return AsyncOperation<BluetoothLEDevice?>.Completed(peripheral is null ? null : new BluetoothLEDevice(peripheral));
        }

        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode)
        {
            ThrowIfDisposed();
            if (!linked ? Peripheral.DroppedOutOfRange() : !Reachable)
            {
                return AsyncOperation<GattDeviceServicesResult>.Completed(new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, []));
            }

            if (!linked)
            {
                linked = true;
                linkGeneration = Peripheral.LinkGeneration;
                Peripheral.Connect();
            }

            if (serviceUuid == Peripheral.ServiceUuid && services.Count == 0)
            {
                services.Add(new GattDeviceService(this, serviceUuid));
            }

            return AsyncOperation<GattDeviceServicesResult>.Completed(
                new GattDeviceServicesResult(GattCommunicationStatus.Success, services.Where(s => s.Uuid == serviceUuid).ToList()));
        }

        internal void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(disposed, this);

        /// <summary>False once the peripheral is out of range or the link this handle had has dropped.</summary>
        internal bool Reachable => !Peripheral.DroppedOutOfRange() && (!linked || linkGeneration == Peripheral.LinkGeneration);

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            foreach (var characteristic in services.SelectMany(s => s.Opened))
            {
                Peripheral.Unsubscribe(characteristic);
            }

            if (linked && linkGeneration == Peripheral.LinkGeneration)
            {
                Peripheral.Disconnect();
            }
        }
    }
}

namespace Windows.Devices.Radios
{
    public enum RadioState
    {
        Unknown,
        On,
        Off,
        Disabled,
    }

    public sealed class Radio
    {
        internal Radio()
        {
        }

        public RadioState State => RadioState.On;
    }
}
