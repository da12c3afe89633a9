/*
 * Defines the RequestReplyData command code and matching serializable request and reply layouts:
 * an interface handle, a timeout, then the encapsulated packet as a trailing byte span.
 */
namespace Pritador.EthernetIp.Commands;

using Pritador.Cip;
using Pritador.EthernetIp.Cpf;

public static class RequestReplyData
{
    public const UInt16 CommandCode = 0x006F;

    [CipSerializable()]
    public ref struct Reply
    {
        public UInt32 InterfaceHandle;
        public UInt16 Timeout;
        public ReadOnlySpan<Byte> EncapsulatedPacket;
    }

    [CipSerializable()]
    public ref struct Request
    {
        public UInt32 InterfaceHandle;
        public UInt16 Timeout;
        public ReadOnlySpan<Byte> EncapsulatedPacket;
    }
}
