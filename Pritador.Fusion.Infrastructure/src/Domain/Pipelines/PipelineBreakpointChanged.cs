/*
 * Debug event recording a breakpoint's enabled state before and after a change.
 */
using System;

namespace Pritador.Fusion.Infrastructure.Domain.Pipelines;

[Orleans.GenerateSerializer]
public record PipelineBreakpointChanged(Guid BreakpointId, bool PreviousState, bool CurrentState) : PipelineDebugEvent;
