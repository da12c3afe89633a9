/*
 * Describes the FTP server's single root directory, named "/", not deletable, owned by user and
 * group "root", with null permissions and no write time.
 */
using System;
using FubarDev.FtpServer.FileSystem;

namespace Pritador.Fusion.Pipeline.Standard.Ftp
{
    public class FtpDirectoryEntry : IUnixDirectoryEntry
    {
        public FtpDirectoryEntry()
        {
            // Each instance takes its own timestamp, and FtpPipelineFileSystem.Root builds a new
            // instance on every read.
            CreatedTime = DateTimeOffset.UtcNow;
        }

        public bool IsRoot => true;

        public bool IsDeletable => false;

        public string Name => "/";

        public IUnixPermissions Permissions => null;

        public DateTimeOffset? LastWriteTime => null;

        public DateTimeOffset? CreatedTime { get; }

        public long NumberOfLinks => 0;

        public string Owner => "root";

        public string Group => "root";
    }
}
