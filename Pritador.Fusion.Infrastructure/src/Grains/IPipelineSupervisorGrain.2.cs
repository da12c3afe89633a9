/*
 * Orleans contract for the grain that oversees pipeline jobs. It lists active jobs, starts
 * executions by pipeline id, takes job updates and deletion notices, and prunes history and alerts
 * older than a cutoff. InitializeAsync and NotifyJobDeletedAsync are the only members without
 * AlwaysInterleave, so only those two are kept from running concurrently with each other. Every
 * other member may overlap any call.
 */
using System.Collections.Generic;
using Orleans;
using Orleans.Concurrency;
using Pritador.Fusion.Infrastructure.Domain;

namespace Pritador.Fusion.Infrastructure.Grains;

public interface IPipelineSupervisorGrain : IGrainWithGuidKey
{
    Task InitializeAsync();

    #region Fetch 

    [AlwaysInterleave, ReadOnly]
    Task<ICollection<PipelineJob>> GetActiveJobsAsync(CancellationToken cancellationToken);

    #endregion Fetch

    #region Updates

    [AlwaysInterleave]
    Task CancelAllJobsAsync(Guid? pipelineId = null);

    [AlwaysInterleave]
    Task HideInactiveJobsAsync();

    [AlwaysInterleave, ReadOnly]
    Task DeleteAllJobsAsync(Guid pipelineId, CancellationToken cancellationToken = default);

    [AlwaysInterleave]
    Task<PipelineJob> ExecuteAsync(Guid pipelineId, PipelineExecutionOptions options, CancellationToken cancellationToken);

    /// <summary>
    /// Returns a ValueTask, which callers must await at most once.
    /// </summary>
    ValueTask NotifyJobDeletedAsync(Guid id);

    [AlwaysInterleave, ReadOnly]
    Task DeleteJobHistoryAsync(DateTime cutoff, CancellationToken cancellationToken = default);

    [AlwaysInterleave, ReadOnly]
    Task DeleteJobAlertsAsync(DateTime cutoff, CancellationToken cancellationToken = default);

    /// <summary>
    /// Also a ValueTask, so the single-await rule applies here too.
    /// </summary>
    [AlwaysInterleave]
    ValueTask UpdateJobAsync(PipelineJob job);

    #endregion Updates
}
