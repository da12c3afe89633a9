/*
 * A pipeline resource that implements the INetworkSocket trait for UDP using SocketOptions.
 * InitializeAsync registers the trait and captures the alert dispatcher, and ConfigureAsync loads
 * the options that every later call reads. ListenAsync starts a long-running loop that binds a
 * UdpClient to a port and publishes each datagram to a new broadcast stream, whose id goes back to
 * the caller. It reports start, stop and failure as alerts. SendAsync opens a short-lived
 * UdpClient for each request and returns the outcome as a SendSocketResult. Both first check the
 * allowed-protocol lists, and a missing or empty list allows nothing.
 */
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Streaming;
using Pritador.Fusion.Pipeline.Network.Models;
using Pritador.Fusion.Pipeline.Network.Options;
using Pritador.Fusion.Pipeline.Network.Traits;
using Microsoft.Extensions.Logging;
using Orleans;
using Orleans.Runtime;
using Orleans.Services;
using System.Net.Sockets;

namespace Pritador.Fusion.Pipeline.Network;

public class SocketResource : IResource, INetworkSocket
{
   /// <summary>
   /// Holds an empty SocketOptions until ConfigureAsync runs, so before then every protocol check
   /// fails.
   /// </summary>
   private SocketOptions Options { get; set; } 

   private IGrainContext? GrainContext { get; set; }
   /// <summary>
   /// Set in InitializeAsync; ListenAsync dereferences it, so initialization must come first.
   /// </summary>
   private PipelineAlertDispatcher? AlertDispatcher { get; set; }

   private IBroadcastStreamFactory streamFactory;
   private ILogger<SocketResource> logger;

   public SocketResource(
      IBroadcastStreamFactory streamFactory,
      ILogger<SocketResource> logger)
   {
      this.streamFactory = streamFactory;
      this.logger = logger;
      Options = new SocketOptions();
   }

   /// <summary>
   /// Implementing <see cref="IResource.InitializeAsync"/>
   /// </summary>
   /// <param name="context"></param>
   /// <returns></returns>
   public Task InitializeAsync(IResourceContext context)
   {
      // Registers the trait so that operators can reach this resource through
      // GetResourceTrait<INetworkSocket>.
      context.RegisterTrait<INetworkSocket>();

      GrainContext = context.GrainBase.GrainContext;
      AlertDispatcher = context.AlertDispatcher.Value;

      return Task.CompletedTask;
   }

   /// <summary>
   /// Implementing <see cref="IResource.ConfigureAsync"/>
   /// </summary>
   public Task ConfigureAsync(IResourceContext context)
   {
      // Replaces the options as a whole; UDP clients created after this use the new values.
      Options = context.Resource.Configuration.GetConfiguration<SocketOptions>();
      return Task.CompletedTask;
   }

   /// <summary>
   /// Implementing <see cref="INetworkSocket.ListenAsync"/>
   /// </summary>
   /// <param name="port"></param>
   /// <param name="cancellationToken"></param>
   /// <returns></returns>
   /// <exception cref="ApiException"></exception>
   [Licensable]
   public Task<BroadcastStreamId> ListenAsync(int port, GrainCancellationToken cancellationToken)
   {
      // Throws an API error with code 00003 when Udp is not in AllowedProtocols, including when
      // the list is null or empty.
      if (!IsProtocolAllowed(SocketProtocol.Udp))
      {
         throw new ApiExceptionBuilder()
            .Code("00003")
            .Message("Socket resource does not allow UDP protocol")
            .Build();
      }

      // Each call gets a fresh stream id, so each listener publishes to its own stream.
      var streamId = BroadcastStreamId.Create("SocketListen", Guid.NewGuid());
      var stream = streamFactory.GetStream<SocketReceiveResult>(streamId);

      // The receive loop runs on a dedicated task and is not awaited, so the id returns at once.
      // Unwrap lets the continuation see the async loop finish rather than only start.
      Task.Factory
         .StartNew(() => ListenAsync(port, stream, cancellationToken.CancellationToken), cancellationToken.CancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default)
         .Unwrap()
         .ContinueWith(task =>
         {
            // A fault, such as the port-unavailable error, becomes an error alert; the stopped
            // alert follows on every kind of completion.
            if (task.IsFaulted)
            {
               AlertDispatcher!.Error(task.Exception!.InnerException?.Message ?? string.Empty);
            }

            AlertDispatcher!.Info("Stopped listening");
         });

      AlertDispatcher!.Info($"Started listening on port {port}");

      return Task.FromResult(streamId);
   }

