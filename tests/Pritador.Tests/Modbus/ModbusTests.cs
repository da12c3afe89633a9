/*
 * Exercises the "iiot/modbus" resource through the cluster: its IConnectable connection test, the
 * modbus/write and modbus/read operators in pipelines, and the handler's testConnection, write,
 * read and functionTest commands. Every call to Configuration takes the next port from a shared
 * counter, so each resource gets its own slave. Pipelines are built with
 * IndustrialPipelines.Topology and run with RunAsync. RunAsync returns the job status, the alerts
 * and the captured batches, named by output selector: "0" for Success and "1" for ReadError. An
 * unreachable slave is modelled with a host in the reserved .invalid domain, which never resolves.
 */
using Apache.Arrow;
using Orleans;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Traits;
using Pritador.Tests.Host;
using Pritador.Tests.Network;
using static Pritador.Tests.Industrial.IndustrialPipelines;

namespace Pritador.Tests.Modbus;

/// <summary>
/// The "iiot/modbus" resource and the modbus/read and modbus/write operators (012) over the ASComm
/// stand-in's in-memory Modbus slaves, through the host; each test has its own slave (port).
/// </summary>
[Collection(ClusterCollection.Name)]
public sealed class ModbusTests(ClusterFixture cluster)
{
    /// <summary>
    /// The ids are fixed for the whole class, so every Configuration and every operator's Ids list
    /// refer to the same four tags.
    /// </summary>
    private static readonly Guid Coil = Guid.NewGuid(), Count = Guid.NewGuid(), Level = Guid.NewGuid(), Before = Guid.NewGuid();

    /// <summary>
    /// The counter is only read through Interlocked.Increment, so concurrent calls get distinct
    /// ports. The first port handed out is 1501.
    /// </summary>
    private static int _port = 1500;

    /// <summary>Modicon 5-digit, one-based: Coil 00010, Count 40020 (Int32), Level 40030 (Float), Before 40000 (below the first register).</summary>
    private static Dictionary<string, string> Configuration(string host = "127.0.0.1") => new()
    {
        ["connection:routePath"] = host, ["connection:port"] = Interlocked.Increment(ref _port).ToString(), ["connection:unitId"] = "1",
        ["options:addressingMode"] = "Modicon5Digit",
        ["tags:0:id"] = Coil.ToString(), ["tags:0:name"] = "Coil", ["tags:0:address"] = "00010", ["tags:0:dataType"] = "Boolean",
        ["tags:1:id"] = Count.ToString(), ["tags:1:name"] = "Count", ["tags:1:address"] = "40020", ["tags:1:dataType"] = "Int32",
        ["tags:2:id"] = Level.ToString(), ["tags:2:name"] = "Level", ["tags:2:address"] = "40030", ["tags:2:dataType"] = "Float",
        ["tags:3:id"] = Before.ToString(), ["tags:3:name"] = "Before", ["tags:3:address"] = "40000", ["tags:3:dataType"] = "Int16",
    };

    [Fact]
    public async Task TestConnection_ReadsTheFirstHoldingRegister_AndReportsAnUnreachableSlave()
    {
        // The host's grains are called as a signed-in client, as in every test here.
        cluster.SignIn();
        var connectable = cluster.Grains.GetGrain<IResourceGrain>(await HostRuns.CreateResourceAsync(cluster, "iiot/modbus", Configuration()))
            .AsReference<IConnectable>();

        // The success check has to pass first, so the failure that follows is clearly caused by
        // the host name.
        Assert.True((await connectable.TestConnectionAsync(Configuration(), default)).Success);

        // "slave.invalid" cannot resolve, so the test must report exactly one error with the
        // device's no-response message.
        var failed = await connectable.TestConnectionAsync(Configuration("slave.invalid"), default);
        Assert.False(failed.Success);
        Assert.Equal("Modbus device failed to respond", Assert.Single(failed.Errors!).Message);
    }

