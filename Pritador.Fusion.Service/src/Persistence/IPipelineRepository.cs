/*
 * Declares async storage for pipeline topologies keyed by Guid. AddAsync returns the Guid of the
 * added topology, and the get, execution-status, dashboard lookup and delete calls take that Guid.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Pipelines;

namespace Pritador.Fusion.Service.Persistence
{
    public interface IPipelineRepository
    {
        Task<Guid> AddAsync(PipelineTopology topology, CancellationToken cancellationToken);

        Task<PipelineTopology> GetAsync(Guid id, CancellationToken cancellationToken);

        Task UpdateAsync(PipelineTopology topology, CancellationToken cancellationToken);

        /// <summary>
        /// Records a run by id and timestamp, without passing a whole topology as UpdateAsync does.
        /// </summary>
        Task UpdateExecutionStatusAsync(Guid id, DateTime dateExecuted, CancellationToken cancellationToken);

        Task<PipelineIndex> GetAllAsync(CancellationToken cancellationToken);

        Task<ICollection<string>> GetDataSourcesByDashboardAsync(Guid id, CancellationToken cancellationToken);

        /// <summary>
        /// Unlike the other members, this takes no cancellation token.
        /// </summary>
        Task DeleteAsync(Guid id);
    }
}
