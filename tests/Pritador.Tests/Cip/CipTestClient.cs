using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Pritador.Cip;
using Pritador.EthernetIp;
using Pritador.Logix;
using Pritador.Logix.Extensions;

namespace Pritador.Tests.Cip;

/// <summary>What the Logix services handed to the application handler.</summary>
public sealed record TagWrite(string Name, CipDataType Type, int Elements, byte[] Data, bool IsAtomic, bool IsFragmented, int Offset);

public sealed record GenericCall(ushort Service, byte ClassId, ushort InstanceId, byte AttributeId, byte[] Data);

/// <summary>
/// Records every decoded request. A write whose data does not fill its elements (4-byte types)
/// throws, as an application does on data it cannot decode.
/// </summary>
public sealed class RecordingLogixHandler : LogixServiceHandler
{
    public List<TagWrite> Writes { get; } = new();
    public List<GenericCall> Generics { get; } = new();

    public override CipMessageStatus WriteTag(CipDataTableWrite request)
    {
        if (request.IsAtomic && !request.IsFragmented && request.Data.Length != request.Elements * 4)
            throw new InvalidDataException("data does not fill the elements");

        Writes.Add(new TagWrite(request.Name, request.DataType, request.Elements, request.Data.ToArray(),
            request.IsAtomic, request.IsFragmented, request.Offset));
        return CipMessageStatus.Success;
    }

    public override CipMessageStatus Generic(CipGenericRequest request)
    {
        Generics.Add(new GenericCall(request.Service, request.ClassId, request.InstanceId, request.AttributeId, request.Data.ToArray()));
        return CipMessageStatus.Success;
    }
}

/// <summary>
/// Runs an EthernetIpServer with the Logix services on a free loopback port, and talks to it as a
/// PLC does: raw EtherNet/IP frames over a TcpClient.
/// </summary>
public sealed class CipTestClient : IAsyncDisposable
{
    public const ulong SenderContext = 0x1122334455667788;

    private readonly CancellationTokenSource _stop = new();
    private readonly Task _server;
    private readonly TcpClient _client = new();

    public RecordingLogixHandler Handler { get; } = new();

    private CipTestClient()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var host = new CipServiceHost.Builder().AddLogixServices(Handler).Build();
        var server = new EthernetIpServer(new EthernetIpServer.Options { Port = (ushort)port }, host, NullLoggerFactory.Instance);
        _server = server.RunAsync(_stop.Token);
        Port = port;
    }

    public int Port { get; }

    public static async Task<CipTestClient> StartAsync()
    {
        var client = new CipTestClient();
        await client._client.ConnectAsync(IPAddress.Loopback, client.Port);
        return client;
    }

    public static byte[] Frame(ushort command, ReadOnlySpan<byte> body, uint session = 0)
    {
        var frame = new byte[24 + body.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(frame, command);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(2), (ushort)body.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(4), session);
        BinaryPrimitives.WriteUInt64LittleEndian(frame.AsSpan(12), SenderContext);
        body.CopyTo(frame.AsSpan(24));
        return frame;
    }

    /// <summary>A SendRRData body: a UCMM message router request in a Null + Unconnected Data CPF.</summary>
    public static byte[] SendRRData(byte service, byte[] path, byte[] data)
    {
        byte[] request = [service, (byte)(path.Length / 2), .. path, .. data];
        var body = new byte[16 + request.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(body.AsSpan(6), 2);
        BinaryPrimitives.WriteUInt16LittleEndian(body.AsSpan(12), 0xB2);
        BinaryPrimitives.WriteUInt16LittleEndian(body.AsSpan(14), (ushort)request.Length);
        request.CopyTo(body.AsSpan(16));
        return Frame(0x6F, body, session: 1);
    }

    /// <summary>An ANSI extended symbol segment, padded to an even length.</summary>
    public static byte[] Symbol(string name) =>
        [0x91, (byte)name.Length, .. Encoding.ASCII.GetBytes(name), .. (name.Length % 2 == 1 ? new byte[1] : [])];

    /// <summary>A Write Tag (0x4D) body: type, element count, data.</summary>
    public static byte[] WriteTagData(CipDataType type, ushort elements, byte[] data)
    {
        var body = new byte[4 + data.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(body, (ushort)type);
        BinaryPrimitives.WriteUInt16LittleEndian(body.AsSpan(2), elements);
        data.CopyTo(body.AsSpan(4));
        return body;
    }

    public async Task SendAsync(byte[] frame) => await _client.GetStream().WriteAsync(frame);

    /// <summary>Reads one reply: the 24-byte header and its body. Fails after 5 s without one.</summary>
    public async Task<(byte[] Header, byte[] Body)> ReceiveAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var stream = _client.GetStream();
        var header = new byte[24];
        await stream.ReadExactlyAsync(header, timeout.Token);
        var body = new byte[BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2))];
        await stream.ReadExactlyAsync(body, timeout.Token);
        return (header, body);
    }

    public async Task<(byte[] Header, byte[] Body)> ExchangeAsync(byte[] frame)
    {
        await SendAsync(frame);
        return await ReceiveAsync();
    }

    /// <summary>
    /// Sends a SendRRData request and returns the message router reply in it: reply service,
    /// general status and the additional status words.
    /// </summary>
    public async Task<(byte Service, byte Status, ushort[] Additional)> RequestAsync(byte service, byte[] path, byte[] data)
    {
        var (header, body) = await ExchangeAsync(SendRRData(service, path, data));

        Assert.Equal(0x6F, BinaryPrimitives.ReadUInt16LittleEndian(header));
        Assert.Equal(2, BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(6)));
        Assert.Equal(0xB2, BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(12)));
        var reply = body.AsSpan(16, BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(14)));
        Assert.Equal(body.Length, 16 + reply.Length);

        var additional = new ushort[reply[3]];
        for (var i = 0; i < additional.Length; i++)
            additional[i] = BinaryPrimitives.ReadUInt16LittleEndian(reply[(4 + 2 * i)..]);
        Assert.Equal(4 + 2 * additional.Length, reply.Length);

        return (reply[0], reply[2], additional);
    }

    public async ValueTask DisposeAsync()
    {
        _client.Dispose();
        _stop.Cancel();
        try { await _server; } catch (OperationCanceledException) { }
    }
}
