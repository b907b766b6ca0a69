// Stand-in for the Windows Runtime's Windows.Storage.Streams buffer types: IBuffer, and DataReader
// and DataWriter, which decode and encode bytes over it in the byte order the reader is given.
using System.Buffers.Binary;

namespace Windows.Storage.Streams;

public interface IBuffer
{
    uint Length { get; }
}

internal sealed class ByteBuffer(byte[] bytes) : IBuffer
{
    public byte[] Bytes => bytes;

    public uint Length => (uint)bytes.Length;
}

public enum ByteOrder
{
    LittleEndian,
    BigEndian,
}

public sealed class DataReader : IDisposable
{
    private readonly byte[] bytes;
    private int position;

    private DataReader(byte[] bytes) => this.bytes = bytes;

    public static DataReader FromBuffer(IBuffer buffer) =>
        new(buffer is ByteBuffer own ? own.Bytes : throw new ArgumentException("Only buffers of this radio can be read.", nameof(buffer)));

    /// <summary>Big-endian until set, as in the Windows Runtime.</summary>
    public ByteOrder ByteOrder { get; set; } = ByteOrder.BigEndian;

    public uint UnconsumedBufferLength => (uint)(bytes.Length - position);

    public byte ReadByte() => Take(1)[0];

    public ushort ReadUInt16() => ByteOrder == ByteOrder.LittleEndian
        ? BinaryPrimitives.ReadUInt16LittleEndian(Take(2))
        : BinaryPrimitives.ReadUInt16BigEndian(Take(2));

    public short ReadInt16() => (short)ReadUInt16();

    public void ReadBytes(byte[] value) => Take(value.Length).CopyTo(value);

    private ReadOnlySpan<byte> Take(int count)
    {
        if (count > bytes.Length - position)
        {
            throw new InvalidOperationException($"The buffer holds {bytes.Length - position} unread bytes, {count} were asked for.");
        }

        position += count;
        return bytes.AsSpan(position - count, count);
    }

    public void Dispose()
    {
    }
}

public sealed class DataWriter
{
    private readonly List<byte> bytes = [];

    public void WriteBytes(byte[] value) => bytes.AddRange(value);

    /// <summary>Hands over what was written; the writer starts empty again.</summary>
    public IBuffer DetachBuffer()
    {
        var buffer = new ByteBuffer([.. bytes]);
        bytes.Clear();
        return buffer;
    }
}
