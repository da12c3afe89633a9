/*
 * Drives the EtherNet/IP server and the Logix services end to end. The first two tests use
 * CipTestClient over a real loopback socket, so each request passes through frame parsing, the
 * SendRRData envelope and the message router before it reaches RecordingLogixHandler. The last
 * test calls CipServiceHost.Execute directly to check path and data decoding without a socket.
 * Replies are read one per request, so every exchange relies on the server answering frames in the
 * order they were sent.
 */
using System.Buffers.Binary;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Pritador.Cip;
using Pritador.Cip.Serialization;
using Pritador.Logix;
using Pritador.Logix.Extensions;
using static Pritador.Tests.Cip.CipTestClient;

namespace Pritador.Tests.Cip;

public class EthernetIpServerTests
{
    [Fact]
    public async Task Client_registers_lists_and_writes_tags_through_SendRRData()
    {
        await using var plc = await StartAsync();

        // RegisterSession: session 1, protocol version 1, sender context echoed.
        var (header, body) = await plc.ExchangeAsync(Frame(0x65, [1, 0, 0, 0]));
        Assert.Equal(0x65, BinaryPrimitives.ReadUInt16LittleEndian(header));
        // Offset 4 holds the session handle the server assigned, and offset 8 holds the
        // encapsulation status, which is zero on success.
        Assert.Equal(1u, BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4)));
        Assert.Equal(0u, BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8)));
        Assert.Equal(SenderContext, BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(12)));
        Assert.Equal(new byte[] { 1, 0, 0, 0 }, body);

        // ListIdentity: one 0x0C item; the socket port is big-endian, the name a SHORT_STRING.
        (header, body) = await plc.ExchangeAsync(Frame(0x63, []));
        Assert.Equal(0x63, BinaryPrimitives.ReadUInt16LittleEndian(header));
        Assert.Equal(1, BinaryPrimitives.ReadUInt16LittleEndian(body));
        Assert.Equal(0x0C, BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(2)));
        // The item's socket address starts at body offset 8, after item count, type, length and a
        // 2-byte protocol version, so offset 10 is its port field; unlike the rest of the frame,
        // it is in network byte order.
        Assert.Equal(44818, BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(10)));
        // Bytes 30 and 31 are the major and minor revision, which follow the 16-byte socket
        // address and the vendor, device type and product code words.
        Assert.Equal((2, 20), (body[30], body[31]));
        var nameLength = body[38];
        // The 34 fixed bytes are protocol version 2, socket address 16, vendor, device type,
        // product code, revision and status 2 each, serial number 4, the name length byte and one
        // trailing byte; a 10-character name would give an item length of 44.
        Assert.Equal(34 + nameLength, BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(4)));
        Assert.Equal(body.Length, 6 + 34 + nameLength);

        // ListServices: "Communications", CIP over TCP.
        (_, body) = await plc.ExchangeAsync(Frame(0x04, []));
        // These are item count 1, item type 0x0100, item length 20, version 1 and capability flags
        // 0x0020, all little-endian.
        Assert.Equal(new byte[] { 1, 0, 0x00, 0x01, 20, 0, 1, 0, 0x20, 0 }, body[..10]);
        Assert.Equal("Communications\0\0", Encoding.ASCII.GetString(body, 10, 16));

        // Write Tag of a DINT[3] and of a REAL.
        int[] counts = [1, -2, 300000];
        var reply = await plc.RequestAsync(0x4D, Symbol("Counts"),
            WriteTagData(CipDataType.DInt, 3, MemoryMarshal.AsBytes(counts.AsSpan()).ToArray()));
        // 0xCD is Write Tag 0x4D with the reply bit 0x80 set; general status 0 with no additional
        // status words means success.
        Assert.Equal((0xCD, 0), (reply.Service, reply.Status));
        Assert.Empty(reply.Additional);

        reply = await plc.RequestAsync(0x4D, Symbol("Temp"),
            WriteTagData(CipDataType.Real, 1, BitConverter.GetBytes(21.5f)));
        Assert.Equal((0xCD, 0), (reply.Service, reply.Status));

        Assert.Collection(plc.Handler.Writes,
            w =>
            {
                Assert.Equal(("Counts", CipDataType.DInt, 3, true, false), (w.Name, w.Type, w.Elements, w.IsAtomic, w.IsFragmented));
                Assert.Equal(counts, MemoryMarshal.Cast<byte, int>(w.Data).ToArray());
            },
            w =>
            {
                Assert.Equal(("Temp", CipDataType.Real, 1), (w.Name, w.Type, w.Elements));
                Assert.Equal(21.5f, BitConverter.ToSingle(w.Data));
            });
    }

    [Fact]
    public async Task Bad_requests_get_the_error_status_or_are_dropped_and_the_connection_keeps_serving()
    {
        await using var plc = await StartAsync();

        // The handler fails on a DINT[3] carrying 8 bytes: device state conflict with extended status.
        var reply = await plc.RequestAsync(0x4D, Symbol("Counts"), WriteTagData(CipDataType.DInt, 3, new byte[8]));
        // The handler throws because 8 bytes cannot fill 3 four-byte elements (12 bytes). The
        // server turns that exception into this status and extended status rather than closing the
        // connection.
        Assert.Equal((0xCD, (byte)CipStatusCode.DeviceObjectStateConflict), (reply.Service, reply.Status));
        Assert.Equal(new[] { (ushort)CipStatus.UnableToPerform_CommandSpecificPurpose }, reply.Additional);

        // A body too short to hold the type gets no reply; the next request is still answered.
        await plc.SendAsync(SendRRData(0x4D, Symbol("Counts"), [0xC4]));
        // This ListIdentity reply is the very next frame read, which shows that the one-byte
        // request produced no reply of its own and that the connection stayed open.
        var (header, _) = await plc.ExchangeAsync(Frame(0x63, []));
        Assert.Equal(0x63, BinaryPrimitives.ReadUInt16LittleEndian(header));

        // Nothing was recorded: the first handler call threw before adding, and the one-byte body
        // never reached the handler.
        Assert.Empty(plc.Handler.Writes);
    }

    /// <summary>
    /// Runs one request through the host without a socket. The 16-byte writer must stay empty, so
    /// these services are expected to answer with a status only and no reply data.
    /// </summary>
    private static CipMessageStatus Execute(CipServiceHost host, byte service, byte[] path, byte[] data)
    {
        var writer = new CipWriter(new byte[16]);
        var status = host.Execute(new IPEndPoint(IPAddress.Loopback, 1), service, path, data, ref writer);
        Assert.Equal(0, writer.Length);
        return status;
    }

    [Fact]
    public void Logix_services_decode_fragmented_struct_writes_and_generic_paths()
    {
        var handler = new RecordingLogixHandler();
        var host = new CipServiceHost.Builder().AddLogixServices(handler).Build();

        // Fragmented write of a structure (0x2A0, handle 0x1234) at byte offset 8; the element
        // segment after the symbol is skipped.
        byte[] data = [0xA0, 0x02, 0x34, 0x12, 1, 0, 8, 0, 0, 0, 9, 8, 7, 6];
        // The data decodes as type 0x02A0, structure handle 0x1234, element count 1, a 4-byte
        // offset of 8, and then the 4 payload bytes. The path is the Recipe symbol segment (6
        // characters, so no pad byte) followed by the 8-bit element segment 0x28 with index 2.
        var status = Execute(host, 0x53, [.. Symbol("Recipe"), 0x28, 0x02], data);
        Assert.Equal(CipStatusCode.Success, status.ErrorCode);
        Assert.Equal(0xFFFF, status.ExtendedError);
        var write = Assert.Single(handler.Writes);
        // For a structure write, the recorded Type is the handle 0x1234, not 0x02A0. The handler's
        // length check does not run here, because the write is fragmented and not atomic.
        Assert.Equal(("Recipe", (CipDataType)0x1234, 1, false, true, 8),
            (write.Name, write.Type, write.Elements, write.IsAtomic, write.IsFragmented, write.Offset));
        Assert.Equal(new byte[] { 9, 8, 7, 6 }, write.Data);

        // Get_Attribute_Single on class 1, instance 0x1234 (padded 16-bit), attribute 7.
        Execute(host, 0x0E, [0x20, 0x01, 0x25, 0x00, 0x34, 0x12, 0x30, 0x07], [5]);
        // The path decodes as class segment 0x20 = 1, 16-bit instance segment 0x25 with one pad
        // byte and then 0x1234, and attribute segment 0x30 = 7. The request data is handed over
        // unchanged.
        var call = Assert.Single(handler.Generics);
        Assert.Equal((0x0E, 1, 0x1234, 7), (call.Service, call.ClassId, call.InstanceId, call.AttributeId));
        Assert.Equal(new byte[] { 5 }, call.Data);

        // Without a generic handler an unclaimed service is not supported.
        var bare = new CipServiceHost.Builder().AddService(0x4D, new Pritador.Logix.Services.WriteTagServiceHandler(handler)).Build();
        // This host only registers the Write Tag handler under 0x4D, so no handler claims service
        // 0x0E.
        Assert.Equal(CipStatusCode.ServiceNotSupported, Execute(bare, 0x0E, [0x20, 0x01], []).ErrorCode);
    }
}
