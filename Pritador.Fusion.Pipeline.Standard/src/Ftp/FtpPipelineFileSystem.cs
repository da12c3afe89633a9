/*
 * Presents the pipeline to the FTP server as a file system whose one working operation is upload.
 * CreateAsync passes each uploaded stream and its file name, along with the pipeline context
 * captured at construction, to the static FtpServerOperator.ReceiveFileAsync. The root is an
 * FtpDirectoryEntry, and GetEntryByNameAsync finds no entry for any name. Entry names compare
 * case-insensitively, and the flags declare no append support and no deletion of non-empty
 * directories.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure.Pipeline;
using FubarDev.FtpServer.BackgroundTransfer;
using FubarDev.FtpServer.FileSystem;

namespace Pritador.Fusion.Pipeline.Standard.Ftp
{
    public class FtpPipelineFileSystem : IUnixFileSystem
    {
        private readonly IPipelineOperatorContext _context;
        private readonly FtpServerOperator _operator;

        public bool SupportsAppend => false;

        public bool SupportsNonEmptyDirectoryDelete => false;

        /// <summary>
        /// Ordinal comparison that ignores case, so "Data.csv" and "DATA.CSV" count as the same
        /// entry name.
        /// </summary>
        public StringComparer FileSystemEntryComparer => StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// A fresh FtpDirectoryEntry is built on every read, so its CreatedTime is the moment of
        /// that read, not the moment this file system was created.
        /// </summary>
        public IUnixDirectoryEntry Root => new FtpDirectoryEntry();

        public FtpPipelineFileSystem(IPipelineOperatorContext context, FtpServerOperator op)
        {
            _context = context;
            _operator = op;
        }

        public Task<IBackgroundTransfer> AppendAsync(IUnixFileEntry fileEntry, long? startPosition, Stream data, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Only fileName and the stream reach the pipeline, and targetDirectory plays no part in
        /// where the data goes.
        /// </summary>
        public async Task<IBackgroundTransfer> CreateAsync(IUnixDirectoryEntry targetDirectory, string fileName, Stream data, CancellationToken cancellationToken)
        {
            // The returned task completes only after the task from ReceiveFileAsync has completed,
            // so the receive is over before the server hears back.
            await FtpServerOperator.ReceiveFileAsync(_context, fileName, data);

            // Returns no IBackgroundTransfer, because the receive has already been awaited.
            return null;
        }

        public Task<IUnixDirectoryEntry> CreateDirectoryAsync(IUnixDirectoryEntry targetDirectory, string directoryName, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        public Task<IReadOnlyList<IUnixFileSystemEntry>> GetEntriesAsync(IUnixDirectoryEntry directoryEntry, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        public Task<IUnixFileSystemEntry> GetEntryByNameAsync(IUnixDirectoryEntry directoryEntry, string name, CancellationToken cancellationToken)
        {
            // Hands back a completed task holding null for every name in every directory.
            return Task.FromResult<IUnixFileSystemEntry>(null);
        }

        public Task<IUnixFileSystemEntry> MoveAsync(IUnixDirectoryEntry parent, IUnixFileSystemEntry source, IUnixDirectoryEntry target, string fileName, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        public Task<Stream> OpenReadAsync(IUnixFileEntry fileEntry, long startPosition, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        public Task<IBackgroundTransfer> ReplaceAsync(IUnixFileEntry fileEntry, Stream data, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        public Task<IUnixFileSystemEntry> SetMacTimeAsync(IUnixFileSystemEntry entry, DateTimeOffset? modify, DateTimeOffset? access, DateTimeOffset? create, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        public Task UnlinkAsync(IUnixFileSystemEntry entry, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }
    }
}
