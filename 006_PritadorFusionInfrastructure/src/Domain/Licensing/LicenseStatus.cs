namespace Pritador.Fusion.Infrastructure.Domain.Licensing;

/// <summary>
/// Unknown is the default until a check has completed.
/// </summary>
public enum LicenseStatus
{
    Unknown,
    Success,
    Expired,
    Suspended,
    Error,
    Inactive
}
