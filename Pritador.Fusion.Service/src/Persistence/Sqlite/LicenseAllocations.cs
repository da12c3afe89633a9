using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using Pritador.Fusion.Infrastructure.Domain.Licensing;

namespace Pritador.Fusion.Service.Persistence.Sqlite;

/// <summary>
/// Immutable collection of license allocations from the database.
/// </summary>
public record LicenseAllocations(IReadOnlyCollection<LicenseAllocation> Allocations);
