/*
 * How a license was activated; Unknown is a separate value from None.
 */
namespace Pritador.Licensing;

public enum LicenseActivationMode
{
    Unknown,
    None,
    Online,
    Offline
}
