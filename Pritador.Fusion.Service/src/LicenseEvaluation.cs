/*
 * Judges a license by its status alone: only Active counts as active and may auto-start flows, and
 * every other status counts as demo.
 */
using Pritador.Fusion.Infrastructure.Domain.Licensing;

namespace Pritador.Fusion.Service;

static class LicenseEvaluation
{
    public static bool IsActive(License license) =>
        license.Status == LicenseStatus.Active;

    public static bool CanAutoStartFlows(License license) =>
        license.Status == LicenseStatus.Active;

    public static bool IsDemo(License license) =>
        !IsActive(license);
}
