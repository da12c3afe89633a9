/*
 * Holds the per-job state that a pipeline's operators share: job and topology ids, the
 * cancellation token, the alert dispatcher and an optional debugger. Operators call DebugAsync
 * before each execution. It does nothing until AttachDebugger installs a debugger, and
 * DetachDebugger closes the debug event channel and disposes that debugger.
 */
using System.Threading.Channels;

using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Pipelines;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Pipeline;

using Microsoft.Extensions.Logging;

using Orleans;
using Orleans.Runtime;

namespace Pritador.Fusion.Pipeline.Compiler.Runtime
{
    public class RuntimePipelineContext : IPipelineContext
    {
        public Guid TopologyId { get; }

        public Guid JobId { get; }

        private PipelineAlertDispatcher AlertDispatcher { get; }

        public Channel<PipelineDebugEvent> DebugEventChannel { get; }

        public CancellationToken CancellationToken { get; }

        public ILogger Log { get; }

        public IPipelineDebugger? Debugger { get; private set; }

        private IGrainFactory GrainFactory { get; }

        public RuntimePipelineContext(
            Guid jobId,
            Guid topologyId,
            IGrainFactory grainFactory,
            PipelineAlertDispatcher alertDispatcher,
            ILogger log,
            CancellationToken cancellationToken)
        {
            JobId = jobId;
            Log = log;
            GrainFactory = grainFactory;
            TopologyId = topologyId;
            AlertDispatcher = alertDispatcher;

            // Because the channel is unbounded, TryWrite never rejects a debugger event for lack
            // of room; only completing the writer stops writes.
            DebugEventChannel = Channel.CreateUnbounded<PipelineDebugEvent>();
            CancellationToken = cancellationToken;
        }

        public void AttachDebugger(IPipelineDebugger debugger)
        {
            Log.LogTrace("Attached debugger to job <{JobId}>", JobId);
            Debugger = debugger;
            // The debugger is only stored here; any debugger stored before is replaced.
            return;
        }

        public void DetachDebugger()
        {
            Log.LogTrace("Detached debugger from job <{JobId}>", JobId);
            // Completing the writer lets readers of the channel finish; TryComplete returns false
            // instead of throwing when the channel is already complete, so repeated detaches are
            // tolerated.
            DebugEventChannel.Writer.TryComplete();
            Debugger?.Dispose();
            Debugger = null;
        }

        public async Task DebugAsync(PipelineCallFrame frame, CancellationToken cancellationToken = default)
        {
            // Without a debugger the frame is ignored, and the operator runs at once.
            if (Debugger is null)
                return;

            Log.LogTrace("Debug {OperatorId}", frame.SourceId);
            // This await may last until the user resumes a break, which delays the operator call
            // that follows it.
            await Debugger.DebugAsync(frame, cancellationToken);
        }

        public void Alert(
            PipelineAlertSeverity level,
            string message,
            Guid? topologyOperatorId = null)
        {
            // The dispatcher takes the job from the request context, which only operator calls
            // set; alerts raised outside them (initialization, job start and end) get this job's.
            AlertDispatcher.Alert(message, level, topologyOperatorId, new PipelineContextId(JobId, TopologyId, topologyOperatorId));
        }
    }
}
