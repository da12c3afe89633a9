/*
 * Orleans contract for the Guid-keyed grain that holds preferences. Both members always
 * interleave, so a read may run while an update is still awaiting.
 */
using System.Threading;
using Orleans;
using Orleans.Concurrency;
using Pritador.Fusion.Infrastructure.Domain;

namespace Pritador.Fusion.Infrastructure.Grains;

public interface IPreferencesStoreGrain : IGrainWithGuidKey
{
    [AlwaysInterleave]
    Task<Preferences> UpdateAsync(Preferences preferences, CancellationToken cancellationToken = default);

    [AlwaysInterleave, ReadOnly]
    Task<Preferences> GetAsync(CancellationToken cancellationToken = default);
}
