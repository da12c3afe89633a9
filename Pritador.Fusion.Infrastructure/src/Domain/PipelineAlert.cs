/*
 * Orleans-serializable record describing an alert raised for a job and pipeline, optionally tied
 * to an operator. It carries a severity and a message, and the full constructor stamps it with the
 * current UTC time.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain;

[GenerateSerializer]
public record PipelineAlert
{
    /// <summary>
    /// Orleans matches members by these Id values rather than by declaration order, so the order
    /// here has no effect.
    /// </summary>
    [Id(2)] public Guid JobId { get; init; }
    [Id(5)] public string Message { get; init; } = null!;
    [Id(4)] public Guid? OperatorId { get; init; }
    [Id(3)] public Guid PipelineId { get; init; }
    [Id(1)] public PipelineAlertSeverity Severity { get; init; }
    [Id(0)] public DateTimeOffset Timestamp { get; init; }

    public PipelineAlert() { }

    public PipelineAlert(
        Guid jobId,
        Guid pipelineId,
        string message,
        PipelineAlertSeverity severity,
        Guid? operatorId = null) {
        JobId = jobId;
        PipelineId = pipelineId;
        Message = message;
        Severity = severity;
        OperatorId = operatorId;
        // The time is taken when the alert is constructed, not passed in by the caller.
        Timestamp = DateTimeOffset.UtcNow;
    }
}
