/*
 * Declares the ListIdentity command code and a serializable reply carrying identity records under
 * item type 0x000c.
 */
namespace Pritador.EthernetIp.Commands;

using System.Collections.Immutable;

using Pritador.Cip;

public static class ListIdentity
{
    public const UInt16 CommandCode = 0x0063;

    [CipSerializable()]
    public struct Reply
    {
        [CipItem(0x000c)]
        public ImmutableArray<CipIdentity> Items;
    }
}
