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
    Inactive,
    // A licence set OK is the one checked as Active or Valid.
    OK = Success,
    Active = Success,
    Valid = Success,
    Blocked = Suspended,
    Demo,
    Invalid
}
