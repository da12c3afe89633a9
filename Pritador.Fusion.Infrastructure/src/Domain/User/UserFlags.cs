namespace Pritador.Fusion.Infrastructure.Domain.User;

/// <summary>
/// Bit flags, so a user can be both disabled and administrator; zero means neither flag is set.
/// </summary>
[Flags]
public enum UserFlags
{
    Disabled = 0x0001,
    Administrator = 0x0002,
    Admin = Administrator,
    // The installer's account: an administrator, so the Admin checks find it.
    SystemAdmin = 0x0004 | Administrator
}
