/*
 * Encodes and decodes the item bodies of ListIdentity and ListServices replies through CipWriter
 * and CipReader. Each Deserialize reads fields in exactly the order its Serialize writes them, so
 * a change to one must be matched in the other. The socket fields are byte-swapped both ways
 * because the writer and reader are little-endian. A body too short for its fields throws
 * InvalidDataException from CipReader.
 */
using System.Buffers.Binary;
using System.Text;

namespace Pritador.Cip.Serialization;

/// <summary>
/// Serialize/Deserialize of the item bodies of <see cref="CipIdentity"/> (ListIdentity) and
/// <see cref="CipService"/> (ListServices), which the generated serializer calls per item.
/// </summary>
public static class CipSerializerExtensions
{
    /// <summary>
    /// Fixed width of the ListServices name field; longer names are cut to 16 characters and then
    /// carry no terminating NUL.
    /// </summary>
    private const int ServiceNameLength = 16;

    public static void Serialize(this ref CipIdentity value, ref CipWriter writer)
    {
        writer.WriteUInt16(value.EncapsulationProtocolVersion);

        // The socket address is sent in network (big-endian) order, padded by 8 zero bytes.
        writer.WriteUInt16(BinaryPrimitives.ReverseEndianness(value.SocketFamily));
        writer.WriteUInt16(BinaryPrimitives.ReverseEndianness(value.SocketPort));
        writer.WriteUInt32(BinaryPrimitives.ReverseEndianness(value.SocketAddress));
        writer.WriteUInt64(0);

        writer.WriteUInt16(value.VendorId);
        writer.WriteUInt16(value.DeviceType);
        writer.WriteUInt16(value.ProductCode);
        writer.WriteUInt8(value.RevisionMajor);
        writer.WriteUInt8(value.RevisionMinor);
        writer.WriteUInt16(value.Status);
        writer.WriteUInt32(value.SerialNumber);

        // SHORT_STRING: a length byte, then the characters.
        var name = Encoding.ASCII.GetBytes(value.ProductName ?? string.Empty);
        // Names over 255 bytes are cut so the count fits its byte; a 300-byte name sends 255, then
        // its first 255 bytes.
        writer.WriteUInt8((byte)Math.Min(name.Length, byte.MaxValue));
        writer.WriteBytes(name.AsSpan(0, Math.Min(name.Length, byte.MaxValue)));

        writer.WriteUInt8(value.State);
    }

    public static void Deserialize(this ref CipIdentity value, ref CipReader reader)
    {
        value.EncapsulationProtocolVersion = reader.ReadUInt16();

        value.SocketFamily = BinaryPrimitives.ReverseEndianness(reader.ReadUInt16());
        value.SocketPort = BinaryPrimitives.ReverseEndianness(reader.ReadUInt16());
        value.SocketAddress = BinaryPrimitives.ReverseEndianness(reader.ReadUInt32());
        // Passes over the 8 pad bytes, whatever their content.
        reader.ReadUInt64();

        value.VendorId = reader.ReadUInt16();
        value.DeviceType = reader.ReadUInt16();
        value.ProductCode = reader.ReadUInt16();
        value.RevisionMajor = reader.ReadUInt8();
        value.RevisionMinor = reader.ReadUInt8();
        value.Status = reader.ReadUInt16();
        value.SerialNumber = reader.ReadUInt32();
        // The length byte is read first and bounds the name, so a null ProductName on write comes
        // back as an empty string.
        value.ProductName = Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadUInt8()));
        value.State = reader.ReadUInt8();
    }

    public static void Serialize(this ref CipService value, ref CipWriter writer)
    {
        writer.WriteUInt16(value.EncapsulatedProtocolVersion);
        writer.WriteUInt16((ushort)value.Capabilities);

        // The name field is 16 bytes, NUL padded.
        var name = new byte[ServiceNameLength];
        var chars = value.Name ?? string.Empty;
        // ASCII gives one byte per character, so at most 16 bytes land in name; characters outside
        // ASCII become '?'.
        Encoding.ASCII.GetBytes(chars, 0, Math.Min(chars.Length, ServiceNameLength), name, 0);
        writer.WriteBytes(name);
    }

    public static void Deserialize(this ref CipService value, ref CipReader reader)
    {
        value.EncapsulatedProtocolVersion = reader.ReadUInt16();
        value.Capabilities = (CipServiceCapabilities)reader.ReadUInt16();

        var name = reader.ReadBytes(ServiceNameLength);
        // A name with no NUL fills all 16 bytes and is taken whole.
        var end = name.IndexOf((byte)0);
        value.Name = Encoding.ASCII.GetString(end < 0 ? name : name[..end]);
    }
}
