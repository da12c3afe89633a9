/*
 * Creates PLC resources through the host and exercises them through the IConnectable and
 * IPlcClient traits, through pipelines and through the resource command dispatch. Each resource
 * gets a distinct route path from an interlocked slot counter, so no two tests share a controller.
 * Pipelines come from IndustrialPipelines.Topology: a batch feeds plc/write, then plc/read, and a
 * capture operator records each output selector. Tag ids are static, so every resource created
 * here defines Counts, Temp and Missing under the same ids.
 */
using Apache.Arrow;
using Apache.Arrow.Types;
using Orleans;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Traits;
using Pritador.Fusion.Pipeline.IndustrialAutomation;
using Pritador.Fusion.Pipeline.IndustrialAutomation.Models;
using Pritador.Fusion.Pipeline.IndustrialAutomation.Traits;
using Pritador.Tests.Host;
using Pritador.Tests.Network;
using static Pritador.Tests.Industrial.IndustrialPipelines;

namespace Pritador.Tests.Industrial;

/// <summary>
/// PLC resources (Pritador.Fusion.Pipeline.IndustrialAutomation) over the ASComm stand-in's in-memory controllers, through the host: each
/// test uses its own loopback route path, so it has its own controller.
/// </summary>
[Collection(ClusterCollection.Name)]
public sealed class PlcTests(ClusterFixture cluster)
{
    /// <summary>
    /// Shared tag ids: write and read operators select tags by these ids, whichever resource they
    /// target.
    /// </summary>
    private static readonly Guid Counts = Guid.NewGuid(), Temp = Guid.NewGuid(), Missing = Guid.NewGuid();

    /// <summary>
    /// Incremented atomically, so the first controller's route path ends in 1, the next in 2, and
    /// so on.
    /// </summary>
    private static int _slot;

    /// <summary>
    /// A resource (Logix L7x unless told) with tags Counts (DINT[3]), Temp (REAL) and Missing (INT, never written);
    /// a Siemens CPU has them at the addresses given.
    /// </summary>
    private async Task<Guid> CreateControllerAsync(string kind = "plc/allenbradley", string model = "L7x",
        string countsAddress = "Counts", string tempAddress = "Temp")
        => await HostRuns.CreateResourceAsync(cluster, kind, new()
        {
            ["connection:routePath"] = $"127.0.0.1,1,{Interlocked.Increment(ref _slot)}",
            ["connection:model"] = model,
            ["tags:0:id"] = Counts.ToString(), ["tags:0:name"] = "Counts", ["tags:0:address"] = countsAddress,
            ["tags:0:type"] = "Int32", ["tags:0:length"] = "3", ["tags:0:dimensions:0"] = "3",
            ["tags:1:id"] = Temp.ToString(), ["tags:1:name"] = "Temp", ["tags:1:address"] = tempAddress,
            ["tags:1:type"] = "Float", ["tags:1:length"] = "1",
            ["tags:2:id"] = Missing.ToString(), ["tags:2:name"] = "Missing", ["tags:2:address"] = "Missing",
            ["tags:2:type"] = "Int16", ["tags:2:length"] = "1",
        });

    /// <summary>
    /// One row: Counts is a list column holding all the given ints, and Temp is a float 21.5. For
    /// example, CountsAndTemp(7, -8, 900000) gives Counts [7, -8, 900000].
    /// </summary>
    private static RecordBatch CountsAndTemp(params int[] counts)
    {
        var list = new ListArray.Builder(Int32Type.Default);
        // Opens the row's list entry; the values appended to the value builder next become that
        // entry's elements.
        list.Append();
        ((Int32Array.Builder)list.ValueBuilder).AppendRange(counts);
        return new RecordBatch.Builder()
            .Append("Counts", false, list.Build())
            .Append("Temp", false, c => c.Float(a => a.Append(21.5f)))
            .Build();
    }

    /// <summary>
    /// Gets the trait interface T as a grain extension on the resource's grain.
    /// </summary>
    private T Trait<T>(Guid resource) where T : class, Orleans.Runtime.IGrainExtension
        => cluster.Grains.GetGrain<IResourceGrain>(resource).AsReference<T>();

