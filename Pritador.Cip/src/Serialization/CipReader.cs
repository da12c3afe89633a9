using System.Buffers.Binary;
using System.Collections.Immutable;

namespace Pritador.Cip.Serialization;

/// <summary>
/// Reads CIP / EtherNet/IP data (little-endian) from a span, front to back. Reading past the end
/// throws <see cref="InvalidDataException"/>, so a short request fails instead of reading garbage.
/// </summary>
public ref struct CipReader
{
    public delegate T ReadItem<T>(ref CipReader reader);

    private ReadOnlySpan<byte> _buffer;

    public CipReader(ReadOnlySpan<byte> buffer)
    {
        _buffer = buffer;
    }

    /// <summary>The bytes not read yet.</summary>
    public ReadOnlySpan<byte> Remaining => _buffer;

    public byte ReadUInt8() => ReadBytes(1)[0];

    public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16LittleEndian(ReadBytes(2));

    public uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(ReadBytes(4));

    public ulong ReadUInt64() => BinaryPrimitives.ReadUInt64LittleEndian(ReadBytes(8));

    public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(ReadBytes(4));

    public ReadOnlySpan<byte> ReadBytes(int count)
    {
        if (count < 0 || count > _buffer.Length)
            throw new InvalidDataException($"CIP data too short: {count} byte(s) wanted, {_buffer.Length} left");

        var bytes = _buffer[..count];
        _buffer = _buffer[count..];
        return bytes;
    }

    /// <summary>
    /// Reads a common packet format item list: a UInt16 item count, then per item a UInt16 type id,
    /// a UInt16 length and the body, which <paramref name="read"/> decodes from a reader bounded to it.
    /// </summary>
    public ImmutableArray<T> ReadArray<T>(ReadItem<T> read)
    {
        var count = ReadUInt16();
        var items = ImmutableArray.CreateBuilder<T>(count);

        for (var i = 0; i < count; i++)
        {
            ReadUInt16(); // item type id
            var length = ReadUInt16();
            var body = new CipReader(ReadBytes(length));
            items.Add(read(ref body));
        }

        return items.MoveToImmutable();
    }
}
