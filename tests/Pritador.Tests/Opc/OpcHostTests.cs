using System.Text.Json.Nodes;
using NormeTra.UaBase;
using Orleans.Runtime;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Licensing;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Traits;
using Pritador.Fusion.Pipeline.Opc;
using Pritador.Fusion.Pipeline.Opc.Traits;
using Pritador.Tests.Host;

namespace Pritador.Tests.Opc;

/// <summary>
/// "opc/ua/client" resources and the opc/read and opc/write operators in pipelines run by the host,
/// against a stand-in OPC UA server in the test process: seeded by the test, or started by the
/// program's own session. The resources are allocated to the (demo) licence, as a client does,
/// since their trait methods are licensable.
/// </summary>
[Collection(ClusterCollection.Name)]
public sealed class OpcHostTests(ClusterFixture cluster)
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so the path holds no extra separators.
    /// </summary>
    private readonly string _path = "/opc/" + Guid.NewGuid().ToString("N");

    /// <summary>A server with Line.Speed (Int32 42) and Line.Name (String "running"), and Copy.Speed/Copy.Name left empty.</summary>
    private AddressSpace StartServer()
    {
        // The URL carries this instance's path. Settings uses the same path, so resources reach
        // this server only.
        var server = StandInServer.Start("opc.tcp://127.0.0.1:4842" + _path);
        foreach (var folder in new[] { "Line", "Copy" })
        {
            // All nodes here are string ids in namespace 2, for example "ns=2;s=Line.Speed".
            var parent = NodeId.Parse($"ns=2;s={folder}");
            server.AddObject(parent, folder);
            // Line holds the source values, 42 and "running". Copy starts at 0 and "" so a copy
            // into it is visible.
            server.AddVariable(NodeId.Parse($"ns=2;s={folder}.Speed"), "Speed", new Variant(folder == "Line" ? 42 : 0), parent);
            server.AddVariable(NodeId.Parse($"ns=2;s={folder}.Name"), "Name", new Variant(folder == "Line" ? "running" : ""), parent);
        }
        return server;
    }

    private Dictionary<string, string> Settings(params string[] tags)
    {
        // These are connection settings only. Tags are appended below from the "id=node:type"
        // arguments.
        var settings = new Dictionary<string, string> { ["appName"] = "tests", ["server"] = "127.0.0.1", ["port"] = "4842", ["path"] = _path };
        for (var i = 0; i < tags.Length; i++)
        {
            // "id=node:type", aliased by the last part of the node name.
            var (id, node, type) = (tags[i].Split('=')[0], tags[i].Split('=')[1].Split(':')[0], tags[i].Split(':')[1]);
            settings[$"tags:{i}:id"] = id;
            settings[$"tags:{i}:alias"] = node.Split('.').Last();
            settings[$"tags:{i}:path"] = $"ns=2;s={node}";
            settings[$"tags:{i}:type"] = type;
        }
        return settings;
    }

    private async Task<Guid> CreateResourceAsync(Dictionary<string, string> settings)
    {
        var id = Guid.NewGuid();
        // Resource id 1 and the two timestamps are just record fields. The settings dictionary
        // becomes the resource's configuration.
        await cluster.Grains.GetGrain<IResourceStoreGrain>(Guid.Empty)
            .CreateAsync(new Resource(id, "opc test", OpcConstants.ResourceId, 1, DateTime.UtcNow, DateTime.UtcNow, settings));
        // The allocation follows creation with the same id, so the resource counts as licensed
        // before any pipeline or command uses it.
        await cluster.Grains.GetGrain<ILicenseGrain>(Guid.Empty)
            .AddAllocationAsync(new LicenseAllocation { EntityType = LicenseConstants.ResourceKind, EntityId = id });
        return id;
    }

    /// <summary>read(<paramref name="from"/>: ids) ─Success→ write(<paramref name="to"/>: its tags by alias); runs it to its end.</summary>
    private async Task<IPipelineJobGrain> CopyAsync(Guid from, string[] ids, Guid to, string[] toIds)
    {
        // The read's ids and the write's ids are given as indexed "Ids:i" keys on each operator.
        Guid read = Guid.NewGuid(), write = Guid.NewGuid();
        var topology = new PipelineTopology.Builder().Id(Guid.NewGuid()).Metadata("name", "opc copy").EntryPoint(read)
            .WithOperator(o =>
            {
                o.Id(read).Kind("opc/read").Configure("Resource", from);
                for (var i = 0; i < ids.Length; i++) o.Configure($"Ids:{i}", ids[i]);
            })
            .WithOperator(o =>
            {
                // With MappingMode Alias, the write matches the incoming columns to its own tags
                // by alias, not by position.
                o.Id(write).Kind("opc/write").Configure("Resource", to).Configure("MappingMode", "Alias");
                for (var i = 0; i < toIds.Length; i++) o.Configure($"Ids:{i}", toIds[i]);
            })
            .WithPipe(p => p.Source(read).Sink(write).Selector(0))
            .Build();
        var job = await cluster.StartAsync(topology);
        // The job is returned whatever its outcome within the 20-second wait. Each test checks the
        // status itself.
        await job.WaitForAsync(PipelineRun.IsFinished, 20);
        return job;
    }

    private async Task<object[]> ReadAsync(Guid resource, params string[] ids)
    {
        // The read goes through the grain's IOpcClientResource trait. The values come back in the
        // order of the requested tag ids.
        var result = await cluster.Grains.GetGrain<IResourceGrain>(resource).AsReference<IOpcClientResource>()
            .ReadAsync(new OpcReadRequest { TagIds = ids }, default);
        return result.Results.Select(x => x.Value).ToArray();
    }

    private async Task<JsonNode> CommandAsync(Guid resource, string name, params (string Key, string Value)[] parameters)
    {
        var command = new ResourceCommand { Name = name, Parameters = parameters.ToDictionary(x => x.Key, x => x.Value) };
        return JsonNode.Parse(await cluster.Grains.GetGrain<IResourceGrain>(resource).CommandAsync(command))!;
    }

    [Fact]
    public async Task Resource_tests_its_connection_through_its_grain()
    {
        cluster.SignIn();
        // The server accepts the "operator" user, and the settings below sign in with UserName
        // authentication.
        StartServer().AddUser("operator", "secret");
        var resource = await CreateResourceAsync(Settings());
        var connectable = cluster.Grains.GetGrain<IResourceGrain>(resource).AsReference<IConnectable>();
        var settings = new Dictionary<string, string>(Settings()) { ["authType"] = "UserName", ["credentialId"] = "operator", ["credential"] = "secret" };

        var result = await connectable.TestConnectionAsync(settings, default);
        var refused = await Assert.ThrowsAsync<ApiException>(() =>
            connectable.TestConnectionAsync(new Dictionary<string, string>(settings) { ["server"] = "opc.invalid" }, default));

        Assert.True(result.Success);
        Assert.Equal(OpcErrorCodes.OpcException, refused.Code);
        // The code and message identify a communication failure on the OPC UA side.
        Assert.Contains("BadCommunicationError", refused.Message);
    }

    [Fact]
    public async Task Read_pipeline_writes_what_it_read_to_another_resource()
    {
        cluster.SignIn();
        StartServer();
        var line = await CreateResourceAsync(Settings("speed=Line.Speed:Int32", "name=Line.Name:String"));
        var copy = await CreateResourceAsync(Settings("speed=Copy.Speed:Int32", "name=Copy.Name:String"));

        // The read lists name then speed, and the write lists speed then name. Alias mapping still
        // puts 42 into Copy.Speed and "running" into Copy.Name.
        var job = await CopyAsync(line, ["name", "speed"], copy, ["speed", "name"]);

        Assert.Equal(PipelineJobStatus.Completed, (await job.GetAsync()).Status);
        Assert.Equal([42, "running"], await ReadAsync(copy, "speed", "name"));
    }

    [Fact]
    public async Task Read_of_an_unknown_node_goes_to_the_error_output()
    {
        cluster.SignIn();
        // Earlier entries are cleared, so the log assertion below sees this test's entries only.
        cluster.Logs.Clear();
        StartServer();
        // Line.Gone does not exist on the server, so the read fails as a whole.
        var line = await CreateResourceAsync(Settings("speed=Line.Speed:Int32", "gone=Line.Gone:Int32"));
        var copy = await CreateResourceAsync(Settings("speed=Copy.Speed:Int32"));

        var job = await CopyAsync(line, ["speed", "gone"], copy, ["speed"]);

        Assert.Equal(PipelineJobStatus.Completed, (await job.GetAsync()).Status);
        // The operator's error is checked in the host's log: a job this short ends before its stored alerts catch up.
        Assert.Contains(cluster.Logs.Entries, x => x.Level == Microsoft.Extensions.Logging.LogLevel.Error
                                                   && x.Message.StartsWith("Failed to read values from OPC-UA session"));
        // Nothing reached the write, so Copy.Speed still holds its initial 0.
        Assert.Equal([0], await ReadAsync(copy, "speed"));
    }

    [Fact]
    public async Task Handler_on_this_machine_connects_writes_new_variables_reads_and_browses_them()
    {
        // No server is started here: the session's first connect starts one on its URL.
        cluster.SignIn();
        var resource = await CreateResourceAsync(Settings());
        (string, string)[] tags = [("tags:0:id", "t"), ("tags:0:path", "ns=2;s=Line.Started"), ("tags:0:type", "Timestamp"),
            ("tags:1:id", "s"), ("tags:1:path", "ns=2;s=Line.Speed"), ("tags:1:type", "Int32")];

        // testConnection takes its server, port and path from the command parameters, here
        // "localhost".
        var connection = await CommandAsync(resource, "testConnection", ("server", "localhost"), ("port", "4842"), ("path", _path));
        // The write creates both variables. A Timestamp written as "0" reads back below as the
        // Unix epoch.
        var write = await CommandAsync(resource, "write", [..tags, ("tags:0:value", "0"), ("tags:1:value", "7")]);
        // The second write sends a String to a variable created as Int32 and gets BadTypeMismatch.
        var again = await CommandAsync(resource, "write", ("tags:0:id", "s"), ("tags:0:path", "ns=2;s=Line.Speed"), ("tags:0:type", "String"),
            ("tags:0:value", "fast"));
        // Tag "x" points at a node with no value attribute, so only that entry fails.
        var read = await CommandAsync(resource, "read", [..tags, ("tags:2:id", "x"), ("tags:2:path", "i=84"), ("tags:2:type", "Int32")]);
        // Without a path, the browse lists the variables the write created.
        var root = await CommandAsync(resource, "browse");

        Assert.True((bool)connection["success"]!);
        Assert.Equal([true, true], write["tags"]!.AsArray().Select(x => (bool)x!["success"]!));
        // A variable keeps the type of its first value.
        Assert.Contains("BadTypeMismatch", (string)again["tags"]![0]!["message"]!);
        var values = read["tags"]!.AsArray();
        Assert.Equal(DateTimeOffset.UnixEpoch, (DateTimeOffset)values[0]!["value"]!);
        Assert.Equal(7, (int)values[1]!["value"]!);
        Assert.Equal((false, "Does not have a value attribute"), ((bool)values[2]!["success"]!, (string)values[2]!["message"]!));
        // Each browse entry is id:displayName:type:isLeaf. The Timestamp variable reports its type
        // as DateTime.
        Assert.Equal(["ns=2;s=Line.Started:Line.Started:DateTime:true", "ns=2;s=Line.Speed:Line.Speed:Int32:true"],
            root["tags"]!.AsArray().Select(x => $"{x!["id"]}:{x["displayName"]}:{x["type"]!["type"]}:{x["isLeaf"]}"));
    }

    [Fact]
    public async Task Handler_reports_a_bad_node_id_and_a_browse_of_an_unknown_node()
    {
        cluster.SignIn();
        StartServer();
        var resource = await CreateResourceAsync(Settings());

        // "Line.Speed" lacks the "ns=2;s=" prefix, so it is not a valid node id. The read answers
        // with success false instead of throwing.
        var read = await CommandAsync(resource, "read", ("tags:0:id", "s"), ("tags:0:path", "Line.Speed"), ("tags:0:type", "Int32"));
        // Browsing a node that does not exist throws an ApiException carrying the server's status
        // name.
        var browse = await Assert.ThrowsAsync<ApiException>(() => CommandAsync(resource, "browse", ("path", "ns=2;s=Nothing")));

        Assert.False((bool)read["success"]!);
        Assert.Contains("BadNodeIdUnknown", browse.Message);
    }
}
