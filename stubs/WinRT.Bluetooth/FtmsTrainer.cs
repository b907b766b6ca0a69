// Simulated FTMS indoor bike behind the Windows Runtime Bluetooth stand-in (Fitness Machine Service
// 0x1826): it serves its features and supported power range for reading, answers the control point
// with an indication (response code 0x80, request opcode, result) and notifies Indoor Bike Data once
// a second, where the power is the target power it was given while a session runs. Control belongs to
// the client that asked for it last, as on trainers that serve several apps; the client it was
// taken from gets Control Not Permitted until it asks again.
using System.Buffers.Binary;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using static Windows.Devices.Bluetooth.SimulatedRadio;

namespace Windows.Devices.Bluetooth;

internal sealed class FtmsTrainer() : SimulatedPeripheral(0x00_12_4B_A9_33_10, BluetoothAddressType.Public, "SIM FTMS Bike", AssignedNumber(0x1826), TimeSpan.FromSeconds(1))
{
    private static readonly Guid Feature = AssignedNumber(0x2ACC);
    private static readonly Guid IndoorBikeData = AssignedNumber(0x2AD2);
    private static readonly Guid SupportedPowerRange = AssignedNumber(0x2AD8);
    private static readonly Guid ControlPoint = AssignedNumber(0x2AD9);

    /// <summary>Fitness machine features: cadence (bit 1) and power measurement (bit 14).</summary>
    private const uint MachineFeatures = 1u << 1 | 1u << 14;

    /// <summary>Target setting features: power target setting (bit 3).</summary>
    private const uint TargetSettingFeatures = 1u << 3;

    private const short MinPower = 0;
    private const short MaxPower = 2000;
    private const ushort PowerIncrement = 1;
    private const int CadenceRpm = 90;

    /// <summary>Indoor Bike Data flags: bit 0 clear (speed present), cadence (bit 2), power (bit 6).</summary>
    private const ushort DataFlags = 1 << 2 | 1 << 6;

    private const byte RequestControl = 0x00;
    private const byte SetTargetPower = 0x05;
    private const byte StartOrResume = 0x07;
    private const byte StopOrPause = 0x08;
    private const byte ResponseCode = 0x80;
    private const byte Success = 0x01;
    private const byte OpCodeNotSupported = 0x02;
    private const byte InvalidParameter = 0x03;
    private const byte ControlNotPermitted = 0x05;

    private BluetoothLEDevice? controller;
    private bool running;
    private short targetPower;

    public override IReadOnlyDictionary<Guid, GattProperty> Characteristics { get; } = new Dictionary<Guid, GattProperty>
    {
        [Feature] = GattProperty.Read,
        [IndoorBikeData] = GattProperty.Notify,
        [SupportedPowerRange] = GattProperty.Read,
        [ControlPoint] = GattProperty.Write | GattProperty.Indicate,
    };

    public override byte[]? Read(Guid uuid) =>
        uuid == Feature ? [.. Le32(MachineFeatures), .. Le32(TargetSettingFeatures)]
        : uuid == SupportedPowerRange ? [.. Le16(MinPower), .. Le16(MaxPower), .. Le16(PowerIncrement)]
        : null;

    /// <summary>
    /// A control point write without indications switched on is refused, as the ATT error "Client
    /// Characteristic Configuration Descriptor Improperly Configured" does.
    /// </summary>
    public override GattCommunicationStatus Write(Guid uuid, byte[] value, BluetoothLEDevice client)
    {
        if (value.Length == 0 || !IsSubscribed(ControlPoint, client))
        {
            return GattCommunicationStatus.ProtocolError;
        }

        lock (StateLock)
        {
            Notify(ControlPoint, [ResponseCode, value[0], Execute(value, client)], client);
        }

        return GattCommunicationStatus.Success;
    }

    private byte Execute(byte[] request, BluetoothLEDevice client)
    {
        switch (request[0])
        {
            case RequestControl:
                controller = client;
                return Success;
            case SetTargetPower or StartOrResume or StopOrPause when controller != client:
                return ControlNotPermitted;
            case SetTargetPower when request.Length != 3:
                return InvalidParameter;
            case SetTargetPower:
                var watts = BinaryPrimitives.ReadInt16LittleEndian(request.AsSpan(1));
                if (watts is < MinPower or > MaxPower)
                {
                    return InvalidParameter;
                }

                targetPower = watts;
                return Success;
            case StartOrResume:
                running = true;
                return Success;
            case StopOrPause:
                // Parameter 1 stops, 2 pauses; both end the riding until the next start.
                if (request is not [_, 1 or 2])
                {
                    return InvalidParameter;
                }

                running = false;
                return Success;
            default:
                return OpCodeNotSupported;
        }
    }

    protected override void Report()
    {
        lock (StateLock)
        {
            var cadence = running ? CadenceRpm : 0;
            var speed = (int)Math.Round(SpeedMetresPerSecond(cadence) * 3.6 * 100);
            Notify(IndoorBikeData, [.. Le16(DataFlags), .. Le16(speed), .. Le16(cadence * 2), .. Le16(running ? targetPower : 0)]);
        }
    }

    /// <summary>Control ends with the connection.</summary>
    protected override void Reset()
    {
        controller = null;
        running = false;
        targetPower = 0;
    }
}
