/*
 * Defines encapsulation command code 0x66 as a constant comparable with Command.CommandCode.
 */
namespace Pritador.EthernetIp.Commands
{
	public record struct UnregisterSession
	{
		public const ushort CommandCode = 0x66;
	}
}