   /// <summary>
   /// Listen for incoming UDP connections and publish results onto stream
   /// </summary>
   /// <param name="port">UDP port to listen on</param>
   /// <param name="stream">the stream to publish onto</param>
   /// <param name="cancellationToken">cancellation token</param>
   /// <returns>an awaitable task</returns>
   /// <exception cref="ApiException"></exception>
   private async Task ListenAsync(int port, BroadcastStream<SocketReceiveResult> stream, CancellationToken cancellationToken)
   {
      try
      {
         // Binds to the requested port; the client is disposed when the loop exits.
         using var udp = new UdpClient(port);
         ConfigureUdpClient(udp);

         // Cancellation ends the loop; other receive or publish errors are logged, and the loop
         // continues with the next datagram.
         while (!cancellationToken.IsCancellationRequested)
         {
            try
            {
               var r = await udp
                  .ReceiveAsync(cancellationToken);

               await stream.PublishAsync(new SocketReceiveResult
               {
                  Buffer = r.Buffer,
                  RemoteEndPoint = r.RemoteEndPoint
               });
            }
            catch (OperationCanceledException)
            {
               break;
            }
            catch (Exception x)
            {
               logger.LogError(x, "Unhandled error while receiving UDP message");
            }
         }
      }
      catch (InvalidOperationException)
      {
         // Rethrown as API error 00002 naming the port, which the continuation in ListenAsync
         // turns into an error alert.
         throw new ApiExceptionBuilder()
            .Code("00002")
            .Message($"The UDP port <{port}> is currently unavailable")
            .Build();
      }
   }

   /// <summary>
   /// Send an UDP message
   /// </summary>
   /// <param name="sendRequest">the request to send</param>
   /// <param name="cancellationToken">cancellation token</param>
   /// <returns>an awaitable task containing the result</returns>
   [Licensable]
   public async Task<SendSocketResult> SendAsync(SendSocketRequest sendRequest, CancellationToken cancellationToken)
   {
      // Here a disallowed protocol is returned as a failed result instead of thrown; Success stays
      // false by default.
      if (!IsProtocolAllowed(SocketProtocol.Udp))
      {
         return new SendSocketResult
         {
            ErrorMessage = "Socket resource does not allow UDP protocol"
         };
      }

      // Passes when at least one of IPv4 or IPv6 is both listed and supported by the OS.
      if (!IsInternetProtocolAllowed(SocketInternetProtocol.Ipv4) && !IsInternetProtocolAllowed(SocketInternetProtocol.Ipv6))
      {
         return new SendSocketResult
         {
            ErrorMessage = "Socket resource does not allow IP protocol"
         };
      }

      // The client's address family follows the destination, so an IPv6 endpoint gets an IPv6
      // socket; a null destination falls back to IPv4.
      using var udp = new UdpClient(sendRequest.DestinationEndpoint?.AddressFamily ?? AddressFamily.InterNetwork);

      try
      {
         ConfigureUdpClient(udp);

         await udp
            .SendAsync(sendRequest.Data, sendRequest.DestinationEndpoint, cancellationToken);

         return new SendSocketResult
         {
            Success = true
         };
      }
      catch (OperationCanceledException)
      {
         // Cancellation is rethrown so callers see it as cancellation; any other error becomes a
         // failed result carrying the exception message.
         throw;
      }
      catch (Exception x)
      {
         logger.LogError(x, "Unhandled error while sending UDP message");
         return new SendSocketResult
         {
            Success = false,
            ErrorMessage = x.Message
         };
      }
   }

   /// <summary>
   /// Configure a UDP client
   /// </summary>
   /// <param name="client">the client</param>
   private void ConfigureUdpClient(UdpClient client)
   {
      // Without Udp options the defaults apply: fragmentation allowed, TTL 32, broadcast and
      // multicast loopback off.
      client.DontFragment = Options.Udp?.DontFragment ?? false;
      client.Ttl = Options.Udp?.Ttl ?? 32;
      client.EnableBroadcast = Options.Udp?.Broadcast ?? false;
      client.MulticastLoopback = Options.Udp?.MulticastLoopback ?? false;
   }

   /// <summary>
   /// Test if an internet protocol is allowed
   /// </summary>
   /// <param name="protocol">the protocol</param>
   /// <returns>true, if allowed</returns>
   private bool IsInternetProtocolAllowed(SocketInternetProtocol protocol)
   {
      // A null or empty list allows no internet protocol.
      if (Options.AllowedInternetProtocols == null || Options.AllowedInternetProtocols.Count == 0)
      {
         return false;
      }

      // Example: with the list [Ipv6] on a host without IPv6 support, both protocols return false.
      return protocol switch
      {
         SocketInternetProtocol.Ipv4 => Socket.OSSupportsIPv4 && Options.AllowedInternetProtocols!.Contains(SocketInternetProtocol.Ipv4),
         SocketInternetProtocol.Ipv6 => Socket.OSSupportsIPv6 && Options.AllowedInternetProtocols!.Contains(SocketInternetProtocol.Ipv6),
         _ => false
      };
   }

   /// <summary>
   /// Test if a protocol is allowed
   /// </summary>
   /// <param name="protocol">the protocol</param>
   /// <returns>true, if allowed</returns>
   private bool IsProtocolAllowed(SocketProtocol protocol)
   {
      // For a null list, Count > 0 evaluates to false, so a missing list denies every protocol.
      return Options.AllowedProtocols?.Count > 0 && Options.AllowedProtocols.Contains(protocol);
   }

   /// <summary>
   /// Keeps nothing to release: listener clients belong to their loops, and send clients are
   /// disposed after each call.
   /// </summary>
   public void Dispose()
   {
   }

   public ValueTask DisposeAsync()
   {
      Dispose();
      return ValueTask.CompletedTask;
   }
}
