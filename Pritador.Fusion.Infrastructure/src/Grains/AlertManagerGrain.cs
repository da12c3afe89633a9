/*
 * Gives callers one grain for alert work without holding any alert state itself: reads,
 * acknowledgements and deletions are passed straight to the injected registry grain, and
 * dispatching publishes the alert to an observable channel. The registry grain is therefore the
 * single source of alert data. Alerts travel wrapped in Immutable, so Orleans can pass them
 * without making a copy.
 */
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Models;
using Pritador.Fusion.Infrastructure.Services;
using Pritador.Fusion.Infrastructure.Telegram;
using Orleans.Concurrency;
using Serilog;

namespace Pritador.Fusion.Infrastructure.Grains;

public interface IAlertManagerGrain : IGrainWithGuidKey
{
    /// <summary>
    /// ReadOnly lets this call interleave with other read-only calls on the same activation; a null
    /// DateTime goes to the registry unchanged.
    /// </summary>
    [ReadOnly, Transient]
    Task<Immutable<AlertIndex>> GetIndexAsync(DateTime? DateTime, CancellationToken cancellationToken = default);
    /// <summary>
    /// AlwaysInterleave lets this run while other requests to the grain are pending, so dispatches
    /// and acknowledgements have no guaranteed order between them.
    /// </summary>
    [AlwaysInterleave, Transient]
    Task DispatchAsync(Immutable<Alert> Alert, CancellationToken cancellationToken = default);
    [AlwaysInterleave]
    Task AcknowledgeAllAsync(DateTime DateTime, CancellationToken cancellationToken = default);
    [AlwaysInterleave]
    Task AcknowledgeAsync(Guid[] Id, CancellationToken cancellationToken = default);
    [ReadOnly]
    Task<Immutable<Alert>> GetAlertAsync(Guid Id, CancellationToken cancellationToken = default);
    [AlwaysInterleave]
    Task DeleteAlertsAsync(DateTime dateTime, CancellationToken cancellationToken = default);
}

public class AlertManagerGrain(
    ILogger Logger,
    IObservableChannel<Alert> observableChannel,
    INodeRegistryGrain registryGrain,
    ITelegramService telegram
) : Grain, IAlertManagerGrain
{
    public Task<Immutable<AlertIndex>> GetIndexAsync(DateTime? dateTime, CancellationToken cancellationToken)
        => registryGrain.GetIndexAsync(dateTime, cancellationToken);

    /// <summary>
    /// The alert is unwrapped from Immutable and published to the channel; the registry is not
    /// called here.
    /// </summary>
    public Task DispatchAsync(Immutable<Alert> alert, CancellationToken cancellationToken)
        => observableChannel.PublishResilientAsync(alert.Value);

    /// <summary>
    /// Uses the registry's DateTime overload, so "all" covers only what that timestamp selects
    /// there.
    /// </summary>
    public Task AcknowledgeAllAsync(DateTime dateTime, CancellationToken cancellationToken)
        => registryGrain.AcknowledgeAsync(dateTime, cancellationToken);
    public Task AcknowledgeAsync(Guid[] ids, CancellationToken cancellationToken)
        => registryGrain.AcknowledgeAsync(ids, cancellationToken);
    public Task<Immutable<Alert>> GetAlertAsync(Guid Id, CancellationToken cancellationToken)
        => registryGrain.GetAlertAsync(Id, cancellationToken);

    public Task DeleteAlertsAsync(DateTime dateTime, CancellationToken cancellationToken)
       => registryGrain.DeleteAsync(dateTime, cancellationToken);
}
