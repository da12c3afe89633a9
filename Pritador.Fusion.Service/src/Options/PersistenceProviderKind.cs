namespace Pritador.Fusion.Service.Options;

/// <summary>
/// Identifies the choice provider for peristed data within Qbit Service.
/// </summary>
public enum PersistenceProviderKind
{
    /// <summary>
    /// File based persistence provider.
    /// </summary>
    File,
    /// <summary>
    /// Embedded database file provider using Microsof's SQLite implementation.
    /// </summary>
    Database,
}
