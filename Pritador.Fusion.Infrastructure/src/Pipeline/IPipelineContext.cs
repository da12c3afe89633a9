/*
 * Per-job context shared by a pipeline run. It names the topology and the job, and raises alerts
 * that can be tied to one operator. It also holds a channel of debug events and a nullable
 * Debugger that is set by AttachDebugger and cleared by DetachDebugger.
 */
using System.Threading.Channels;
using System.Threading.Tasks;
using System;

using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Pipelines;

namespace Pritador.Fusion.Infrastructure.Pipeline;

public interface IPipelineContext
{
    Guid TopologyId { get; }

    Guid JobId { get; }

    Channel<PipelineDebugEvent> DebugEventChannel { get; }

    void Alert(PipelineAlertSeverity level, string text, Guid? topologyOperatorId = null);

    void AttachDebugger(IPipelineDebugger debugger);

    void DetachDebugger();

    IPipelineDebugger? Debugger { get; }

    Task DebugAsync(PipelineCallFrame frame, CancellationToken cancellationToken);
}
