/*
 * Drives the licence grain, keyed by Guid.Empty, on a machine with no licence, so activation fails
 * and demo mode applies. The tests check that per-entity allocations move the meters' Used counts
 * and are read back after a cluster restart. They also check that removing an allocation makes
 * Licensable resource calls fail with an ApiException, and that the demo reminder cancels running
 * jobs and raises an alert. Resources are UDP sockets created through HostRuns with the UdpAllowed
 * configuration. Counts are compared against a snapshot, because other tests share the cluster.
 */
using System.Net;
using System.Net.Sockets;
using Orleans.Runtime;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Licensing;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Pipeline.Network.Models;
using Pritador.Fusion.Pipeline.Network.Traits;
using Pritador.Tests.Host;
using Pritador.Tests.Network;

namespace Pritador.Tests.Api;

/// <summary>
/// ILicenseGrain over the refusing licence stand-in (demo mode), and the licence gates it feeds:
/// LicenseFilter on [Licensable] resource calls and the demo check that cancels running jobs.
/// </summary>
[Collection(ClusterCollection.Name)]
public sealed class LicenseTests(ClusterFixture cluster)
{
    /// <summary>
    /// Configuration keys in indexed array form, allowing the socket resource UDP over IPv4. Both
    /// the loopback send test and the pipeline test use this.
    /// </summary>
    private static readonly Dictionary<string, string> UdpAllowed = new()
    {
        ["allowedProtocols:0"] = "Udp",
        ["allowedInternetProtocols:0"] = "Ipv4"
    };

    /// <summary>
    /// A grain reference is cheap; every access resolves to the same singleton grain.
    /// </summary>
    private ILicenseGrain Licence => cluster.Grains.GetGrain<ILicenseGrain>(Guid.Empty);

    [Fact]
    public async Task Demo_EveryActivationIsRefused_AsTheGrainReportsIt()
    {
        cluster.SignIn();

        var license = await Licence.GetLicenseAsync();
        Assert.Equal((LicenseStatus.Invalid, LicenseType.Standard), (license.Status, license.LicenseType));
        Assert.All(license.Meters, meter => Assert.Equal(-1, meter.Allowed));
        // The demo expiry must lie in the future, but no more than one DemoCheckPeriod ahead of
        // now.
        Assert.InRange(license.DemoDateExpires, DateTime.UtcNow, DateTime.UtcNow.Add(LicenseConstants.DemoCheckPeriod));

        // Refresh and reset succeed on a machine without a licence and leave it unlicensed.
        await Licence.RefreshAsync();
        await Licence.ResetAsync();
        Assert.False(await Licence.ActivateTrialAsync());

        // The first argument is true for online activation and false for offline. A failed
        // activation still returns the current licence, which stays Invalid.
        var online = await Licence.ActivateOnlineAsync(new LicenseActivationRequest(true, "KEY-1"));
        Assert.False(online.Success);
        Assert.Equal(LicenseStatus.Invalid, online.License!.Status);
        var offline = await Licence.ActivateOfflineAsync(new LicenseActivationRequest(false, "KEY-1", "response"));
        Assert.False(offline.Success);
        Assert.Equal(LicenseStatus.Invalid, offline.License!.Status);

        // A key the provider rejects before asking the server reaches the grain as an API error.
        var noKey = await Licence.ActivateOnlineAsync(new LicenseActivationRequest(true, ""));
        // An empty key produces a failed result with no licence and the message "Unexpected
        // Error", not an exception.
        Assert.Equal((false, null, "Unexpected Error"), (noKey.Success, noKey.License, noKey.Error));

        // Unlike activation, fetching offline request data throws an ApiException instead of
        // returning a failed result.
        var request = await Assert.ThrowsAsync<ApiException>(() => Licence.GetOfflineActivationRequestDataAsync(new LicenseActivationRequest(false, "KEY-1")));
        Assert.Equal("00100", request.Code);
        Assert.StartsWith("Failed to retrieve offline activation request data", request.Message);

        await Licence.DeactivateOnlineAsync();
        await Licence.DeactivateOfflineAsync();
        // Deactivation on an unlicensed machine completes without throwing and changes nothing.
        Assert.Equal(LicenseStatus.Invalid, (await Licence.GetLicenseAsync()).Status);
    }

