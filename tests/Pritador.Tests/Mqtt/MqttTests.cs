/*
 * Tests the "mqtt/client" resource and the std/mqtt publish and subscribe operators, with
 * pipelines running in the shared host against an in-process MQTTnet broker on a free loopback
 * port. The broker's interceptors copy every publish and every subscription filter into queues,
 * which the tests poll through HostRuns.UntilAsync, because pipelines run on their own and finish
 * asynchronously. Each test creates resources that point at a broker, starts pipelines with
 * cluster.StartAsync, and then asserts on what arrived on which topic. The cases cover forwarding
 * between pipelines, resubscribing after a broker restart, routing errors to the error selector,
 * testing a connection through the grain and through the command dispatch, and TLS with a private
 * authority.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MQTTnet;
using MQTTnet.Server;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Traits;
using Pritador.Tests.Host;
using Pritador.Tests.Network;

namespace Pritador.Tests.Mqtt;

/// <summary>
/// The "mqtt/client" resource and the std/mqtt operators in pipelines run by the host, against an
/// in-process MQTTnet broker on loopback.
/// </summary>
[Collection(ClusterCollection.Name)]
public sealed class MqttTests(ClusterFixture cluster) : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets its own broker port.
    /// </summary>
    private readonly int _port = FreePort();
    /// <summary>
    /// Every message a client publishes to the broker, in order, read back by topic through On.
    /// </summary>
    private readonly ConcurrentQueue<MqttApplicationMessage> _published = new();
    /// <summary>
    /// Topic filters as clients subscribe. The restart test clears this so that only a fresh
    /// subscription can satisfy its wait.
    /// </summary>
    private readonly ConcurrentQueue<string> _subscriptions = new();
    private MqttServer _broker = null!;

    public async Task InitializeAsync()
    {
        _broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder()
            .WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(_port).Build());
        _broker.InterceptingPublishAsync += e => { _published.Enqueue(e.ApplicationMessage); return Task.CompletedTask; };
        _broker.ClientSubscribedTopicAsync += e => { _subscriptions.Enqueue(e.TopicFilter.Topic); return Task.CompletedTask; };
        await _broker.StartAsync();
        // The test methods call SignIn again: a RequestContext value set inside this awaited
        // method does not flow back to the test.
        cluster.SignIn();
    }

    public async Task DisposeAsync()
    {
        await _broker.StopAsync();
        _broker.Dispose();
    }

    /// <summary>
    /// Port 0 makes the OS pick an unused port. The listener is stopped at once, so nothing listens
    /// there afterwards.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Settings for a resource, which TestConnectionAsync also accepts directly.
    /// </summary>
    private static Dictionary<string, string> Broker(int port) => new() { ["host"] = "127.0.0.1", ["port"] = port.ToString(), ["timeout"] = "5000" };

    private MqttApplicationMessage[] On(string topic) => _published.Where(x => x.Topic == topic).ToArray();

    /// <summary>
    /// Decodes the payload as UTF-8 text.
    /// </summary>
    private static string Text(MqttApplicationMessage message) => Encoding.UTF8.GetString(message.Payload.ToArray());

    /// <summary>subscribe(topic) ─Success→ publish "Topic ContentType" of each received message to <paramref name="forwardTo"/>.</summary>
    private static PipelineTopology Forwarder(Guid resource, string topic, string forwardTo)
    {
        Guid subscribe = Guid.NewGuid(), forward = Guid.NewGuid();
        // The subscriber's selector 0 leads to the forward operator; its payload template reads
        // the Topic and ContentType columns of the first input row.
        return new PipelineTopology.Builder().Id(Guid.NewGuid()).Metadata("name", "mqtt forward").EntryPoint(subscribe)
            .WithOperator(o => o.Id(subscribe).Kind("std/mqtt/subscribe").Configure("Resource", resource)
                .Configure("Topics:0:Name", topic).Configure("Topics:0:QualityOfService", "at-least-once"))
            .WithOperator(o => o.Id(forward).Kind("std/mqtt/publish").Configure("Resource", resource).Configure("Topic", forwardTo)
                .Configure("ContentType", "text/plain").Configure("Payload", "{{ input[\"Topic\"][0] }} {{ input[\"ContentType\"][0] }}"))
            .WithPipe(p => p.Source(subscribe).Sink(forward).Selector(0))
            .Build();
    }

    /// <summary>
    /// publish(payload to topic, through <paramref name="resource"/>) ─Error→ publish the ReasonString to
    /// "fusion/errors" through <paramref name="reporter"/>. (A pipeline without pipes never runs.)
    /// </summary>
    private static PipelineTopology Publisher(Guid resource, Guid reporter, string topic, string payload)
    {
        Guid publish = Guid.NewGuid(), report = Guid.NewGuid();
        // Only selector 1 is piped, so the reporter publishes only when the first publish fails.
        // UserProperties:site becomes the user property checked at 797.
        return new PipelineTopology.Builder().Id(Guid.NewGuid()).Metadata("name", "mqtt publish").EntryPoint(publish)
            .WithOperator(o => o.Id(publish).Kind("std/mqtt/publish").Configure("Resource", resource).Configure("Topic", topic)
                .Configure("ContentType", "text/plain").Configure("QualityOfService", "at-least-once").Configure("Payload", payload)
                .Configure("UserProperties:site", "lab"))
            .WithOperator(o => o.Id(report).Kind("std/mqtt/publish").Configure("Resource", reporter).Configure("Topic", "fusion/errors")
                .Configure("ContentType", "text/plain").Configure("Payload", "{{ input[\"ReasonString\"][0] }}"))
            .WithPipe(p => p.Source(publish).Sink(report).Selector(1))
            .Build();
    }

    [Fact]
    public async Task PublishPipeline_ReachesSubscribePipeline_WithTopicPayloadAndUserProperties()
    {
        cluster.SignIn();
        var resource = await HostRuns.CreateResourceAsync(cluster, "mqtt/client", Broker(_port));
        var subscriber = await cluster.StartAsync(Forwarder(resource, "fusion/in", "fusion/out"));
        // Publishing before the broker has seen the subscription would let the message go to no
        // one.
        Assert.True(await HostRuns.UntilAsync(() => _subscriptions.Contains("fusion/in")), "the subscribe pipeline never subscribed");

        var publisher = await cluster.StartAsync(Publisher(resource, resource, "fusion/in", "hello"));
        // The publisher finishes once it has sent; the subscriber keeps running.
        Assert.Equal(PipelineJobStatus.Completed, await HostRuns.FinishedAsync(publisher));
        Assert.True(await HostRuns.UntilAsync(() => On("fusion/out").Length > 0), "the subscribe pipeline emitted nothing");

        var sent = Assert.Single(On("fusion/in"));
        Assert.Equal(("hello", "text/plain", MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce), (Text(sent), sent.ContentType, sent.QualityOfServiceLevel));
        Assert.Equal(("site", "lab"), (sent.UserProperties.Single().Name, sent.UserProperties.Single().Value));
        // The forwarder's output is the input's topic and content type, rendered by the template.
        Assert.Equal("fusion/in text/plain", Text(Assert.Single(On("fusion/out"))));
        Assert.Empty(On("fusion/errors"));

        // The subscription survives a broker restart: its loop connects and subscribes again.
        await _broker.StopAsync();
        // Cleared while the broker is down, so only a subscription made after the restart passes
        // the next wait.
        _subscriptions.Clear();
        await _broker.StartAsync();
        Assert.True(await HostRuns.UntilAsync(() => _subscriptions.Contains("fusion/in")), "the subscription did not come back");
        // The broker injects the message itself, without any publish pipeline; the forwarder must
        // still republish it with the new content type.
        await _broker.InjectApplicationMessage(new InjectedMqttApplicationMessage(
            new MqttApplicationMessageBuilder().WithTopic("fusion/in").WithPayload("again").WithContentType("text/x").Build()));
        Assert.True(await HostRuns.UntilAsync(() => On("fusion/out").Any(x => Text(x) == "fusion/in text/x")));

        // A subscribe job runs until it is cancelled and then reports Cancelled.
        await subscriber.CancelAsync();
        Assert.Equal(PipelineJobStatus.Cancelled, await HostRuns.FinishedAsync(subscriber));
    }

    [Fact]
    public async Task RefusedBroker_PublishRoutesTheReasonToError_AndTestConnectionReportsIt()
    {
        cluster.SignIn();
        // FreePort leaves this port with no listener, so connections to it are refused.
        var refused = FreePort();
        var good = await HostRuns.CreateResourceAsync(cluster, "mqtt/client", Broker(_port));
        var bad = await HostRuns.CreateResourceAsync(cluster, "mqtt/client", Broker(refused));

        // Publishes through the refused resource and reports through the good one, so the error
        // can reach the broker.
        var job = await cluster.StartAsync(Publisher(bad, good, "fusion/in", "lost"));

        // The failed publish still ends as Completed: the failure leaves through selector 1
        // instead of faulting the job.
        Assert.Equal(PipelineJobStatus.Completed, await HostRuns.FinishedAsync(job));
        Assert.Empty(On("fusion/in"));
        Assert.StartsWith("Failed to connect due to communication error", Text(Assert.Single(On("fusion/errors"))));

        // A payload template that fails on the batch is reported the same way.
        var failing = await cluster.StartAsync(Publisher(good, good, "fusion/in", "{{ input[\"Missing\"][0] }}"));
        Assert.Equal(PipelineJobStatus.Completed, await HostRuns.FinishedAsync(failing));
        // Index 1 in the next assert depends on this second report arriving after the connection
        // error.
        Assert.True(await HostRuns.UntilAsync(() => On("fusion/errors").Length == 2), "the failed payload was not reported");
        Assert.Empty(On("fusion/in"));
        Assert.Contains("payload", Text(On("fusion/errors")[1]), StringComparison.OrdinalIgnoreCase);

        // The resource grain is reached through the IConnectable trait. The settings passed in are
        // tested, not the ones stored with the resource.
        var connectable = cluster.Grains.GetGrain<IResourceGrain>(good).AsReference<IConnectable>();
        Assert.True((await connectable.TestConnectionAsync(Broker(_port), default)).Success);
        var failed = await connectable.TestConnectionAsync(Broker(refused), default);
        Assert.False(failed.Success);
        // The refused attempt is expected to give this code; the command dispatch prefixes the
        // same code to its error text at 856.
        Assert.Equal("00002", failed.Errors.First().Code);
    }

    [Fact]
    public async Task Handler_TestConnection_AnswersThroughTheCommandDispatch()
    {
        cluster.SignIn();
        var resource = await HostRuns.CreateResourceAsync(cluster, "mqtt/client", Broker(_port));
        // Sends the "testConnection" command with settings under "options:" keys and returns the
        // JSON answer.
        Task<System.Text.Json.Nodes.JsonNode> TestAsync(params (string, string)[] options) => HostRuns.CommandAsync(cluster, resource, "testConnection", options);

        var ok = await TestAsync(("options:host", "127.0.0.1"), ("options:port", _port.ToString()), ("options:timeout", "5000"));
        var refused = await TestAsync(("options:host", "127.0.0.1"), ("options:port", FreePort().ToString()), ("options:timeout", "5000"),
            ("options:auth:username", "user"), ("options:auth:password", "secret"));
        // With no options the command answers "Configuration is empty" instead of trying to
        // connect.
        var empty = await TestAsync();

        // A successful test answers with an empty error string.
        Assert.Equal((true, ""), ((bool)ok["success"]!, (string)ok["error"]!));
        Assert.False((bool)refused["success"]!);
        Assert.StartsWith("[00002]: Failed to connect due to communication error", (string)refused["error"]!);
        Assert.Equal((false, "Configuration is empty"), ((bool)empty["success"]!, (string)empty["error"]!));
    }

    [Fact]
    public async Task TlsBroker_SignedByAPrivateAuthority_IsTrustedThroughTheServerCertificate()
    {
        cluster.SignIn();
        // The certificates are valid from a day ago to a day ahead, so they are valid now.
        var (notBefore, notAfter) = (DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var authorityRequest = new CertificateRequest("CN=Test Authority", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the self-signed certificate as an authority, without a path length limit, so it
        // can sign the broker and client certificates.
        authorityRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var authority = authorityRequest.CreateSelfSigned(notBefore, notAfter);
        (X509Certificate2 Certificate, RSA Key) Issue(string name)
        {
            var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var addresses = new SubjectAlternativeNameBuilder();
            addresses.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(addresses.Build());
            // Eight random bytes serve as the serial number, and the key is attached so the
            // certificate can be used for TLS.
            return (request.Create(authority, notBefore, notAfter, RandomNumberGenerator.GetBytes(8)).CopyWithPrivateKey(key), key);
        }
        var (brokerCertificate, _) = Issue("broker");
        var (client, clientKey) = Issue("client");

        var port = FreePort();
        using var broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder().WithEncryptedEndpoint()
            .WithEncryptedEndpointBoundIPAddress(IPAddress.Loopback).WithEncryptedEndpointPort(port)
            .WithEncryptionCertificate(X509CertificateLoader.LoadPkcs12(brokerCertificate.Export(X509ContentType.Pfx), null)).Build());
        await broker.StartAsync();
        // The resource is stored with the plain broker's settings; the TLS settings are passed
        // straight to TestConnectionAsync.
        var resource = await HostRuns.CreateResourceAsync(cluster, "mqtt/client", Broker(_port));

        // The client certificate and key are given as PEM content. The authority's certificate is
        // given as the server certificate so that the chain of the privately signed broker
        // certificate is trusted.
        var settings = new Dictionary<string, string>(Broker(port))
        {
            ["tls"] = "tls12", ["auth:certificate:content"] = client.ExportCertificatePem(),
            ["auth:privateKey:content"] = clientKey.ExportRSAPrivateKeyPem(), ["auth:serverCertificate:content"] = authority.ExportCertificatePem()
        };
        var result = await cluster.Grains.GetGrain<IResourceGrain>(resource).AsReference<IConnectable>().TestConnectionAsync(settings, default);
        // The broker is stopped before the assertion; using then disposes it.
        await broker.StopAsync();

        // On failure, the reported errors become the assertion message.
        Assert.True(result.Success, string.Join(",", result.Errors ?? []));
    }
}
