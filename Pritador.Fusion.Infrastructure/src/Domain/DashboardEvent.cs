/*
 * Common immutable base type for dashboard events.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain
{
    [Immutable]
    [GenerateSerializer]
    public abstract class DashboardEvent
    {
    }
}
