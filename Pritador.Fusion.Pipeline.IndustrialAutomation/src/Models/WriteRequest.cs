/*
 * Adds the values to write and a ResolutionStrategy to the tag ids and schema inherited from
 * ReadRequest.
 */
namespace Pritador.Fusion.Pipeline.IndustrialAutomation.Models;

[GenerateSerializer]
public class WriteRequest : ReadRequest
{
    [Id(0)]
    public object[] Values { get; set; } = null!;

    [Id(1)]
    public ResolutionStrategy ResolutionStrategy { get; set; }
}
