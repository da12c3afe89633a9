/*
 * Resource trait that tests a connection against a string configuration map. The test is read-only
 * and always interleaving.
 */
using Orleans;
using Orleans.Concurrency;
using Pritador.Fusion.Infrastructure.Domain.Resources;

namespace Pritador.Fusion.Infrastructure.Traits;

public interface IConnectable : IResourceTrait
{
    [ReadOnly, AlwaysInterleave]
    Task<TestConnectionResult> TestConnectionAsync(IDictionary<string, string> configuration, CancellationToken cancellationToken);
}
