/*
 * Exposes a single Azure blob container as a file system resource. InitializeAsync registers the
 * IFileSystem trait, and ConfigureAsync then reads and validates the options, parses the
 * connection string and builds the client and container. Stat, exists, read and write all resolve
 * paths against that container, so they depend on ConfigureAsync having run first. Storage
 * failures are logged and rethrown as an ApiException with code "00002" and a message naming the
 * failed step.
 */
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Pipeline.FileSystem.Enums;
using Pritador.Fusion.Pipeline.FileSystem.Models;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Pipeline.FileSystem.Azure;

public class AzureBlobStorageResource : IResource, IFileSystem
{
	/// <summary>
	/// Assigned by ConfigureAsync; its TimeoutMilliseconds feeds the request options of the read,
	/// exists and write calls.
	/// </summary>
	private AzureBlobStorageConnectionOptions ConnectionOptions = null!;

	/// <summary>
	/// Account, client and container are built in that order by ConfigureAsync; the container
	/// resolves every path into a blob reference.
	/// </summary>
	private CloudStorageAccount CloudStorageAccount = null!;
	private CloudBlobClient CloudBlobClient = null!;
	private CloudBlobContainer CloudBlobContainer = null!;

	private ILogger<AzureBlobStorageResource> Log;

	private const int BufferSize = 2048000;

	public AzureBlobStorageResource(ILogger<AzureBlobStorageResource> logger)
	{
		Log = logger;
	}
	
	/// <summary>
	/// Reports metadata for a block blob. A missing blob yields a default FileStatInfo rather than
	/// an error. FilePath holds the container name, and the last access time reuses the last
	/// modified time.
	/// </summary>
	[Licensable]
	public async Task<FileStatInfo> StatAsync(string path, CancellationToken cancellationToken = default)
	{
		var cloudBlockBlob = CloudBlobContainer.GetBlockBlobReference(path);

		try
		{
			// Exists makes its own service request, so a failure here also lands in the catch
			// below.
			if (!cloudBlockBlob.Exists())
				return new FileStatInfo(); // File does not yet exist, cannot get remote info.

			// Properties are only populated after this fetch; without it, length and timestamps
			// would not reflect the stored blob.
			await cloudBlockBlob.FetchAttributesAsync(cancellationToken);

			return new FileStatInfo
			{
				Length = cloudBlockBlob.Properties.Length,
				FileName = cloudBlockBlob.Name,
				FilePath = cloudBlockBlob.Parent.Container.Name,
				DirExists = true,
				IsReadOnly = false, // Not applicable for blob storage
				IsCompressed = false, // Not applicable for blob storage
				IsEncrypted = cloudBlockBlob.Properties.IsServerEncrypted,
				IsHidden = false, // Not applicable for blob storage
				CreationTime = cloudBlockBlob.Properties.Created?.UtcDateTime ?? DateTime.MinValue,
				LastAccessTime = cloudBlockBlob.Properties.LastModified?.UtcDateTime ?? DateTime.MinValue,
				LastUpdateTime = cloudBlockBlob.Properties.LastModified?.UtcDateTime ?? DateTime.MinValue,
			};
		}
		catch (Exception e)
		{
			var errorMessage = "Unable to get file information for " + path;
			Log.LogError(e, errorMessage);
			throw new ApiExceptionBuilder()
				.Code("00002")
				.Message(errorMessage)
				.Build();
		}
	}


	/// <summary>
	/// Configures the resource after stage resources have been loaded.
	/// </summary>
	/// <param name="context">The resource context.</param>
	/// <returns>A task that represents the asynchronous operation.</returns>
	public Task InitializeAsync(IResourceContext context)
	{
		// Registering the trait lets the context offer this resource wherever an IFileSystem is
		// requested.
		context.RegisterTrait<IFileSystem>();

		return Task.CompletedTask;
	}

