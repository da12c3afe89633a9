/*
 * Defines the RegisterSession command code and serializable request and reply structs whose
 * protocol version and options default to 1 and 0 through their parameterless constructors.
 */
namespace Pritador.EthernetIp.Commands;

using Pritador.Cip;

public static class RegisterSession
{
    public const UInt16 CommandCode = 0x0065;

    [CipSerializable()]
    public struct Request
    {
        public UInt16 ProtocolVersion = 0x0001;
        public UInt16 Options = 0x0000;

        public Request() { }
    }
    [CipSerializable()]
    public struct Reply
    {
        public UInt16 ProtocolVersion = 0x0001;
        public UInt16 Options = 0x0000;

        public Reply() { }
    }
}
