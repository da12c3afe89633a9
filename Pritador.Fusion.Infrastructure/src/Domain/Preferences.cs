/*
 * An empty Orleans-serializable record; instances of the same runtime type compare equal.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain
{
    [GenerateSerializer]
    public record Preferences;
}
