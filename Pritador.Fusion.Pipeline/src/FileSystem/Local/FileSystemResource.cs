using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Pipeline.FileSystem.Models;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Pritador.Fusion.Pipeline.FileSystem.Local;

/// <summary>
/// Local file system access confined to the configured base folder. Every public operation resolves
/// the relative path first and is bounded by the configured timeout.
/// </summary>
public class FileSystemResource : IResource, IFileSystem
{
    private TaskScheduler _scheduler;
    private ILogger<FileSystemResource> _logger;
    /// <summary>
    /// About 2 MB write buffer for the file stream.
    /// </summary>
    private const int BufferSize = 2048000; // For filesystem read/write batches

    public FileSystemResource(TaskScheduler scheduler, ILogger<FileSystemResource> logger)
    {
        _scheduler = scheduler;
        _logger = logger;
        // Defaults until ConfigureAsync runs; with no connection string every path resolution
        // fails.
        Options = new LocalFileSystemResourceOptions();
    }
    
    private LocalFileSystemResourceOptions Options { get; set; }
    
    /// <summary>
    ///     Called before configure, to register the features this resource provides
    /// </summary>
    /// <param name="context">provides access to the request source and resource information</param>
    public Task InitializeAsync(IResourceContext context)
    {
        context.RegisterTrait<IFileSystem>();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Configure the resource, using the resource context passed in
    /// </summary>
    /// <param name="context"></param>
    /// <returns></returns>
    public async Task ConfigureAsync(IResourceContext context)
    {
        if (context.Resource.Configuration == null)
        {
            // The exception is created and logged but not thrown, so execution continues to the
            // next line.
            CreateApiException("00002", "Resource configuration is missing");
        }

        // Falls back to empty options if the configuration cannot be read.
        Options = context.Resource.Configuration.GetConfiguration<LocalFileSystemResourceOptions>() ?? new LocalFileSystemResourceOptions();
        
        // Non-positive timeouts would cancel at once or never, so they fall back to 5000 ms.
        if (Options.TimeoutMilliseconds <= 0)
        {
            Options.TimeoutMilliseconds =  LocalFileSystemResourceOptions.DefaultReadTimeout;
        }
        
        await Task.CompletedTask;
    }
    
    /// <summary>
    /// Does the file exist on the remote file system?
    /// </summary>
    /// <param name="path"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<bool> ExistsAsync(string path, CancellationToken cancellationToken)
    {
        // Limit the amount of time that a local file read would take before cancelling the operation
        using var cancellationTokenSource = CreateCancellationTokenSource(cancellationToken);
        
        try
        {
            // Resolution errors are also wrapped here, so every failure surfaces as code 00002.
            var fileName = await ResolvePathAsync(Options.ConnectionString, path);

            // Runs on the resource's scheduler; the token only prevents start if already
            // cancelled.
            return await Task.Factory.StartNew(() => File.Exists(fileName),
                cancellationTokenSource.Token, 
                TaskCreationOptions.None, _scheduler);
        }
        catch (Exception ex)
        {
            throw CreateApiException("00002", $"ExistsAsync failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Check file stat information such as existence on the local file system
    /// </summary>
    /// <param name="path"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<FileStatInfo> StatAsync(string path, CancellationToken cancellationToken)
    {
        // Limit the amount of time that a local file read would take before cancelling the operation
        using var cancellationTokenSource = CreateCancellationTokenSource(cancellationToken);
        
        // Resolved outside the try so resolution errors keep their own codes rather than being
        // remapped.
        var fileName = await ResolvePathAsync(Options.ConnectionString, path);

        try
        {
            return await Task.Factory.StartNew(() =>
                {
                    var fileInfo = new FileInfo(fileName);
                    var dir = Path.GetDirectoryName(fileName);

                    return new FileStatInfo
                    {
                        FileName = fileInfo.Name,
                        FilePath = fileInfo.FullName,
                        DirExists = Directory.Exists(dir),
                        FileExists = fileInfo.Exists,
                        Length = fileInfo.Exists ? fileInfo.Length : 0,
                        IsReadOnly = fileInfo.Attributes.HasFlag(FileAttributes.ReadOnly),
                        IsCompressed = fileInfo.Attributes.HasFlag(FileAttributes.Compressed),
                        IsEncrypted = fileInfo.Attributes.HasFlag(FileAttributes.Encrypted),
                        IsHidden = fileInfo.Attributes.HasFlag(FileAttributes.Hidden),
                        CreationTime = fileInfo.CreationTime,
                        LastAccessTime = fileInfo.LastAccessTime,
                        LastUpdateTime = fileInfo.LastWriteTime
                    };
                },
                cancellationTokenSource.Token, TaskCreationOptions.None, _scheduler);
        }
        catch (Exception ex)
        {
            string message = "Unable to get file information for " + fileName;

            // 00000 means permission denied, 00003 an invalid path, 00002 anything else.
            switch (ex)
            {
                case SecurityException:
                case UnauthorizedAccessException:
                    throw CreateApiException("00000", message);

                case ArgumentException:
                case PathTooLongException:
                    throw CreateApiException("00003", message);

                case IOException:
                case NotSupportedException:
                default:
                    throw CreateApiException("00002", message);
            }
        }
    }
    
    /// <summary>
    /// Read all the bytes of a file up to the timeout specified in the options
    /// </summary>
    /// <param name="path">Relative path to the file requested</param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    /// <exception cref="ApiException"></exception>
    public async Task<byte[]> ReadAllBytesAsync(string path, CancellationToken cancellationToken = default)
    {
        // Limit the amount of time that a local file read would take before cancelling the operation
        using var cancellationTokenSource = CreateCancellationTokenSource(cancellationToken);
        
        string fileName = await ResolvePathAsync(Options.ConnectionString, path);

        try
        {
            return await File.ReadAllBytesAsync(fileName, cancellationTokenSource.Token);
        }
        catch (Exception ex)
        {
            string msg = "Failed to read data from file <" + fileName + ">: " + ex.Message;

            switch (ex)
            {
                // A timeout or caller cancellation is passed on to the caller as a cancellation.
                case TaskCanceledException:
                    // Connection operation timeout
                    throw;
                case SecurityException:
                case UnauthorizedAccessException:
                    throw CreateApiException("00000", msg);
                case DirectoryNotFoundException:
                    throw CreateApiException("00007", msg);

                case ArgumentException:
                case PathTooLongException:
                    throw CreateApiException("00003", msg);

                case IOException:
                case NotSupportedException:
                    throw CreateApiException("00002", msg);

                default:
                    throw CreateApiException("00002", msg);
            }
        }
    }

    /// <summary>
    ///  Write all the bytes to a file path
    /// </summary>
    /// <param name="path">Relative path to the file requested</param>
    /// <param name="bytes">Bytes to write to the filepath</param>
    /// <param name="options"><see cref="FileWriteOptions"/> Write mode and read/write options</param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task WriteAllBytesAsync(string path, byte[] bytes, FileWriteOptions options, CancellationToken cancellationToken)
    {
        using var cancellationTokenSource = CreateCancellationTokenSource(cancellationToken);

        string fileName = await  ResolvePathAsync(Options.ConnectionString, path);

        try
        {
            var append = options.WriteMode == Enums.WriteMode.Append;
            
            var fileOptions = FileOptions.Asynchronous;
            // Create truncates an existing file; Append adds to the end, creating the file if
            // absent.
            var fileMode = append ? FileMode.Append : FileMode.Create;
            
            // FileShare.Read lets readers open the file during the write but blocks other writers.
            await using var fileStream = new FileStream(fileName, fileMode, FileAccess.Write, FileShare.Read, BufferSize, fileOptions);
            await fileStream.WriteAsync(bytes, cancellationTokenSource.Token);
            await fileStream.FlushAsync(cancellationTokenSource.Token);

        }
        catch (Exception ex)
        {
            string msg = "Failed to write data to file <" + fileName + ">: " + ex.Message;
            _logger.LogError(ex, msg);
            
            switch (ex)
            {
                // A timeout is logged and passed on to the caller as a cancellation.
                case TaskCanceledException:
                    // Connection operation timeout
                    throw;
                case SecurityException:
                case UnauthorizedAccessException:
                    throw CreateApiException("00000", msg);
                case DirectoryNotFoundException:
                    throw CreateApiException("00007", msg);
                case ArgumentException:
                case PathTooLongException:
                    throw CreateApiException("00003", msg);
                case IOException:
                case NotSupportedException:
                    throw CreateApiException("00002", msg);
                default:
                    throw CreateApiException("00002", msg);
            }
        }
    }
    
    public void Dispose()
    {
    }

    public ValueTask DisposeAsync()
    {
        this.Dispose();
        return ValueTask.CompletedTask;
    }
    
    /// <summary>
    /// Resolve a local file path with additional protection to ensure the file resides within the allowable directory.
    /// </summary>
    /// <param name="baseDirectory">Directory we want to create/validate permissions in</param> 
    /// <param name="filePath">The path, including filename that is unverified</param>
    /// <returns></returns>
    /// <exception cref="ApiException"></exception>
    private async Task<string> ResolvePathAsync(string baseDirectory, string filePath)
    {
        // filePath is an untrusted value
        if (string.IsNullOrWhiteSpace(Options.ConnectionString))
        {
            throw CreateApiException("00002", "The resource configuration is missing a file path");
        }
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw CreateApiException("00002", "A filename is required");
        }

        // Resolution ignores cancellation once scheduled and runs on the resource's scheduler.
        var result = await Task.Factory.StartNew(() 
            => DirectoryTools.ResolvePath(baseDirectory, filePath), 
            CancellationToken.None, TaskCreationOptions.None, _scheduler);
        
        // False when the path resolves outside baseDirectory.
        if (!result.Item1)
        {
            throw CreateApiException("00002", $"Relative file paths are not allowed.");
        }

        return result.Item2;
    }
    
    /// <summary>
    /// Create an api exception encapsulating the API error and logging it
    /// </summary>
    /// <param name="apiErrorCode"></param>
    /// <param name="message"></param>
    /// <returns></returns>
    private ApiException CreateApiException(string apiErrorCode, string message)
    {
        _logger.LogError(message);
        return new ApiExceptionBuilder().Code(apiErrorCode).Message(message).Build();
    }
    
    private CancellationTokenSource CreateCancellationTokenSource(CancellationToken cancellationToken)
    {
        // Limit the amount of time that a local file read would take before cancelling the operation
        var cancellationTokenSource =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // The linked source cancels at the caller's cancellation or after the timeout, whichever
        // comes first; callers must dispose it.
        cancellationTokenSource.CancelAfter(Options.TimeoutMilliseconds);
        return cancellationTokenSource;
    }
}
