/*
 * Turns file notifications under one directory into an async stream of FileChangeEvent items.
 * WatchAsync points a FileSystemWatcher at the connection string joined with the option path,
 * sends all four notification kinds to one handler, and yields whatever that handler writes into
 * an unbounded channel. The handler merges notifications for a path it is still processing, fills
 * in size and timestamps for non-deletions, then writes the event. The watcher and the channel are
 * instance fields that both methods share.
 */
using Pritador.Fusion.Pipeline.Standard.FileWatch.Extensions;
using MimeKit;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using static Pritador.Fusion.Pipeline.FileSystem.Operators.FileWatchOperator;

namespace Pritador.Fusion.Pipeline.Standard.FileWatch;

public class EventFilesystemWatcher : IFilesystemWatcher
{
    /// <summary>
    /// Holds the paths whose events are still being built; a later notification for the same path
    /// only updates the pending event's ChangeKind.
    /// </summary>
    private ConcurrentDictionary<string, FileChangeEvent> CaughtEvents { get; } = new ConcurrentDictionary<string, FileChangeEvent>();

    private Channel<FileChangeEvent> _channel = default!;
    private FileSystemWatcher _watcher = default!;

    public async IAsyncEnumerable<FileChangeEvent> WatchAsync(Options options, ConnectionOptions connectionOptions, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var id = Guid.NewGuid();
        var directoryPath = connectionOptions.ConnectionString;
        using (_watcher = new FileSystemWatcher())
        {
            // Example: a connection string of /data and an option path of in give /data/in.
            _watcher.Path = Path.Combine(directoryPath, options.Path);
            _watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
            _watcher.IncludeSubdirectories = options.IncludeSubDirectories;
            _watcher.Filter = options.Filter;
            _watcher.Changed += (object source, FileSystemEventArgs ev) => FileSystemWatcher_Changed(source!, options, cancellationToken, ev);
            _watcher.Created += (object source, FileSystemEventArgs ev) => FileSystemWatcher_Changed(source!, options, cancellationToken, ev);
            _watcher.Deleted += (object source, FileSystemEventArgs ev) => FileSystemWatcher_Changed(source!, options, cancellationToken, ev);
            _watcher.Renamed += (object source, RenamedEventArgs ev) => FileSystemWatcher_Changed(source!, options, cancellationToken, ev);
            _watcher.EnableRaisingEvents = true;
            _channel = Channel.CreateUnbounded<FileChangeEvent>();
            try
            {
                // Ends when the linked token is cancelled, which makes ReadAllAsync throw, or when
                // the consumer stops enumerating.
                await foreach (var changeEvent in _channel.Reader.ReadAllAsync(cts.Token))
                {
                    yield return changeEvent;
                }
            }
            finally
            {
                // The writer is completed before the using block disposes the watcher, so handlers
                // that fire in between get ChannelClosedException, which they swallow.
                _channel.Writer.TryComplete();
            }
        }
    }

    private async void FileSystemWatcher_Changed(object sender, Options options, CancellationToken cancellationToken, FileSystemEventArgs e)
    {
        var filename = e.FullPath;
        // Example: a Created and then a Changed for one path, arriving before the first is
        // finished, produce a single event whose ChangeKind is Changed.
        if (CaughtEvents.TryGetValue(filename, out var finalEv))
        {
            finalEv.ChangeKind = e.ChangeType.ToFileChangedEvent();
            return;
        }
        finalEv = new FileChangeEvent()
        {
            FileName = filename,
            ContentType = MimeTypes.GetMimeType(filename),
            Extension = Path.GetExtension(filename),
            ChangeKind = e.ChangeType.ToFileChangedEvent()
        };

        CaughtEvents[filename] = finalEv;
        try
        {
            if (finalEv.ChangeKind != FileChangeKind.Deleted)
            {
                // Directories are not emitted unless deleted, because deletions skip this check;
                // the finally still clears the path.
                if (Directory.Exists(filename)) return;
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    // Clamps the limit to at least 500 ms, so a ReadTimeoutMilliseconds of 200
                    // becomes 500.
                    cts.CancelAfter(Math.Max(500, options.ReadTimeoutMilliseconds));

                    var fileInfo = new FileInfo(filename);
                    finalEv.Created = fileInfo.CreationTimeUtc;
                    finalEv.LastModified = fileInfo.LastWriteTimeUtc;
                    // Length throws if the file vanished between the event and this read; the
                    // event is then dropped.
                    finalEv.Size = fileInfo.Length;
                }
            }
            // Deleted events reach this point with Size, Created and LastModified still null.
            await _channel.Writer.WriteAsync(finalEv);
        }
        catch (FileNotFoundException)
        {
        }
        catch (ChannelClosedException)
        {
        }
        finally
        {
            // Runs on every exit, so the next notification for this path starts a new event.
            CaughtEvents.TryRemove(filename, out _);
        }
    }

}
