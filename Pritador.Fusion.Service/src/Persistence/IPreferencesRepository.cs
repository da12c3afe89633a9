/*
 * Reads and writes a single Preferences object that needs no key or id; both calls make the
 * cancellation token optional.
 */
using System.Threading;
using System.Threading.Tasks;

using Pritador.Fusion.Infrastructure.Domain;

namespace Pritador.Fusion.Service.Persistence
{
    public interface IPreferencesRepository
    {
        Task<Preferences> GetAsync(CancellationToken cancellationToken = default);

        Task UpdateAsync(Preferences preferences, CancellationToken cancellationToken = default);
    }
}
