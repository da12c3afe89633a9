/*
 * Serializable alert raised by a pipeline run, identifying the job, the pipeline and optionally
 * the operator involved. The constructor is the only way to set values and refuses empty job or
 * pipeline ids, so every instance carries both.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain;

[GenerateSerializer]
public class PipelineAlert
{
    [Id(0)] public DateTimeOffset Timestamp { get; }
    [Id(1)] public PipelineAlertSeverity Severity { get; }
    [Id(2)] public Guid JobId { get; }
    [Id(3)] public Guid PipelineId { get; }
    [Id(4)] public Guid? OperatorId { get; }
    [Id(5)] public string Message { get; }

    public PipelineAlert(
        DateTimeOffset timestamp,
        PipelineAlertSeverity severity,
        Guid jobId,
        Guid pipelineId,
        Guid? operatorId,
        string message)
    {
        if (jobId == Guid.Empty)
            throw new ArgumentException("job id must not be empty", nameof(jobId));

        if (pipelineId == Guid.Empty)
            throw new ArgumentException("pipeline id must not be empty", nameof(pipelineId));

        Timestamp = timestamp;
        Severity = severity;
        JobId = jobId;
        PipelineId = pipelineId;
        OperatorId = operatorId;
        // A null message is stored as empty so ToString and consumers never see null.
        Message = message ?? string.Empty;
    }

    /// <summary>
    /// For example severity Warning with message "late" gives "[Warning] &lt;jobId:pipelineId&gt;
    /// late".
    /// </summary>
    public override string ToString()
    {
        return $"[{Severity}] <{JobId}:{PipelineId}> {Message}";
    }
}
