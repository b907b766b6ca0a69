// Stand-in for the Garmin FIT SDK: the messages, fields and enum values that the callers use, with
// field numbers, base types, scales and offsets as the public FIT profile defines them.
namespace Dynastream.Fit;

/// <summary>
/// One message: raw field values by field number (a long, or a string for string fields).
/// Physical value = raw / scale - offset.
/// </summary>
public class Mesg
{
    internal readonly Dictionary<byte, (byte Type, object Value)> Fields = [];

    internal Mesg(ushort num) => Num = num;

    internal ushort Num { get; }

    /// <summary>
    /// Each setter takes a non-nullable value, whereas the FIT SDK's setters take nullable ones, so
    /// a caller cannot clear a field by passing null.
    /// </summary>
    private protected void Set(byte field, byte type, double value, double scale = 1, double offset = 0) =>
        Fields[field] = (type, (long)Math.Round((value + offset) * scale));

    private protected long? Raw(byte field) => Fields.TryGetValue(field, out var f) && f.Value is long value ? value : null;

    private protected double? Get(byte field, double scale = 1, double offset = 0) => Raw(field) / scale - offset;

    private protected void SetTime(byte field, DateTime value) => Set(field, BaseType.UInt32, value.GetTimeStamp());

    private protected DateTime? GetTime(byte field) => Raw(field) is long value ? new DateTime((uint)value) : null;
}

public enum File : byte { Activity = 4, Workout = 5 }

public static class Manufacturer
{
    public const ushort Development = 255;
}

public enum Sport : byte { Running = 1, Cycling = 2, Walking = 11, Hiking = 17 }

public enum SubSport : byte { Generic = 0, IndoorCycling = 6 }

public enum Event : byte { Timer = 0, Session = 8, Lap = 9, Activity = 26 }

public enum EventType : byte { Start = 0, Stop = 1, StopAll = 4 }

public enum Activity : byte { Manual = 0 }

public enum LapTrigger : byte { SessionEnd = 7 }

public enum Intensity : byte { Active = 0 }

public enum WktStepDuration : byte { Time = 0, RepeatUntilStepsCmplt = 6 }

public enum WktStepTarget : byte { HeartRate = 1, Power = 4 }

public class FileIdMesg() : Mesg(0)
{
    public void SetType(File type) => Set(0, BaseType.Enum, (byte)type);
    public new File? GetType() => (File?)Raw(0);
    public void SetManufacturer(ushort manufacturer) => Set(1, BaseType.UInt16, manufacturer);
    public void SetProduct(ushort product) => Set(2, BaseType.UInt16, product);
    public void SetSerialNumber(uint serialNumber) => Set(3, BaseType.UInt32z, serialNumber);
    public void SetTimeCreated(DateTime timeCreated) => SetTime(4, timeCreated);
}

public class WorkoutMesg() : Mesg(26)
{
    public void SetSport(Sport sport) => Set(4, BaseType.Enum, (byte)sport);
    public void SetNumValidSteps(ushort numValidSteps) => Set(6, BaseType.UInt16, numValidSteps);
    public void SetWktName(string wktName) => Fields[8] = (BaseType.String, wktName);
    public string? GetWktNameAsString() => Fields.TryGetValue(8, out var f) ? f.Value as string : null;
}

