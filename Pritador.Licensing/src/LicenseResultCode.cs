/*
 * Library outcome kinds; ProviderError results also carry the provider's raw code.
 */
namespace Pritador.Licensing;

public enum LicenseResultCode
{
    Success,
    ProviderError,
    InvalidInput
}
