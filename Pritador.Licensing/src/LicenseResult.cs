namespace Pritador.Licensing;

/// <summary>
/// The outcome of a provider operation: the provider's raw numeric code and the library's own
/// result code.
/// </summary>
public class LicenseResult(bool isSuccess, int providerResultCode, LicenseResultCode resultCode)
{
    public static LicenseResult Success { get; } = new(true, 0, LicenseResultCode.Success);

    public bool IsSuccess => isSuccess;

    public int ProviderResultCode => providerResultCode;

    public LicenseResultCode ResultCode => resultCode;

    public static LicenseResult Error(int providerResultCode) =>
        new(false, providerResultCode, LicenseResultCode.ProviderError);
}
