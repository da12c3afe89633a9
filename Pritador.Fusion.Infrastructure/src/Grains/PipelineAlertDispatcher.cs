using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Streaming;

namespace Pritador.Fusion.Infrastructure.Grains;

/// <summary>
/// Publishes pipeline alerts to the job event stream, tagged with the pipeline context of the
/// current Orleans request.
/// </summary>
public class PipelineAlertDispatcher
{
    private readonly Func<Guid, IBroadcastStream<PipelineJobEvent>> _jobEventStream;

    public PipelineAlertDispatcher(IBroadcastStream<PipelineJobEvent> jobEventStream)
    {
        _jobEventStream = _ => jobEventStream;
    }

    /// <summary>
    /// For a dispatcher shared by jobs (a resource's): each alert goes to the event stream of the
    /// job whose call raised it.
    /// </summary>
    public PipelineAlertDispatcher(Func<Guid, IBroadcastStream<PipelineJobEvent>> jobEventStream)
    {
        _jobEventStream = jobEventStream;
    }

    public void Info(string message) => Alert(message, PipelineAlertSeverity.Info);
    public void Warning(string message) => Alert(message, PipelineAlertSeverity.Warning);
    public void Error(string message) => Alert(message, PipelineAlertSeverity.Error);
    public void Fatal(string message) => Alert(message, PipelineAlertSeverity.Fatal);
    
    /// <summary>
    /// async void: callers cannot await the dispatch or observe its completion. The job comes from
    /// the pipeline request context, else from <paramref name="fallback"/>.
    /// </summary>
    public async void Alert(
        string message,
        PipelineAlertSeverity severity,
        Guid? operatorId = default,
        PipelineContextId? fallback = default)
    {
        var id = (PipelineContextId?)Orleans.Runtime.RequestContext.Get(Constants.PipelineRequestContext) ?? fallback;

        // Without a pipeline context, the alert is dropped silently.
        if(id == null)
        {
            return;
        }

        var (jobId, pipelineId, contextOperatorId) = id.Value;
        // An explicit operator id takes precedence over the one carried in the request context.
        var alert = new PipelineAlert(DateTimeOffset.UtcNow, severity, jobId, pipelineId, operatorId ?? contextOperatorId, message);
        await DispatchAsync(alert);
    }

    private async ValueTask DispatchAsync(PipelineAlert alert)
    {
        // Publish failures are swallowed, so raising an alert never throws back into the caller.
        try
        {
            var alertEvent = new AlertPipelineJobEvent(alert.JobId, alert.PipelineId, alert);
            await _jobEventStream(alert.JobId).PublishAsync(alertEvent);
        }
        catch(Exception)
        {
        }
    }
}
