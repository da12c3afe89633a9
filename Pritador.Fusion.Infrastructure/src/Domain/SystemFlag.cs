using System;
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain;

/// <summary>
/// Represents a system flag with a key, value, and timestamp.
/// </summary>
/// <param name="Key">The unique identifier for the flag.</param>
/// <param name="Value">The value associated with the flag.</param>
/// <param name="Timestamp">The timestamp indicating when the flag was set.</param>
[GenerateSerializer]
public record SystemFlag(
    [property: Id(0)] string Key,
    [property: Id(1)] string Value,
    [property: Id(2)] DateTime Timestamp
);
