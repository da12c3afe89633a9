/*
 * Hosts an EtherNet/IP server that feeds unsolicited PLC messages into one shared Logix listener,
 * and fans those messages out to filtered broadcast streams. ConfigureAsync stops any running
 * server, loads the options (default port 44818 with no maps), and resolves ResourceId filters to
 * IP addresses. It then builds a new server and starts it. StartAsync runs RunAsync in the
 * background, which restarts the server after each failure until its token is cancelled. Each
 * SubscribeAsync call starts its own long-running loop that reads from the listener. That loop
 * drops messages that match none of the chosen maps, or that arrive while unlicensed, and
 * publishes the rest. Options, ResolvedAddresses and IsLicensed are shared with those loops.
 */
using System.Collections.Concurrent;
using System.Net;
using Pritador.Cip;
using Pritador.EthernetIp;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Streaming;
using Pritador.Fusion.Infrastructure.Traits;
using Pritador.Fusion.Pipeline.IndustrialAutomation.Traits;
using Pritador.Logix;
using Pritador.Logix.Extensions;
using Microsoft.Extensions.Logging;
using Orleans.Runtime;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation.PlcUnsolicitedMessages;

/// <summary>
///     Statistics for the unsolicited message listener.
/// </summary>
[GenerateSerializer]
public class UnsolicitedMessageResourceStatistics
{
    /// <summary>
    ///     Gets or sets a value indicating whether the listener is actively listening for connections.
    /// </summary>
    [Id(0)]
    [System.Text.Json.Serialization.JsonPropertyName("listening")]
    public bool IsListening { get; set; }

    /// <summary>
    ///     Gets or sets the port the listener is bound to, if the listener is active.
    /// </summary>
    [Id(1)]
    [System.Text.Json.Serialization.JsonPropertyName("port")]
    public ushort Port { get; set; }
}

