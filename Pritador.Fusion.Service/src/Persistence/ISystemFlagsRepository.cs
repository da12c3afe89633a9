/*
 * Stores system flags: SetAsync writes one SystemFlag, FetchAsync reads one by its string key, and
 * FetchAllAsync returns a SystemFlags result.
 */
using System.Threading;
using System.Threading.Tasks;

using Pritador.Fusion.Infrastructure.Domain;

namespace Pritador.Fusion.Service.Persistence
{
    public interface ISystemFlagsRepository
    {
        Task SetAsync(SystemFlag flag, CancellationToken cancellationToken);

        Task<SystemFlag> FetchAsync(string key, CancellationToken cancellationToken);

        Task<SystemFlags> FetchAllAsync(CancellationToken cancellationToken);
    }
}
