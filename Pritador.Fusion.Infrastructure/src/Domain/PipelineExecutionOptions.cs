/*
 * Orleans-serializable settings for a pipeline run: a parallelism limit and a debug flag.
 */
using Pritador.Fusion.Infrastructure.Domain;
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain;

/// <summary>
/// The alias is the type name written into serialized data, so it can differ from this namespace.
/// </summary>
[GenerateSerializer, Alias("Pritador.Fusion.Infrastructure.Execution.Domain.Pipeline.PipelineExecutionOptions")]
public class PipelineExecutionOptions {
    [Id(0)]
    public int MaximumDegreeOfParallelism { get; set; }
    [Id(1)]
    public bool Debug { get; set; }
}