    /// <summary>
    /// The same write-then-read must round-trip under both mapping modes.
    /// </summary>
    [Theory]
    [InlineData("ByIndex")]
    [InlineData("ByName")]
    public async Task Write_ThenRead_RoundTripsCoilsAndHoldingRegisters(string mappingMode)
    {
        cluster.SignIn();
        var slave = await HostRuns.CreateResourceAsync(cluster, "iiot/modbus", Configuration());
        // This is a single-row batch. Its column names match the tag names and its column order
        // matches the Ids order below, so each mapping mode finds every tag.
        var batch = new RecordBatch.Builder()
            .Append("Coil", false, c => c.Boolean(a => a.Append(true)))
            .Append("Count", false, c => c.Int32(a => a.Append(-123456)))
            .Append("Level", false, c => c.Float(a => a.Append(2.5f)))
            .Build();

        // The write operator's output feeds the read operator. The read's Success batch is
        // captured as "0".
        var (status, alerts, captured) = await RunAsync(cluster, Topology(batch,
            ("modbus/write", new { Resource = slave, Ids = new[] { Coil, Count, Level }, MappingMode = mappingMode }),
            ("modbus/read", new { Resource = slave, Ids = new[] { Coil, Count, Level } })));

        // On failure, the joined alerts become the assertion message.
        Assert.True(status == PipelineJobStatus.Completed, string.Join("; ", alerts));
        var row = Assert.Single(Assert.Single(captured, x => x.Name == "0").Rows!);
        // -123456 does not fit in 16 bits, so the Int32 must span two holding registers and still
        // come back intact.
        Assert.Equal((true, -123456, 2.5f), (row["Coil"], row["Count"], row["Level"]));
    }

    [Fact]
    public async Task Read_OfAnAddressBelowTheFirstRegister_GoesToReadError()
    {
        cluster.SignIn();
        var slave = await HostRuns.CreateResourceAsync(cluster, "iiot/modbus", Configuration());

        // The null batch starts the read without input. Before (40000) lies below the first
        // holding register in Modicon five-digit addressing, 40001.
        var (status, _, captured) = await RunAsync(cluster, Topology(null, ("modbus/read", new { Resource = slave, Ids = new[] { Count, Before } })));

        // No batch on Success; ReadError gets the null batch.
        Assert.Equal(PipelineJobStatus.Completed, status);
        // The failing address fails the whole read, so the valid Count tag is not emitted on
        // Success either.
        Assert.DoesNotContain(captured, x => x.Name == "0");
        // ReadError receives one entry whose batch is null, so there are no rows.
        Assert.Null(Assert.Single(captured, x => x.Name == "1").Rows);
    }

