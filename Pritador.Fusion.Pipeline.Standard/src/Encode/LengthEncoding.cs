namespace Pritador.Fusion.Pipeline.Standard.Encode;

/// <summary>
/// How the length of a variable-length value is written: a fixed configured length, a length
/// prefix of 1, 2 or 4 bytes, or a terminating null.
/// </summary>
public enum LengthEncoding
{
    Fixed,
    PrefixInt8,
    PrefixInt16,
    PrefixInt32,
    SuffixNull
}