	public async Task ConfigureAsync(IResourceContext context)
	{
		ConnectionOptions = context.Resource.Configuration.GetConfiguration<AzureBlobStorageConnectionOptions>()!;

		// With no configuration the method returns early, leaving the account, client and
		// container unset.
		if (ConnectionOptions == null!)
			return;

		// Checks run in this order: connection string, account name, then access key. Only the
		// connection string is parsed; the other two only need to be non-blank.
		if (string.IsNullOrWhiteSpace(ConnectionOptions.ConnectionString))
		{
			var errorMessage = "The Azure Blob Resource " + context.Resource.Name + " is missing a FilePath";
			Log.LogError(errorMessage);
			throw new ApiExceptionBuilder()
				.Code("00002")
				.Message(errorMessage)
				.Build();
		}
		
		if (string.IsNullOrWhiteSpace(ConnectionOptions.AzureAccountName))
		{
			var errorMessage = "The Azure Blob Resource " + context.Resource.Name + " requires an Azure account name.";
			Log.LogError(errorMessage);
			throw new ApiExceptionBuilder()
				.Code("00002")
				.Message(errorMessage)
				.Build();
		}

		
		if (string.IsNullOrWhiteSpace(ConnectionOptions.AccessKey))
		{
			var errorMessage = "The Azure Blob Resource " + context.Resource.Name + " requires an Azure access key.";
			Log.LogError(errorMessage);
			throw new ApiExceptionBuilder()
				.Code("00002")
				.Message(errorMessage)
				.Build();
		}

		// TryParse writes straight into the account field, and a parse failure stops configuration
		// before any client exists.
		if (!CloudStorageAccount.TryParse(ConnectionOptions.ConnectionString, out CloudStorageAccount!))
		{
			var errorMessage = "Could not parse Azure Blob connection string.";
			Log.LogError(errorMessage);
			throw new ApiExceptionBuilder()
				.Code("00002")
				.Message(errorMessage)
				.Build();
		}

		CloudBlobClient = CloudStorageAccount.CreateCloudBlobClient();
		// A blank container name falls back to the account's root container.
		CloudBlobContainer = string.IsNullOrWhiteSpace(ConnectionOptions.ContainerName)
			? CloudBlobClient.GetRootContainerReference()
			: CloudBlobClient.GetContainerReference(ConnectionOptions.ContainerName);
		
		// The timeout is checked after the client and container are assigned, so a bad timeout
		// throws with those fields already set.
		if (ConnectionOptions.TimeoutMilliseconds <= 0)
		{
			var errorMessage = $"Azure Blob Timeout must be greater than zero. " +
			                   $"Timeout is set to '{ConnectionOptions.TimeoutMilliseconds}'";
			Log.LogError(errorMessage);
			throw new ApiExceptionBuilder()
				.Code("00002")
				.Message(errorMessage)
				.Build();
		}

		await Task.CompletedTask;
	}