    [Fact]
    public async Task Allocations_FollowTheMeters_AndAreReadBackAfterARestart()
    {
        cluster.SignIn();
        int Used(License license, string meter) => license.Meter(meter).Used;
        // A snapshot taken before, because allocations from other tests are already counted. For
        // example, if 3 resources were used, the new socket makes it 4.
        var before = await Licence.GetLicenseAsync();

        // A created resource takes a seat on the resources meter.
        var resource = await HostRuns.CreateResourceAsync(cluster, "network/socket", UdpAllowed);
        var license = await Licence.GetLicenseAsync();
        Assert.Contains(resource, license.LicensedEntities);
        Assert.Equal(Used(before, LicenseMetadata.Resources) + 1, Used(license, LicenseMetadata.Resources));
        Assert.Contains(resource, (await Licence.GetAllocationsAsync()).Allocations);

        var dashboard = Guid.NewGuid();
        // This id belongs to no stored dashboard. That matters after the restart below.
        var added = await Licence.AddAllocationAsync(new LicenseAllocation { EntityType = LicenseConstants.DashboardKind, EntityId = dashboard });
        Assert.True(added.Success);
        var count = added.Counts.Single(x => x.EntityType == LicenseConstants.DashboardKind);
        // Allowed stays -1 and Used rises by one over the snapshot.
        Assert.Equal((-1, Used(before, LicenseMetadata.Dashboards) + 1), (count.Allowed, count.Used));

        // Removing the allocation takes the entity off LicensedEntities and returns the resources
        // count to the snapshot value.
        var removed = await Licence.RemoveAllocationAsync(resource);
        Assert.True(removed.Success);
        license = await Licence.GetLicenseAsync();
        Assert.DoesNotContain(resource, license.LicensedEntities);
        Assert.Equal(Used(before, LicenseMetadata.Resources), Used(license, LicenseMetadata.Resources));

        // Stored allocations are read back at the next start, for entities that still exist.
        await Licence.AddAllocationAsync(new LicenseAllocation { EntityType = LicenseConstants.ResourceKind, EntityId = resource });
        await cluster.RestartAsync();
        license = await Licence.GetLicenseAsync();
        Assert.Contains(resource, license.LicensedEntities);
        // The resource exists in the resource store and comes back. The dashboard id was never
        // created as a dashboard, so its allocation is not restored.
        Assert.DoesNotContain(dashboard, license.LicensedEntities);
    }

    [Fact]
    public async Task LicensableCall_OnAnUnallocatedResource_IsRefused()
    {
        cluster.SignIn();
        // Creating the resource allocates its seat, as the allocations test shows, so the first
        // send is allowed.
        var id = await HostRuns.CreateResourceAsync(cluster, "network/socket", UdpAllowed);
        var socket = cluster.Grains.GetGrain<IResourceGrain>(id).AsReference<INetworkSocket>();
        // Binding to port 0 lets the OS choose a free loopback port; the bound endpoint becomes
        // the send destination.
        using var sink = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var send = new SendSocketRequest { DestinationEndpoint = (IPEndPoint)sink.Client.LocalEndPoint!, Data = new byte[] { 1 } };

        Assert.True((await socket.SendAsync(send, default)).Success);

        await Licence.RemoveAllocationAsync(id);
        // The same call that succeeded above is refused once the allocation is gone, with code
        // "00120" and message "Unlicensed".
        var refused = await Assert.ThrowsAsync<ApiException>(() => socket.SendAsync(send, default));
        Assert.Equal(("00120", "Unlicensed"), (refused.Code, refused.Message));
    }

    [Fact]
    public async Task DemoCheck_CancelsRunningJobs_AndRaisesAnAlert()
    {
        cluster.SignIn();
        var socket = await HostRuns.CreateResourceAsync(cluster, "network/socket", UdpAllowed);
        int port;
        // Binding port 0 and disposing the client at once yields a free port number, which the
        // receive operator then binds.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        using var sink = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        Guid receive = Guid.NewGuid(), send = Guid.NewGuid();
        // The receive operator listens on that port and pipes what arrives to the send operator.
        // The send operator targets the sink, and both use the same socket resource.
        var listen = new PipelineTopology.Builder().Id(Guid.NewGuid()).Metadata("name", "listen").EntryPoint(receive)
            .WithOperator(o => o.Id(receive).Kind("network/udp/receive").Configure("Resource", socket).Configure("Port", port).Configure("Count", 0))
            .WithOperator(o => o.Id(send).Kind("network/udp/send").Configure("Resource", socket)
                .Configure("DestinationAddress", "127.0.0.1").Configure("DestinationPort", ((IPEndPoint)sink.Client.LocalEndPoint!).Port))
            .WithPipe(p => p.Source(receive).Sink(send).Selector(0))
            .Build();
        var job = await cluster.StartAsync(listen);
        // The job must be Running before the tick, or the demo check would have nothing to cancel.
        Assert.True(await HostRuns.UntilAsync(async () => (await job.GetAsync()).Status == PipelineJobStatus.Running));

        // The reminder tick Orleans delivers once every DemoCheckPeriod.
        await Licence.AsReference<IRemindable>().ReceiveReminder("CheckLicenseDeactivation",
            new TickStatus(DateTime.UtcNow, LicenseConstants.DemoCheckPeriod, DateTime.UtcNow));

        Assert.Equal(PipelineJobStatus.Cancelled, await HostRuns.FinishedAsync(job));
        var alerts = (await cluster.Grains.GetGrain<IAlertManagerGrain>(Guid.Empty).GetIndexAsync(null)).Value.Alerts;
        // The alert is matched on its title and on part of its message.
        Assert.Contains(alerts, x => x.Title == "Running Flows Cancelled" && x.Message.Contains("job(s) were cancelled after the 2 hour demo period"));
    }
}
