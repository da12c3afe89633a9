/*
 * Orleans-serializable messages passed between the socket operators and the socket resource: a
 * send request and its result, and one received datagram with its sender.
 */
using System.Net;
using Orleans;

namespace Pritador.Fusion.Pipeline.Network.Models;

[GenerateSerializer]
public class SendSocketRequest
{
    [Id(0)]
    public IPEndPoint? DestinationEndpoint { get; set; }

    [Id(1)]
    public ReadOnlyMemory<byte> Data { get; set; }
}

[GenerateSerializer]
public class SendSocketResult
{
    [Id(0)]
    public bool Success { get; set; }

    [Id(1)]
    public string? ErrorMessage { get; set; }
}

[GenerateSerializer]
public class SocketReceiveResult
{
    [Id(0)]
    public ArraySegment<byte> Buffer { get; set; }

    [Id(1)]
    public IPEndPoint? RemoteEndPoint { get; set; }
}
