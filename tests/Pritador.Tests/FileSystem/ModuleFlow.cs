using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Tests.Host;

namespace Pritador.Tests.FileSystem;

/// <summary>
/// A pipeline of module operators wired selector by selector (the first operator added is the
/// entry), and a "filesystem/local" resource over a fresh folder, both stored through the grains.
/// </summary>
public sealed class ModuleFlow
{
    private readonly PipelineTopology.Builder _builder = new PipelineTopology.Builder().Id(Guid.NewGuid()).Metadata("name", "module test");
    private bool _hasEntry;

    public Guid Add(string kind, IDictionary<string, string> configuration)
    {
        var id = Guid.NewGuid();
        if (!_hasEntry)
        {
            _builder.EntryPoint(id);
            _hasEntry = true;
        }

        _builder.WithOperator(op => op.Id(id).Kind(kind).Configuration(configuration));
        return id;
    }

    public ModuleFlow Pipe(Guid source, Guid sink, int selector)
    {
        _builder.WithPipe(pipe => pipe.Source(source).Sink(sink).Selector(selector));
        return this;
    }

    public PipelineTopology Build() => _builder.Build();

    /// <summary>Runs the pipeline to its end and gives the job's final status.</summary>
    public async Task<PipelineJobStatus> RunAsync(ClusterFixture cluster)
        => (await (await cluster.StartAsync(Build())).WaitForAsync(PipelineRun.IsFinished)).Status;

    /// <summary>Creates the folder and a local file-system resource whose base folder it is.</summary>
    public static async Task<(Guid Resource, string Folder)> CreateFolderResourceAsync(ClusterFixture cluster)
    {
        var folder = Directory.CreateTempSubdirectory("fusion-files-").FullName;
        var resource = new Resource(Guid.NewGuid(), "files " + Path.GetFileName(folder), "filesystem/local", 1, DateTime.UtcNow, DateTime.UtcNow,
            new Dictionary<string, string> { ["ConnectionString"] = folder });
        await cluster.Grains.GetGrain<IResourceStoreGrain>(Guid.Empty).CreateAsync(resource);
        return (resource.Id, folder);
    }

    public static Dictionary<string, string> Read(Guid resource, string path)
        => new() { ["Resource"] = resource.ToString(), ["FilePath"] = path };

    public static Dictionary<string, string> Write(Guid resource, string path, string column = "FileData")
        => new() { ["Resource"] = resource.ToString(), ["FilePath"] = path, ["ColumnName"] = column };
}
