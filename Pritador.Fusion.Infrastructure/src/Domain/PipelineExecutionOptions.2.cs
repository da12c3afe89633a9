/*
 * Orleans-serializable settings for running a pipeline: a parallelism limit and a debug flag.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain
{
    [GenerateSerializer]
    public class PipelineExecutionOptions
    {
        [Id(0)] public int MaximumDegreeOfParallelism { get; set; }
        [Id(1)] public bool Debug { get; set; }
    }
}
