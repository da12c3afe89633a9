using Apache.Arrow;
using Apache.Arrow.Types;
using Pritador.Arrow;
using Pritador.Arrow.Algorithms;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Pipeline.Standard.FileWatch;

namespace Pritador.Fusion.Pipeline.FileSystem.Operators;

/// <summary>
/// Watches the configured path and emits one single-row batch per file change, both on the change's
/// own selector and on AnyChanges. Retries the watch loop with exponential backoff until cancelled.
/// </summary>
public class FileWatchOperator : BasePipelineOperator
{
    private ConnectionOptions _connectionOptions;
    /// <summary>
    /// Consecutive failed watch attempts; reset to zero whenever a batch is emitted so the backoff
    /// restarts short after a healthy period.
    /// </summary>
    private int _attempt;

    public override async Task InitializeAsync(IPipelineOperatorContext context)
    {
        var options = context.Configuration<Options>();
        var resource = await context.GetResourceAsync(options.Resource);

        if (resource == null)
        {
            context.FatalError("Resource does not exist");
            return;
        }

        // The resource's connection string is the base folder that every watched path must stay
        // inside.
        _connectionOptions = resource.Configuration.GetConfiguration<ConnectionOptions>();

        if (string.IsNullOrWhiteSpace(_connectionOptions.ConnectionString))
        {
            context.FatalError("The Resource " + resource.Name + " is missing a FilePath");
            return;
        }

        // Only the success flag matters here; the resolved path is recomputed by the watchers from
        // the same options.
        var (result, _) = DirectoryTools.ResolvePath(_connectionOptions.ConnectionString, options.Path);

        if (!result)
        {
            context.FatalError("Path cannot exist outside of the file resource path.");
            return;
        }
    }
    
    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        var options = context.Configuration<Options>();

