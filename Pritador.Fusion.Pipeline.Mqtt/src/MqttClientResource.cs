/*
 * Exposes an MQTT broker as a pipeline resource that offers publishing, subscribing and connection
 * testing. InitializeAsync registers the traits and captures the alert dispatcher. ConfigureAsync
 * reads the options from the resource configuration and passes them to every live subscription
 * client, so both must run before publish or subscribe can use the options. Publishing opens a
 * fresh connection for each message and disposes it afterwards. Subscribing starts a long-lived
 * MqttResourceClient that feeds a newly created broadcast stream; the client is tracked until its
 * grain cancellation token fires or the resource is disposed.
 */
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Streaming;
using Pritador.Fusion.Infrastructure.Traits;
using Pritador.Fusion.Pipeline.Mqtt.Models;
using Microsoft.Extensions.Logging;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using Orleans;
using Orleans.Concurrency;

namespace Pritador.Fusion.Pipeline.Mqtt;

public sealed class MqttClientResource(
    IBroadcastStreamFactory broadcastStreamFactory,
    MqttConnectionFactory connectionFactory,
    ILogger<MqttClientResource> logger) : IResource, Traits.IMqttClient, IConnectable
{
    /// <summary>
    /// Set by ConfigureAsync; publishing, new subscriptions and reconfiguration of existing clients
    /// all read the latest value stored here.
    /// </summary>
    private MqttResourceOptions MqttResourceOptions { get; set; }

    private PipelineAlertDispatcher PipelineAlertDispatcher { get; set; } = null!;

    private Resource Resource { get; set; } = null!;

    /// <summary>
    /// Live subscription clients. SubscribeAsync adds to this list, a subscription's cancellation
    /// callback removes from it, DisposeAsync clears it, and ConfigureAsync walks it to pass on new
    /// options.
    /// </summary>
    private List<MqttResourceClient> SubscriptionClients { get; } = [];

    public Task InitializeAsync(IResourceContext context)
    {
        context.RegisterTrait<Traits.IMqttClient>();
        context.RegisterTrait<IConnectable>();
        
        // Resolved once here and handed to every subscription client created later.
        PipelineAlertDispatcher = context.AlertDispatcher.Value;
        return Task.CompletedTask;
    }

    public Task ConfigureAsync(IResourceContext context)
    {
        Resource = context.Resource;
        MqttResourceOptions = Resource.Configuration.GetConfiguration<MqttResourceOptions>();
        
        // Each existing subscription stores the new options and cancels its current run, so it
        // reconnects using them.
        foreach (var subscriptionClient in SubscriptionClients)
        {
            subscriptionClient.Configure(MqttResourceOptions);
        }

        return Task.CompletedTask;
    }

    [Licensable]
    public async Task<MqttPublishMessageResult> PublishAsync(MqttPublishMessageRequest message, CancellationToken cancellationToken)
    {
        // A new connection is opened for every publish; `using` disposes it whether the publish
        // succeeds or the catch below rethrows.
        using var connection = await connectionFactory.ConnectAsync(MqttResourceOptions, cancellationToken);
        
        try
        {
            MqttApplicationMessage mqttMessage = BuildMessage(connection, message);
           
            MqttClientPublishResult result = await connection.PublishAsync(mqttMessage, cancellationToken);
            
            // A non-success reason code returns normally with Success false and the numeric code,
            // so callers must check Success rather than wait for an exception.
            return new MqttPublishMessageResult
            {
                Success = result.ReasonCode == MqttClientPublishReasonCode.Success,
                ReasonCode = (int)result.ReasonCode,
                ReasonString = result.ReasonString ?? string.Empty,
                PacketIdentifier = result.PacketIdentifier
            };
        }
        catch (MQTTnet.Exceptions.MqttCommunicationException exception)
        {
            logger.LogError(exception, "Failed to publish MQTT message");
            // Only communication failures are wrapped in an ApiException carrying the original
            // message; any other exception propagates unchanged.
            throw new ApiExceptionBuilder().Code("00000").Message(exception.Message).Build();
        }
    }
    
    private static MqttApplicationMessage BuildMessage(MQTTnet.IMqttClient client, MqttPublishMessageRequest request)
    {
        // The connected client's protocol version decides which MQTT 5 properties are attached; on
        // older versions only topic, retain flag, QoS and payload are sent.
        MqttProtocolVersion protocol = client.Options.ProtocolVersion;
        
        var messageBuilder = new MqttApplicationMessageBuilder()
            .WithTopic(request.Topic)
            .WithRetainFlag(request.Retain)
            .WithQualityOfServiceLevel(request.QualityOfService.GetQosLevel())
            .WithPayload(request.Content);
        
        // Only MQTT 5 supports content type in metadata
        if (protocol == MqttProtocolVersion.V500)
        {
            messageBuilder.WithContentType(request.ContentType);
        }
        
        // All non-binary content marks format indicator in metadata
        if (request.ContentType != "application/octet-stream"
            && protocol == MqttProtocolVersion.V500)
        {
            // Format indicates utf-8 payload
            messageBuilder.WithPayloadFormatIndicator(MqttPayloadFormatIndicator.CharacterData);
        }

        // v5 subscription identification
        if (protocol == MqttProtocolVersion.V500
            && request.SubscriptionIdentifier is > 0)
        {
            // The `is > 0` pattern skips both null and non-positive identifiers.
            messageBuilder.WithSubscriptionIdentifier(request.SubscriptionIdentifier.Value);
        }

        // User properties exist only in MQTT 5. A property with a null value is sent as an empty
        // string.
        if (request.UserProperties != null
            && protocol == MqttProtocolVersion.V500)
        {
            foreach (KeyValuePair<string, string> property in request.UserProperties!)
            {
                messageBuilder.WithUserProperty(property.Key, property.Value ?? string.Empty);
            }
        }
        
        return messageBuilder.Build();
    }
    
    [Licensable]
    public Task<BroadcastStreamId> SubscribeAsync(MqttSubscribeRequest subscribeRequest, GrainCancellationToken cancellationToken)
    {
        // Each subscription gets its own stream under "Message" with a new GUID, so two identical
        // requests still get separate streams.
        var streamId = BroadcastStreamId.Create("Message", Guid.NewGuid());
        
        BroadcastStream<MqttMessage> stream = broadcastStreamFactory.GetStream<MqttMessage>(streamId);

        // Listen returns immediately while the connection and subscription run in the background,
        // so the stream id is returned before the broker has confirmed anything.
        var client = MqttResourceClient.Listen(
            MqttResourceOptions,
            connectionFactory,
            PipelineAlertDispatcher,
            stream,
            subscribeRequest,
            cancellationToken);

        SubscriptionClients.Add(client);

        // When the caller's grain token fires, the client is removed and disposed. The
        // registration is stored on the client so that its own DisposeAsync can unregister this
        // callback.
        client.CancellationRegistration = cancellationToken.CancellationToken.Register(async  () =>
        {
            SubscriptionClients.Remove(client);
            await client.DisposeAsync();
        });
        return Task.FromResult(streamId);
    }

    /// <inheritdoc cref="IConnectable.TestConnectionAsync" />
    [Licensable]
    [AlwaysInterleave]
    public async Task<TestConnectionResult> TestConnectionAsync(IDictionary<string, string> configuration, CancellationToken cancellationToken)
    {
        // Parsed from the dictionary passed in, not from the resource's stored options, so a
        // configuration can be tested before it is applied.
        MqttResourceOptions? options = configuration.GetConfiguration<MqttResourceOptions>();

        if (options == null)
        {
            return new TestConnectionResult
            {
                Success = false,
                Errors =
                [
                    new ApiErrorBuilder()
                        .Code("00003")
                        .Message("MQTT resource requires additional configuration")
                        .Build()
                ]
            };
        }
        
        try
        {
            // A successful connect is the whole test; the connection is closed at once in the
            // finally.
            var connection = await connectionFactory.ConnectAsync(options, cancellationToken);
            try
            {
                return new TestConnectionResult { Success = true };
            }
            finally 
            {
                connection.Dispose();
            }
        }
        catch (Infrastructure.ApiException exception)
        {
            // The first error carries the exception's own code and message, followed by any nested
            // errors the exception holds.
            return new TestConnectionResult 
            { 
                Success = false, 
                Errors =
                [
                    new ApiErrorBuilder()
                        .Code(exception.Code)
                        .Message(exception.Message)
                        .Build(),
                    ..exception.Errors
                ]
            };
        }
    }

    /// <summary>
    /// Disposes the subscription clients one by one, awaiting the end of each listen loop before
    /// moving to the next.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        foreach (var resourceClient in SubscriptionClients)
        {
            await resourceClient.DisposeAsync();
        }
        
        SubscriptionClients.Clear();
    }
    
    /// <summary>
    /// Synchronous disposal releases nothing; subscription clients are stopped only through
    /// DisposeAsync.
    /// </summary>
    public void Dispose()
    {
    }
}
