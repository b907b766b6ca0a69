// Simulated Tacx trainer behind the Windows Runtime Bluetooth stand-in, speaking ANT+ FE-C over its
// Bluetooth service 6E40FEC1: every FE-C message is one ANT frame (sync 0xA4, length 9, message id,
// channel 5, an 8-byte page, XOR checksum). Frames written to FEC3 set target power (page 49) or
// basic resistance (page 48), which page 71 then acknowledges, or request a page (page 70); FEC2
// notifies General FE Data (page 16) and Specific Trainer Data (page 25) in turn, four a second.
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Windows.Devices.Bluetooth;

internal sealed class TacxFecTrainer() : SimulatedPeripheral(0xE1_6A_33_0C_45_9B, BluetoothAddressType.Random, "SIM Tacx Trainer", Service, TimeSpan.FromMilliseconds(250))
{
    private static readonly Guid Service = new("6e40fec1-b5a3-f393-e0a9-e50e24dcca9e");
    private static readonly Guid FromTrainer = new("6e40fec2-b5a3-f393-e0a9-e50e24dcca9e");
    private static readonly Guid ToTrainer = new("6e40fec3-b5a3-f393-e0a9-e50e24dcca9e");

    private const byte Sync = 0xA4;
    private const byte BroadcastData = 0x4E;
    private const byte AcknowledgedData = 0x4F;
    private const byte Channel = 5;

    private const byte GeneralFeData = 16;
    private const byte SpecificTrainerData = 25;
    private const byte BasicResistance = 48;
    private const byte TargetPower = 49;
    private const byte RequestDataPage = 70;
    private const byte CommandStatus = 71;

    private const byte EquipmentTypeTrainer = 25;
    private const byte FeStateInUse = 3;
    private const byte DistanceTraveledEnabled = 0x04;
    private const byte StatusPass = 0;
    private const byte StatusNotSupported = 2;
    private const int CadenceRpm = 90;

    /// <summary>At full basic resistance the rider's 90 rpm take 400 W, i.e. 2 W per 0.5 % step.</summary>
    private const int WattsPerResistanceStep = 2;

    private Session session = new();

    public override IReadOnlyDictionary<Guid, GattProperty> Characteristics { get; } = new Dictionary<Guid, GattProperty>
    {
        [FromTrainer] = GattProperty.Notify,
        [ToTrainer] = GattProperty.Write,
    };

    /// <summary>A frame that is cut short or fails its checksum is dropped, as the trainer would.</summary>
    public override GattCommunicationStatus Write(Guid uuid, byte[] value, BluetoothLEDevice client)
    {
        if (value is [Sync, 9, BroadcastData or AcknowledgedData, _, _, _, _, _, _, _, _, _, var checksum] && Checksum(value.AsSpan(0, 12)) == checksum)
        {
            lock (StateLock)
            {
                Receive(value.AsSpan(4, 8));
            }
        }

        return GattCommunicationStatus.Success;
    }

    private void Receive(ReadOnlySpan<byte> page)
    {
        switch (page[0])
        {
            case TargetPower:
                session.QuarterWatts = page[6] | page[7] << 8;
                session.TargetMode = true;
                Acknowledge(TargetPower, StatusPass, [0xFF, 0xFF, page[6], page[7]]);
                break;
            case BasicResistance:
                session.ResistanceSteps = Math.Min((int)page[7], 200);
                session.TargetMode = false;
                Acknowledge(BasicResistance, StatusPass, [0xFF, 0xFF, 0xFF, page[7]]);
                break;
            case 50 or 51 or 55:
                // Wind and track resistance and user configuration: this trainer offers no simulation mode.
                Acknowledge(page[0], StatusNotSupported, [0xFF, 0xFF, 0xFF, 0xFF]);
                break;
            case RequestDataPage when page[7] == 0x01 && page[6] is GeneralFeData or SpecificTrainerData or CommandStatus:
                // Byte 5: bits 0-6 how often to send the page (0 once), bit 7 send it acknowledged.
                for (var i = Math.Max(1, page[5] & 0x7F); i > 0; i--)
                {
                    session.Requested.Enqueue((page[6], (page[5] & 0x80) != 0));
                }

                break;
        }
    }

    private void Acknowledge(byte command, byte status, byte[] data)
    {
        session.LastCommand = command;
        session.Sequence++;
        session.Status = status;
        session.CommandData = data;
    }

    /// <summary>A requested page takes the next slot; otherwise pages 16 and 25 alternate.</summary>
    protected override void Report()
    {
        lock (StateLock)
        {
            var (number, acknowledged) = session.Requested.TryDequeue(out var requested)
                ? requested
                : (session.Reports % 2 == 0 ? GeneralFeData : SpecificTrainerData, false);
            session.Reports++;
            session.Metres += SpeedMetresPerSecond(CadenceRpm) / 4;
            Notify(FromTrainer, Frame(acknowledged ? AcknowledgedData : BroadcastData, Page(number)));
        }
    }

    private byte[] Page(byte number)
    {
        var power = Math.Min(session.TargetMode ? session.QuarterWatts / 4 : session.ResistanceSteps * WattsPerResistanceStep, 4094);
        var speed = (int)Math.Round(SpeedMetresPerSecond(CadenceRpm) * 1000);
        switch (number)
        {
            case GeneralFeData:
                // Elapsed time in 0.25 s and distance in metres, both rolling over at 256.
                return [GeneralFeData, EquipmentTypeTrainer, (byte)session.Reports, (byte)session.Metres,
                    .. Le16(speed), 0xFF, DistanceTraveledEnabled | FeStateInUse << 4];
            case SpecificTrainerData:
                session.EventCount++;
                session.AccumulatedPower += power;
                // Byte 6: power bits 8-11 below trainer status 0; byte 7: flags 0 (at target) below the FE state.
                return [SpecificTrainerData, session.EventCount, CadenceRpm, .. Le16(session.AccumulatedPower),
                    (byte)power, (byte)(power >> 8), FeStateInUse << 4];
            default:
                return [CommandStatus, session.LastCommand, session.Sequence, session.Status, .. session.CommandData];
        }
    }

    private static byte[] Frame(byte messageId, byte[] page)
    {
        byte[] frame = [Sync, 9, messageId, Channel, .. page, 0];
        frame[^1] = Checksum(frame.AsSpan(0, 12));
        return frame;
    }

    private static byte Checksum(ReadOnlySpan<byte> bytes)
    {
        byte checksum = 0;
        foreach (var b in bytes)
        {
            checksum ^= b;
        }

        return checksum;
    }

    protected override void Reset() => session = new Session();

    /// <summary>What one client set and was sent; 0xFF in the command status means nothing received yet.</summary>
    private sealed class Session
    {
        public bool TargetMode;
        public int QuarterWatts;
        public int ResistanceSteps;
        public byte LastCommand = 0xFF;
        public byte Sequence = 0xFF;
        public byte Status = 0xFF;
        public byte[] CommandData = [0xFF, 0xFF, 0xFF, 0xFF];
        public Queue<(byte Page, bool Acknowledged)> Requested = new();
        public int Reports;
        public double Metres;
        public byte EventCount;
        public int AccumulatedPower;
    }
}
