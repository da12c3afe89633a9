/*
 * Maps a fixed set of lowercase names to .NET Encoding instances. Names must match exactly, case
 * included; any other name yields null from TryGetEncoding or an ArgumentException from
 * GetEncoding.
 */
using System.Text;

namespace Pritador.Fusion.Infrastructure;

public static class TextEncoding
{
    public const string Utf8 = "utf-8";
    public const string Utf16Lsb = "utf-16le";
    public const string Utf16Msb = "utf-16be";
    public const string Utf32Lsb = "utf-32le";
    public const string Utf32Msb = "utf-32be";
    public const string Ascii = "ascii";

    public static bool TryGetEncoding(string name, out Encoding encoding)
    {
        // Big-endian UTF-32 has no shared static Encoding property, so each call builds a new
        // instance that writes a byte order mark.
        encoding = name switch
        {
            Utf8 => System.Text.Encoding.UTF8,
            Utf16Lsb => System.Text.Encoding.Unicode,
            Utf16Msb => System.Text.Encoding.BigEndianUnicode,
            Utf32Lsb => System.Text.Encoding.UTF32,
            Utf32Msb => new UTF32Encoding(true, true),
            Ascii => System.Text.Encoding.ASCII,
            _ => null
        };

        return encoding != null;
    }

    public static Encoding GetEncoding(string name)
    {
        if (TryGetEncoding(name, out var encoding)) return encoding;
        throw new ArgumentException("Invalid or unsupported encoding", nameof(name));
    }
    
}
