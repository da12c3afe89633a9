using Pritador.Fusion.Infrastructure.Features.Compression;
using Orleans;

namespace Pritador.Fusion.Pipeline.FileSystem
{
    /// <summary>
    /// Orleans serialization keys each member by its Id; add new options with the next unused Id
    /// rather than renumbering.
    /// </summary>
    [GenerateSerializer]
    public class LocalFileSystemConnectionOptions
    {
        /// <summary>
        /// Option to enable compressed read-ahead and direct to IO.Pipeline Notification backend storage to save memory
        /// </summary>
        [Id(0)]
        public bool CompressedReadAheadBuffering { get; set; } = false;
        /// <summary>
        /// Readahead buffer size option.  Default 512 bytes.
        /// </summary>
        [Id(1)]
        public int FileReadAheadWindowSize { get; set; } = 512;
        /// <summary>
        /// Option to enable/disable compression for backend filesystem object operations that allow it.  Default: false
        /// </summary>
        [Id(2)]
        public bool CompressBackendFilesystemOperations { get; set; } = false;
        /// <summary>
        /// Option to change the preferred compression format.  Default: <see cref="CompressionFormat.GZip"/>.
        /// </summary>
        [Id(3)]
        public CompressionFormat PreferredCompressionFormat { get; set; } = CompressionFormat.GZip;

        /// <summary>
        /// Undocumented option; its value is not read anywhere in the code here.
        /// </summary>
        [Id(4)]
        public int MaximumFetchCacheAsyncInitDelaySeconds { get; set; } = 15;
    }
}
