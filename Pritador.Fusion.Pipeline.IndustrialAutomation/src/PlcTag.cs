/*
 * Serializable PLC tag definition whose Orleans field ids fix the serialized layout; the copy
 * constructor copies each field and shares the Dimensions array reference with the source.
 */
using Orleans;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation;

[GenerateSerializer]
public class PlcTag
{
    [Id(0)]
    public Guid Id { get; set; }

    [Id(1)]
    public int Index { get; set; }

    [Id(2)]
    public string Name { get; set; }

    [Id(3)]
    public string Address { get; set; }

    [Id(4)]
    public int[] Dimensions { get; set; }

    [Id(5)]
    public PlcTagType Type { get; set; }

    [Id(6)]
    public int Length { get; set; }

    public PlcTag() { }

    public PlcTag(PlcTag plcTag)
    {
        Id = plcTag.Id;
        Index = plcTag.Index;
        Name = plcTag.Name;
        Address = plcTag.Address;
        Dimensions = plcTag.Dimensions;
        Type = plcTag.Type;
        Length = plcTag.Length;
    }
}
