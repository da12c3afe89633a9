/*
 * Orleans-serializable message pairing a destination endpoint with the bytes to send there.
 */
using System.Net;
using Orleans;

namespace Pritador.Fusion.Pipeline.Network.Models;

[GenerateSerializer]
public record SendSocketRequest
{
    [Id(0)] public IPEndPoint DestinationEndpoint { get; set; } = null!;
    [Id(1)] public ReadOnlyMemory<byte> Data { get; set; }
}
