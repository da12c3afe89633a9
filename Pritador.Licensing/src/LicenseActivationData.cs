namespace Pritador.Licensing;

/// <summary>
/// The bytes of an offline activation request or response. default(LicenseActivationData) holds no
/// bytes.
/// </summary>
public readonly struct LicenseActivationData(byte[] data)
{
    public ReadOnlyMemory<byte> Data => data;

    public void WriteTo(Stream stream) => stream.Write(Data.Span);
}