    [Fact]
    public async Task Handler_TestsConnection_WritesReads_AndRunsFunctionTests_ThroughTheCommandDispatch()
    {
        cluster.SignIn();
        var configuration = Configuration();
        var slave = await HostRuns.CreateResourceAsync(cluster, "iiot/modbus", configuration);
        // This local shortcut sends a named command with key/value parameters to this test's
        // slave.
        Task<System.Text.Json.Nodes.JsonNode> CommandAsync(string name, params (string, string)[] parameters) => HostRuns.CommandAsync(cluster, slave, name, parameters);
        (string, string)[] Items(params string[] items) => items.SelectMany((x, i) => new[] { ($"items:{i}:id", Guid.NewGuid().ToString()),
            ($"items:{i}:address", x.Split(':')[0]), ($"items:{i}:dataType", x.Split(':')[1]) }).ToArray();
        (string, string)[] Test(string function, string value = "") => [("function", function), ("dataType", "Int32"), ("address", "40100"), ("length", "2"), ("value", value)];

        // testConnection gets the connection settings of the resource, with the tag entries
        // dropped and each key prefixed "resourceConfig:".
        var connection = await CommandAsync("testConnection", configuration.Where(x => !x.Key.StartsWith("tags")).Select(x => ("resourceConfig:" + x.Key, x.Value)).ToArray());
        // The item keys take values by index: item 0 is the coil, set to true, and item 1 is the
        // Int32 register, set to -1234.
        var write = await CommandAsync("write", [..Items("00010:Boolean", "40020:Int32"), ("items:0:value", "true"), ("items:1:value", "-1234")]);
        var read = await CommandAsync("read", Items("00010:Boolean", "40020:Int32"));
        // The functionTest helper always addresses an Int32 at 40100 with length 2, so this writes
        // 77 to two values.
        var writeTest = await CommandAsync("functionTest", Test("WriteMultipleHoldingRegisters", "77"));
        // The readback lists two Int32 results, at 40100 and 40102, because each Int32 takes two
        // registers.
        var readTest = await CommandAsync("functionTest", Test("ReadHoldingRegisters"));
        // "seven" cannot be parsed as Int32. The parse message comes back as the single result's
        // value rather than as a thrown error.
        var badValue = await CommandAsync("functionTest", Test("WriteSingleHoldingRegister", "seven"));
        // An unparseable item makes that item report success false in its result entry.
        var badWrite = await CommandAsync("write", [..Items("40020:Int32"), ("items:0:value", "abc")]);

        Assert.True((bool)connection["success"]!);
        Assert.True((bool)write["success"]!);
        // Each read result is formatted as address:value:success. The coil and the register must
        // return what the write command set.
        Assert.Equal(["00010:True:true", "40020:-1234:true"], read["results"]!.AsArray().Select(x => $"{x!["address"]}:{x["value"]}:{x["success"]}"));
        Assert.True((bool)writeTest["isOk"]!);
        Assert.Equal(["40100:77", "40102:77"], readTest["tagResults"]!.AsArray().Select(x => $"{x!["address"]}:{x["value"]}"));
        Assert.Equal("Value 'seven' could not be parsed as 'Int32'", (string)Assert.Single(badValue["results"]!.AsArray())!["value"]!);
        Assert.False((bool)Assert.Single(badWrite["results"]!.AsArray())!["success"]!);
    }

    /// <summary>
    /// The resource is created with an unreachable host, so every command that talks to the slave
    /// fails, and a testConnection without parameters fails before connecting.
    /// </summary>
    [Fact]
    public async Task Handler_ReportsAnUnreachableSlave_AndAnEmptyConnectionTest()
    {
        cluster.SignIn();
        var slave = await HostRuns.CreateResourceAsync(cluster, "iiot/modbus", Configuration("slave.invalid"));

        var read = await HostRuns.CommandAsync(cluster, slave, "read", ("items:0:id", Guid.NewGuid().ToString()), ("items:0:address", "40020"), ("items:0:dataType", "Int32"));
        // This function test addresses a coil as "10", so the request differs from the register
        // tests but still needs the device.
        var test = await HostRuns.CommandAsync(cluster, slave, "functionTest", ("function", "ReadCoil"), ("dataType", "Boolean"), ("address", "10"), ("length", "1"));
        var empty = await HostRuns.CommandAsync(cluster, slave, "testConnection");

        // The read reports overall failure with the same no-response message as the IConnectable
        // test.
        Assert.Equal((false, "Modbus device failed to respond"), ((bool)read["success"]!, (string)read["errorMessage"]!));
        Assert.False((bool)test["isOk"]!);
        // The function test's failure is in its "Status" result entry as well as in isOk.
        Assert.Equal("Modbus device failed to respond", (string)test["results"]!.AsArray().Single(x => (string)x!["key"]! == "Status")!["value"]!);
        // With no resourceConfig parameters, testConnection returns a single "Invalid
        // configuration" error.
        Assert.Equal("Invalid configuration", (string)Assert.Single(empty["errors"]!.AsArray())!);
    }
}
