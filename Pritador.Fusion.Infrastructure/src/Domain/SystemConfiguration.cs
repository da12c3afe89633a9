/*
 * Holds a configuration record: an id, a version string, creation and change times, and the
 * configuration content as raw bytes.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain;

[GenerateSerializer]
public class SystemConfiguration
{
    [Id(0)]
    public string? Id { get; set; }

    [Id(1)]
    public string? Version { get; set; }

    [Id(2)]
    public DateTime DateCreated { get; set; }

    [Id(3)]
    public DateTime DateModified { get; set; }

    [Id(4)]
    public byte[]? Configuration { get; set; }


}
