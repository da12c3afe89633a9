/*
 * Requests tag values by id, optionally with a schema that maps those ids to tags.
 */
namespace Pritador.Fusion.Pipeline.IndustrialAutomation.Models;

[GenerateSerializer]
public class ReadRequest
{
    [Id(0)]
    public Guid[] TagIds { get; set; } = null!;

    [Id(1)]
    public IDictionary<Guid, PlcTag>? Schema { get; set; }
}
