/*
 * Defines a socket trait for resources: listening on a port yields a broadcast stream identifier,
 * and sending turns a request into a result.
 */
using System.Threading;
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Streaming;
using Pritador.Fusion.Pipeline.Network.Models;
using Orleans;

namespace Pritador.Fusion.Pipeline.Network.Traits;

[ResourceTraitAlias("socket", "udp")]
public interface INetworkSocket : IResourceTrait
{

    /// <summary>
    /// Takes an Orleans grain cancellation token, unlike SendAsync's standard token.
    /// </summary>
    public Task<BroadcastStreamId> ListenAsync(int port,
        GrainCancellationToken cancellationToken);

    public Task<SendSocketResult> SendAsync(SendSocketRequest request, CancellationToken cancellationToken);
}
