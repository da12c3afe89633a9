using System;
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.Pipelines;

/// <summary>
/// Represents commands that can be issued to control debugging behaviour.
/// </summary>
[GenerateSerializer]
public record PipelineDebugCommand(PipelineDebugCommandId CommandId, Guid Target);

/// <summary>
/// Represents debugger notifications emitted by running pipelines.
/// </summary>
[GenerateSerializer]
public abstract record PipelineDebugEvent;

/// <summary>
/// Signals that the pipeline entered a new debugger mode.
/// </summary>
[GenerateSerializer]
public record PipelineDebugStateChanged(PipelineDebuggerMode PreviousMode, PipelineDebuggerMode CurrentMode)
    : PipelineDebugEvent;

/// <summary>
/// Signals that a breakpoint was matched during execution.
/// </summary>
[GenerateSerializer]
public record PipelineBreakpointHit(
    Guid BreakpointId,
    Guid SourceId,
    Guid SinkId,
    int Source,
    int Sink)
    : PipelineDebugEvent;

/// <summary>
/// Signals that a new breakpoint was registered.
/// </summary>
[GenerateSerializer]
public record PipelineBreakpointSet(Guid BreakpointId, Guid OperatorId)
    : PipelineDebugEvent;

/// <summary>
/// Signals that a breakpoint was removed from the pipeline.
/// </summary>
[GenerateSerializer]
public record PipelineBreakpointRemoved(Guid BreakpointId)
    : PipelineDebugEvent;

/// <summary>
/// Represents a snapshot of the pipeline debugger state.
/// </summary>
[GenerateSerializer]
public record PipelineDebugSnapshot(PipelineDebuggerState State)
    : PipelineDebugEvent;
