namespace Pritador.Fusion.Pipeline.Standard.Encode;

/// <summary>
/// Byte order of encoded numbers: Lsb is least significant byte first (little endian), Msb most
/// significant byte first (big endian).
/// </summary>
public enum ByteOrder
{
    Lsb,
    Msb
}
