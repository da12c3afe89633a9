/*
 * Carries the outcome of one tag operation through Orleans serialization: its values, a success
 * flag with an optional error, and the tag's id, name and dimensions.
 */
namespace Pritador.Fusion.Pipeline.IndustrialAutomation.Models;

[GenerateSerializer]
public class PlcResult
{
    [Id(0)]
    public object[] Value { get; set; } = null!;

    [Id(1)]
    public bool Success { get; set; }

    [Id(2)]
    public string? ErrorMessage { get; set; }

    [Id(3)]
    public Guid TagId { get; set; }

    [Id(4)]
    public string TagName { get; set; } = null!;

    [Id(5)]
    public int[] Dimensions { get; set; } = null!;
}
