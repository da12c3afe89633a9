/*
 * Serializable Nop command: its code and a raw byte payload.
 */
using Pritador.Cip;

namespace Pritador.EthernetIp.Commands;

[CipSerializable()]
public ref struct Nop
{
    public const UInt16 CommandCode = 0x0000;

    public ReadOnlySpan<Byte> Data;
}
