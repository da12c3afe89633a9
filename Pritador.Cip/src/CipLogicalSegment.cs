using Pritador.Cip.Serialization;

namespace Pritador.Cip;

/// <summary>
/// The logical types of a logical segment (bits 4-2 of its header).
/// </summary>
public enum CipLogicalType : byte
{
    ClassId = 0,
    InstanceId = 1,
    AttributeId = 4
}

/// <summary>
/// The value of a logical segment, read in the segment's 8-, 16- or 32-bit format.
/// </summary>
public readonly struct CipLogicalValue
{
    private readonly uint _value;

    public CipLogicalValue(uint value)
    {
        _value = value;
    }

    public byte Int8 => (byte)_value;

    public ushort Int16 => (ushort)_value;
}

/// <summary>
/// A logical segment (header 001T TTFF): a class, instance, member, connection point or attribute
/// id in an 8-, 16- or 32-bit format.
/// </summary>
public struct CipLogicalSegment
{
    internal const int SegmentType = 0x20;

    public CipLogicalType LogicalType;
    public CipLogicalValue Value;

    /// <summary>
    /// Reads the segment whose header is <paramref name="segment"/> if it is a logical segment with
    /// a plain id (class, instance, member, connection point, attribute); otherwise returns false and
    /// reads nothing. <paramref name="isStrict"/>: the path is a padded EPATH, where a pad byte follows
    /// the header of a 16- or 32-bit value; otherwise it is packed.
    /// </summary>
    public static bool TryParse(ref CipReader reader, byte segment, bool isStrict, out CipLogicalSegment result)
    {
        result = default;

        var type = (segment >> 2) & 0x07;

        if ((segment & 0xE0) != SegmentType || type > 4)
            return false;

        var format = segment & 0x03;
        if (format == 3)
            return false;

        if (isStrict && format != 0)
            reader.ReadUInt8(); // pad

        uint value = format switch
        {
            0 => reader.ReadUInt8(),
            1 => reader.ReadUInt16(),
            _ => reader.ReadUInt32()
        };

        result = new CipLogicalSegment
        {
            LogicalType = (CipLogicalType)type,
            Value = new CipLogicalValue(value)
        };
        return true;
    }
}
