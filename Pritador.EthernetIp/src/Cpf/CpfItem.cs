/*
 * Models a common packet format item as a type id, a length and data tied to that length by
 * CipFieldRef. Null builds a null address item and leaves Length at zero, while UnconnectedData
 * sets Length to the data's size.
 */
namespace Pritador.EthernetIp.Cpf;

using Pritador.Cip;

public enum CpfItemType : UInt16
{
    NullAddress     = 0x0000,
    SequenceAddress = 0x8002,
    UnconnectedData = 0x00B2,
    ConnectedData   = 0x00B1
}

[CipSerializable()]
public ref struct CpfItem
{
    public CpfItemType TypeId;
    public UInt16 Length;

    [CipFieldRef(nameof(Length), 1)]
    public ReadOnlySpan<Byte> Data;

    public static CpfItem Null() => new()
    {
        TypeId = CpfItemType.NullAddress,
        Data = Array.Empty<Byte>()
    };
    public static CpfItem UnconnectedData(ReadOnlySpan<Byte> data) => new()
    {
        TypeId = CpfItemType.UnconnectedData,
        Length = (UInt16)data.Length,
        Data = data
    };
}
