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
    private static readonly Guid Coil = Guid.NewGuid(), Count = Guid.NewGuid(), Level = Guid.NewGuid(), Before = Guid.NewGuid();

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
        cluster.SignIn();
        var connectable = cluster.Grains.GetGrain<IResourceGrain>(await HostRuns.CreateResourceAsync(cluster, "iiot/modbus", Configuration()))
            .AsReference<IConnectable>();

        Assert.True((await connectable.TestConnectionAsync(Configuration(), default)).Success);

        var failed = await connectable.TestConnectionAsync(Configuration("slave.invalid"), default);
        Assert.False(failed.Success);
        Assert.Equal("Modbus device failed to respond", Assert.Single(failed.Errors!).Message);
    }

    [Theory]
    [InlineData("ByIndex")]
    [InlineData("ByName")]
    public async Task Write_ThenRead_RoundTripsCoilsAndHoldingRegisters(string mappingMode)
    {
        cluster.SignIn();
        var slave = await HostRuns.CreateResourceAsync(cluster, "iiot/modbus", Configuration());
        var batch = new RecordBatch.Builder()
            .Append("Coil", false, c => c.Boolean(a => a.Append(true)))
            .Append("Count", false, c => c.Int32(a => a.Append(-123456)))
            .Append("Level", false, c => c.Float(a => a.Append(2.5f)))
            .Build();

        var (status, alerts, captured) = await RunAsync(cluster, Topology(batch,
            ("modbus/write", new { Resource = slave, Ids = new[] { Coil, Count, Level }, MappingMode = mappingMode }),
            ("modbus/read", new { Resource = slave, Ids = new[] { Coil, Count, Level } })));

        Assert.True(status == PipelineJobStatus.Completed, string.Join("; ", alerts));
        var row = Assert.Single(Assert.Single(captured, x => x.Name == "0").Rows!);
        Assert.Equal((true, -123456, 2.5f), (row["Coil"], row["Count"], row["Level"]));
    }

    [Fact]
    public async Task Read_OfAnAddressBelowTheFirstRegister_GoesToReadError()
    {
        cluster.SignIn();
        var slave = await HostRuns.CreateResourceAsync(cluster, "iiot/modbus", Configuration());

        var (status, _, captured) = await RunAsync(cluster, Topology(null, ("modbus/read", new { Resource = slave, Ids = new[] { Count, Before } })));

        // No batch on Success; ReadError gets the null batch.
        Assert.Equal(PipelineJobStatus.Completed, status);
        Assert.DoesNotContain(captured, x => x.Name == "0");
        Assert.Null(Assert.Single(captured, x => x.Name == "1").Rows);
    }
}
