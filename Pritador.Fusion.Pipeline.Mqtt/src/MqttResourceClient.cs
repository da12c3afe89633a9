/*
 * Keeps one MQTT subscription alive in the background and forwards every received message to a
 * broadcast stream. Listen creates the client and starts a loop on the thread pool. Each pass of
 * the loop connects, subscribes to the requested topic filters and waits until a linked
 * configuration token is cancelled, then unsubscribes and disconnects. Configure, a drop after a
 * successful connection, and disposal all cancel that token, which ends the current pass; the loop
 * then starts a new pass unless the outer token is cancelled.
 */
using System.Buffers;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Streaming;
using Pritador.Fusion.Pipeline.Mqtt.Models;
using Microsoft.Extensions.Logging;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using Orleans;

namespace Pritador.Fusion.Pipeline.Mqtt;

public class MqttResourceClient : IAsyncDisposable
{
    /// <summary>
    /// Private, so instances come only from Listen, which always assigns ListenTask right after
    /// construction.
    /// </summary>
    private MqttResourceClient(
        MqttResourceOptions mqttResourceOptions,
        MqttConnectionFactory connectionFactory,
        PipelineAlertDispatcher pipelineAlertDispatcher)
    {
        MqttResourceOptions = mqttResourceOptions;
        PipelineAlertDispatcher = pipelineAlertDispatcher;
        ConnectionFactory = connectionFactory;
    }

    /// <summary>
    /// Linked to the grain token and created once per listen loop; cancelling it, directly or
    /// through the grain token, stops the outer loop.
    /// </summary>
    private CancellationTokenSource? CancellationTokenSource { get; set; }
    
    /// <summary>
    /// Replaced at the start of every pass and linked to the outer source; cancelling it ends only
    /// the current pass.
    /// </summary>
    private CancellationTokenSource? ConfigurationCancellationTokenSource { get; set; }
    
    private MqttResourceOptions MqttResourceOptions { get; set; }
    
    private MqttConnectionFactory ConnectionFactory { get; }

    private PipelineAlertDispatcher PipelineAlertDispatcher { get; }

    private Task? ListenTask { get; set; }

    public IDisposable? CancellationRegistration { get; set; }

    public void Configure(MqttResourceOptions mqttResourceOptions)
    {
        MqttResourceOptions = mqttResourceOptions;
        // The options are stored before the cancel so the next pass connects with them. Before the
        // first pass this is null and the cancel is skipped, but the first pass still reads the
        // new options.
        ConfigurationCancellationTokenSource?.Cancel();
    }

    public static MqttResourceClient Listen(
        MqttResourceOptions mqttResourceOptions,
        MqttConnectionFactory connectionFactory,
        PipelineAlertDispatcher pipelineAlertDispatcher,
        IBroadcastStream<MqttMessage> stream,
        MqttSubscribeRequest subscribeRequest,
        GrainCancellationToken cancellationToken)
    {
        var client = new MqttResourceClient(mqttResourceOptions, connectionFactory, pipelineAlertDispatcher);
        
        // StartNew with an async lambda yields a Task<Task>; Unwrap makes ListenTask follow the
        // whole listening loop rather than only its start.
        client.ListenTask = Task.Factory.StartNew(
            () => client.StartListeningAsync(stream, subscribeRequest, cancellationToken),
            cancellationToken.CancellationToken,
            TaskCreationOptions.None,
            TaskScheduler.Default).Unwrap();
        
        return client;
    }
    
    private async Task StartListeningAsync(
        IBroadcastStream<MqttMessage> stream,
        MqttSubscribeRequest subscribeRequest,
        GrainCancellationToken cancellationToken)
    {
        int reconnectCount = 0;
        
        CancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken.CancellationToken);
        
