/*
 * Orleans-serializable outcome of a send, with an optional error message.
 */
using Orleans;

namespace Pritador.Fusion.Pipeline.Network.Models;

[GenerateSerializer]
public record SendSocketResult
{
    [Id(0)] public bool Success { get; set; }
    [Id(1)] public string? ErrorMessage { get; set; }
}
