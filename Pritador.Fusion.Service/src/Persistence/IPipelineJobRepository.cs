using Pritador.Fusion.Infrastructure.Domain;

namespace Pritador.Fusion.Service.Persistence
{
    /// <summary>
    /// A client for fetching <see cref="PipelineJob"/> metadata.
    /// </summary>
    public interface IPipelineJobRepository
    {
        /// <summary>
        /// Fetches all active (not completed) pipeline jobs on the node.
        /// </summary>
        Task<ICollection<PipelineJob>> GetActiveAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Inserts a brand new job to the database.
        /// </summary>
        /// <param name="job">The job to insert</param>
        Task AddAsync(PipelineJob job, CancellationToken cancellationToken = default);

        /// <summary>
        /// Updates an existing job in the database.  The job must already exist.
        /// </summary>
        /// <param name="job">The job to update.</param>
        Task UpdateAsync(PipelineJob job, CancellationToken cancellationToken = default);
        
        /// <summary>
        /// Deletes a job by id
        /// </summary>
        /// <param name="id">The id of the job to clean up.</param>
        Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Deletes all job details from the database relating to the pipeline topology id.
        /// </summary>
        Task DeleteAllByPipelineIdAsync(Guid pipelineTopologyId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets a pipeline job by primary key.
        /// </summary>
        /// <param name="id">The id of the pipeline job.</param>
        Task<PipelineJob?> GetAsync(Guid id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Fetches all jobs that exist in the database or, optionally, ones associated to a specific
        /// pipeline topology id.
        /// </summary>
        Task<ICollection<PipelineJob>> GetAllAsync(Guid? pipelineTopologyId = default, CancellationToken cancellationToken = default);

        /// <summary>
        /// Performs a cleanup on history that is prior to the cutoff time.
        /// </summary>
        /// <param name="cutoff">The timestamp to begin from and work backwards from that should be deleted from the history.</param>
        Task DeleteHistoryAsync(DateTime cutoff, CancellationToken cancellationToken = default);

    }
}
