/*
 * Pipeline debugger command ids. The last six names alias earlier members, so Reset equals
 * RemoveAllBreakpoints and SaveState equals Snapshot.
 */
namespace Pritador.Fusion.Infrastructure.Domain.Pipelines;

public enum PipelineDebugCommandId
{
    Snapshot,
    SetBreakpoint,
    EnableBreakpoint,
    DisableBreakpoint,
    RemoveBreakpoint,
    RemoveAllBreakpoints,
    Continue,
    Step,
    Break,
    SaveState = Snapshot,
    Set = SetBreakpoint,
    Enable = EnableBreakpoint,
    Disable = DisableBreakpoint,
    Remove = RemoveBreakpoint,
    Reset = RemoveAllBreakpoints
}
