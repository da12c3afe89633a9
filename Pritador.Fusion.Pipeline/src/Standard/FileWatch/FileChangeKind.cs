namespace Pritador.Fusion.Pipeline.Standard.FileWatch;

/// <summary>
/// Serializable file change kinds (decouples public API from System.IO.WatcherChangeTypes).
/// </summary>
public enum FileChangeKind
{
    /// <summary>
    /// Explicit values start at 1, so a default of 0 matches no kind.
    /// </summary>
    Modified = 1,
    Created  = 2,
    Deleted  = 3,
    Renamed  = 4
}
