namespace Pritador.Fusion.Pipeline.Database.Infrastructure;

/// <summary>
/// Says what to do when an incoming row clashes with an existing one.
/// </summary>
public enum ConflictResolutionMode : int
{
    None,
    Update,
    Insert,
    UpdateOrInsert,
    /// <summary>
    /// Insert every row and let the table's own constraints reject a clash.
    /// </summary>
    UpdateOrThrow
}
