/*
 * Registers the file system resources, pipeline operators and resource handlers under string keys,
 * then adds a task scheduler to the service collection. The local and network keys map to the same
 * resource type and the same handler type. RegisterAsync does all of its work synchronously and
 * returns an already completed task.
 */
namespace Pritador.Fusion.Pipeline.FileSystem;

using Pritador.Fusion.Infrastructure.Domain.Modules;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Pipeline.FileSystem.Local;
using Pritador.Fusion.Pipeline.FileSystem.Operators;
using Pritador.Fusion.Pipeline.Standard.ResourceHandlers;
using Microsoft.Extensions.DependencyInjection;

[Module(
    "filesystem",
    "FileSystem",
    "File system operations, including checking file existence, file reading and writing, etc. ",
    "Pritador", "Pritador", null)]
public class FileSystemModule : BaseModule
{
    /// <summary>
    /// Standard pipeline IO thread pool size
    /// </summary>
    private static readonly int IOSchedulerThreads = 2;

    /// <inheritdoc />
    public override Task RegisterAsync(IModuleRegistrationContext context)
    {
        context.RegisterResource<FileSystemResource>("filesystem/local");
        context.RegisterResource<FileSystemResource>("filesystem/network");

        context.RegisterPipelineOperator<FileReadOperator>("std/file/read");
        context.RegisterPipelineOperator<FileWatchOperator>("std/file/watch");
        context.RegisterPipelineOperator<FileWriteOperator>("std/file/write");
        context.RegisterResourceHandler<FileResourceHandler>("filesystem/local");
        context.RegisterResourceHandler<FileResourceHandler>("filesystem/network");

        // One scheduler is built here with IOSchedulerThreads (2) threads and registered as a
        // singleton instance, so whatever resolves this TaskScheduler registration gets that same
        // object.
        context.Services.AddSingleton<TaskScheduler>(new ThreadPoolTaskScheduler(IOSchedulerThreads, "FileSystemModule"));
        return Task.CompletedTask;
    }
}
