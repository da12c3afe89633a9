/*
 * Declares two plain value types: one pairs a file name with an existence flag, the other holds
 * the stat results for a path, which FileResourceHandler copies field by field into its response.
 */
namespace Pritador.Fusion.Pipeline.FileSystem.Models
{
    public struct FileWatchInformation
    {
        public string FileName { get; set; }
        public bool Exists { get; set; }
    }

    public struct FileStatInfo
    {
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public bool DirExists { get; set; }
        public bool FileExists { get; set; }
        public long Length { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsCompressed { get; set; }
        public bool IsEncrypted { get; set; }
        public bool IsHidden { get; set; }
    }
}