        // Runs until cancellation; each pass restarts the watcher after it ends or throws an
        // argument error.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await watchFilesAsync(context, options, cancellationToken);
            }
            catch (ArgumentException argException) // incorrect file spec
            {
                context.Error("Path is not found " + options.Path + " - " + argException.Message, [argException]);
            }
            
            // Throttle the retries for this operator if there is an error. We don't want to blow up the 
            // log space with repeated errors if the path does not exist.
            await Task.Delay(Backoff.Exponential(_attempt, 1, 60), cancellationToken); // max of 60 seconds
            _attempt++;
        }
    }

    private async Task watchFilesAsync(IPipelineOperatorContext context, Options options, CancellationToken cancellationToken)
    {
        try
        {
            var watcher = getObserverByMode(options.ObservationMode);

            if (options.ObservationMode == ObservationMode.EventBased)
            {
                watcher = new EventFilesystemWatcher();
            } else if (options.ObservationMode == ObservationMode.Polling)
            {
                watcher = new PollingFilesystemWatcher();
            }
            
            await foreach (var fileSystemChange in watcher.WatchAsync(options, _connectionOptions, cancellationToken))
            {
                // Mapped before building the batch so an unknown change kind throws without
                // emitting anything.
                Selector selector = fileSystemChange.ChangeKind switch
                {
                    FileChangeKind.Modified => Selector.Modified,
                    FileChangeKind.Created => Selector.Created,
                    FileChangeKind.Deleted => Selector.Deleted,
                    FileChangeKind.Renamed => Selector.Renamed,
                    _ => throw new NotSupportedException($"Unexpected File Changed Event: {fileSystemChange.ChangeKind}")
                };

                // Each column holds exactly one value, so the batch always has one row.
                var builder = new RecordBatch.Builder()
                    .Append("EventType", false, b => b.String(sb => sb.Append(fileSystemChange.ChangeKind.ToString())))
                    .Append("EventTypeEnum", false, b => b.Int32(ib => ib.Append((int)fileSystemChange.ChangeKind)))
                    .Append("FileName", false, b => b.String(sb => sb.Append(fileSystemChange.FileName)))
                    .Append("Created", true, b => b.Timestamp(tb =>
                    {
                        if (fileSystemChange.Created == null)
                            tb.AppendNull();
                        else
                            tb.Append(fileSystemChange.Created.Value);
                    }))
                    .Append("LastModified", true, b => b.Timestamp(tb =>
                    {
                        if (fileSystemChange.LastModified == null) 
                            tb.AppendNull();
                        else
                            AppendObjectAlgorithm.Append(tb, fileSystemChange.LastModified);
                    }))
                    .Append("Size", true, b => b.Int64(ib =>
                    {
                        if (fileSystemChange.Size == null)
                            ib.AppendNull();
                        else
                            ib.Append(fileSystemChange.Size.Value);
                    }))
                    .Append("ContentType", false, b => b.String(sb => sb.Append(fileSystemChange.ContentType)))
                    .Append("Extension", false, b => b.String(sb => sb.Append(fileSystemChange.Extension)));
            
                // Reading waits until the file is non-empty and openable, which can hold up later
                // events; a deleted file has no contents to wait for.
                if (options.ReadContents && fileSystemChange.ChangeKind != FileChangeKind.Deleted)
                {
                    var contentField = await ReadFileAsync(fileSystemChange.FileName, cancellationToken);
                    builder.Append("FileData", true, contentField);
                }

                var recordBatch = builder.Build();
                // A successful emit proves the watcher is healthy, so the outer backoff starts
                // over.
                _attempt = 0;
                // The same batch goes to the specific selector and to AnyChanges at once.
                await Task.WhenAll(
                    context.EmitAsync(recordBatch, selector),
                    context.EmitAsync(recordBatch, Selector.AnyChanges)
                );
            }
        }
        catch (UnauthorizedAccessException exception)
        {
            context.Error("Permission error : " + exception.Message);
            // Signals the permission failure downstream with no data; the outer loop then retries
            // after the backoff.
            await context.EmitAsync(null, Selector.InvalidFilePermissions);
        }
    }

    private static async Task<BinaryArray> ReadFileAsync(string filePath, CancellationToken token)
    {
        await using var fileStream = await WaitUntilFileReadyAsync(filePath, token);
        return new BinaryArrayBuilder()
            .Append(fileStream)
            .Build();
    }

    internal static IFilesystemWatcher getObserverByMode(ObservationMode mode) =>
        mode switch
        {
            ObservationMode.EventBased => new EventFilesystemWatcher(),
            ObservationMode.Polling => new PollingFilesystemWatcher(),
            _ => throw new NotImplementedException()
        };

    /// <summary>
    /// Polls until the file can be opened exclusively with non-zero length, so a writer still
    /// holding the file or not yet writing is waited out. Returns null only if cancelled before
    /// success, though the delay throws on cancellation.
    /// </summary>
    private static async Task<FileStream> WaitUntilFileReadyAsync(string filename, CancellationToken cancellationToken)
    {
        int attempt = 0;

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // FileShare.None fails while any other process has the file open, which is how an
                // in-progress write is detected.
                var fileStream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.None);

                if (fileStream.Length != 0)
                {
                    return fileStream;
                }
                else
                {
                    // Wait for the file to be written to 
                    fileStream.Close();
                }
            }
            catch (Exception)
            {
                // Wait for the file to be available
            }

            // Starts at roughly 0.1 seconds and grows toward a 60 second cap.
            await Task.Delay(Backoff.Exponential(attempt, 0.1, 60), cancellationToken);
            attempt++;
        }
        
        return null;
    }

    public class Options
    {
        /// <summary>
        /// The resource with configured basepath and storage type
        /// </summary>
        public Guid Resource { get; set; }
        
        /// <summary>
        /// Filename search filter. Example: *.csv
        /// </summary>
        public string Filter { get; set; }
        
        /// <summary>
        /// Path with or without wildcards to search. 
        /// Wild cards are supported at the end of the directory path: \\FilePath\* \\FilePath\** 
        /// To select a path in the root storage, leave the folder default folder selection. 
        /// </summary>
        public string Path { get; set; }
        
        /// <summary>
        /// Read the contents of the file
        /// </summary>
        public bool ReadContents { get; set; }

        /// <summary>
        /// Milliseconds to timeout reading the contents of a file before giving up and moving on to the next file.
        /// </summary>
        public int ReadTimeoutMilliseconds { get; set; }
        
        /// <summary>
        /// Settings used only when ObservationMode is Polling.
        /// </summary>
        public class ConfigPollingMode
        {
            /// <summary>
            /// How deep to poll using nested folders
            /// </summary>
            public int MaxDepth { get; set; }
            
            public int PollingIntervalMilliseconds { get; set; }
            
            
        }

        public ConfigPollingMode PollingMode { get; set; }
        
        public ObservationMode ObservationMode { get; set; }

        /// <summary>
        /// Whether file events in subdirectories should be reported.
        /// When true, the root directory is recursively observed and cannot be changed.
        /// When false, only the root directory is observed; user-defined wildcards in the path are applied to filter explicit subdirectories
        /// </summary>
        public bool IncludeSubDirectories { get; set; }
    }

    /// <summary>
    /// ConnectionString is the base folder of the file resource.
    /// </summary>
    public class ConnectionOptions
    {
        public string ConnectionString { get; set; }
    }

    /// <summary>
    /// Generated Outputs
    /// </summary>
    public enum Selector
    {
        /// <summary>
        /// Receives every change in addition to its specific selector.
        /// </summary>
        AnyChanges,
        Modified,
        Created,
        Deleted,
        Renamed,
        /// <summary>
        /// Emitted with a null batch when the watcher lacks permission.
        /// </summary>
        InvalidFilePermissions
    }

    // Operation mode for watching file system changes.   
    public enum ObservationMode
    {
        EventBased,
        Polling
    }
}
