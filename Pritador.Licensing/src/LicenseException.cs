/*
 * Reports a licensing failure with both a provider's raw integer code and a LicenseResultCode,
 * keeping any inner exception as the cause.
 */
namespace Pritador.Licensing;

public class LicenseException(
    int providerResultCode,
    LicenseResultCode resultCode,
    string message,
    Exception? exception = null)
    : Exception(message, exception)
{
    public int ProviderResultCode => providerResultCode;

    public LicenseResultCode ResultCode => resultCode;
}
