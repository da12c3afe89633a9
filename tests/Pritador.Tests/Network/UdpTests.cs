/*
 * Runs UDP relay pipelines over a "network/socket" resource on loopback. A relay receives one
 * datagram on a port and sends it on to another port. Two chained relays and a plain UdpClient
 * sink show a datagram passing through both pipelines. Readiness is judged by polling the system's
 * active UDP listeners, so nothing is sent before a port is bound. A socket resource that allows
 * only TCP must raise an error alert and never bind its port.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Tests.Host;

namespace Pritador.Tests.Network;

/// <summary>
/// The "network/socket" resource with network/udp/receive and network/udp/send in pipelines run by
/// the host, on loopback.
/// </summary>
[Collection(ClusterCollection.Name)]
public sealed class UdpTests(ClusterFixture cluster)
{
    /// <summary>
    /// These are the least socket settings that permit UDP over IPv4. The list entries use indexed
    /// configuration keys.
    /// </summary>
    private static readonly Dictionary<string, string> UdpAllowed = new()
    {
        ["allowedProtocols:0"] = "Udp",
        ["allowedInternetProtocols:0"] = "Ipv4"
    };

    /// <summary>
    /// Binding port 0 makes the system pick a free port. The client is disposed on return, so the
    /// port is free again for the pipeline.
    /// </summary>
    private static int FreePort()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
    }

    /// <summary>
    /// Matches any local address, so it does not depend on which address the receive operator
    /// binds.
    /// </summary>
    private static bool Listening(int port) =>
        IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(x => x.Port == port);

    /// <summary>receive(port, Count 1) ─Received→ send(the Data cell to 127.0.0.1:forwardTo).</summary>
    private static PipelineTopology Relay(Guid socket, int port, int forwardTo)
    {
        // With Count 1, the receive stops after one datagram. The pipe on selector 0 carries the
        // received batch to send, which forwards its Data cell.
        Guid receive = Guid.NewGuid(), send = Guid.NewGuid();
        return new PipelineTopology.Builder().Id(Guid.NewGuid()).Metadata("name", "udp relay").EntryPoint(receive)
            .WithOperator(o => o.Id(receive).Kind("network/udp/receive").Configure("Resource", socket).Configure("Port", port).Configure("Count", 1))
            .WithOperator(o => o.Id(send).Kind("network/udp/send").Configure("Resource", socket)
                .Configure("DestinationAddress", "127.0.0.1").Configure("DestinationPort", forwardTo))
            .WithPipe(p => p.Source(receive).Sink(send).Selector(0))
            .Build();
    }

    [Fact]
    public async Task DatagramSentByOnePipeline_IsReceivedByAnother()
    {
        cluster.SignIn();
        var socket = await HostRuns.CreateResourceAsync(cluster, "network/socket", UdpAllowed);
        int first = FreePort(), second = FreePort();
        using var sink = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var sinkPort = ((IPEndPoint)sink.Client.LocalEndPoint!).Port;

        // first ─relay→ second ─relay→ sink: the second pipeline receives what the first one sent.
        var downstream = await cluster.StartAsync(Relay(socket, second, sinkPort));
        Assert.True(await HostRuns.UntilAsync(() => Listening(second)));
        var upstream = await cluster.StartAsync(Relay(socket, first, second));
        Assert.True(await HostRuns.UntilAsync(() => Listening(first)));

        using var peer = new UdpClient();
        // The path is: peer → first (upstream relay) → second (downstream relay) → sink.
        await peer.SendAsync(Encoding.UTF8.GetBytes("ping"), new IPEndPoint(IPAddress.Loopback, first));

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // If nothing arrives within 20 seconds, the token cancels the receive and the test fails
        // with an exception instead of hanging.
        var received = await sink.ReceiveAsync(timeout.Token);
        Assert.Equal("ping", Encoding.UTF8.GetString(received.Buffer));

        // Count 1: each receive stops after its datagram and the jobs finish.
        Assert.Equal(PipelineJobStatus.Completed, await HostRuns.FinishedAsync(upstream));
        Assert.Equal(PipelineJobStatus.Completed, await HostRuns.FinishedAsync(downstream));
    }

    [Fact]
    public async Task SocketWithoutUdp_RefusesToListen()
    {
        cluster.SignIn();
        // The only allowed protocol is Tcp, so the receive operator must refuse UDP.
        var socket = await HostRuns.CreateResourceAsync(cluster, "network/socket", new() { ["allowedProtocols:0"] = "Tcp" });
        var port = FreePort();

        // Source and destination are the same port. The relay is never expected to send, only to
        // refuse to listen.
        var job = await cluster.StartAsync(Relay(socket, port, port));

        // The alert is polled for up to 20 seconds, because it appears while the job runs.
        Assert.True(await HostRuns.UntilAsync(async () => (await job.GetAlertsAsync())
            .Any(x => x.Severity == PipelineAlertSeverity.Error && x.Message == "Socket resource does not allow UDP protocol")));
        // This is checked after the alert is seen, so the refusal left no UDP listener on the
        // port.
        Assert.False(Listening(port));
    }
}
