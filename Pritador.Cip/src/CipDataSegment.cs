using Pritador.Cip.Serialization;

namespace Pritador.Cip;

/// <summary>
/// A data segment: a simple data segment (0x80: word count, words) or an ANSI extended symbol
/// segment (0x91: length, characters, a pad byte after an odd length), which names a tag.
/// </summary>
public ref struct CipDataSegment
{
    internal const int SegmentType = 0x80;
    internal const byte SimpleData = 0x80;
    internal const byte AnsiExtendedSymbol = 0x91;

    /// <summary>The segment data: the symbol characters, or the data words.</summary>
    public ReadOnlySpan<byte> Data;

    /// <summary>
    /// Reads the segment whose header is <paramref name="segment"/> if it is a data segment;
    /// otherwise returns false and reads nothing. <paramref name="isStrict"/>: the path is a padded
    /// EPATH, so an odd-length symbol is followed by a pad byte; otherwise it is packed.
    /// </summary>
    public static bool TryParse(scoped ref CipReader reader, byte segment, bool isStrict, out CipDataSegment result)
    {
        result = default;

        switch (segment)
        {
            case SimpleData:
                result.Data = reader.ReadBytes(reader.ReadUInt8() * 2);
                return true;

            case AnsiExtendedSymbol:
                var length = reader.ReadUInt8();
                result.Data = reader.ReadBytes(length);
                if (isStrict && (length & 1) == 1)
                    reader.ReadUInt8(); // pad
                return true;

            default:
                return false;
        }
    }
}
