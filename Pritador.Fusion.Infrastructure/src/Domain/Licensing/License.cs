/*
 * Data carried for licensing: a License with its key, expiry dates, features, status, licensee,
 * meters, metadata, issues and licensed entity ids, plus request and response shapes for setting
 * and reading entity allocations by type. All are marked Immutable and serializable for Orleans
 * with fixed member ids. The only behaviour is Meter, a lookup of a meter by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.Licensing
{
    [Immutable]
    [GenerateSerializer]
    public class LicenseIssue
    {
        [Id(0)]
        public string Message { get; set; }
    }

    [Immutable]
    [GenerateSerializer]
    public class License
    {
        [Id(0)]
        public string LicenseKey { get; set; }

        [Id(1)]
        public string ProductId { get; set; }

        [Id(2)]
        public DateTime DateExpires { get; set; }

        [Id(3)]
        public DateTime TrialDateExpires { get; set; }

        [Id(4)]
        public DateTime DemoDateExpires { get; set; }

        [Id(5)]
        public IList<string> Features { get; set; }

        [Id(6)]
        public bool Online { get; set; }

        [Id(7)]
        public LicenseStatus Status { get; set; }

        [Id(8)]
        public LicenseType LicenseType { get; set; }

        [Id(9)]
        public Licensee LicensedTo { get; set; }

        [Id(10)]
        public IList<LicenseMeter> Meters { get; set; }

        [Id(11)]
        public IDictionary<string, string> Metadata { get; set; }

        [Id(12)]
        public IList<LicenseIssue> Issues { get; set; }

        /// <summary>
        /// A HashSet, so each entity id appears at most once.
        /// </summary>
        [Id(13)]
        public HashSet<Guid> LicensedEntities { get; set; }

        /// <summary>
        /// Compares names ignoring case, so Meter("users") finds a meter named Users. It returns
        /// null when Meters is null or nothing matches, and the first match when names repeat.
        /// </summary>
        public LicenseMeter Meter(string key)
        {
            return Meters?.FirstOrDefault(x => x.Name.Equals(key, StringComparison.OrdinalIgnoreCase));
        }
    }

    [Immutable]
    [GenerateSerializer]
    public class LicenseAllocation
    {
        [Id(0)]
        public string EntityType { get; set; }

        [Id(1)]
        public Guid EntityId { get; set; }
    }

    [Immutable]
    [GenerateSerializer]
    public class SetLicenseAllocationsRequest
    {
        [Id(0)]
        public IReadOnlyCollection<LicenseAllocation> Allocations { get; set; }
    }

    [Immutable]
    [GenerateSerializer]
    public class GetLicenseAllocationsResponse
    {
        [Id(0)]
        public IReadOnlyCollection<Guid> Allocations { get; set; }
    }

    [Immutable]
    [GenerateSerializer]
    public class SetLicenseAllocationsResponse
    {
        /// <summary>
        /// One row per entity type, pairing the count in use with the count allowed.
        /// </summary>
        [Immutable]
        [GenerateSerializer]
        public class AllocationCount
        {
            [Id(0)]
            public string EntityType { get; set; }
            [Id(1)]
            public int Used { get; set; }
            [Id(2)]
            public int Allowed { get; set; }
        }

        [Id(0)]
        public bool Success { get; set; }

        [Id(1)]
        public IReadOnlyCollection<AllocationCount> Counts { get; set; }
    }
}
