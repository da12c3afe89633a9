/*
 * Serializable value identifying a job, a pipeline and an optional operator, filled by its primary
 * constructor.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain;

[GenerateSerializer]
public struct PipelineContextId(Guid jobId, Guid pipelineId, Guid? operatorId) {
    [Id(0)]
    public Guid JobId { get; set; } = jobId;

    [Id(1)]
    public Guid PipelineId { get; set; } = pipelineId;

    [Id(2)]    
    public Guid? OperatorId { get; set; } = operatorId;
}
