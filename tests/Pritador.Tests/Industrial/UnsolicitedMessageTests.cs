/*
 * Creates an iiot/cip/unsolicited listener resource on a free loopback port and plays the PLC with
 * a raw TcpClient, building requests with the CipTestClient helpers. The first test makes the
 * unsolicitedmessage operator the pipeline entry. It waits for the operator's listening output,
 * sends Write Tag requests, cancels, and checks the order and rows that the capture operators
 * recorded. The second test creates two listeners on one port and, through the command dispatch,
 * checks that only the first reports listening.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Orleans;
using Pritador.Cip;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Pipeline.IndustrialAutomation.Traits;
using Pritador.Tests.Host;
using Pritador.Tests.Network;
using static Pritador.Tests.Cip.CipTestClient;
using static Pritador.Tests.Industrial.IndustrialPipelines;

namespace Pritador.Tests.Industrial;

/// <summary>
/// The "iiot/cip/unsolicited" listener resource and the iiot/unsolicitedmessage operator: a PLC
/// sends Write Tag requests over TCP to the listener's port, as a MSG instruction does.
/// </summary>
[Collection(ClusterCollection.Name)]
public sealed class UnsolicitedMessageTests(ClusterFixture cluster)
{
    [Fact]
    public async Task WriteTag_SentToTheListener_BecomesAMessageReceivedRow()
    {
        cluster.SignIn();
        // Binding to port 0 gets a free port; the probe stops again so the listener resource can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = await HostRuns.CreateResourceAsync(cluster, "iiot/cip/unsolicited", new() { ["port"] = port.ToString() });

        // With no batch, the operator itself is the entry point, and its outputs go straight to
        // the captures.
        var job = await StartAsync(cluster, Topology(null, ("iiot/unsolicitedmessage", new { ResourceId = listener })));
        var jobId = job.GetPrimaryKey();
        // Selector 0 is the listening output; the client connects only after it arrives.
        Assert.True(await HostRuns.UntilAsync(() => Captured(jobId).Any(x => x.Name == "0")));
        var statistics = await cluster.Grains.GetGrain<IResourceGrain>(listener).AsReference<IPlcUnsolicitedMessageListener>().GetStatisticsAsync();
        Assert.Equal((true, (ushort)port), (statistics.IsListening, statistics.Port));

        using var plc = new TcpClient();
        await plc.ConnectAsync(IPAddress.Loopback, port);
        var stream = plc.GetStream();
        // Sends one request, reads the fixed 24-byte header, and sizes the body from the
        // little-endian length at header offset 2. The body is read in full so the next request
        // starts on a fresh reply.
        async Task<byte> WriteTagAsync(string tag, CipDataType type, ushort elements, byte[] data)
        {
            await stream.WriteAsync(SendRRData(0x4D, Symbol(tag), WriteTagData(type, elements, data)));
            var header = new byte[24];
            await stream.ReadExactlyAsync(header);
            var body = new byte[BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2))];
            await stream.ReadExactlyAsync(body);
            return body[18]; // the message router reply's general status
        }

        // This exchange precedes the writes; its 28-byte reply is read and dropped.
        await stream.WriteAsync(Frame(0x65, [1, 0, 0, 0]));
        await stream.ReadExactlyAsync(new byte[28]);
        int[] counts = [1, -2, 300000];
        // Three DINT elements need 12 bytes, and MemoryMarshal gives exactly the array's 12 bytes.
        Assert.Equal(0, await WriteTagAsync("Counts", CipDataType.DInt, 3, MemoryMarshal.AsBytes(counts.AsSpan()).ToArray()));
        // Data that does not hold its elements is refused with the device state conflict status.
        Assert.Equal(0x10, await WriteTagAsync("Short", CipDataType.DInt, 2, [1, 0, 0, 0]));
        Assert.Equal(0, await WriteTagAsync("Temp", CipDataType.Real, 1, BitConverter.GetBytes(21.5f)));

        // Waits for two selector 2 captures: the two accepted writes, since the refused one yields
        // none.
        Assert.True(await HostRuns.UntilAsync(() => Captured(jobId).Count(x => x.Name == "2") >= 2));
        await job.CancelAsync();

        // Cancelling finishes the job as Cancelled, after the operator emits its Done output.
        Assert.Equal(PipelineJobStatus.Cancelled, await HostRuns.FinishedAsync(job));
        // Listening (0) first, one MessageReceived (2) row per write, then Done (1) once cancelled.
        Assert.Equal(["0", "2", "2", "1"], Captured(jobId).Select(x => x.Name));
        // Each MessageReceived capture holds one row.
        var rows = Captured(jobId).Where(x => x.Name == "2").Select(x => Assert.Single(x.Rows!)).ToArray();
        Assert.Collection(rows,
            r =>
            {
                // Besides the metadata columns, the value sits in a list column named after the
                // tag; Temp's single REAL is element 0 of that list.
                Assert.Equal(("CIP Data Table Write", "Counts", "127.0.0.1"), (r["Type"], r["TagName"], r["SenderIp"]));
                Assert.Equal(new object[] { 1, -2, 300000 }, (object[])r["Counts"]!);
            },
            r => Assert.Equal(("Temp", 21.5f), (r["TagName"], ((object[])r["Temp"]!)[0])));
    }

    [Fact]
    public async Task Handler_GetStatistics_ReportsTheListener_AndOneWhosePortIsTaken()
    {
        cluster.SignIn();
        // Both resources are given the same free port, so the second cannot bind it while the
        // first holds it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var first = await HostRuns.CreateResourceAsync(cluster, "iiot/cip/unsolicited", new() { ["port"] = port.ToString() });
        var second = await HostRuns.CreateResourceAsync(cluster, "iiot/cip/unsolicited", new() { ["port"] = port.ToString() });

        var statistics = await HostRuns.CommandAsync(cluster, first, "getStatistics");

        Assert.Equal((true, port), ((bool)statistics["listening"]!, (int)statistics["port"]!));
        // Polls the second listener until it reports not listening, with the message shown if the
        // wait times out.
        Assert.True(await HostRuns.UntilAsync(async () => !(bool)(await HostRuns.CommandAsync(cluster, second, "getStatistics"))["listening"]!),
            "the second listener reports listening on a port the first one holds");
        await cluster.Grains.GetGrain<IResourceGrain>(second).DeleteAsync();
    }
}
