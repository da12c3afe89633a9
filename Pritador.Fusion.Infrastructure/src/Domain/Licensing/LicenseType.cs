/*
 * Trial or Full licence types; Standard is an alias of Full.
 */
namespace Pritador.Fusion.Infrastructure.Domain.Licensing;

public enum LicenseType
{
    Trial,
    Full,
    Standard = Full
}
