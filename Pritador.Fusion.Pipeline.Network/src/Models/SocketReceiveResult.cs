/*
 * Orleans-serializable record of received bytes and the remote endpoint they came from.
 */
using System.Net;
using Orleans;

namespace Pritador.Fusion.Pipeline.Network.Models;

[GenerateSerializer]
public record SocketReceiveResult
{
    [Id(0)] public ArraySegment<byte> Buffer { get; set; }
    [Id(1)] public IPEndPoint RemoteEndPoint { get; set; } = null!;
}
