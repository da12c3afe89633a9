/*
 * Runs pipelines of the file modules over a fresh "filesystem/local" folder resource that each
 * test creates after signing in. Tests seed files in the folder, wire modules with ModuleFlow.Add
 * and Pipe, run the flow through the cluster, and check the files on disk or the job alerts. The
 * watch tests start the job and wait until it is Running, then create a file, poll for a result
 * and cancel the job. The last test calls the resource grain's resolveFilePath command directly.
 */
using System.Text.Json.Nodes;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Tests.Host;

namespace Pritador.Tests.FileSystem;

/// <summary>
/// std/file/read, std/file/write and std/file/watch over a "filesystem/local" resource, in pipelines
/// run by the host.
/// </summary>
[Collection(ClusterCollection.Name)]
public sealed class FileSystemPipelineTests(ClusterFixture cluster)
{
    /// <summary>
    /// Output numbers passed as the last argument of Pipe, naming the output of the source module
    /// that feeds the target.
    /// </summary>
    private const int ReadSuccess = 0, WriteSuccess = 0, WatchAny = 0, WatchCreated = 2;

    [Fact]
    public async Task WrittenFile_IsReadBack()
    {
        cluster.SignIn();
        var (resource, folder) = await ModuleFlow.CreateFolderResourceAsync(cluster);
        File.WriteAllText(Path.Combine(folder, "in.txt"), "id\n1\n");

        // in.txt → out/copy.txt (a template over the batch), then copy.txt read back → final.txt.
        var flow = new ModuleFlow();
        var read = flow.Add("std/file/read", ModuleFlow.Read(resource, "in.txt"));
        // The template gives the length of input["FileData"], which is 1 for the one file read, so
        // the file is "1-copy.txt", the name readBack reads.
        var write = flow.Add("std/file/write", ModuleFlow.Write(resource, "{{ input[\"FileData\"].length }}-copy.txt"));
        var readBack = flow.Add("std/file/read", ModuleFlow.Read(resource, "1-copy.txt"));
        var final = flow.Add("std/file/write", ModuleFlow.Write(resource, "final.txt"));
        // Pipe returns the flow, so the links chain: read → write → readBack → final.
        flow.Pipe(read, write, ReadSuccess).Pipe(write, readBack, WriteSuccess).Pipe(readBack, final, ReadSuccess);

        Assert.Equal(PipelineJobStatus.Completed, await flow.RunAsync(cluster));
        // final.txt matches in.txt, so the text survived two writes and two reads unchanged.
        Assert.Equal("id\n1\n", File.ReadAllText(Path.Combine(folder, "final.txt")));
    }

    [Fact]
    public async Task Append_SkipsTheHeaderLineOnceTheFileExists_TruncateReplaces()
    {
        cluster.SignIn();
        var (resource, folder) = await ModuleFlow.CreateFolderResourceAsync(cluster);
        File.WriteAllText(Path.Combine(folder, "in.txt"), "id\n1\n");

        // Runs a one-link flow from in.txt to the given path, with the mode settings added to the
        // write settings.
        async Task WriteAsync(string path, Dictionary<string, string> mode)
        {
            var flow = new ModuleFlow();
            var read = flow.Add("std/file/read", ModuleFlow.Read(resource, "in.txt"));
            var write = flow.Add("std/file/write", new Dictionary<string, string>(ModuleFlow.Write(resource, path).Concat(mode)));
            flow.Pipe(read, write, ReadSuccess);
            Assert.Equal(PipelineJobStatus.Completed, await flow.RunAsync(cluster));
        }

        var append = new Dictionary<string, string>
        {
            ["WriteMode"] = "Append", ["AppendOptions:IgnoreFirstLine"] = "IfFileExists",
            ["AppendOptions:NewLineDelimiter"] = "\n", ["AppendOptions:TextEncoding"] = "utf-8"
        };
        await WriteAsync("log.txt", append);
        await WriteAsync("log.txt", append);
        // The first append creates the file with "id\n1\n"; the second finds it existing and drops
        // the header line, adding only "1\n".
        Assert.Equal("id\n1\n1\n", File.ReadAllText(Path.Combine(folder, "log.txt")));

        await WriteAsync("log.txt", new() { ["WriteMode"] = "Truncate" });
        // Truncate replaces the whole file with the input, header included.
        Assert.Equal("id\n1\n", File.ReadAllText(Path.Combine(folder, "log.txt")));
    }