    /// <summary>
    /// Each row pairs a kind with a model and the route path passed to TestConnectionAsync; the
    /// plc/siemens path has its own shape.
    /// </summary>
    [Theory]
    [InlineData("plc/allenbradley", "L7x", "127.0.0.1,1,0")]
    [InlineData("plc/allenbradley", "L8x", "127.0.0.1,1,0")]
    [InlineData("plc/siemens", "S7_1500", "127.0.0.1,0,1")]
    public async Task TestConnection_ReachesTheController(string kind, string model, string routePath)
    {
        cluster.SignIn();
        var connectable = Trait<IConnectable>(await CreateControllerAsync(kind, model));

        var result = await connectable.TestConnectionAsync(new Dictionary<string, string> { ["routePath"] = routePath, ["model"] = model }, default);

        Assert.True(result.Success);
    }

    [Fact]
    public async Task TestConnection_OfAControllerThatDoesNotAnswer_IsAConnectionError()
    {
        cluster.SignIn();
        var connectable = Trait<IConnectable>(await CreateControllerAsync());

        // A host name under .invalid never resolves, so the connection fails; the error message
        // must name the host.
        var error = await Assert.ThrowsAsync<ApiException>(() => connectable.TestConnectionAsync(
            new Dictionary<string, string> { ["routePath"] = "plc.invalid,1,0", ["model"] = "L7x" }, default));

        Assert.Contains("plc.invalid", error.Message);
    }

    [Theory]
    [InlineData("plc/allenbradley", "L7x", null)]
    [InlineData("plc/allenbradley", "L7x", "Auto")]
    [InlineData("plc/allenbradley", "L8x", null)]
    [InlineData("plc/siemens", "S7_1500", null)]
    public async Task Write_ThenRead_RoundTripsTagValues(string kind, string model, string? mappingMode)
    {
        cluster.SignIn();
        // The plc/siemens resource gets data block addresses for the two tags, while the others
        // address tags by name.
        var plc = kind == "plc/siemens"
            ? await CreateControllerAsync(kind, model, "DB1.DBD0", "DB1.DBD12")
            : await CreateControllerAsync(kind, model);

        // The pipeline runs batch → plc/write → plc/read → captures. A null mappingMode is left
        // out of the configuration, because Configure skips null properties.
        var (status, alerts, captured) = await RunAsync(cluster, Topology(CountsAndTemp(7, -8, 900000),
            ("plc/write", new { Resource = plc, Ids = new[] { Counts, Temp }, MappingMode = mappingMode }),
            ("plc/read", new { Resource = plc, Ids = new[] { Counts, Temp } })));

        Assert.True(status == PipelineJobStatus.Completed, string.Join("; ", alerts));
        // Selector 0 received exactly one batch with one row.
        var row = Assert.Single(Assert.Single(captured, x => x.Name == "0").Rows!);
        // The list column comes back as object[], because CaptureOperator reads ListArray cells
        // with GetValue.
        Assert.Equal(new object[] { 7, -8, 900000 }, (object[])row["Counts"]!);
        Assert.Equal(21.5f, row["Temp"]);
    }

    [Fact]
    public async Task Read_OfATagTheControllerLacks_GoesToReadError()
    {
        cluster.SignIn();
        var plc = await CreateControllerAsync();

        // Reading Missing, which was never written, makes the whole read fail.
        var (status, _, captured) = await RunAsync(cluster, Topology(CountsAndTemp(1, 2, 3),
            ("plc/write", new { Resource = plc, Ids = new[] { Counts, Temp } }),
            ("plc/read", new { Resource = plc, Ids = new[] { Temp, Missing } })));

        // No batch on Success; ReadError gets the null batch.
        Assert.Equal(PipelineJobStatus.Completed, status);
        Assert.DoesNotContain(captured, x => x.Name == "0");
        // The read-error output (selector 1) got one capture with no batch.
        Assert.Null(Assert.Single(captured, x => x.Name == "1").Rows);
    }

