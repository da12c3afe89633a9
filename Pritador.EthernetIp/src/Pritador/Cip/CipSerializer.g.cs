namespace Pritador.Cip;
using System.Runtime.CompilerServices;
using Pritador.Cip.Serialization;
using Microsoft.Extensions.Logging;
using Pritador.EthernetIp.Commands;
using Pritador.EthernetIp.Cpf;
using Pritador.EthernetIp;

public static class CipSerializer
{
    public static void Serialize(this ref Command value, ref CipWriter writer)
    {
        writer.WriteUInt16(value.CommandCode);
        writer.WriteUInt16(value.Length);
        writer.WriteUInt32(value.SessionHandle);
        writer.WriteUInt32(value.Status);
        writer.WriteUInt64(value.SenderContext);
        writer.WriteUInt32(value.Options);
    }

    public static void Deserialize(this ref Command value, ref CipReader reader)
    {
        value.CommandCode = reader.ReadUInt16();
        value.Length = reader.ReadUInt16();
        value.SessionHandle = reader.ReadUInt32();
        value.Status = reader.ReadUInt32();
        value.SenderContext = reader.ReadUInt64();
        value.Options = reader.ReadUInt32();
    }

    public static void Serialize(this ref ListIdentity.Reply value, ref CipWriter writer) => writer.WriteArray(value.Items, 12, (ref item, ref writer) => item.Serialize(ref writer));
    public static void Deserialize(this ref ListIdentity.Reply value, ref CipReader reader) => value.Items = reader.ReadArray((ref reader) =>
    {
        var item = new CipIdentity();
        item.Deserialize(ref reader); return item;
    });
    
    
    public static void Serialize(this ref ListServices.Reply value, ref CipWriter writer) => writer.WriteArray(value.Services, 256, (ref item, ref writer) => item.Serialize(ref writer));
    public static void Deserialize(this ref ListServices.Reply value, ref CipReader reader) => value.Services = reader.ReadArray((ref reader) =>
    {
        var item = new CipService();
        item.Deserialize(ref reader); return item;
    });
    
    
    public static void Serialize(this ref Nop value, ref CipWriter writer)
    {
        writer.WriteBytes(value.Data);
    }

    public static void Deserialize(this ref Nop value, ref CipReader reader)
    {
        value.Data = reader.ReadBytes(reader.Remaining.Length);
    }

    public static void Serialize(this ref RegisterSession.Request value, ref CipWriter writer)
    {
        writer.WriteUInt16(value.ProtocolVersion);
        writer.WriteUInt16(value.Options);
    }

    public static void Deserialize(this ref RegisterSession.Request value, ref CipReader reader)
    {
        value.ProtocolVersion = reader.ReadUInt16();
        value.Options = reader.ReadUInt16();
    }

    public static void Serialize(this ref RegisterSession.Reply value, ref CipWriter writer)
    {
        writer.WriteUInt16(value.ProtocolVersion);
        writer.WriteUInt16(value.Options);
    }

    public static void Deserialize(this ref RegisterSession.Reply value, ref CipReader reader)
    {
        value.ProtocolVersion = reader.ReadUInt16();
        value.Options = reader.ReadUInt16();
    }

    public static void Serialize(this ref RequestReplyData.Request value, ref CipWriter writer)
    {
        writer.WriteUInt32(value.InterfaceHandle);
        writer.WriteUInt16(value.Timeout);
        writer.WriteBytes(value.EncapsulatedPacket);
    }

    public static void Deserialize(this ref RequestReplyData.Request value, ref CipReader reader)
    {
        value.InterfaceHandle = reader.ReadUInt32();
        value.Timeout = reader.ReadUInt16();
        value.EncapsulatedPacket = reader.ReadBytes(reader.Remaining.Length);
    }

    public static void Serialize(this ref RequestReplyData.Reply value, ref CipWriter writer)
    {
        writer.WriteUInt32(value.InterfaceHandle);
        writer.WriteUInt16(value.Timeout);
        writer.WriteBytes(value.EncapsulatedPacket);
    }

    public static void Deserialize(this ref RequestReplyData.Reply value, ref CipReader reader)
    {
        value.InterfaceHandle = reader.ReadUInt32();
        value.Timeout = reader.ReadUInt16();
        value.EncapsulatedPacket = reader.ReadBytes(reader.Remaining.Length);
    }

    public static void Serialize(this ref CpfItem value, ref CipWriter writer)
    {
        writer.WriteUInt16((ushort)value.TypeId);
        writer.WriteUInt16(value.Length);
        writer.WriteBytes(value.Data);
    }

    public static void Deserialize(this ref CpfItem value, ref CipReader reader)
    {
        value.TypeId = (CpfItemType)reader.ReadUInt16();
        value.Length = reader.ReadUInt16();
        value.Data = reader.ReadBytes(value.Length);
    }

    public static void Serialize(this ref EthernetIpServerProtocol.EmptyResponse value, ref CipWriter writer)
    {
        writer.WriteUInt8(value.Service);
        writer.WriteUInt8(value.Reserved);
        writer.WriteUInt16(value.Status);
    }

    public static void Deserialize(this ref EthernetIpServerProtocol.EmptyResponse value, ref CipReader reader)
    {
        value.Service = reader.ReadUInt8();
        value.Reserved = reader.ReadUInt8();
        value.Status = reader.ReadUInt16();
    }

    public static void Serialize(this ref EthernetIpServerProtocol.MessageRouterRequest value, ref CipWriter writer)
    {
        writer.WriteUInt8(value.Service);
        writer.WriteUInt8(value.RequestPathSize);
        writer.WriteBytes(value.RequestPath);
        writer.WriteBytes(value.RequestData);
    }

    public static void Deserialize(this ref EthernetIpServerProtocol.MessageRouterRequest value, ref CipReader reader)
    {
        value.Service = reader.ReadUInt8();
        value.RequestPathSize = reader.ReadUInt8();
        value.RequestPath = reader.ReadBytes(value.RequestPathSize * 2);
        value.RequestData = reader.ReadBytes(reader.Remaining.Length);
    }

    public static void Serialize(this ref EthernetIpServerProtocol.MessageRouterReply value, ref CipWriter writer)
    {
        writer.WriteUInt8(value.ReplyService);
        writer.WriteUInt8(value.Reserved);
        writer.WriteUInt8(value.Status);
        writer.WriteUInt8(value.AdditionalStatusSize);
        writer.WriteBytes(value.AdditionalStatus);
        writer.WriteBytes(value.ResponseData);
    }

    public static void Deserialize(this ref EthernetIpServerProtocol.MessageRouterReply value, ref CipReader reader)
    {
        value.ReplyService = reader.ReadUInt8();
        value.Reserved = reader.ReadUInt8();
        value.Status = reader.ReadUInt8();
        value.AdditionalStatusSize = reader.ReadUInt8();
        value.AdditionalStatus = reader.ReadBytes(value.AdditionalStatusSize * 2);
        value.ResponseData = reader.ReadBytes(reader.Remaining.Length);
    }
}
