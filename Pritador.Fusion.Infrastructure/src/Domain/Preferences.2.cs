/*
 * Empty Orleans-serializable class with no members of its own.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain
{
    [GenerateSerializer]
    public class Preferences
    {
    }
}