    [Fact]
    public async Task TagDatabase_ListsTheControllersTags()
    {
        cluster.SignIn();
        var plc = await CreateControllerAsync();
        // Writes Counts and Temp first; the tag database below lists only these two, not Missing.
        await RunAsync(cluster, Topology(CountsAndTemp(1, 2, 3), ("plc/write", new { Resource = plc, Ids = new[] { Counts, Temp } })));

        var database = await Trait<IPlcClient>(plc).ReadTagDatabaseAsync(new ReadTagDatabaseOptions { TransactionTimeout = 10000 }, default);

        var scope = Assert.Single(database.Scopes);
        // Dimensions are joined with commas, so Counts shows "3" and Temp, having none, shows "".
        Assert.Equal(
            [("Counts", PlcTagType.Int32, "DINT", "3"), ("Temp", PlcTagType.Float, "REAL", "")],
            scope.Tags.Select(t => (t.Name, t.TagType, t.ProviderTagType, string.Join(",", t.Dimensions ?? []))));
    }

    [Fact]
    public async Task Handler_TestsConnection_WritesReads_AndReadsTheTagDatabase_ThroughTheCommandDispatch()
    {
        cluster.SignIn();
        var plc = await CreateControllerAsync();
        (string, string)[] Tags(params string[] tags) => tags.SelectMany((t, i) => new[] { ($"tags:{i}:id", Guid.NewGuid().ToString()),
            ($"tags:{i}:name", t.Split(':')[0]), ($"tags:{i}:type", t.Split(':')[1]), ($"tags:{i}:length", t.Split(':')[2]) }).ToArray();

        // Commands take flat parameters. The local Tags helper turns "name:type:length" into
        // tags:i:id/name/type/length with a fresh id, for example Tags("Counts:Int32:2") gives
        // tags:0:name=Counts, tags:0:type=Int32, tags:0:length=2.
        var connection = await HostRuns.CommandAsync(cluster, plc, "testConnection", ("routePath", "127.0.0.1,1,0"), ("model", "L7x"));
        // Values follow the tag entries as tags:i:value:j, one key per element.
        var write = await HostRuns.CommandAsync(cluster, plc, "write",
            [..Tags("Counts:Int32:2", "Temp:Float:1"), ("tags:0:value:0", "5"), ("tags:0:value:1", "-6"), ("tags:1:value:0", "1.5")]);
        var read = await HostRuns.CommandAsync(cluster, plc, "read", Tags("Counts:Int32:2", "Temp:Float:1", "Missing:Int16:1"));
        var database = await HostRuns.CommandAsync(cluster, plc, "readTagDatabase", ("transactionTimeout", "10000"));

        Assert.True((bool)connection["success"]!);
        Assert.Equal([true, true], write["tags"]!.AsArray().Select(x => (bool)x!["success"]!));
        // Missing reads back with success false and no value, so the interpolation leaves its
        // value part empty.
        Assert.Equal(["Counts:true:[5,-6]", "Temp:true:[1.5]", "Missing:false:"],
            read["tags"]!.AsArray().Select(x => $"{x!["name"]}:{x["success"]}:{x["value"]?.ToJsonString()}"));
        Assert.Equal("Tag <Missing> does not exist", (string)read["tags"]![2]!["errorMessage"]!);
        // The command's JSON names the provider type "providerType", where the trait's tag uses
        // ProviderTagType.
        Assert.Equal(["Counts:DINT", "Temp:REAL"],
            database["tagDatabase"]!["scopes"]![0]!["tags"]!.AsArray().Select(x => $"{x!["name"]}:{x["providerType"]}"));

        // A controller that does not answer: the handler's error reaches the caller as the API error.
        var unreachable = await HostRuns.CreateResourceAsync(cluster, "plc/allenbradley", new() { ["connection:routePath"] = "plc.invalid,1,0", ["connection:model"] = "L7x" });
        // The command result is awaited, so the handler's failure surfaces here as the
        // ApiException.
        var error = await Assert.ThrowsAsync<ApiException>(() => HostRuns.CommandAsync(cluster, unreachable, "read", Tags("Counts:Int32:1")));
        Assert.Contains("plc.invalid", error.Message);
    }
}
