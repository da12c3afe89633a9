/*
 * Orleans grain contract, addressed by a string key, for starting, listing, cancelling, hiding and
 * deleting pipeline jobs and purging old history and alerts.
 */
using Pritador.Fusion.Infrastructure.Domain;
using Orleans;
using Orleans.Concurrency;

namespace Pritador.Fusion.Infrastructure.Grains;

public interface IPipelineSupervisorGrain : IGrainWithStringKey
{
    Task InitializeAsync();

    /// <summary>
    /// AlwaysInterleave lets this call run during any other request on the activation, so it gets
    /// no turn exclusion.
    /// </summary>
    [ReadOnly]
    [AlwaysInterleave]
    Task<ICollection<PipelineJob>> GetActiveJobsAsync(CancellationToken cancellationToken);

    [AlwaysInterleave]
    Task CancelAllJobsAsync(Guid? userId);

    [ReadOnly]
    [AlwaysInterleave]
    Task DeleteAllJobsAsync(Guid userId, CancellationToken cancellationToken);

    [AlwaysInterleave]
    Task HideInactiveJobsAsync();

    [AlwaysInterleave]
    Task<PipelineJob> ExecuteAsync(Guid userId, PipelineExecutionOptions? options, CancellationToken cancellationToken);

    /// <summary>
    /// Unmarked, so it takes an exclusive turn against other unmarked calls such as
    /// InitializeAsync.
    /// </summary>
    ValueTask NotifyJobDeletedAsync(Guid jobExecutionId);
    [ReadOnly]
    [AlwaysInterleave]
    Task DeleteJobHistoryAsync(DateTime olderThan, CancellationToken cancellationToken);
    [ReadOnly]
    [AlwaysInterleave]
    Task DeleteJobAlertsAsync(DateTime olderThan, CancellationToken cancellationToken);
}
