/*
 * Shared licensing constants: a thirty-day grace period and the string keys for dashboards,
 * resources and flows.
 */
namespace Pritador.Fusion.Infrastructure.Domain.Licensing;

public static class LicenseMetadata
{
    public static readonly TimeSpan GracePeriod = TimeSpan.FromDays(30);

    public static readonly string Dashboards = "dashboards";

    public static readonly string Resources = "resources";

    public static readonly string Flows = "flows";
}
