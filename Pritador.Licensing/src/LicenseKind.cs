namespace Pritador.Licensing;

public enum LicenseKind
{
    None,
    InvalidOrExpired,
    Trial,
    UnverifiedTrial,

    /// <summary>
    /// A trial activated on this machine alone; the same kind as <see cref="UnverifiedTrial" />.
    /// </summary>
    LocalTrial = UnverifiedTrial,
    Full
}
