// Stand-in for the Garmin FIT SDK (Dynastream.Fit), which is not served as a package. A small FIT
// codec written from its callers: file header, definition and data messages, base types with their
// invalid values, and the CRC. Only the members that BrinoLin and Lauftagebuch call are here.
using System.Buffers.Binary;
using System.Text;

namespace Dynastream.Fit;

public enum ProtocolVersion : byte { V20 = 0x20 }

public class FitException(string message) : Exception(message);

public sealed class MesgEventArgs(Mesg mesg) : EventArgs
{
    public Mesg Mesg { get; } = mesg;
}

/// <summary>
/// FIT base types: the low five bits number the type, which fixes its size and invalid value.
/// </summary>
internal static class BaseType
{
    public const byte Enum = 0x00, UInt8 = 0x02, UInt16 = 0x84, SInt32 = 0x85, UInt32 = 0x86, String = 0x07, UInt32z = 0x8C;

    private static readonly byte[] Sizes = [1, 1, 1, 2, 2, 4, 4, 1, 4, 8, 1, 2, 4, 1, 8, 8, 8];

    public static int Size(byte type) => Sizes[type & 0x1F];

    public static bool IsSigned(byte type) => (type & 0x1F) is 0x01 or 0x03 or 0x05 or 0x0E;

    public static bool IsFloat(byte type) => (type & 0x1F) is 0x08 or 0x09;

    // The z types are invalid at 0, the signed ones at their largest value, all others at all ones.
    public static ulong Invalid(byte type)
    {
        var ones = Size(type) == 8 ? ulong.MaxValue : (1UL << (8 * Size(type))) - 1;
        return (type & 0x1F) is 0x0A or 0x0B or 0x0C or 0x10 ? 0 : IsSigned(type) ? ones >> 1 : ones;
    }

    // CRC-16 with the reflected polynomial 0xA001, over header and data records.
    public static ushort Crc(ReadOnlySpan<byte> bytes)
    {
        ushort crc = 0;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }

        return crc;
    }
}

/// <summary>
/// A FIT time stamp: seconds since 1989-12-31 00:00:00 UTC.
/// </summary>
public class DateTime
{
    private static readonly System.DateTime Epoch = new(1989, 12, 31, 0, 0, 0, DateTimeKind.Utc);
    private readonly uint _timeStamp;

    public DateTime(uint timeStamp) => _timeStamp = timeStamp;

    public DateTime(System.DateTime dateTime) => _timeStamp = (uint)(dateTime.ToUniversalTime() - Epoch).TotalSeconds;

    public uint GetTimeStamp() => _timeStamp;

    public System.DateTime GetDateTime() => Epoch.AddSeconds(_timeStamp);
}

/// <summary>
/// Writes messages into a FIT file; a definition message precedes each change of layout.
/// </summary>
public class Encode(ProtocolVersion version)
{
    private const ushort ProfileVersion = 2140;
    private readonly MemoryStream _data = new();
    private Stream? _stream;
    private byte[] _definition = [];

    public void Open(Stream stream) => _stream = stream;

    public void Write(IEnumerable<Mesg> mesgs)
    {
        foreach (var mesg in mesgs)
            Write(mesg);
    }

    public void Write(Mesg mesg)
    {
        var fields = mesg.Fields.Select(f => (Num: f.Key, f.Value.Type, Bytes: ToBytes(f.Value.Type, f.Value.Value))).ToList();
        // Local message type 0, little endian.
        var definition = new List<byte> { 0x40, 0, 0, (byte)mesg.Num, (byte)(mesg.Num >> 8), (byte)fields.Count };
        foreach (var field in fields)
            definition.AddRange([field.Num, (byte)field.Bytes.Length, field.Type]);

        if (!definition.SequenceEqual(_definition))
        {
            _definition = [.. definition];
            _data.Write(_definition);
        }

        _data.WriteByte(0);
        foreach (var field in fields)
            _data.Write(field.Bytes);
    }

    public void Close()
    {
        var stream = _stream ?? throw new FitException("Encode.Open was not called.");
        var file = new byte[14 + _data.Length + 2];
        file[0] = 14;
        file[1] = (byte)version;
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(2), ProfileVersion);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(4), (uint)_data.Length);
        ".FIT"u8.CopyTo(file.AsSpan(8));
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(12), BaseType.Crc(file.AsSpan(0, 12)));
        _data.ToArray().CopyTo(file, 14);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(file.Length - 2), BaseType.Crc(file.AsSpan(0, file.Length - 2)));
        stream.Write(file);
        stream.Flush();
    }

    private static byte[] ToBytes(byte type, object value)
    {
        if (value is string text)
            return [.. Encoding.UTF8.GetBytes(text), 0];

        var bytes = new byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(bytes, (long)value);
        return bytes[..BaseType.Size(type)];
    }
}

/// <summary>
/// Reads a FIT file and raises <see cref="MesgEvent"/> for each data message.
/// </summary>
public class Decode
{
    private sealed record Definition(ushort Num, bool BigEndian, (byte Num, byte Size, byte Type)[] Fields, int DeveloperBytes);

    public event EventHandler<MesgEventArgs>? MesgEvent;

    // The checks leave the stream where they found it.
    public bool IsFIT(Stream stream) => IsFIT(Peek(stream));

    public bool CheckIntegrity(Stream stream)
    {
        var file = Peek(stream);
        if (!IsFIT(file))
            return false;

        var end = file[0] + (long)BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(4));
        if (file.Length < end + 2)
            return false;

