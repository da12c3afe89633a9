using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.Pipelines
{
    /// <summary>
    /// Represents an event that occurs when breakpoints are cleared.
    /// </summary>
    [GenerateSerializer]
    public record PipelineBreakpointsCleared : PipelineDebugEvent
    {
    }
}
