/*
 * Names of the two system flags, kept as shared read-only strings.
 */
namespace Pritador.Fusion.Infrastructure;

public static class SystemFlagConstants
{
    public static readonly string LicenseAutomaticAssign = "licenseAutomaticAssign";
    public static readonly string AccountSetup = "accountSetup";
}
