/*
 * Orleans-serializable license event carrying an updated license and its allocations, both set
 * only by the constructor.
 */
using System.Collections.Immutable;
using Pritador.Fusion.Infrastructure.Domain.Licensing;
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.System;

[GenerateSerializer]
public class LicenseUpdatedEvent : LicenseEvent
{
    /// <summary>
    /// Orleans matches members by these Id values, so changing them breaks reading previously
    /// serialized events.
    /// </summary>
    [Id(0)]
    public License License { get; }
    
    [Id(1)]
    public ImmutableArray<LicenseAllocation> LicenseAllocations { get; }

    public LicenseUpdatedEvent(License license, ImmutableArray<LicenseAllocation> licenseAllocations)
    {
        License = license;
        LicenseAllocations = licenseAllocations;
    }
}
