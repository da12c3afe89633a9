using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.Pipelines
{
    /// <summary>
    /// Represents event that occurs when a client detaches from <see cref="PipelineDebugger"/>.
    /// </summary>
    [GenerateSerializer]
    public record PipelineDebuggerUnattached : PipelineDebugEvent
    {

    }
}
