/*
 * Resource trait whose one member receives a flag saying whether a license allocation is held.
 */
using Orleans;
using Pritador.Fusion.Infrastructure.Domain.Resources;

namespace Pritador.Fusion.Infrastructure.Traits;

public interface ILicenseListener : IResourceTrait
{
    Task LicenseAllocationChangedAsync(bool isAllocated);
}
