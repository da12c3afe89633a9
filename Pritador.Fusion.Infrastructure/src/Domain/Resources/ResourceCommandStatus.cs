/*
 * Five resource command states: Pending, Executing, Cancelled, Error and Success.
 */
namespace Pritador.Fusion.Infrastructure.Domain.Resources;

public enum ResourceCommandStatus
{
    Pending,
    Executing,
    Cancelled,
    Error,
    Success
}
