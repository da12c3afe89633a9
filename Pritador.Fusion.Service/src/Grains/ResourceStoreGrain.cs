/*
 * Lists and creates stored resource records for admin callers. Listing turns every repository
 * record into a lighter ResourceItem inside a ResourceIndex. Creation stamps both timestamps with
 * one UTC time, stores the record, and then registers a license allocation for its Id with the
 * license grain keyed by Guid.Empty.
 */
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain.Licensing;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Service.Persistence;
using Pritador.Fusion.Infrastructure;
using Orleans.Runtime;

namespace Pritador.Fusion.Service.Grains;

public class ResourceStoreGrain(IResourceRepository resourceRepository, IGrainFactory grainFactory) : Orleans.Grain, IResourceStoreGrain
{
    private IResourceRepository ResourceRepository { get; } = resourceRepository;

    private IGrainFactory GrainFactory { get; } = grainFactory;

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async Task<ResourceIndex> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var result = await ResourceRepository.GetAllAsync(cancellationToken);

        // Each index entry keeps only the id, name, both timestamps, kind and version of a record.
        return new ResourceIndex(result.Items.Select(x => new ResourceItem
        {
            Id = x.Id,
            Name = x.Name,
            DateCreated = x.DateCreated,
            DateLastModified = x.DateLastModified,
            Kind = x.Kind,
            Version = x.Version,
        }));
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async Task CreateAsync(Resource resource, CancellationToken cancellationToken = default)
    {
        var licensingSupervisor = GrainFactory.GetGrain<ILicenseGrain>(Guid.Empty);

        var timestamp = DateTime.UtcNow;

        // This overwrites whatever timestamps the caller set, on the very object that is passed
        // in.
        resource.DateLastModified = timestamp;
        resource.DateCreated = timestamp;

        await ResourceRepository.AddAsync(resource, cancellationToken);

        // The allocation is added after the insert and is not undone if the insert succeeded but
        // this call fails.
        await licensingSupervisor.AddAllocationAsync(new LicenseAllocation
        {
            EntityType = LicenseConstants.ResourceKind,
            EntityId = resource.Id
        }, cancellationToken);
    }   
}