/// <summary>
/// duration_value (2) is a time in ms for time steps and the first step's index for repeat steps;
/// target_value (4) is a zone, or the repeat count for repeat steps.
/// </summary>
public class WorkoutStepMesg() : Mesg(27)
{
    public void SetMessageIndex(ushort messageIndex) => Set(254, BaseType.UInt16, messageIndex);
    public ushort? GetMessageIndex() => (ushort?)Raw(254);
    public void SetDurationType(WktStepDuration durationType) => Set(1, BaseType.Enum, (byte)durationType);
    public WktStepDuration? GetDurationType() => (WktStepDuration?)Raw(1);
    public void SetDurationTime(float durationTime) => Set(2, BaseType.UInt32, durationTime, 1000);
    public float? GetDurationTime() => (float?)Get(2, 1000);
    public uint? GetDurationValue() => (uint?)Raw(2);
    public void SetTargetType(WktStepTarget targetType) => Set(3, BaseType.Enum, (byte)targetType);
    public WktStepTarget? GetTargetType() => (WktStepTarget?)Raw(3);
    public void SetTargetValue(uint targetValue) => Set(4, BaseType.UInt32, targetValue);
    public uint? GetTargetValue() => (uint?)Raw(4);
    public void SetCustomTargetValueLow(uint value) => Set(5, BaseType.UInt32, value);
    public uint? GetCustomTargetValueLow() => (uint?)Raw(5);
    public void SetCustomTargetValueHigh(uint value) => Set(6, BaseType.UInt32, value);
    public uint? GetCustomTargetValueHigh() => (uint?)Raw(6);
    public void SetIntensity(Intensity intensity) => Set(7, BaseType.Enum, (byte)intensity);
}

public class EventMesg() : Mesg(21)
{
    public void SetTimestamp(DateTime timestamp) => SetTime(253, timestamp);
    public void SetEvent(Event value) => Set(0, BaseType.Enum, (byte)value);
    public void SetEventType(EventType eventType) => Set(1, BaseType.Enum, (byte)eventType);
}

public class RecordMesg() : Mesg(20)
{
    public void SetTimestamp(DateTime timestamp) => SetTime(253, timestamp);
    public DateTime? GetTimestamp() => GetTime(253);
    public void SetPositionLat(int semicircles) => Set(0, BaseType.SInt32, semicircles);
    public int? GetPositionLat() => (int?)Raw(0);
    public void SetPositionLong(int semicircles) => Set(1, BaseType.SInt32, semicircles);
    public int? GetPositionLong() => (int?)Raw(1);
    public void SetAltitude(float meters) => Set(2, BaseType.UInt16, meters, 5, 500);
    public float? GetAltitude() => (float?)Get(2, 5, 500);
    public void SetHeartRate(byte bpm) => Set(3, BaseType.UInt8, bpm);
    public byte? GetHeartRate() => (byte?)Raw(3);
    public void SetCadence(byte rpm) => Set(4, BaseType.UInt8, rpm);
    public byte? GetCadence() => (byte?)Raw(4);
    public void SetDistance(float meters) => Set(5, BaseType.UInt32, meters, 100);
    public float? GetDistance() => (float?)Get(5, 100);
    public void SetSpeed(float metersPerSecond) => Set(6, BaseType.UInt16, metersPerSecond, 1000);
    public float? GetSpeed() => (float?)Get(6, 1000);
    public void SetPower(ushort watts) => Set(7, BaseType.UInt16, watts);
}

public class LapMesg() : Mesg(19)
{
    public void SetMessageIndex(ushort messageIndex) => Set(254, BaseType.UInt16, messageIndex);
    public void SetTimestamp(DateTime timestamp) => SetTime(253, timestamp);
    public void SetEvent(Event value) => Set(0, BaseType.Enum, (byte)value);
    public void SetEventType(EventType eventType) => Set(1, BaseType.Enum, (byte)eventType);
    public void SetStartTime(DateTime startTime) => SetTime(2, startTime);
    public void SetTotalElapsedTime(float seconds) => Set(7, BaseType.UInt32, seconds, 1000);
    public void SetTotalTimerTime(float seconds) => Set(8, BaseType.UInt32, seconds, 1000);
    public void SetTotalDistance(float meters) => Set(9, BaseType.UInt32, meters, 100);
    public void SetTotalCalories(ushort kcal) => Set(11, BaseType.UInt16, kcal);
    public void SetAvgSpeed(float metersPerSecond) => Set(13, BaseType.UInt16, metersPerSecond, 1000);
    public void SetMaxSpeed(float metersPerSecond) => Set(14, BaseType.UInt16, metersPerSecond, 1000);
    public void SetAvgHeartRate(byte bpm) => Set(15, BaseType.UInt8, bpm);
    public void SetMaxHeartRate(byte bpm) => Set(16, BaseType.UInt8, bpm);
    public void SetAvgCadence(byte rpm) => Set(17, BaseType.UInt8, rpm);
    public void SetMaxCadence(byte rpm) => Set(18, BaseType.UInt8, rpm);
    public void SetAvgPower(ushort watts) => Set(19, BaseType.UInt16, watts);
    public void SetMaxPower(ushort watts) => Set(20, BaseType.UInt16, watts);
    public void SetLapTrigger(LapTrigger lapTrigger) => Set(24, BaseType.Enum, (byte)lapTrigger);
    public void SetSport(Sport sport) => Set(25, BaseType.Enum, (byte)sport);
    public void SetSubSport(SubSport subSport) => Set(39, BaseType.Enum, (byte)subSport);
}

