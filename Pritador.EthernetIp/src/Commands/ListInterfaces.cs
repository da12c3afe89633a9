/*
 * Holds only the internal command code for ListInterfaces.
 */
namespace Pritador.EthernetIp.Commands;
public static class ListInterfaces
{
    internal const UInt16 CommandCode = 0x0064;
}
