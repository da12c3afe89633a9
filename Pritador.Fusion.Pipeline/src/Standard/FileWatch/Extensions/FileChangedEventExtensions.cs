/*
 * Maps a single WatcherChangeTypes value to the matching FileChangeKind for the watcher's events.
 */
using System;
using System.IO;

namespace Pritador.Fusion.Pipeline.Standard.FileWatch.Extensions;

public static class FileChangedEventExtensions
{
    public static FileChangeKind ToFileChangedEvent(this WatcherChangeTypes types)
    {
        switch (types)
        {
            case WatcherChangeTypes.Deleted: return FileChangeKind.Deleted;
            case WatcherChangeTypes.Created: return FileChangeKind.Created;
            case WatcherChangeTypes.Changed: return FileChangeKind.Changed;
            case WatcherChangeTypes.Renamed: return FileChangeKind.Renamed;
            case WatcherChangeTypes.All: return FileChangeKind.All;
            // WatcherChangeTypes is a flags enum, so combinations other than All, such as Created
            // | Deleted, match no case and throw.
            default: throw new NotSupportedException($"{types} is not supported in the current implementation");
        }
    }
}
