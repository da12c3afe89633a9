using Pritador.Cip.Serialization;

namespace Pritador.Cip;

/// <summary>
/// Walks the segments of a padded EPATH. <see cref="Next"/> reads a segment header into
/// <see cref="Segment"/>; the segment body is then either parsed from <see cref="Reader"/>
/// (e.g. by <see cref="CipLogicalSegment.TryParse"/>) or passed over with <see cref="Skip"/>.
/// </summary>
public ref struct CipPathReader
{
    public CipReader Reader;

    public CipPathReader(CipPath path)
    {
        Reader = new CipReader(path.Bytes);
    }

    /// <summary>The header byte of the current segment.</summary>
    public byte Segment { get; private set; }

    public bool Next()
    {
        if (Reader.Remaining.IsEmpty)
            return false;

        Segment = Reader.ReadUInt8();
        return true;
    }

    /// <summary>
    /// Passes over the body of the current segment. Logical and data segments are understood;
    /// any other segment type ends the walk with <see cref="InvalidDataException"/>.
    /// </summary>
    public void Skip()
    {
        switch (Segment & 0xE0)
        {
            case CipLogicalSegment.SegmentType when (Segment & 0x1C) == 0x14: // special: electronic key
                Reader.ReadUInt8();  // key format
                Reader.ReadBytes(8);
                break;

            case CipLogicalSegment.SegmentType:
                if ((Segment & 0x1C) == 0x1C) Reader.ReadUInt8(); // extended logical type
                switch (Segment & 0x03)
                {
                    case 0: Reader.ReadUInt8(); break;
                    case 1: Reader.ReadBytes(1 + 2); break;
                    case 2: Reader.ReadBytes(1 + 4); break;
                    default: throw new InvalidDataException($"Reserved logical segment format 0x{Segment:x2}");
                }
                break;

            case CipDataSegment.SegmentType when Segment == CipDataSegment.SimpleData:
                Reader.ReadBytes(Reader.ReadUInt8() * 2);
                break;

            case CipDataSegment.SegmentType when Segment == CipDataSegment.AnsiExtendedSymbol:
                var length = Reader.ReadUInt8();
                Reader.ReadBytes(length + (length & 1));
                break;

            default:
                throw new InvalidDataException($"Cannot skip EPATH segment 0x{Segment:x2}");
        }
    }
}
