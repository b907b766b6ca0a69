// Stand-in for the ANT+ devices in the range of the simulated ANT USB stick (devices, not had
// here): what a real FE-C trainer and a heart-rate strap put on the air, computed from their own
// clock. The trainer's power follows the target power it receives as page 0x31.
using System.Diagnostics;

namespace ANT_Managed_Library;

internal abstract class SimulatedAntDevice(ushort deviceNumber, byte deviceType, byte transmissionType)
{
    public ushort DeviceNumber { get; } = deviceNumber;
    public byte DeviceType { get; } = deviceType;
    public byte TransmissionType { get; } = transmissionType;
    public byte Frequency => 57;
    protected readonly Stopwatch Clock = Stopwatch.StartNew();
    protected readonly object Gate = new();

    public abstract byte[] NextPage();

    public virtual void Receive(byte[] data) { }
}

// FE-C trainer: alternates page 0x10 (general FE data) and page 0x19 (specific trainer data).
internal sealed class SimulatedFecTrainer(ushort deviceNumber) : SimulatedAntDevice(deviceNumber, 17, 5)
{
    private const byte EquipmentTypeTrainer = 25;
    private const byte StateInUse = 3 << 4;
    private const byte DistanceCapability = 0x04;
    private const byte NoHeartRate = 0xFF;
    private const int Cadence = 85;
    private const double RampWattsPerSecond = 50;

    private double power = 100, targetPower = 100, distanceMeters;
    private TimeSpan lastUpdate;
    private byte eventCount;
    private ushort accumulatedPower;
    private bool specificPageNext;

    public override byte[] NextPage()
    {
        lock (Gate)
        {
            var now = Clock.Elapsed;
            var seconds = (now - lastUpdate).TotalSeconds;
            lastUpdate = now;
            var step = RampWattsPerSecond * seconds;
            power += Math.Clamp(targetPower - power, -step, step);
            // Speed on the flat from the power: about 34 km/h at 250 W.
            var speed = Math.Cbrt(power / 0.3);
            distanceMeters += speed * seconds;

            specificPageNext = !specificPageNext;
            if (specificPageNext)
            {
                var speedRaw = (ushort)(speed * 1000);
                return [0x10, EquipmentTypeTrainer, (byte)(now.TotalSeconds * 4), (byte)distanceMeters,
                    (byte)speedRaw, (byte)(speedRaw >> 8), NoHeartRate, StateInUse | DistanceCapability];
            }

            var watts = (int)Math.Round(power);
            eventCount++;
            accumulatedPower += (ushort)watts;
            return [0x19, eventCount, Cadence, (byte)accumulatedPower, (byte)(accumulatedPower >> 8),
                (byte)watts, (byte)((watts >> 8) & 0x0F), StateInUse];
        }
    }

    public override void Receive(byte[] data)
    {
        // Page 0x31: target power in 0.25 W units in bytes 6-7.
        if (data.Length == 8 && data[0] == 0x31)
            lock (Gate) targetPower = (data[6] | data[7] << 8) / 4.0;
    }
}

// Heart-rate strap: page 4 (previous beat time), with the toggle bit flipping every fourth message.
internal sealed class SimulatedHeartRateStrap(ushort deviceNumber, int restingBpm) : SimulatedAntDevice(deviceNumber, 120, 1)
{
    private int messageCount;
    private byte beatCount;
    private ushort beatTime, previousBeatTime;
    private double nextBeatSeconds;

    public override byte[] NextPage()
    {
        lock (Gate)
        {
            var now = Clock.Elapsed.TotalSeconds;
            // The rate drifts a few beats around the strap's own value.
            var bpm = restingBpm + 3 * Math.Sin(now / 20);
            while (nextBeatSeconds <= now)
            {
                previousBeatTime = beatTime;
                beatTime = (ushort)(nextBeatSeconds * 1024);
                beatCount++;
                nextBeatSeconds += 60 / bpm;
            }

            var toggle = (byte)(messageCount++ / 4 % 2 << 7);
            return [(byte)(0x04 | toggle), 0xFF, (byte)previousBeatTime, (byte)(previousBeatTime >> 8),
                (byte)beatTime, (byte)(beatTime >> 8), beatCount, (byte)Math.Round(bpm)];
        }
    }
}
