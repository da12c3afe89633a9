/*
 * Pauses pipeline execution at operator calls and records each debugger action as an event. Each
 * call frame passes through DebugAsync, which takes a one-slot lock. If a pause was requested, or
 * an active breakpoint targets the frame's sink operator, DebugAsync waits in BreakAsync until
 * Continue, Step, cancellation or Dispose sets ContinueEvent. Through Apply, state changes go to
 * the PipelineDebuggerState and then to the shared event channel. A new debugger starts with a
 * pause requested, so the first frame it sees breaks.
 */
using System.Collections.Immutable;
using System.Threading.Channels;

using Pritador.Fusion.Infrastructure.Domain.Pipelines;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Pipeline;

using Microsoft.Extensions.Logging;

using Nito.AsyncEx;

using Orleans.Concurrency;

namespace Pritador.Fusion.Pipeline.Compiler.Runtime
{
    public sealed class RuntimePipelineDebugger : IPipelineDebugger, IDisposable
    {
        public Channel<PipelineDebugEvent> Events { get; }

        /// <summary>
        /// With one slot, frames pause one at a time; others queue on WaitAsync while a break is
        /// held.
        /// </summary>
        private SemaphoreSlim Lock { get; }

        private ILogger Log { get; }

        private PipelineDebuggerState State { get; }

        private AsyncManualResetEvent ContinueEvent { get; }

        private CancellationTokenSource DisposeSource { get; }

        public RuntimePipelineDebugger(
            ILogger log,
            Channel<PipelineDebugEvent> events)
        {
            Log = log;
            Lock = new SemaphoreSlim(1, 1);
            Events = events;
            ContinueEvent = new AsyncManualResetEvent();
            DisposeSource = new CancellationTokenSource();

            State = new PipelineDebuggerState();
            State.SetShouldBreak(true);
        }

        public PipelineDebuggerState CurrentState => State;

        public async Task DebugAsync(PipelineCallFrame frame, CancellationToken cancellationToken)
        {
            var lockTaken = false;
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, DisposeSource.Token);
            try
            {
                // A cancelled wait throws before the lock is taken, and lockTaken keeps the
                // finally block from releasing a slot that this call never held.
                await Lock.WaitAsync(linked.Token);
                lockTaken = true;

                var breakpoint = BreakpointsMatching(frame).FirstOrDefault();

                if (State.ShouldBreak || breakpoint != null)
                    await BreakAsync(frame, breakpoint, linked.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the break or the queued wait quietly, and the caller then runs
                // the operator as usual.
                Log.LogTrace("Cancelled debugger break state");
            }
            finally
            {
                if (lockTaken)
                {
                    // Leaving DebugAsync returns the mode to Running, whether the break ended by
                    // resume or by cancellation.
                    SetMode(PipelineDebuggerMode.Running);

                    try
                    {
                        // Dispose may already have disposed the semaphore, so Release can throw
                        // ObjectDisposedException, which is ignored.
                        Lock.Release();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }
        }

        private async Task BreakAsync(
            PipelineCallFrame frame,
            PipelineBreakpoint? breakpoint,
            CancellationToken cancellationToken)
        {
            // Cleared so that the next frame runs on unless the flag is set again or a breakpoint
            // matches.
            State.SetShouldBreak(false);
            // Reset before any event is published, so a Continue sent in reaction to those events
            // is not lost.
            ContinueEvent.Reset();

            // Guid.Empty marks a pause that came from a requested break rather than from a
            // breakpoint.
            var breakpointId = breakpoint?.BreakpointId ?? Guid.Empty;
            Apply(new PipelineBreakpointHit(breakpointId, frame.SourceId, frame.SinkId, frame.Source, frame.Sink));

            SetMode(PipelineDebuggerMode.Break);
            Apply(new PipelineBreakpointCallFrame(breakpointId, frame.Input));

            // Setting the event when the token is cancelled lets the wait end on cancellation or
            // disposal.
            var registration = cancellationToken.Register(() => ContinueEvent.Set());

            try
            {
                await ContinueEvent.WaitAsync(cancellationToken);
            }
            finally
            {
                await registration.DisposeAsync();
            }
        }

        private void SetMode(PipelineDebuggerMode mode)
        {
            // Skipping an unchanged mode keeps repeated Running transitions from emitting
            // state-changed events.
            if (State.Mode == mode)
                return;

            var e = new PipelineDebugStateChanged(State.Mode, mode);

            State.Apply(e);
            Apply(e);
        }

        private IEnumerable<PipelineBreakpoint> BreakpointsMatching(PipelineCallFrame frame)
            => State.Breakpoints
                .Where(x => State.ActiveBreakpoints.Contains(x.BreakpointId))
                .Where(x => x.OperatorId == frame.SinkId);

        private PipelineBreakpoint? FindBreakpointById(Guid breakpointId)
            => State.Breakpoints.FirstOrDefault(x => x.BreakpointId == breakpointId);

        public void SaveState()
        {
            var e = new PipelineDebugSnapshot(CurrentState);
            Apply(e);
        }

        public void Continue()
        {
            State.Continue();
            ContinueEvent.Set();
        }

        public void Step()
        {
            State.Step();
            ContinueEvent.Set();
        }

        public void Break()
        {
            // A pause request is recorded only while running; during a break the frame is already
            // held.
            if (State.Mode != PipelineDebuggerMode.Running)
                return;

            State.SetShouldBreak(true);
        }

        private void Apply<T>(T ev)
            where T : PipelineDebugEvent
        {
            State.Apply(ev);
            // TryWrite fails only after the channel is completed; the event is then dropped, but
            // the state has still changed.
            Events.Writer.TryWrite(ev);
        }

        public void RemoveAllBreakpoints()
        {
            var ev = new PipelineBreakpointsCleared();
            Apply(ev);
        }

        public void DisableBreakpoint(Guid breakpointId)
        {
            var breakpoint = FindBreakpointById(breakpointId);

            if (breakpoint == null)
                return;

            // The event carries both the previous active flag and the new one, even when the two
            // are equal.
            var ev = new PipelineBreakpointChanged(
                breakpoint.BreakpointId,
                State.ActiveBreakpoints.Contains(breakpointId),
                false);

            Apply(ev);
        }

        public void EnableBreakpoint(Guid breakpointId)
        {
            var breakpoint = FindBreakpointById(breakpointId);

            if (breakpoint == null)
                return;

            var ev = new PipelineBreakpointChanged(
                breakpoint.BreakpointId,
                State.ActiveBreakpoints.Contains(breakpointId),
                true);

            Apply(ev);
        }

        public void SetBreakpoint(Guid operatorId)
        {
            // Only one breakpoint is allowed per operator, so a second request for the same
            // operator is ignored.
            if (State.Breakpoints.FirstOrDefault(x => x.OperatorId == operatorId) is not null)
                return;

            var ev = new PipelineBreakpointSet(Guid.NewGuid(), operatorId);
            Apply(ev);
        }

        public void RemoveBreakpoint(Guid breakpointId)
        {
            if (State.Breakpoints.All(x => x.BreakpointId != breakpointId))
                return;

            var ev = new PipelineBreakpointRemoved(breakpointId);
            Apply(ev);
        }

        #region IDisposable

        public void Dispose()
        {
            try
            {
                // Setting the event and cancelling release any frame paused in BreakAsync before
                // the semaphore is disposed.
                ContinueEvent.Set();
                DisposeSource.Cancel();
                Events.Writer.TryComplete();
            }
            catch (Exception)
            {

            }
            finally
            {
                Lock.Dispose();
            }
        }

        #endregion
    }
}
