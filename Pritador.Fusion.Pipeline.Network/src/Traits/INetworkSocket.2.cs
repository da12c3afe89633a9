using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Streaming;
using Pritador.Fusion.Pipeline.Network.Models;
using Orleans;
using Orleans.Concurrency;
using Orleans.Core;
using Orleans.Services;

namespace Pritador.Fusion.Pipeline.Network.Traits;

/// <summary>
/// Trait that operators resolve from a socket resource to listen and send over UDP.
/// </summary>
[ResourceTraitAlias("socket", "udp")]
public interface INetworkSocket : IResourceTrait
{
   /// <summary>
   /// Begin listening for incoming UDP packets
   /// </summary>
   /// <param name="port"></param>
   /// <param name="cancellationToken"></param>
   /// <returns></returns>
   [AlwaysInterleave]
   Task<BroadcastStreamId> ListenAsync(int port, GrainCancellationToken cancellationToken);

   /// <summary>
   /// Send a socket message
   /// </summary>
   [AlwaysInterleave]
   Task<SendSocketResult> SendAsync(SendSocketRequest sendRequest, CancellationToken cancellationToken);
}
