namespace Pritador.Cip;

/// <summary>
/// CIP elementary data type codes, as they lead the data of a tag read/write.
/// </summary>
public enum CipDataType : ushort
{
    Bool = 0xC1,
    SInt = 0xC2,
    Int = 0xC3,
    DInt = 0xC4,
    LInt = 0xC5,
    USInt = 0xC6,
    UInt = 0xC7,
    UDInt = 0xC8,
    ULInt = 0xC9,
    Real = 0xCA,
    LReal = 0xCB,
    String = 0xD0,
    Byte = 0xD1,
    Word = 0xD2,
    DWord = 0xD3,
    LWord = 0xD4
}