	/// <summary>
	/// Probes with FetchAttributesAsync first, so a 404 answers false without a second request. Any
	/// other storage error becomes an ApiException, and ExistsAsync then confirms the result under
	/// the configured timeout.
	/// </summary>
	[Licensable]
	public async Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default)
	{
		var cloudBlockBlob = CloudBlobContainer.GetBlockBlobReference(path);

		try
		{
			await cloudBlockBlob.FetchAttributesAsync(cancellationToken);
		}
		catch (StorageException e) when (e.RequestInformation?.HttpStatusCode == 404)
		{
			return false;
		}
		catch (StorageException e)
		{
			var errorMessage = "Unable to fetch Azure Blob attributes: " + e.Message;
			Log.LogError(e, errorMessage);
			throw new ApiExceptionBuilder()
				.Code("00002")
				.Message(errorMessage)
				.Build();
		}

		// For example, TimeoutMilliseconds 5000 allows the call below at most 5 seconds; the
		// attribute fetch above runs without these options.
		var requestOptions = new BlobRequestOptions
		{
			MaximumExecutionTime = TimeSpan.FromMilliseconds(ConnectionOptions.TimeoutMilliseconds)
		};

		var operationContext = new OperationContext();

		try
		{
			return await cloudBlockBlob.ExistsAsync(requestOptions, operationContext, cancellationToken);
		}
		catch (Exception e)
		{
			var errorMessage = "Unable to read from Azure Blob Storage: " + e.Message;
			Log.LogError(e, errorMessage);
			throw new ApiExceptionBuilder()
				.Code("00002")
				.Message(errorMessage)
				.Build();
		}
	}

	/// <summary>
	/// Reads the whole blob in memory. Attributes are fetched first to learn the length and size
	/// the buffer, then the content is downloaded into it from offset zero. A missing blob surfaces
	/// as an ApiException, not an empty array.
	/// </summary>
	[Licensable]
	public async Task<byte[]> ReadAllBytesAsync(string path, CancellationToken cancellationToken = default)
	{
		var cloudBlockBlob = CloudBlobContainer.GetBlockBlobReference(path);

		try
		{
			await cloudBlockBlob.FetchAttributesAsync(cancellationToken);
		}
		catch (StorageException e)
		{
			var errorMessage = "Unable to fetch Azure Blob attributes: " + e.Message;
			Log.LogError(e, errorMessage);
			throw new ApiExceptionBuilder()
				.Code("00002")
				.Message(errorMessage)
				.Build();
		}

		var requestOptions = new BlobRequestOptions
		{
			MaximumExecutionTime = TimeSpan.FromMilliseconds(ConnectionOptions.TimeoutMilliseconds)
		};

		var accessCondition = new AccessCondition();
		var operationContext = new OperationContext();

		// Math.Max clamps a negative length to zero so the allocation cannot throw; a 1,024-byte
		// blob gets a 1,024-byte buffer.
		var buffer = new byte[Math.Max(0, cloudBlockBlob.Properties.Length)];
		try
		{
			await cloudBlockBlob.DownloadToByteArrayAsync(buffer, 0, accessCondition, requestOptions, operationContext,
				cancellationToken);
			
			return buffer;
		}
		catch (Exception e)
		{
			var errorMessage = "Unable to read from Azure Blob Storage: " + e.Message;
			Log.LogError(e, errorMessage);
			throw new ApiExceptionBuilder()
				.Code("00002")
				.Message(errorMessage)
				.Build();
		}
	}


	/// <summary>
	/// Append mode writes to an append blob, creating it empty when the probe returns 404, and adds
	/// the bytes at its end. Every other mode uploads to a block blob, which replaces any existing
	/// content and creates it if absent. The outer catch wraps everything, including the
	/// ApiException from the inner catch, under a write error message.
	/// </summary>
	[Licensable]
	public async Task WriteAllBytesAsync(string path, byte[] bytes, FileWriteOptions options, CancellationToken cancellationToken = default)
	{
		// Only Append counts; Truncate and its alias Overwrite share one value and both replace
		// content.
		var isAppend = options.WriteMode == WriteMode.Append;
		
		var requestOptions = new BlobRequestOptions
		{
			MaximumExecutionTime = TimeSpan.FromMilliseconds(ConnectionOptions.TimeoutMilliseconds)
		};
		var accessCondition = new AccessCondition();
		var operationContext = new OperationContext();

		// Exactly one of these is set by the branch below, and that choice decides which write
		// call runs.
		CloudAppendBlob? appendBlob = null;
		CloudBlockBlob? overwriteBlob = null;

		try
		{
			CloudBlob blob;
			if (isAppend)
			{
				appendBlob = CloudBlobContainer.GetAppendBlobReference(path);
				blob = appendBlob;
			}
			else
			{
				overwriteBlob = CloudBlobContainer.GetBlockBlobReference(path);
				blob = overwriteBlob;
			}
			
			try
			{
				// A missing blob is created before the write.
				await blob.FetchAttributesAsync(cancellationToken);
			}
			catch (StorageException e) when (e.RequestInformation?.HttpStatusCode == 404)
			{
				// Block blobs are created by the upload; append blobs must be created first.
				if (appendBlob != null)
					await appendBlob.CreateOrReplaceAsync(accessCondition, requestOptions, operationContext,
						cancellationToken);
			}
			catch (StorageException e)
			{
				// Any storage error other than 404 stops the write before any bytes are sent.
				var errorMessage = "Unable to fetch Azure Blob attributes: " + e.Message;
				Log.LogError(e, errorMessage);
				throw new ApiExceptionBuilder()
					.Code("00002")
					.Message(errorMessage)
					.Build();
			}
			
			// The blob should exist at this point, time to write it.
			if (overwriteBlob != null)
				await overwriteBlob.UploadFromByteArrayAsync(bytes, 0, bytes.Length, accessCondition, requestOptions,
					operationContext, cancellationToken);
			else
				await appendBlob!.AppendFromByteArrayAsync(bytes, 0, bytes.Length, accessCondition, requestOptions,
					operationContext, cancellationToken);
		}
		catch (Exception e)
		{
			var errorMessage = "Unable to write to Azure Blob Storage: " + e.Message;
			Log.LogError(e, errorMessage);
			throw new ApiExceptionBuilder()
				.Code("00002")
				.Message(errorMessage)
				.Build();
		}
	}

	/// <summary>
	/// The resource holds nothing needing release, so both dispose paths do nothing.
	/// </summary>
	public void Dispose()
	{
	}

	public ValueTask DisposeAsync()
	{
		Dispose();
		return ValueTask.CompletedTask;
	}
}
