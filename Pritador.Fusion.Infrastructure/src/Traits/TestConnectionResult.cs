/*
 * The serializable outcome of a connection test: a success flag plus optional errors.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Traits;

[GenerateSerializer]
public class TestConnectionResult
{
    [Id(0)]
    public bool Success { get; set; }

    [Id(1)]
    public ApiError[]? Errors { get; set; }
}
