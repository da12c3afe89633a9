/*
 * Resource trait that reports its StoreForwardState and purges what it holds.
 */
using Orleans;

using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Traits.StoreForward;

namespace Pritador.Fusion.Infrastructure.Traits;

public interface IStoreForward : IResourceTrait
{
    Task<StoreForwardState> GetStoreForwardStateAsync();

    Task PurgeStoreForwardAsync();
}
