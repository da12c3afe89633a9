/*
 * Declares async storage for resources keyed by Guid: an index of all resources, single and batch
 * reads, update, delete, add and copy.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Pritador.Fusion.Infrastructure.Domain.Resources;

namespace Pritador.Fusion.Service.Persistence
{
    public interface IResourceRepository
    {
        Task<ResourceIndex> GetAllAsync(CancellationToken cancellationToken = default);

        Task<Resource> GetAsync(Guid id, CancellationToken cancellationToken = default);

        /// <summary>
        /// This batch overload of GetAsync takes a sequence of ids and returns a sequence of
        /// resources.
        /// </summary>
        Task<IEnumerable<Resource>> GetAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken = default);

        Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);

        Task UpdateAsync(Resource resource, CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes the id of an existing resource and returns a Guid, while AddAsync returns no id.
        /// </summary>
        Task<Guid> CopyAsync(Guid id, CancellationToken cancellationToken = default);

        Task AddAsync(Resource resource, CancellationToken cancellationToken = default);
    }
}
