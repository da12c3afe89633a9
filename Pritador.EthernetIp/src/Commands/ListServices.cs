/*
 * Defines the ListServices command code, an empty request, and a serializable reply listing
 * services under item type 0x0100.
 */
namespace Pritador.EthernetIp.Commands;

using System.Collections.Immutable;

using Pritador.Cip;

public static class ListServices
{
    public const UInt16 CommandCode = 0x0004;

    public record struct Request();

    [CipSerializable()]
    public record struct Reply
    {
        [CipItem(0x0100)]
        public ImmutableArray<CipService> Services;
    }
}
