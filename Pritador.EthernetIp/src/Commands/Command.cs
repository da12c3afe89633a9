/*
 * Holds the EtherNet/IP encapsulation header's six fields, whose sizes sum to 24 bytes.
 */
using Pritador.Cip;
using System;

namespace Pritador.EthernetIp.Commands
{
	[CipSerializable()]
	public record struct Command : IEquatable<Command>
	{
		public ushort CommandCode;
		public ushort Length;
		public uint SessionHandle;
		public uint Status;
		public ulong SenderContext;
		public uint Options;
	}
}
