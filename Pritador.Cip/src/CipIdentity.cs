namespace Pritador.Cip;

/// <summary>
/// The identity a target reports in a ListIdentity reply (CPF item 0x0C).
/// </summary>
public struct CipIdentity
{
    public ushort EncapsulationProtocolVersion;

    public ushort SocketFamily;
    public ushort SocketPort;
    public uint SocketAddress;

    public ushort VendorId;
    public ushort DeviceType;
    public ushort ProductCode;
    public byte RevisionMajor;
    public byte RevisionMinor;
    public ushort Status;
    public uint SerialNumber;
    public string ProductName;
    public byte State;
}
