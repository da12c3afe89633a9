/*
 * Answers a "resolveFilePath" command by looking up a file through the resource's IFileSystem
 * trait and returning its stat details. The constructor registers the command, and the handler
 * copies each stat field into the response.
 */
using Pritador.Fusion.Pipeline.FileSystem;
using Pritador.Fusion.Pipeline.FileSystem.ResourceHandlers.Commands;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Pritador.Fusion.Pipeline.Standard.ResourceHandlers;

public class FileResourceHandler : BaseResourceHandler
{
    public FileResourceHandler()
    {
        // Registered in the constructor, so every instance can answer "resolveFilePath" as soon as
        // it is built.
        RegisterCommand<FileSystemGetPathCommand.Request, FileSystemGetPathCommand.Response>("resolveFilePath", ResolveFilePathAsync);
    }

    private async Task<FileSystemGetPathCommand.Response> ResolveFilePathAsync(IResourceCommandContext context, FileSystemGetPathCommand.Request req, CancellationToken cancellationToken)
    {
        var response = new FileSystemGetPathCommand.Response();
        // The trait is fetched from the context on each call, not cached, so the lookup always
        // uses the context passed with the request.
        var stat = await context.GetResourceTrait<IFileSystem>().StatAsync(req.FileName, cancellationToken);

        // Field names differ slightly: FilePath becomes FullPath, DirExists becomes
        // DirectoryExists and IsReadOnly becomes IsReadonly.
        return new FileSystemGetPathCommand.Response()
        {
            FullPath = stat.FilePath,
            DirectoryExists = stat.DirExists,
            FileExists = stat.FileExists,
            Length = stat.Length,
            IsReadonly = stat.IsReadOnly,
            IsCompressed = stat.IsCompressed,
            IsEncrypted = stat.IsEncrypted,
            IsHidden = stat.IsHidden,
        };

    }
}
