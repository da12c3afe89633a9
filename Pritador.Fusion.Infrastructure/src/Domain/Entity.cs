/*
 * Serializable base shape holding an identifier plus creation and last-modified timestamps.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain
{
    [GenerateSerializer]
    public class Entity
    {
        [Id(0)] public Guid Id { get; set; }
        [Id(1)] public DateTime DateCreated { get; set; }
        [Id(2)] public DateTime DateLastModified { get; set; }
    }
}
