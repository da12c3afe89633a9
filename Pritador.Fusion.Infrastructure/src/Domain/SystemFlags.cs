using System.Collections.Generic;
using System.Linq;
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain;

/// <summary>
/// Represents a collection of system flags.
/// </summary>
/// <param name="Flags">The collection of system flags.</param>
[GenerateSerializer]
[Immutable]
public record SystemFlags(
    [property: Id(0)] IReadOnlyCollection<SystemFlag> Flags
)
{
    /// <summary>
    /// Checks if a flag with the specified key exists.
    /// </summary>
    public bool HasFlag(string Key) => Flags.Any(x => x.Key == Key);
}
