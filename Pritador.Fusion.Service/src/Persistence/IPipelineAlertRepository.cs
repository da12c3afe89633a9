using Pritador.Fusion.Infrastructure.Domain;

namespace Pritador.Fusion.Service.Persistence
{
    /// <summary>
    /// Persistence for alerts raised while a pipeline job runs, grouped by job id. Alerts are
    /// inserted one at a time and read per job, optionally filtered by severity. They can also be
    /// summarized as counts, and are pruned by age through DeleteAsync.
    /// </summary>
    public interface IPipelineAlertRepository
    {
        /// <summary>
        /// Records an alert from a pipeline execution.
        /// </summary>
        Task InsertPipelineAlertAsync(PipelineAlert alert, CancellationToken cancellationToken);

        /// <summary>
        /// Gets all alerts associated to the specified <paramref name="jobId"/>.
        /// </summary>
        /// <param name="jobId">The job id to fetch alerts for.</param>
        /// <param name="severityFilter">An optional filter to only include alerts of the specified severity.</param>
        Task<ICollection<PipelineAlert>> GetPipelineAlertsAsync(Guid jobId, PipelineAlertSeverity? severityFilter, CancellationToken cancellationToken);

        /// <summary>
        /// Fetches alert counts associated to the specified <paramref name="jobId"/>.
        /// </summary>
        /// <param name="jobId">The job id to fetch alerts for.</param>
        Task<ICollection<PipelineAlertSummary>> GetAlertSummaryAsync(Guid jobId, CancellationToken cancellationToken);

        /// <summary>
        /// Deletes old alerts from the database.
        /// </summary>
        /// <param name="cutoff">Alerts older than this time should be removed.</param>
        Task DeleteAsync(DateTime cutoff, CancellationToken cancellationToken);

    }
}
