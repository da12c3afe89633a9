/*
 * Contract for an interactive pipeline debugger that exposes an event channel and its current
 * state. It controls execution through continue, step and break. Breakpoints are set by operator
 * id but are removed, enabled and disabled by breakpoint id. DebugAsync takes each call frame, and
 * the debugger is disposable.
 */
using System.Threading.Channels;
using System.Threading.Tasks;
using System;
using Pritador.Fusion.Infrastructure.Domain.Pipelines;

namespace Pritador.Fusion.Infrastructure.Pipeline;

public interface IPipelineDebugger : IDisposable
{
    public Channel<PipelineDebugEvent> Events { get; }

    public PipelineDebuggerState CurrentState { get; }

    void SaveState();

    void Continue();

    void Step();

    void Break();

    void SetBreakpoint(Guid operatorId);

    void RemoveBreakpoint(Guid breakpointId);

    void RemoveAllBreakpoints();

    void EnableBreakpoint(Guid breakpointId);

    void DisableBreakpoint(Guid breakpointId);

    Task DebugAsync(PipelineCallFrame frame, CancellationToken cancellationToken);
}
