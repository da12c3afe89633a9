/*
 * Encodes bytes as text by reading their bits most significant first, in groups sized to the
 * alphabet, one symbol per group, with no padding characters.
 */
namespace Pritador.Fusion.Infrastructure;

public static class RadixEncoding
{
    public static readonly string Base8 = "01234567";
    public static readonly string Base16 = "0123456789abcdef";
    public static readonly string Base32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    public static readonly string ZBase32 = "ybndrfg8ejkmcpqxot1uwisza345h769";
    
    public static string Encode(string symbols, ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty) return string.Empty;
        
        // Bits per symbol is ceil(log2(alphabet size)): 3 for Base8, 4 for Base16 and 5 for the
        // 32-symbol alphabets. So 2 bytes in Base32 give 16/5 rounded up, which is 4 characters.
        var symbolLength = (int)Math.Ceiling(Math.Log2(symbols.Length));
        var encodedLength = (int)Math.Ceiling((float)(data.Length*8) / symbolLength);
        
        Span<char> encoded = new char[encodedLength];
        
        var mask = (1 << symbolLength) - 1;
        var buffer = 0;
        var bitsInBuffer = 0;
        var encodedIndex = 0;
        
        foreach(var b in data)
        {
            buffer = (buffer << 8) | b;
            bitsInBuffer += 8;
            while(bitsInBuffer >= symbolLength)
            {
                var index = (buffer >> (bitsInBuffer - symbolLength)) & mask;
                encoded[encodedIndex++] = symbols[index];
                bitsInBuffer -= symbolLength;
                buffer &= (1 << bitsInBuffer) - 1;
            }
        }
        
        // Leftover bits are shifted left and zero-filled into one last symbol; byte 0xFF in Base32
        // gives 31 ('7'), then 111 padded to 11100, which is 28 ('4').
        if (bitsInBuffer > 0)
        {
            var index = (buffer << (symbolLength - bitsInBuffer)) & mask;
            encoded[encodedIndex] = symbols[index];
        }
        
        return new string(encoded);
    }
}