        // A 14 byte header may carry its own CRC; 0 means none was written.
        var headerCrc = file[0] >= 14 ? BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(12)) : 0;
        return (headerCrc == 0 || headerCrc == BaseType.Crc(file.AsSpan(0, 12)))
            && BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan((int)end)) == BaseType.Crc(file.AsSpan(0, (int)end));
    }

    public void Read(Stream stream)
    {
        var file = new MemoryStream();
        stream.CopyTo(file);
        try
        {
            Read(file.ToArray());
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException)
        {
            throw new FitException("The FIT file ends inside a message.");
        }
    }

    private void Read(byte[] file)
    {
        if (!IsFIT(file))
            throw new FitException("The file has no FIT header.");

        var pos = (int)file[0];
        var end = pos + (int)BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(4));
        var definitions = new Definition?[16];
        uint lastTimeStamp = 0;
        while (pos < end)
        {
            var header = file[pos++];
            if ((header & 0xC0) == 0x40)
            {
                var bigEndian = file[pos + 1] == 1;
                var num = bigEndian ? BinaryPrimitives.ReadUInt16BigEndian(file.AsSpan(pos + 2)) : BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(pos + 2));
                var fields = new (byte, byte, byte)[file[pos + 4]];
                pos += 5;
                for (var i = 0; i < fields.Length; i++, pos += 3)
                    fields[i] = (file[pos], file[pos + 1], file[pos + 2]);

                // Developer fields are skipped: only their sizes matter here.
                var developerBytes = 0;
                if ((header & 0x20) != 0)
                {
                    var count = file[pos++];
                    for (var i = 0; i < count; i++, pos += 3)
                        developerBytes += file[pos + 1];
                }

                definitions[header & 0x0F] = new Definition(num, bigEndian, fields, developerBytes);
                continue;
            }

            // A compressed time stamp header holds the local type in bits 5-6 and a 5 bit time offset.
            var compressed = (header & 0x80) != 0;
            var definition = definitions[compressed ? (header >> 5) & 0x03 : header & 0x0F]
                ?? throw new FitException("A data message has no definition.");
            var mesg = Create(definition.Num);
            foreach (var (fieldNum, size, type) in definition.Fields)
            {
                ReadField(mesg, fieldNum, type, file.AsSpan(pos, size), definition.BigEndian);
                pos += size;
            }

            pos += definition.DeveloperBytes;
            if (compressed)
            {
                lastTimeStamp += (uint)((header & 0x1F) - lastTimeStamp) & 0x1F;
                mesg.Fields[253] = (BaseType.UInt32, (long)lastTimeStamp);
            }
            else if (mesg.Fields.TryGetValue(253, out var timeStamp) && timeStamp.Value is long value)
            {
                lastTimeStamp = (uint)value;
            }

            MesgEvent?.Invoke(this, new MesgEventArgs(mesg));
        }
    }

    // Arrays and floating point fields are not needed by the callers and are left out.
    private static void ReadField(Mesg mesg, byte fieldNum, byte type, ReadOnlySpan<byte> bytes, bool bigEndian)
    {
        if ((type & 0x1F) == 0x07)
        {
            var text = Encoding.UTF8.GetString(bytes).Split('\0')[0];
            if (text.Length > 0)
                mesg.Fields[fieldNum] = (type, text);
            return;
        }

        var size = BaseType.Size(type);
        if (size != bytes.Length || BaseType.IsFloat(type))
            return;

        ulong raw = 0;
        for (var i = 0; i < size; i++)
            raw |= (ulong)bytes[bigEndian ? size - 1 - i : i] << (8 * i);

        if (raw == BaseType.Invalid(type))
            return;

        var shift = 64 - 8 * size;
        mesg.Fields[fieldNum] = (type, BaseType.IsSigned(type) ? (long)(raw << shift) >> shift : (long)raw);
    }

    private static Mesg Create(ushort num) => num switch
    {
        0 => new FileIdMesg(),
        18 => new SessionMesg(),
        19 => new LapMesg(),
        20 => new RecordMesg(),
        21 => new EventMesg(),
        26 => new WorkoutMesg(),
        27 => new WorkoutStepMesg(),
        34 => new ActivityMesg(),
        _ => new Mesg(num)
    };

    private static bool IsFIT(byte[] file) => file.Length >= 12 && file[0] >= 12 && file.AsSpan(8, 4).SequenceEqual(".FIT"u8);

    private static byte[] Peek(Stream stream)
    {
        var start = stream.Position;
        var file = new MemoryStream();
        stream.CopyTo(file);
        stream.Position = start;
        return file.ToArray();
    }
}

/// <summary>
/// Collects the decoded messages by kind.
/// </summary>
public class FitListener
{
    public FitMessages FitMessages { get; } = new();

    public void OnMesg(object? sender, MesgEventArgs e)
    {
        switch (e.Mesg)
        {
            case FileIdMesg m: FitMessages.FileIdMesgs.Add(m); break;
            case WorkoutMesg m: FitMessages.WorkoutMesgs.Add(m); break;
            case WorkoutStepMesg m: FitMessages.WorkoutStepMesgs.Add(m); break;
            case SessionMesg m: FitMessages.SessionMesgs.Add(m); break;
            case RecordMesg m: FitMessages.RecordMesgs.Add(m); break;
        }
    }
}

public class FitMessages
{
    public List<FileIdMesg> FileIdMesgs { get; } = [];
    public List<WorkoutMesg> WorkoutMesgs { get; } = [];
    public List<WorkoutStepMesg> WorkoutStepMesgs { get; } = [];
    public List<SessionMesg> SessionMesgs { get; } = [];
    public List<RecordMesg> RecordMesgs { get; } = [];
}
