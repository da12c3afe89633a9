using System.Collections.Immutable;
using System.Runtime.Serialization;
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.Pipelines;

/// <summary>
/// Base type for all debug event messages emitted by a debug-mode pipeline grain.
/// Subscribers consume these by subtyping; new events can be added without breaking
/// existing subscribers as long as they remain optional / forward-compatible.
/// </summary>
[GenerateSerializer, Alias("Pritador.Fusion.Infrastructure.Domain.Pipelines.PipelineDebugEvent")]
[KnownType(typeof(PipelinePaused))]
[KnownType(typeof(PipelineResumed))]
[KnownType(typeof(PipelineBreakpointChanged))]
[KnownType(typeof(PipelineBreakpointRemoved))]
[KnownType(typeof(PipelineInspectCompleted))]
[KnownType(typeof(PipelineRequestTimeout))]
[KnownType(typeof(PipelineDebugModeDisabled))]
public record PipelineDebugEvent(
    string PipelineId,
    Guid SessionId,
    Guid StageRunId,
    DateTimeOffset Timestamp);

/// <summary>
/// Pipeline went from Running (or Starting) to Paused. The pipeline is not
/// consuming or producing while paused; only the debug grain stays responsive.
/// </summary>
[GenerateSerializer, Alias("Pritador.Fusion.Infrastructure.Domain.Pipelines.PipelinePaused")]
public record PipelinePaused(
    string PipelineId,
    Guid SessionId,
    Guid StageRunId,
    DateTimeOffset Timestamp)
    : PipelineDebugEvent(PipelineId, SessionId, StageRunId, Timestamp);

/// <summary>
/// Pipeline went from Paused back to Running. The operator's changes have been
/// applied (or discarded, per the command's parameters).
/// </summary>
[GenerateSerializer, Alias("Pritador.Fusion.Infrastructure.Domain.Pipelines.PipelineResumed")]
public record PipelineResumed(
    string PipelineId,
    Guid SessionId,
    Guid StageRunId,
    DateTimeOffset Timestamp)
    : PipelineDebugEvent(PipelineId, SessionId, StageRunId, Timestamp);

/// <summary>
/// A breakpoint was added, modified, or disabled. Subscribers may reconcile their
/// local view of the breakpoint set from the previous and current state flags.
/// </summary>
[GenerateSerializer, Alias("Pritador.Fusion.Infrastructure.Domain.Pipelines.PipelineBreakpointChanged")]
public record PipelineBreakpointChanged(
    string PipelineId,
    Guid SessionId,
    Guid StageRunId,
    DateTimeOffset Timestamp,
    [property: Id(0)] Guid BreakpointId,
    [property: Id(1)] bool PreviousState,
    [property: Id(2)] bool CurrentState)
    : PipelineDebugEvent(PipelineId, SessionId, StageRunId, Timestamp);

/// <summary>
/// A breakpoint was removed outright (as opposed to merely disabled). Distinct
/// event type so subscribers can special-case log lines and debug-UI animations.
/// </summary>
[GenerateSerializer, Alias("Pritador.Fusion.Infrastructure.Domain.Pipelines.PipelineBreakpointRemoved")]
public record PipelineBreakpointRemoved(
    string PipelineId,
    Guid SessionId,
    Guid StageRunId,
    DateTimeOffset Timestamp,
    [property: Id(0)] Guid BreakpointId)
    : PipelineDebugEvent(PipelineId, SessionId, StageRunId, Timestamp);

/// <summary>
/// An operator's inspect command completed. `Payload` is the bounded preview defined
/// by the target-specific enricher; `Truncated` is true when any part of the probe's
/// output was capped.
/// </summary>
[GenerateSerializer, Alias("Pritador.Fusion.Infrastructure.Domain.Pipelines.PipelineInspectCompleted")]
public record PipelineInspectCompleted(
    string PipelineId,
    Guid SessionId,
    Guid StageRunId,
    DateTimeOffset Timestamp,
    Guid BreakpointId,
    ImmutableDictionary<string, object?>? Payload,
    bool Truncated)
    : PipelineDebugEvent(PipelineId, SessionId, StageRunId, Timestamp);

/// <summary>
/// A debug command had to be aborted because the stage did not respond within the
/// configured timeout.
/// </summary>
[GenerateSerializer, Alias("Pritador.Fusion.Infrastructure.Domain.Pipelines.PipelineRequestTimeout")]
public record PipelineRequestTimeout(
    string PipelineId,
    Guid SessionId,
    Guid StageRunId,
    DateTimeOffset Timestamp,
    PipelineDebugCommand? FailedCommand,
    string? Detail)
    : PipelineDebugEvent(PipelineId, SessionId, StageRunId, Timestamp);

/// <summary>
/// Emitted once when debug mode transitions from enabled to disabled. Subscribers
/// that were keeping a list of active debug pipelines use this event to clean up.
/// </summary>
[GenerateSerializer, Alias("Pritador.Fusion.Infrastructure.Domain.Pipelines.PipelineDebugModeDisabled")]
public record PipelineDebugModeDisabled(
    string PipelineId,
    Guid SessionId,
    Guid StageRunId,
    DateTimeOffset Timestamp)
    : PipelineDebugEvent(PipelineId, SessionId, StageRunId, Timestamp);
