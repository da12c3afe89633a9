/*
 * Connects FtpPipelineFileSystem to the FTP server through dependency injection.
 * UsePipelineFileSystem registers the provider as a singleton IFileSystemClassFactory. The
 * provider builds one file system in its constructor and gives that same instance to every
 * account. The container must therefore be able to resolve the pipeline context and the
 * FtpServerOperator that the constructor takes.
 */
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure.Pipeline;
using FubarDev.FtpServer;
using FubarDev.FtpServer.FileSystem;
using Microsoft.Extensions.DependencyInjection;

namespace Pritador.Fusion.Pipeline.Standard.Ftp
{
    public class FtpPipelineFileSystemProvider : IFileSystemClassFactory
    {
        private readonly FtpPipelineFileSystem _filesystem;

        public FtpPipelineFileSystemProvider(IPipelineOperatorContext context, FtpServerOperator op)
        {
            _filesystem = new FtpPipelineFileSystem(context, op);
        }

        public Task<IUnixFileSystem> Create(IAccountInformation accountInformation)
        {
            // The same instance goes to every account, so any state in the file system is shared
            // across sessions.
            return Task.FromResult((IUnixFileSystem)_filesystem);
        }
    }

    internal static class FtpPipelineFileSystemExtensions
    {
        public static IFtpServerBuilder UsePipelineFileSystem(this IFtpServerBuilder builder)
        {
            builder.Services.AddSingleton<IFileSystemClassFactory, FtpPipelineFileSystemProvider>();

            return builder;
        }
    }
}
