namespace Pritador.Fusion.Infrastructure.Components;

/// <summary>
/// Layout hints of an option property for an editor: its label, row and visibility, and whether it
/// supplies dynamic properties or parameter directions.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class PropertyRowMetadataAttribute : Attribute
{
    public string? Label { get; set; }
    public int Row { get; set; }
    public bool Hidden { get; set; }
    public bool IsDynamicPropertyOracle { get; set; }
    public bool IsParameterDirectionOracle { get; set; }
}
