/*
 * Declares async create, read, update and delete calls for tags keyed by Guid. ExistsAsync answers
 * with a bool instead of loading the Tag.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Pritador.Fusion.Infrastructure.Domain.Dashboards;

namespace Pritador.Fusion.Service.Persistence
{
    public interface ITagRepository
    {
        Task AddAsync(Tag tag, CancellationToken cancellationToken = default);

        Task UpdateAsync(Tag tag, CancellationToken cancellationToken = default);

        Task<Tag> GetAsync(Guid id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns every tag as an ICollection, so callers get a count without enumerating.
        /// </summary>
        Task<ICollection<Tag>> GetAllAsync(CancellationToken cancellationToken = default);

        Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);

        Task<bool> ExistsAsync(Guid id, CancellationToken cancellationToken = default);
    }
}
