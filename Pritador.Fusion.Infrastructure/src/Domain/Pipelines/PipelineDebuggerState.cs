/*
 * Serializable state of a pipeline debugger, rebuilt by passing debug events to Apply, which
 * routes each known event type to a private handler that updates the mode, the breakpoint list,
 * the set of enabled breakpoint ids, or the paused position. Breakpoints holds every defined
 * breakpoint with its operator, while ActiveBreakpoints holds only the ids currently enabled, so a
 * breakpoint can be listed but disabled. Continue, Step and SetShouldBreak change the break flag
 * directly without an event.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pritador.Fusion.Infrastructure.Domain.Pipelines;

[Orleans.GenerateSerializer]
public class PipelineDebuggerState
{
    /// <summary>
    /// A new state starts in Watching mode with no breakpoints, no current breakpoint and no
    /// pending break.
    /// </summary>
    public PipelineDebuggerState()
    {
        ActiveBreakpoints = new HashSet<Guid>();
        Breakpoints = new List<PipelineBreakpoint>();

        Mode = PipelineDebuggerMode.Watching;
        CurrentBreakpoint = null;
        ShouldBreak = false;
    }

    /// <summary>
    /// The Orleans Id values fix each member's slot in the serialized form, so they must stay
    /// unchanged when members are added or reordered.
    /// </summary>
    [Orleans.Id(0)]
    public PipelineDebuggerMode Mode { get; private set; }

    [Orleans.Id(1)]
    public IList<PipelineBreakpoint> Breakpoints { get; }

    [Orleans.Id(2)]
    public ISet<Guid> ActiveBreakpoints { get; }

    /// <summary>
    /// Null whenever the debugger is not stopped at a breakpoint; it is set only by a hit event and
    /// cleared by Continue or Step.
    /// </summary>
    [Orleans.Id(3)]
    public PipelineBreakpointInfo CurrentBreakpoint { get; private set; }

    [Orleans.Id(4)]
    public bool ShouldBreak { get; private set; }

    /// <summary>
    /// Resumes after a stop: clears the pending break and forgets where execution was paused.
    /// </summary>
    public void Continue()
    {
        ShouldBreak = false;
        CurrentBreakpoint = null;
    }

    /// <summary>
    /// Like Continue, it clears the paused position, but it sets ShouldBreak so that a break is
    /// requested again.
    /// </summary>
    public void Step()
    {
        ShouldBreak = true;
        CurrentBreakpoint = null;
    }

    public void SetShouldBreak(bool value)
    {
        ShouldBreak = value;
    }

    /// <summary>
    /// Reaching a breakpoint consumes any pending break request and records the hit location from
    /// the event's fields.
    /// </summary>
    void OnBreakpointHit(PipelineBreakpointHit ev)
    {
        ShouldBreak = false;
        CurrentBreakpoint = new PipelineBreakpointInfo(ev.BreakpointId, ev.SourceId, ev.SinkId, ev.Source, ev.Sink);
    }

    /// <summary>
    /// Event types not matched below fall through to the default branch and leave the state
    /// unchanged.
    /// </summary>
    public void Apply<T>(T ev) where T : PipelineDebugEvent
    {
        switch (ev)
        {
            case PipelineDebugStateChanged debugStateChanged:
                OnDebugStateChanged(debugStateChanged);
                break;

            case PipelineBreakpointHit breakpointHit:
                OnBreakpointHit(breakpointHit);
                break;

            case PipelineBreakpointSet breakpointSet:
                OnBreakpointSet(breakpointSet);
                break;

            case PipelineBreakpointRemoved breakpointRemoved:
                OnBreakpointRemoved(breakpointRemoved);
                break;

            case PipelineBreakpointChanged breakpointChanged:
                OnBreakpointChanged(breakpointChanged);
                break;

            case PipelineBreakpointsCleared breakpointsCleared:
                OnBreakpointsCleared(breakpointsCleared);
                break;

            default:
                return;

        }
    }

    void OnDebugStateChanged(PipelineDebugStateChanged ev)
    {
        Mode = ev.CurrentMode;
    }


    /// <summary>
    /// Setting the same id twice adds a second entry to Breakpoints, while the set in
    /// ActiveBreakpoints keeps it once; a newly set breakpoint starts enabled.
    /// </summary>
    void OnBreakpointSet(PipelineBreakpointSet ev)
    {
        var breakpointInfo = new PipelineBreakpoint(ev.BreakpointId, ev.OperatorId);
        Breakpoints.Add(breakpointInfo);
        ActiveBreakpoints.Add(ev.BreakpointId);
    }

    /// <summary>
    /// Removal drops the id from the enabled set and only the first matching list entry, so a
    /// duplicated id leaves its later entries in Breakpoints.
    /// </summary>
    void OnBreakpointRemoved(PipelineBreakpointRemoved ev)
    {
        ActiveBreakpoints.Remove(ev.BreakpointId);

        var item = Breakpoints.FirstOrDefault(x => x.BreakpointId == ev.BreakpointId);
        if (item != null)
        {
            Breakpoints.Remove(item);
        }
    }

    /// <summary>
    /// Toggles only enablement; the breakpoint stays in Breakpoints either way, and the event's
    /// PreviousState is not consulted.
    /// </summary>
    void OnBreakpointChanged(PipelineBreakpointChanged ev)
    {
        if (ev.CurrentState)
        {
            ActiveBreakpoints.Add(ev.BreakpointId);
        }
        else
        {
            ActiveBreakpoints.Remove(ev.BreakpointId);
        }
    }

    /// <summary>
    /// Empties both collections; Mode, CurrentBreakpoint and ShouldBreak are left as they were.
    /// </summary>
    void OnBreakpointsCleared(PipelineBreakpointsCleared ev)
    {
        ActiveBreakpoints.Clear();
        Breakpoints.Clear();
    }
}