    [Fact]
    public async Task PathsOutsideTheBaseFolder_AreRefused()
    {
        cluster.SignIn();
        var (resource, folder) = await ModuleFlow.CreateFolderResourceAsync(cluster);
        File.WriteAllText(Path.Combine(folder, "in.txt"), "data");
        // A sibling of the folder in its parent, named after the folder so each test gets its own
        // name.
        var outside = Path.Combine(Path.GetDirectoryName(folder)!, Path.GetFileName(folder) + "-escape.txt");
        var secret = Path.GetFileName(folder) + "-secret.txt";
        // The secret file sits one level above the folder, reachable only through "../".
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(folder)!, secret), "secret");

        // Reading ../<folder>-secret.txt must not reach the writer; writing ../<folder>-escape.txt must fail.
        var flow = new ModuleFlow();
        var read = flow.Add("std/file/read", ModuleFlow.Read(resource, "in.txt"));
        var escape = flow.Add("std/file/write", ModuleFlow.Write(resource, "../" + Path.GetFileName(outside)));
        var readSecret = flow.Add("std/file/read", ModuleFlow.Read(resource, "../" + secret));
        var leak = flow.Add("std/file/write", ModuleFlow.Write(resource, "leak.txt"));
        // read feeds both the escaping write and the escaping read; the escaping read feeds the
        // writer of leak.txt.
        flow.Pipe(read, escape, ReadSuccess).Pipe(read, readSecret, ReadSuccess).Pipe(readSecret, leak, ReadSuccess);

        // The job still completes: the refused paths show only as files that are never written.
        Assert.Equal(PipelineJobStatus.Completed, await flow.RunAsync(cluster));
        Assert.False(File.Exists(outside));
        Assert.False(File.Exists(Path.Combine(folder, "leak.txt")));
    }

    [Theory]
    [InlineData("EventBased")]
    [InlineData("Polling")]
    public async Task Watch_SeesANewFileWithItsContent(string mode)
    {
        cluster.SignIn();
        var (resource, folder) = await ModuleFlow.CreateFolderResourceAsync(cluster);
        Directory.CreateDirectory(Path.Combine(folder, "inbox"));

        var flow = new ModuleFlow();
        var watch = flow.Add("std/file/watch", new Dictionary<string, string>
        {
            ["Resource"] = resource.ToString(), ["Path"] = "inbox", ["Filter"] = "*.csv", ["ReadContents"] = "true",
            ["ObservationMode"] = mode, ["PollingMode:PollingIntervalMilliseconds"] = "200"
        });
        var write = flow.Add("std/file/write", ModuleFlow.Write(resource, "seen.txt"));
        flow.Pipe(watch, write, WatchCreated);

        var job = await cluster.StartAsync(flow.Build());
        await job.WaitForAsync(x => x.Status == PipelineJobStatus.Running);
        // A one-second pause after Running gives the watcher time to start before the file
        // appears.
        await Task.Delay(1000);
        File.WriteAllText(Path.Combine(folder, "inbox", "a.csv"), "a,b\n1,2\n");

        var seen = Path.Combine(folder, "seen.txt");
        // Polls up to 100 times 100 ms, about 10 s, for the written copy.
        for (var i = 0; i < 100 && !File.Exists(seen); i++) await Task.Delay(100);
        await job.CancelAsync();
        // Waits for the job to finish, so it has stopped before seen.txt is read.
        await job.WaitForAsync(PipelineRun.IsFinished);

        Assert.Equal("a,b\n1,2\n", File.ReadAllText(seen));
    }

    [Fact]
    public async Task Watch_GivesTheSizeOfAFileOverTwoGigabytes()
    {
        cluster.SignIn();
        var (resource, folder) = await ModuleFlow.CreateFolderResourceAsync(cluster);
        Directory.CreateDirectory(Path.Combine(folder, "inbox"));

        var flow = new ModuleFlow();
        var watch = flow.Add("std/file/watch", new Dictionary<string, string>
        {
            ["Resource"] = resource.ToString(), ["Path"] = "inbox", ["Filter"] = "*.bin",
            ["ObservationMode"] = "Polling", ["PollingMode:PollingIntervalMilliseconds"] = "200"
        });
        // Each event goes to a log module at warn level whose message is the first Size value; the
        // test finds these messages among the job alerts.
        flow.Pipe(watch, flow.Add("std/log", new Dictionary<string, string> { ["Level"] = "warn", ["Template"] = "{{ input[\"Size\"][0] }}" }), WatchAny);

        var job = await cluster.StartAsync(flow.Build());
        await job.WaitForAsync(x => x.Status == PipelineJobStatus.Running);
        await Task.Delay(1000);
        // A sparse file: 3 GiB long, without taking the disk space.
        using (var file = File.Create(Path.Combine(folder, "inbox", "big.bin")))
            file.SetLength(3L << 30);

        // Polls the alerts up to 100 times, 100 ms apart, for the exact size.
        for (var i = 0; i < 100 && !(await job.GetAlertsAsync()).Any(x => x.Message == "3221225472"); i++) await Task.Delay(100);
        await job.CancelAsync();

        Assert.Contains("3221225472", (await job.GetAlertsAsync()).Select(x => x.Message));
    }

    [Fact]
    public async Task ResolveFilePath_AnswersThroughTheResourceGrain_AndRefusesPathsOutside()
    {
        cluster.SignIn();
        var (resource, folder) = await ModuleFlow.CreateFolderResourceAsync(cluster);
        File.WriteAllText(Path.Combine(folder, "in.txt"), "12345");
        var grain = cluster.Grains.GetGrain<IResourceGrain>(resource);
        ResourceCommand Resolve(string fileName) => new() { Name = "resolveFilePath", Parameters = new Dictionary<string, string> { ["fileName"] = fileName } };

        var found = JsonNode.Parse(await grain.CommandAsync(Resolve("in.txt")))!;
        var missing = JsonNode.Parse(await grain.CommandAsync(Resolve("sub/none.txt")))!;

        // in.txt resolves to its full path inside the folder, exists, and has a length of 5 for
        // "12345"; its directory exists.
        Assert.Equal((Path.Combine(folder, "in.txt"), true, 5L, true), ((string)found["fullPath"]!, (bool)found["fileExists"]!, (long)found["length"]!, (bool)found["directoryExists"]!));
        // For "sub/none.txt", neither the file nor the "sub" directory exists, and that is
        // reported rather than refused.
        Assert.Equal((false, false), ((bool)missing["fileExists"]!, (bool)missing["directoryExists"]!));
        // A path that leaves the folder is refused with an ApiException rather than resolved.
        var refused = await Assert.ThrowsAsync<ApiException>(() => grain.CommandAsync(Resolve("../in.txt")));
        Assert.Contains("Relative file paths are not allowed", refused.Message);
    }
}