        // Continually try to restart the listening process
        while (!CancellationTokenSource.Token.IsCancellationRequested)
        {
            // Since we want to cancel when configuration updates
            ConfigurationCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(CancellationTokenSource.Token);

            // The infinite wait below ends by throwing OperationCanceledException, and the catch
            // turns that into 1. So a pass ended by reconfiguration or disconnect also goes
            // through the backoff delay.
            int result = await RunSubscriptionAsync(stream, subscribeRequest, cancellationToken.CancellationToken);
            
            if (result == 1)
            {
                // If the grain token is cancelled during this delay, the exception leaves the loop
                // and ends ListenTask as cancelled; DisposeAsync swallows that.
                await Task.Delay(Infrastructure.Backoff.Exponential(reconnectCount, 1d, 10d), cancellationToken.CancellationToken);
            }
        }
    }
    
    private async Task<int> RunSubscriptionAsync(
        IBroadcastStream<MqttMessage> stream,
        MqttSubscribeRequest subscribeRequest,
        CancellationToken cancellationToken)
    {
        // Copies the ReadOnlySequence payload into a new array and awaits the stream publish
        // before MQTTnet's handler call returns.
        async Task OnApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs eventArgs)
        {
            var message = new MqttMessage
            {
                ClientId = eventArgs.ClientId,
                Topic = eventArgs.ApplicationMessage.Topic,
                ContentType = eventArgs.ApplicationMessage.ContentType,
                Content = eventArgs.ApplicationMessage.Payload.ToArray()
            };

            await stream.PublishAsync(message);
        }

        try
        {
            // Connects with the options that are current at the start of this pass; a later
            // Configure takes effect only in the next pass.
            var client = await ConnectionFactory.ConnectAsync(MqttResourceOptions, cancellationToken);

            client.ConnectingAsync += OnConnecting;
            client.ConnectedAsync += OnConnected;
            client.DisconnectedAsync += OnDisconnected;
            
            // The filters are built once and reused for unsubscribing, so both operations cover
            // the same topics.
            var subscriptionTopicFilters = subscribeRequest.TopicFilters
                .Select(x => new MqttTopicFilterBuilder()
                    .WithTopic(x.Name)
                    .WithQualityOfServiceLevel(x.QualityOfService.GetQosLevel())
                    .Build()).ToArray();
            
            MqttClientSubscribeOptionsBuilder subscribeOptions = new MqttClientSubscribeOptionsBuilder();

            foreach (var filter in subscriptionTopicFilters)
            {
                subscribeOptions.WithTopicFilter(filter);
            }
            
            if (client.Options.ProtocolVersion == MqttProtocolVersion.V500
                && subscribeRequest.SubscriptionId is > 0)
            {
                subscribeOptions.WithSubscriptionIdentifier(subscribeRequest.SubscriptionId.Value);
            }
            
            try
            {
                client.ApplicationMessageReceivedAsync += OnApplicationMessageReceivedAsync;

                // Subscribing uses the configuration token, so a reconfiguration or disconnect
                // while subscribing also aborts the pass.
                await client.SubscribeAsync(subscribeOptions.Build(), ConfigurationCancellationTokenSource!.Token);

                // Waits with no time limit; a configuration change, disposal or a lost connection
                // (OnDisconnected) cancels the token and ends the wait.
                await Task.Delay(-1, ConfigurationCancellationTokenSource.Token);
            }
            finally
            {
                // Teardown runs in a fixed order: the handler is removed first so no messages
                // reach the stream, then the client unsubscribes, disconnects and detaches its
                // handlers. Each step sits in a nested finally so a failure still lets the later
                // steps run.
                client.ApplicationMessageReceivedAsync -= OnApplicationMessageReceivedAsync;

                var unsubscribeOptions = new MqttClientUnsubscribeOptionsBuilder();

                try
                {
                    foreach (var filter in subscriptionTopicFilters)
                    {
                        unsubscribeOptions.WithTopicFilter(filter);
                    }

                    await client.UnsubscribeAsync(unsubscribeOptions.Build());
                }
                finally
                {
                    try
                    {
                        await client.DisconnectAsync(new MqttClientDisconnectOptions());
                    }
                    finally
                    {
                        client.ConnectingAsync -= OnConnecting;
                        client.ConnectedAsync -= OnConnected;
                        client.DisconnectedAsync -= OnDisconnected;
                    }
                }
            }
        }
        catch (Exception)
        {
            // Any failure maps to 1, whether the connect fails, the subscribe fails or the wait is
            // cancelled; the caller then backs off before the next pass.
            return 1;
        }

        return 0;
    }
    
    /// <summary>
    /// Runs on the connection's event and cancels whichever configuration token is current, which
    /// is the current pass's token.
    /// </summary>
    private Task OnDisconnected(MqttClientDisconnectedEventArgs eventArgs)
    {
        // Only alert on client disconnect while client was connected, skip if we just could not connect
        if (!eventArgs.ClientWasConnected)
        {
            return Task.CompletedTask;
        }
        
        PipelineAlertDispatcher.Error($"Disconnected from MQTT broker: {eventArgs.Reason}");

        // End the current run so that the listen loop reconnects.
        ConfigurationCancellationTokenSource?.Cancel();
        
        return Task.CompletedTask;
    }

    private Task OnConnected(MqttClientConnectedEventArgs eventArgs)
    {
        PipelineAlertDispatcher.Info("Connected to MQTT broker");
        return Task.CompletedTask;
    }

    private Task OnConnecting(MqttClientConnectingEventArgs eventArgs)
    {
        PipelineAlertDispatcher.Info($"Connecting to MQTT broker with Client ID <{eventArgs.ClientOptions.ClientId}>");
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// The registration is disposed first so the grain-token callback doesn't start a second
    /// disposal. Both tokens are then cancelled to end the wait and the loop, and the listen task
    /// is awaited before the sources are disposed, so the loop never touches a disposed source.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Dispose cancellation registration first
        CancellationRegistration?.Dispose();

        // Cancel listening task
        CancellationTokenSource?.Cancel();
        ConfigurationCancellationTokenSource?.Cancel();
        
        if (ListenTask != null)
        {
            try
            {
                // Cancellation and any other failure from the loop are swallowed so disposal
                // always finishes.
                await ListenTask;
            }
            catch (Exception)
            {
                // ignored
            }
        }
        
        CancellationTokenSource?.Dispose();
        ConfigurationCancellationTokenSource?.Dispose();
    }
}
