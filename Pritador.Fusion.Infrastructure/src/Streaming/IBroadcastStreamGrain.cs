/*
 * Orleans contract for a string-keyed broadcast grain. Subscribers register by Guid and pull
 * messages with DequeueAsync. PublishAsync is one-way, so the caller neither waits for it nor sees
 * its errors.
 */
using System.Threading.Tasks;

using Orleans;
using Orleans.Concurrency;

namespace Pritador.Fusion.Infrastructure.Streaming;

public interface IBroadcastStreamGrain : IGrainWithStringKey
{
    Task SubscribeAsync(Guid key);

    Task UnsubscribeAsync(Guid key);

    Task<BroadcastMessage> DequeueAsync(CancellationToken cancellationToken);

    [OneWay]
    Task PublishAsync(BroadcastMessage message);
}