public class SessionMesg() : Mesg(18)
{
    public void SetMessageIndex(ushort messageIndex) => Set(254, BaseType.UInt16, messageIndex);
    public void SetTimestamp(DateTime timestamp) => SetTime(253, timestamp);
    public DateTime? GetTimestamp() => GetTime(253);
    public void SetEvent(Event value) => Set(0, BaseType.Enum, (byte)value);
    public void SetEventType(EventType eventType) => Set(1, BaseType.Enum, (byte)eventType);
    public void SetStartTime(DateTime startTime) => SetTime(2, startTime);
    public DateTime? GetStartTime() => GetTime(2);
    public void SetSport(Sport sport) => Set(5, BaseType.Enum, (byte)sport);
    public Sport? GetSport() => (Sport?)Raw(5);
    public void SetSubSport(SubSport subSport) => Set(6, BaseType.Enum, (byte)subSport);
    public void SetTotalElapsedTime(float seconds) => Set(7, BaseType.UInt32, seconds, 1000);
    public float? GetTotalElapsedTime() => (float?)Get(7, 1000);
    public void SetTotalTimerTime(float seconds) => Set(8, BaseType.UInt32, seconds, 1000);
    public float? GetTotalTimerTime() => (float?)Get(8, 1000);
    public void SetTotalDistance(float meters) => Set(9, BaseType.UInt32, meters, 100);
    public float? GetTotalDistance() => (float?)Get(9, 100);
    public void SetTotalCalories(ushort kcal) => Set(11, BaseType.UInt16, kcal);
    public void SetAvgSpeed(float metersPerSecond) => Set(14, BaseType.UInt16, metersPerSecond, 1000);
    public void SetMaxSpeed(float metersPerSecond) => Set(15, BaseType.UInt16, metersPerSecond, 1000);
    public void SetAvgHeartRate(byte bpm) => Set(16, BaseType.UInt8, bpm);
    public byte? GetAvgHeartRate() => (byte?)Raw(16);
    public void SetMaxHeartRate(byte bpm) => Set(17, BaseType.UInt8, bpm);
    public byte? GetMaxHeartRate() => (byte?)Raw(17);
    public void SetAvgCadence(byte rpm) => Set(18, BaseType.UInt8, rpm);
    public byte? GetAvgCadence() => (byte?)Raw(18);
    public void SetMaxCadence(byte rpm) => Set(19, BaseType.UInt8, rpm);
    public void SetAvgPower(ushort watts) => Set(20, BaseType.UInt16, watts);
    public void SetMaxPower(ushort watts) => Set(21, BaseType.UInt16, watts);
    public void SetFirstLapIndex(ushort firstLapIndex) => Set(25, BaseType.UInt16, firstLapIndex);
    public void SetNumLaps(ushort numLaps) => Set(26, BaseType.UInt16, numLaps);
}

public class ActivityMesg() : Mesg(34)
{
    public void SetTimestamp(DateTime timestamp) => SetTime(253, timestamp);
    public void SetTotalTimerTime(float seconds) => Set(0, BaseType.UInt32, seconds, 1000);
    public void SetNumSessions(ushort numSessions) => Set(1, BaseType.UInt16, numSessions);
    public void SetType(Activity type) => Set(2, BaseType.Enum, (byte)type);
    public void SetEvent(Event value) => Set(3, BaseType.Enum, (byte)value);
    public void SetEventType(EventType eventType) => Set(4, BaseType.Enum, (byte)eventType);
}
