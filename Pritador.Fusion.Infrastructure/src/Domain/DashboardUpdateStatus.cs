/*
 * Two update results; Ok aliases Success and LimitReached aliases Unlicensed.
 */
namespace Pritador.Fusion.Infrastructure.Domain;

public enum DashboardUpdateStatus
{
    Success,
    Unlicensed,
    Ok = Success,
    LimitReached = Unlicensed
}
