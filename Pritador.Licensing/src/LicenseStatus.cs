/*
 * The states a licence can be in; Unknown is the default, zero.
 */
namespace Pritador.Licensing;

public enum LicenseStatus
{
    Unknown,
    Active,
    Inactive,
    Expired,
    Suspended,
    Revoked,
    Pending,
    Trial,
    Blacklisted
}
