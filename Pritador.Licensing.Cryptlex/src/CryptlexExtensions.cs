/*
 * Converts a LexActivator exception into a LicenseException that keeps its code and message and
 * marks it as a provider error.
 */
namespace Pritador.Licensing.Cryptlex;

using global::Cryptlex;

public static class CryptlexExtensions {
    public static LicenseException ToLicenseException( this LexActivatorException ex ) {
        var result = new LicenseException( ex.Code, LicenseResultCode.ProviderError, ex.Message, null );
        return result;
    }
}
