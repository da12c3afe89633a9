namespace Pritador.Fusion.Infrastructure;

public static class LicenseConstants
{
    /// <summary>
    /// Entity types of licence allocations.
    /// </summary>
    public const string DashboardKind = "dashboard";
    public const string ResourceKind = "resource";

    /// <summary>
    /// How long flows may run unlicensed (demo) before the licence check cancels them.
    /// </summary>
    public static readonly TimeSpan DemoCheckPeriod = TimeSpan.FromHours(2);

    /// <summary>
    /// Days an expired licence is still treated as active (LicenseMetadata.GracePeriod).
    /// </summary>
    public const int GracePeriodDays = 30;
}
