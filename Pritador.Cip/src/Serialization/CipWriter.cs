using System.Buffers.Binary;
using System.Collections.Immutable;

namespace Pritador.Cip.Serialization;

/// <summary>
/// Writes CIP / EtherNet/IP data (little-endian) into a span, front to back.
/// </summary>
public ref struct CipWriter
{
    public delegate void WriteItem<T>(ref T item, ref CipWriter writer);

    private readonly Span<byte> _buffer;
    private int _position;

    public CipWriter(Span<byte> buffer)
    {
        _buffer = buffer;
        _position = 0;
    }

    /// <summary>The number of bytes written.</summary>
    public ushort Length => (ushort)_position;

    /// <summary>The bytes written.</summary>
    public Span<byte> Span => _buffer[.._position];

    /// <summary>
    /// A new, empty writer that starts <paramref name="count"/> bytes past this writer's position, so
    /// a body can be laid out before the header that precedes it is written.
    /// </summary>
    public CipWriter Offset(int count) => new(_buffer[(_position + count)..]);

    public void Seek(int position) => _position = position;

    public void WriteUInt8(byte value) => _buffer[_position++] = value;

    public void WriteUInt16(ushort value)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(_buffer[_position..], value);
        _position += 2;
    }

    public void WriteUInt32(uint value)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(_buffer[_position..], value);
        _position += 4;
    }

    public void WriteUInt64(ulong value)
    {
        BinaryPrimitives.WriteUInt64LittleEndian(_buffer[_position..], value);
        _position += 8;
    }

    /// <summary>
    /// Copies <paramref name="bytes"/> to the position; the source may overlap the destination, as
    /// when a body laid out through <see cref="Offset"/> is written back in place.
    /// </summary>
    public void WriteBytes(ReadOnlySpan<byte> bytes)
    {
        bytes.CopyTo(_buffer[_position..]);
        _position += bytes.Length;
    }

    /// <summary>
    /// Writes a common packet format item list: the item count, then per item the type id, its length
    /// (patched once the body is written) and the body.
    /// </summary>
    public void WriteArray<T>(ImmutableArray<T> items, ushort itemTypeId, WriteItem<T> write)
    {
        WriteUInt16((ushort)items.Length);

        foreach (var value in items)
        {
            var item = value;
            WriteUInt16(itemTypeId);

            var lengthAt = _position;
            WriteUInt16(0);

            write(ref item, ref this);

            BinaryPrimitives.WriteUInt16LittleEndian(_buffer[lengthAt..], (ushort)(_position - lengthAt - 2));
        }
    }
}
