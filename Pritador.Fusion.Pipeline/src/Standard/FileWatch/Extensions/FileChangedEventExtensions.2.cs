/*
 * Translates a System.IO watcher change type into the pipeline's FileChangeKind, one value for one
 * value.
 */
namespace Pritador.Fusion.Pipeline.Standard.FileWatch.Extensions;

public static class FileChangedEventExtensions
{
    public static FileChangeKind ToFileChangedEvent(this System.IO.WatcherChangeTypes changeType)
        => changeType switch
        {
            System.IO.WatcherChangeTypes.Changed => FileChangeKind.Modified,
            System.IO.WatcherChangeTypes.Created => FileChangeKind.Created,
            System.IO.WatcherChangeTypes.Deleted => FileChangeKind.Deleted,
            System.IO.WatcherChangeTypes.Renamed => FileChangeKind.Renamed,
            _ => throw new NotSupportedException($"Unsupported event {changeType}"),
        };
}
