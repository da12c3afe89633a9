/*
 * Declares a source of file change events, streamed asynchronously from watch and connection
 * options until cancelled.
 */
using Pritador.Fusion.Pipeline.FileSystem.Operators;

namespace Pritador.Fusion.Pipeline.Standard.FileWatch;

public interface IFilesystemWatcher
{
    IAsyncEnumerable<FileChangeEvent> WatchAsync(FileWatchOperator.Options options, FileWatchOperator.ConnectionOptions connectionOptions, CancellationToken cancellationToken);
}