/// <summary>
///     A resource that exposes an endpoint for receiving unsolicited data messages from a PLC.
/// </summary>
/// <remarks>
///     This resource initializes and manages a TCP server that accepts connections from PLCs to receive data that isn't
///     directly requested by a client, such as a <c>MSG</c> instruction from Rockwell's Studio 5000 software. Only EtherNet/IP-enabled PLCs are
///     supported.
/// </remarks>
public sealed class UnsolicitedMessageListenerResource
    : IResource,
        IResourceService,
        IPlcUnsolicitedMessageListener,
        ILicenseListener
{
    private readonly IBroadcastStreamFactory broadcastStreamFactory;
    private readonly ILogger<UnsolicitedMessageListenerResource> log;
    private readonly ILoggerFactory loggerFactory;

    /// <summary>
    ///     Creates a new instance of <see cref="UnsolicitedMessageListenerResource" />.
    /// </summary>
    /// <param name="broadcastStreamFactory">The broadcast stream factory.</param>
    /// <param name="log">The logger.</param>
    /// <param name="loggerFactory">The logger factory.</param>
    /// <remarks>Do not use directly, managed by the host'ed service.</remarks>
    public UnsolicitedMessageListenerResource(
        IBroadcastStreamFactory broadcastStreamFactory,
        ILogger<UnsolicitedMessageListenerResource> log,
        ILoggerFactory loggerFactory
    )
    {
        this.broadcastStreamFactory = broadcastStreamFactory;
        this.log = log;
        this.loggerFactory = loggerFactory;

        // ConfigureAsync fills this dictionary while listen loops read it in HasFilterMatch, which
        // runs on other threads.
        ResolvedAddresses = new ConcurrentDictionary<Guid, IPAddress>();
        Options = new UnsolicitedMessageResource();
        // Created once and never replaced. Every server built by ConfigureAsync reports into it,
        // and every subscription reads from it, so subscriptions outlive reconfiguration.
        Listener = new LogixUnsolicitedMessageListener();
        CancellationTokenSource = new CancellationTokenSource();
    }

    private EthernetIpServer? Server { get; set; }
    private Task? ServerTask { get; set; }
    private ConcurrentDictionary<Guid, IPAddress> ResolvedAddresses { get; }
    private UnsolicitedMessageResource Options { get; set; }
    private LogixUnsolicitedMessageListener Listener { get; }
    private CancellationTokenSource? CancellationTokenSource { get; set; }
    /// <summary>
    /// Starts false, becomes true in InitializeAsync, and afterwards follows
    /// LicenseAllocationChangedAsync.
    /// </summary>
    private bool IsLicensed { get; set; }
    /// <summary>
    /// Written only by RunAsync, which sets it around each Server.RunAsync call; reported by
    /// GetStatisticsAsync.
    /// </summary>
    private bool IsListening { get; set; }

    /// <inheritdoc />
    public Task InitializeAsync(IResourceContext context)
    {
        context.RegisterTrait<IResourceService>();
        context.RegisterTrait<IPlcUnsolicitedMessageListener>();
        context.RegisterTrait<ILicenseListener>();

        // Messages are published from initialization until a license change reports the allocation
        // lost.
        IsLicensed = true;

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task ConfigureAsync(IResourceContext context)
    {
        // Stop the listener, if running.
        await StopAsync();

        // Clear resolved routes
        ResolvedAddresses.Clear();

        // Get the resource options
        var options = context.Resource.Configuration.GetConfiguration<UnsolicitedMessageResource>();

        // With no stored configuration, the server listens on 44818 and no filter maps exist.
        options ??= new UnsolicitedMessageResource { Port = 44818, Maps = Array.Empty<UnsolicitedMessageFilter>() };

        // Must be set before ResolveFiltersAsync, which reads the maps from Options.
        Options = options;

        // Resolve potential resource IDs to IP addresses
        await ResolveFiltersAsync(context);

        // Build the server.
        var services = new CipServiceHost
                       .Builder()
                       .AddLogixServices(Listener)
                       .Build();

        // Options.Port must lie in 0 to 65535; the ushort cast keeps only its low 16 bits.
        var serverOptions = new EthernetIpServer.Options
        {
            Port = (ushort)Options.Port,
            ProtocolVersion = 1
        };

        Server = new EthernetIpServer(serverOptions, services, loggerFactory);

        // Prepare a new cancellation token source
        CancellationTokenSource = new CancellationTokenSource();

        // Start the listener.
        await StartAsync();
    }

    /// <inheritdoc />
    public Task<UnsolicitedMessageResourceStatistics> GetStatisticsAsync()
    {
        // The port comes from the options, so it is reported even when nothing is listening.
        var statistics = new UnsolicitedMessageResourceStatistics
        {
            IsListening = IsListening,
            Port = (ushort)Options.Port
        };

        return Task.FromResult(statistics);
    }

    /// <inheritdoc />
    [Licensable]
    public Task<BroadcastStreamId> SubscribeAsync(
        UnsolicitedMessageSubscription subscriptionConfig,
        GrainCancellationToken cancellationToken
    )
    {
        var token = cancellationToken.CancellationToken;
        // Each subscription gets a fresh stream id, so subscribers never share a stream.
        var streamId = BroadcastStreamId.Create("Message", Guid.NewGuid());

        // The loop runs detached on a long-running thread, so the stream id returns at once;
        // cancelling the grain token ends the loop.
        _ = Task.Factory.StartNew(
            () => ListenAsync(subscriptionConfig, streamId, token),
            token,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default
        );

        return Task.FromResult(streamId);
    }

    private async Task ListenAsync(
        UnsolicitedMessageSubscription subscriptionConfig,
        BroadcastStreamId broadcastStreamId,
        CancellationToken cancellationToken
    )
    {
        var stream = broadcastStreamFactory.GetStream<UnsolicitedMessage>(broadcastStreamId);
        // Each loop holds its own listener subscription, so every subscriber sees every message
        // before filtering.
        var subscription = Listener.Subscribe();

        try
        {
            // The outer loop re-enters ReadAllAsync if it ends without cancellation; a cancel
            // surfaces from the await foreach as an exception, and the finally still runs.
            while (!cancellationToken.IsCancellationRequested)
            {
                await foreach (var message in subscription.Messages.Reader.ReadAllAsync(cancellationToken))
                {
                    if (!HasFilterMatch(subscriptionConfig, message))
                    {
                        continue;
                    }

                    // Unlicensed messages are dropped, not held back, so nothing is replayed when
                    // the license returns.
                    if (!IsLicensed)
                    {
                        continue;
                    }

                    await stream.PublishAsync(message);
                }
            }
        }
        finally
        {
            // Unsubscribing on every exit, including cancellation, stops the listener from
            // queueing messages for a dead loop.
            Listener.Unsubscribe(subscription.SubscriptionId);
        }
    }

    /// <inheritdoc />
    public Task LicenseAllocationChangedAsync(bool isAllocated)
    {
        // Listen loops check this per message, so a change applies from the next message on.
        IsLicensed = isAllocated;
        return Task.CompletedTask;
    }

    /// <summary>
    ///     Start listening for connections and messages from PLCs.
    /// </summary>
    public async Task StartAsync()
    {
        // Cancels and awaits any previous run first, so two RunAsync loops never drive the same
        // server.
        if (CancellationTokenSource is not null)
        {
            await CancellationTokenSource.CancelAsync();
            if (ServerTask is not null)
            {
                await ServerTask;
            }
        }

        CancellationTokenSource?.Dispose();
        CancellationTokenSource = new CancellationTokenSource();
        // Not awaited: RunAsync keeps going until this token is cancelled, and ServerTask lets
        // StopAsync and DisposeAsync wait for it.
        ServerTask = RunAsync(CancellationTokenSource.Token);
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // Without a server, from ConfigureAsync, the task completes at once; StopAsync clears
        // Server, so StartAsync alone cannot restart after a stop.
        if (Server is null)
        {
            return;
        }

        // Whether Server.RunAsync returns or throws, the loop waits and runs it again.
        // Cancellation ends it, either through the while check or through the caught
        // OperationCanceledException.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Set before the call and cleared in finally, so statistics show whether a
                // Server.RunAsync call is in progress.
                IsListening = true;
                await Server.RunAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                log.LogError(e, "Unsolicited message listener failed");
            }
            finally
            {
                IsListening = false;
            }

            // Delay before retrying
            try
            {
                // The delay comes from Backoff.Random with bounds of one and five seconds. A
                // cancel during the wait is swallowed, and the while condition then ends the loop.
                await Task.Delay(Backoff.Random(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5)), cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    /// <summary>
    ///     Stop listening for connections and messages from PLCs.
    /// </summary>
    public async Task StopAsync()
    {
        // Does nothing if the listener was never started or is already stopped.
        if (ServerTask is null)
        {
            return;
        }

        // StartAsync sets CancellationTokenSource and ServerTask together, so the source is
        // present whenever ServerTask is. Awaiting the task ensures RunAsync has exited before
        // Server is dropped.
        await CancellationTokenSource!.CancelAsync();
        await ServerTask;

        CancellationTokenSource = null;
        Server = null;
        ServerTask = null;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Disposing a Task that has not completed throws, so DisposeAsync cancels and awaits
        // ServerTask before calling this.
        CancellationTokenSource?.Dispose();
        CancellationTokenSource = null;

        ServerTask?.Dispose();
        ServerTask = null;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        try
        {
            if (CancellationTokenSource is not null)
            {
                await CancellationTokenSource.CancelAsync();
                if (ServerTask is not null)
                {
                    await ServerTask;
                }
            }
        }
        catch (Exception e)
        {
            // Shutdown errors are only logged at debug level, and Dispose runs regardless.
            log.LogDebug(e, "Got exception while disposing resource");
        }
        finally
        {
            Dispose();
        }
    }

    private async Task ResolveFiltersAsync(IResourceContext context)
    {
        var maps = Options?.Maps ?? Array.Empty<UnsolicitedMessageFilter>();
        foreach (var filter in maps)
        {
            try
            {
                // Only ResourceId filters need resolving; Ip filters are compared directly in
                // HasFilterMatch.
                if (filter.SourceType != SourceType.ResourceId)
                {
                    continue;
                }

                // A SourceValue that is not a GUID throws here. The catch below logs it and leaves
                // the filter unresolved, so it never matches a message.
                var resourceId = Guid.Parse(filter.SourceValue);
                var resource = context.GrainFactory.GetGrain<IResourceGrain>(resourceId);
                var snapshot = await resource.GetAsync();
                var configuration = snapshot.Configuration.GetConfiguration<PlcResourceOptions>();
                // The first comma-separated element of the PLC resource's route path is taken as
                // its address. If that element is not an IP address, the filter stays unresolved
                // without a log entry.
                var parts = configuration.Connection.RoutePath.Split(',');
                if (IPAddress.TryParse(parts[0], out var ipAddress))
                {
                    ResolvedAddresses[resourceId] = ipAddress;
                    continue;
                }
            }
            catch (Exception e)
            {
                log.LogError(e, "Failed to resolve filter configuration");
            }
        }
    }

    private bool HasFilterMatch(UnsolicitedMessageSubscription subscriptionConfig, UnsolicitedMessage message)
    {
        // If none specified, match all
        if (subscriptionConfig.Filters.Count == 0)
        {
            return true;
        }

        // Only maps whose Id is listed in the subscription count, and one match is enough. Ids
        // with no map in Options match nothing.
        return Options
               .Maps
               .Where(x => subscriptionConfig.Filters.Contains(x.Id))
               .Any(filter =>
               {
                   // Since && binds tighter than ||, an Unknown filter accepts only DataTableWrite
                   // messages, and any other filter kind must equal the message kind.
                   if (
                       filter.Kind == UnsolicitedMessageKind.Unknown
                           && message.Kind != UnsolicitedMessageKind.DataTableWrite
                           || (
                               filter.Kind != UnsolicitedMessageKind.Unknown
                                   && filter.Kind != message.Kind
                           )
                   )
                   {
                       return false;
                   }

                   // SenderIp must parse as an IP address for any filter that gets past the kind
                   // check.
                   var sender = IPAddress.Parse(message.SenderIp);
                   var isSourceMatch = filter.SourceType switch
                   {
                       SourceType.Ip => !IPAddress.TryParse(filter.SourceValue, out var address) || sender.Equals(address),
                       SourceType.ResourceId => Guid.TryParse(filter.SourceValue, out var resourceId)
                           && ResolvedAddresses.TryGetValue(resourceId, out var resolved)
                           && sender.Equals(resolved),
                       _ => throw new ArgumentException($"Invalid or unsupported source type <{filter.SourceType}>")
                   };

                   if (!isSourceMatch)
                   {
                       return false;
                   }

                   switch (filter.Kind)
                   {
                       // Each of Service, Class, Instance and Attribute acts as a wildcard when
                       // null and must match exactly when set.
                       case UnsolicitedMessageKind.Generic:
                           if (filter.Service is not null && message.Service != filter.Service)
                           {
                               return false;
                           }

                           if (filter.Class is not null && message.ClassId != filter.Class)
                           {
                               return false;
                           }

                           if (filter.Instance is not null && message.InstanceId != filter.Instance)
                           {
                               return false;
                           }

                           if (filter.Attribute is not null && message.AttributeId != filter.Attribute)
                           {
                               return false;
                           }

                           break;
                       case UnsolicitedMessageKind.Unknown:
                       case UnsolicitedMessageKind.DataTableWrite:
                           // A blank tag name matches any tag, and the comparison is
                           // case-sensitive; the data type must match exactly in every case.
                           if (!string.IsNullOrWhiteSpace(filter.TagName) && !filter.TagName.Equals(message.TagName, StringComparison.InvariantCulture))
                           {
                               return false;
                           }

                           if (filter.TypeId != message.DataType)
                           {
                               return false;
                           }

                           break;
                       default:
                           // Any other filter kind never matches.
                           return false;
                   }

                   return true;
               });
    }
}
