namespace Pritador.Cip;

/// <summary>
/// Capability flags of a ListServices entry.
/// </summary>
[Flags]
public enum CipServiceCapabilities : ushort
{
    /// <summary>The target accepts CIP messages encapsulated over TCP.</summary>
    CipOverTcp = 0x0020
}
