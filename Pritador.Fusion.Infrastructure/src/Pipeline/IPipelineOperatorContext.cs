/*
 * Context handed to each operator while a pipeline runs. It ties the operator to the job, the
 * topology and its own operator id, and provides logging, alerts, configuration lookup, locked
 * state access, scheduling, resources and broadcast streams. Output leaves through ForwardAsync or
 * EmitAsync with a selector. SetEmitHandler installs the EmitHandler delegate, which receives the
 * context, batch, selector and cancellation token.
 */
using System;
using System.Threading.Tasks;

using Apache.Arrow;

using Microsoft.Extensions.Logging;

using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Streaming;

namespace Pritador.Fusion.Infrastructure.Pipeline;


public delegate Task EmitHandler(IPipelineOperatorContext context, RecordBatch batch, int selector, CancellationToken cancellationToken);

public interface IPipelineOperatorContext
{
    IPipelineContext PipelineContext { get; }

    IPipelineScheduleContext PipelineScheduleContext { get; }

    Guid JobId { get; }

    Guid TopologyId { get; }

    Guid TopologyOperatorId { get; }

    Guid SourceOperatorId { get; set; }

    int Selector { get; set; }

    void SetRequestContext();

    /// <summary>
    /// Returns a context for another operator and selector, which lets one operator's output be
    /// routed to a different operator id.
    /// </summary>
    IPipelineOperatorContext Call(Guid operatorId, int selector);

    void SetEmitHandler(EmitHandler handler);

    ILogger Log { get; }

    void Alert(PipelineAlertSeverity level, string text);

    T? Configuration<T>() where T : class;

    T? Configuration<T>(string key) where T : class;

    /// <summary>
    /// State is reachable only inside the callback given to LockAsync, which receives an
    /// IPipelineStateContext for reading and committing it.
    /// </summary>
    Task LockAsync(Func<IPipelineStateContext, Task> fn);

    Task ForwardAsync(RecordBatch batch);

    Task EmitAsync(RecordBatch batch, int selector);

    Task EmitAsync<T>(RecordBatch batch, T selector);

    Task ScheduleAsync(Func<IPipelineScheduleContext, Task> fn);

    Task<Resource?> GetResourceAsync(Guid id);

    T? GetResourceTrait<T>(Guid resourceId) 
        where T : class, IResourceTrait;

    IBroadcastStream<T> GetStream<T>(BroadcastStreamId streamId);
}
