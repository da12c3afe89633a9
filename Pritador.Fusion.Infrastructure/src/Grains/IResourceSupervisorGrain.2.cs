/*
 * Orleans contract keyed by a Guid whose only member, InitializeAsync, carries no interleaving
 * attribute.
 */
using Orleans;
using Orleans.Concurrency;
using Pritador.Fusion.Infrastructure.Domain.Resources;

namespace Pritador.Fusion.Infrastructure.Grains;

public interface IResourceSupervisorGrain : IGrainWithGuidKey
{
    Task InitializeAsync();
}
