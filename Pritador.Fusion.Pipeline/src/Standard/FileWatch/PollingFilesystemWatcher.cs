/*
 * Polls a directory tree on a fixed interval and yields created, modified and deleted events by
 * comparing successive snapshots keyed by full path. WatchAsync resolves the directory once, fills
 * a snapshot through recursive GetContents, diffs it against the previous one with FindChanges,
 * then swaps the two dictionaries so they are reused rather than reallocated. The first snapshot
 * only sets a baseline and yields nothing. A rename shows up as a delete of the old path plus a
 * create of the new one.
 */
namespace Pritador.Fusion.Pipeline.Standard.FileWatch;

using System.Runtime.CompilerServices;
using Pritador.Fusion.Pipeline.FileSystem;
using Pritador.Fusion.Pipeline.FileSystem.Operators;
using MimeKit;
using FileWatchOperator = Pritador.Fusion.Pipeline.FileSystem.Operators.FileWatchOperator;

public class PollingFilesystemWatcher : IFilesystemWatcher
{
    public async IAsyncEnumerable<FileChangeEvent> WatchAsync(FileWatchOperator.Options options,
        FileWatchOperator.ConnectionOptions connectionOptions, 
                                                              [EnumeratorCancellation]
                                                              CancellationToken cancellationToken)
    {
        IDictionary<string, FileEntry> previousList = new Dictionary<string, FileEntry>();
        IDictionary<string, FileEntry> latestList = new Dictionary<string, FileEntry>();

        bool first = true;
        var resolvedDir = DirectoryTools.ResolvePath(connectionOptions.ConnectionString, options.Path);
        var directoryPath = resolvedDir.ResolvedPathName;

        // Cancellation is checked only at the top of the loop; a canceled delay is swallowed so
        // the enumeration ends normally instead of throwing.
        while (!cancellationToken.IsCancellationRequested)
        {
            // latestList is the dictionary cleared before the previous swap, so it holds only this
            // scan.
            GetContents(0, directoryPath, options, latestList);

            if (!first)
            {
                var changes = FindChanges(previousList, latestList);
                foreach (var item in changes)
                {
                    yield return item;
                }
            }

            first = false;
            // The old snapshot is emptied first and then becomes latestList for the next pass,
            // while the scan just taken becomes previousList.
            previousList.Clear();
            var temp = previousList;
            previousList = latestList;
            latestList = temp;

            try
            {
                await Task.Delay(options.PollingMode.PollingIntervalMilliseconds, cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    private IEnumerable<FileChangeEvent> FindChanges(
        IDictionary<string, FileEntry> oldDir,
        IDictionary<string, FileEntry> newDir
    )
    {
        if (oldDir == null || newDir == null)
        {
            throw new ArgumentNullException();
        }

        foreach (var name in oldDir.Keys.Union(newDir.Keys))
        {
            var inNew = newDir.TryGetValue(name, out var newEntry);
            var inOld = oldDir.TryGetValue(name, out var oldEntry);

            // FileEntry is a record, so Equals compares every field; a file whose size, attributes
            // or either timestamp differs between scans yields Modified, while a path present in
            // only one snapshot fails Equals and falls through to Created or Deleted.
            if (Equals(oldEntry, newEntry) || (oldEntry == null && newEntry == null))
            {
                continue;
            }

            if (inOld && inNew)
            {
                yield return CreateEvent(FileChangeKind.Modified, newEntry);
            }
            else if (inNew)
            {
                yield return CreateEvent(FileChangeKind.Created, newEntry);
            }
            else if (inOld)
            {
                yield return CreateEvent(FileChangeKind.Deleted, oldEntry);
            }
        }
    }

    /// <summary>
    /// Recurses depth-first; with IncludeSubDirectories set and MaxDepth 1, files in the root
    /// (depth 0) and its direct subfolders (depth 1) are collected and nothing deeper.
    /// </summary>
    private void GetContents(
        int depth,
        string path,
        FileWatchOperator.Options options,
        IDictionary<string, FileEntry> fileCollection)
    {
        var dir = new DirectoryInfo(path);

        // The filter applies only to file names; GetDirectories below is unfiltered, so every
        // subdirectory is still walked.
        foreach (var file in dir.GetFiles(options.Filter))
        {
            // Keyed by full path, so the indexer overwrites rather than throwing if a path is seen
            // again.
            fileCollection[file.FullName] = new FileEntry(
                                                          file.FullName,
                                                          file.Name,
                                                          MimeTypes.GetMimeType(file.Name),
                                                          file.Length,
                                                          file.Attributes,
                                                          file.CreationTimeUtc,
                                                          file.LastWriteTimeUtc);
        }

        if (!options.IncludeSubDirectories || depth >= options.PollingMode.MaxDepth)
        {
            return;
        }

        foreach (var d in dir.GetDirectories())
        {
            GetContents(depth + 1, d.FullName, options, fileCollection);
        }
    }

    /// <summary>
    /// The extension comes from the full path, the content type from the MIME lookup made when the
    /// snapshot was taken.
    /// </summary>
    internal static FileChangeEvent CreateEvent(FileChangeKind kind, FileEntry file)
        => new FileChangeEvent()
        {
            FileName = file.FullPath,
            Created = file.CreationTimeUtc,
            LastModified = file.LastWriteTimeUtc,
            Size = file.Length,
            Extension = Path.GetExtension(file.FullPath),
            ContentType = file.ContentType,
            ChangeKind = kind,
        };

    /// <summary>
    /// A positional record, giving the field-by-field value equality that FindChanges relies on to
    /// detect modifications.
    /// </summary>
    public record FileEntry(
        string FullPath,
        string Name,
        string ContentType,
        long? Length,
        FileAttributes? Attributes,
        DateTime CreationTimeUtc,
        DateTime LastWriteTimeUtc);
}
