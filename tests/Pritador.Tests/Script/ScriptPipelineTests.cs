/*
 * Runs script/execute inside host pipelines. A file read feeds a C# script, and three file writers
 * each take one of the script's output selectors. RunAsync builds and runs that flow, then returns
 * the folder; the tests check which files were written there. A separate test calls the virtual
 * script handler's validate command directly.
 */
using System.Text.Json.Nodes;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Tests.FileSystem;
using Pritador.Tests.Host;

namespace Pritador.Tests.Script;

/// <summary>
/// script/execute in pipelines run by the host: a file's content goes through a C# script and its
/// result is written back through the file-system resource.
/// </summary>
[Collection(ClusterCollection.Name)]
public sealed class ScriptPipelineTests(ClusterFixture cluster)
{
    /// <summary>
    /// Selectors of script/execute: 0 for completion, 1 for errors and 2 for script output.
    /// </summary>
    private const int ScriptCompleted = 0, ScriptError = 1, ScriptOutput = 2;

    /// <summary>
    /// Reads row 0 of FileData as UTF-8, upper-cases it and appends its length, so "hello" becomes
    /// "HELLO5". The result is emitted as a binary column named "Result".
    /// </summary>
    private const string Upper = """
        public static class Script
        {
            public static async Task ExecuteAsync(IScriptContext context, RecordBatch batch, CancellationToken cancellationToken)
            {
                var text = Encoding.UTF8.GetString(((BinaryArray)batch.Column("FileData")).GetBytes(0));
                var result = new BinaryArray.Builder().Append(Encoding.UTF8.GetBytes(text.ToUpperInvariant() + text.Length).AsSpan()).Build();
                await context.EmitAsync(new RecordBatch.Builder().Append("Result", false, result).Build());
            }
        }
        """;

    private async Task<string> RunAsync(string source)
    {
        cluster.SignIn();
        var (resource, folder) = await ModuleFlow.CreateFolderResourceAsync(cluster);
        // This file is the only input the read operator gets.
        File.WriteAllText(Path.Combine(folder, "in.txt"), "hello");

        var flow = new ModuleFlow();
        var read = flow.Add("std/file/read", ModuleFlow.Read(resource, "in.txt"));
        // The script settings use "Definition:..." keys, which pick the csharp engine, the source
        // and the maximum execution time.
        var script = flow.Add("script/execute", new Dictionary<string, string>
        {
            ["Definition:Engine"] = "csharp", ["Definition:Source"] = source, ["Definition:Runtime:MaxExecutionTime"] = "10"
        });
        // The output writer takes the "Result" column. The completed and error writers get no
        // column argument, and the tests expect them to contain the input text.
        var output = flow.Add("std/file/write", ModuleFlow.Write(resource, "output.txt", "Result"));
        var completed = flow.Add("std/file/write", ModuleFlow.Write(resource, "completed.txt"));
        var error = flow.Add("std/file/write", ModuleFlow.Write(resource, "error.txt"));
        // Selector 0 of the read feeds the script, and each script selector feeds its own writer.
        flow.Pipe(read, script, 0).Pipe(script, output, ScriptOutput).Pipe(script, completed, ScriptCompleted).Pipe(script, error, ScriptError);

        // The job is expected to complete even when the script fails, because the failure travels
        // on the error selector.
        Assert.Equal(PipelineJobStatus.Completed, await flow.RunAsync(cluster));
        return folder;
    }

    [Fact]
    public async Task Script_RunsOverTheBatch_ItsResultIsEmitted_ThenCompleted()
    {
        var folder = await RunAsync(Upper);

        Assert.Equal("HELLO5", File.ReadAllText(Path.Combine(folder, "output.txt")));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(folder, "completed.txt")));
        Assert.False(File.Exists(Path.Combine(folder, "error.txt")));
    }

    [Fact]
    public async Task ScriptWithACompileError_SendsTheBatchToError()
    {
        // The misspelled member makes the script fail to compile.
        var folder = await RunAsync(Upper.Replace("text.Length", "text.Lenght"));

        Assert.Equal("hello", File.ReadAllText(Path.Combine(folder, "error.txt")));
        Assert.False(File.Exists(Path.Combine(folder, "output.txt")));
        Assert.False(File.Exists(Path.Combine(folder, "completed.txt")));
    }

    [Fact]
    public async Task VirtualScriptHandler_Validate_ReturnsTheDiagnosticsOfAScriptWithAnError()
    {
        cluster.SignIn();
        // Id of the virtual script handler, addressed like any other resource grain.
        var handler = cluster.Grains.GetGrain<IResourceGrain>(Guid.Parse("0d624bc0-1c9c-4a55-977d-7ef63b6fc500"));
        ResourceCommand Validate(string source) => new()
        {
            Name = "validate", Parameters = new Dictionary<string, string> { ["script:engine"] = "csharp", ["script:source"] = source }
        };

        var valid = JsonNode.Parse(await handler.CommandAsync(Validate(Upper)))!;
        var invalid = JsonNode.Parse(await handler.CommandAsync(Validate(Upper.Replace("text.Length", "text.Lenght"))))!;

        Assert.True((bool)valid["isSuccess"]!);
        Assert.False((bool)invalid["isSuccess"]!);
        var error = Assert.Single(invalid["diagnostics"]!.AsArray(), x => x!["message"]!.ToString().Contains("Lenght"))!;
        Assert.Equal((6, 109), ((int)error["line"]!, (int)error["column"]!));
    }
}
