// Stand-in for the Windows Runtime's Windows.Devices.Bluetooth.GenericAttributeProfile: the GATT
// client side (services, characteristics, reads, writes, notifications and indications) of a
// link to one peripheral of SimulatedRadio.
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

public enum GattCommunicationStatus
{
    Success,
    Unreachable,
    ProtocolError,
    AccessDenied,
}

public enum GattWriteOption
{
    WriteWithResponse,
    WriteWithoutResponse,
}

public enum GattClientCharacteristicConfigurationDescriptorValue
{
    None,
    Notify,
    Indicate,
}

public sealed class GattDeviceServicesResult
{
    internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
    {
        Status = status;
        Services = services;
    }

    public GattCommunicationStatus Status { get; }

    /// <summary>The ATT error code when Status is ProtocolError, otherwise null.</summary>
    public byte? ProtocolError => null;

    public IReadOnlyList<GattDeviceService> Services { get; }
}

public sealed class GattCharacteristicsResult
{
    internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics) => Characteristics = characteristics;

    /// <summary>
    /// Always Success in this stub, unlike the Windows Runtime, which reports how the lookup went,
    /// such as Unreachable.
    /// </summary>
    public GattCommunicationStatus Status => GattCommunicationStatus.Success;

    public IReadOnlyList<GattCharacteristic> Characteristics { get; }
}

public sealed class GattReadResult
{
    internal GattReadResult(GattCommunicationStatus status, IBuffer value)
    {
        Status = status;
        Value = value;
    }

    public GattCommunicationStatus Status { get; }

    /// <summary>The value read; empty when the read failed.</summary>
    public IBuffer Value { get; }
}

public sealed class GattValueChangedEventArgs
{
    internal GattValueChangedEventArgs(IBuffer characteristicValue) => CharacteristicValue = characteristicValue;

    public IBuffer CharacteristicValue { get; }
}

public sealed class GattDeviceService
{
    private readonly BluetoothLEDevice device;

    internal GattDeviceService(BluetoothLEDevice device, Guid uuid)
    {
        this.device = device;
        Uuid = uuid;
    }

    public Guid Uuid { get; }

    /// <summary>The characteristics handed out so far, one object per characteristic.</summary>
    internal List<GattCharacteristic> Opened { get; } = [];

    /// <summary>
    /// The cacheMode is ignored here, and reachability is not checked; in the Windows Runtime,
    /// Cached may answer from the stored table and Uncached asks the device.
    /// </summary>
    public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode)
    {
        device.ThrowIfDisposed();
        if (device.Peripheral.Characteristics.ContainsKey(characteristicUuid) && !Opened.Any(c => c.Uuid == characteristicUuid))
        {
            Opened.Add(new GattCharacteristic(device, characteristicUuid));
        }

        return AsyncOperation<GattCharacteristicsResult>.Completed(
            new GattCharacteristicsResult(Opened.Where(c => c.Uuid == characteristicUuid).ToList()));
    }
}

public sealed class GattCharacteristic
{
    private readonly BluetoothLEDevice device;

    internal GattCharacteristic(BluetoothLEDevice device, Guid uuid)
    {
        this.device = device;
        Uuid = uuid;
    }

    public Guid Uuid { get; }

    internal BluetoothLEDevice Device => device;

    public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;

    private GattProperty Properties => device.Peripheral.Characteristics[Uuid];

    public IAsyncOperation<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode)
    {
        device.ThrowIfDisposed();
        var reachable = device.Reachable;
        var value = reachable && Properties.HasFlag(GattProperty.Read) ? device.Peripheral.Read(Uuid) : null;
        return AsyncOperation<GattReadResult>.Completed(value is null
            ? new GattReadResult(reachable ? GattCommunicationStatus.ProtocolError : GattCommunicationStatus.Unreachable, new ByteBuffer([]))
            : new GattReadResult(GattCommunicationStatus.Success, new ByteBuffer(value)));
    }

    /// <summary>
    /// The writeOption is ignored. A write without response still waits for the peripheral's answer
    /// and returns it, where the Windows Runtime sends it unacknowledged.
    /// </summary>
    public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
    {
        device.ThrowIfDisposed();
        var bytes = new byte[value.Length];
        DataReader.FromBuffer(value).ReadBytes(bytes);
        return AsyncOperation<GattCommunicationStatus>.Completed(!device.Reachable ? GattCommunicationStatus.Unreachable
            : Properties.HasFlag(GattProperty.Write) ? device.Peripheral.Write(Uuid, bytes, device)
            : GattCommunicationStatus.ProtocolError);
    }

    /// <summary>Notify and Indicate are accepted only where the characteristic has that property.</summary>
    public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
        GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptor)
    {
        device.ThrowIfDisposed();
        var needed = clientCharacteristicConfigurationDescriptor switch
        {
            GattClientCharacteristicConfigurationDescriptorValue.Notify => GattProperty.Notify,
            GattClientCharacteristicConfigurationDescriptorValue.Indicate => GattProperty.Indicate,
            _ => (GattProperty)0,
        };
        if (!device.Reachable)
        {
            return AsyncOperation<GattCommunicationStatus>.Completed(GattCommunicationStatus.Unreachable);
        }

        if (!Properties.HasFlag(needed))
        {
            return AsyncOperation<GattCommunicationStatus>.Completed(GattCommunicationStatus.ProtocolError);
        }

        if (needed == 0)
        {
            device.Peripheral.Unsubscribe(this);
        }
        else
        {
            device.Peripheral.Subscribe(this);
        }

        return AsyncOperation<GattCommunicationStatus>.Completed(GattCommunicationStatus.Success);
    }

    internal void Deliver(byte[] value) => ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new ByteBuffer(value)));
}
