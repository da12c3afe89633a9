/*
 * Declares the file operations a resource offers once it registers this trait, as the blob
 * resource does in InitializeAsync. AlwaysInterleave lets Orleans run these calls concurrently on
 * one grain instead of queuing them.
 */
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Pipeline.FileSystem.Models;
using Orleans.Concurrency;

namespace Pritador.Fusion.Pipeline.FileSystem;

public interface IFileSystem : IResourceTrait
{
	[AlwaysInterleave]
	Task<bool> ExistsAsync(string path, CancellationToken cancellationToken);

	[AlwaysInterleave]
	Task<byte[]> ReadAllBytesAsync(string path, CancellationToken cancellationToken);

	[AlwaysInterleave]
	Task WriteAllBytesAsync(string path, byte[] bytes, FileWriteOptions options, CancellationToken cancellationToken);
	
	[AlwaysInterleave]
	Task<FileStatInfo> StatAsync(string path, CancellationToken cancellationToken);
}
