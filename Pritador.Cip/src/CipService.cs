/*
 * Mutable value record holding a CIP service's protocol version, capabilities and name.
 */
using System.ComponentModel.DataAnnotations;

#nullable enable

namespace Pritador.Cip;

[CipSerializable]
public record struct CipService
{
    public ushort EncapsulatedProtocolVersion;
    public CipServiceCapabilities Capabilities;
    /// <summary>
    /// Only declares a 16-character maximum; assigning a longer string is not checked here.
    /// </summary>
    [StringLength(16)]
    public string Name;
}
