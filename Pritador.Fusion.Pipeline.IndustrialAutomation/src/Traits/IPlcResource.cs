using System.Threading;
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Streaming;
using Pritador.Fusion.Pipeline.IndustrialAutomation.Models;
using Pritador.Fusion.Pipeline.IndustrialAutomation.PlcUnsolicitedMessages;
using Orleans;
using Orleans.Concurrency;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation.Traits;

public interface IPlcClient : IResourceTrait
{
    /// <summary>
    /// Reads the PLC's tag database.
    /// </summary>
    /// <param name="readTagDatabaseRequest">An instance of <see cref="ReadTagDatabaseOptions"/>.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> of the request.</param>
    /// <returns>An instance of <see cref="TagDatabase"/>.</returns>
    [ReadOnly]
    [AlwaysInterleave]
    Task<TagDatabase> ReadTagDatabaseAsync(
        ReadTagDatabaseOptions readTagDatabaseRequest,
        CancellationToken cancellationToken);

    /// <summary>
    /// AlwaysInterleave lets reads run alongside other calls on the same grain, so an
    /// implementation must not rely on one request at a time.
    /// </summary>
    [ReadOnly]
    [AlwaysInterleave]
    Task<PlcResult[]> ReadTagsAsync(
        ReadRequest readRequest,
        CancellationToken cancellationToken);

    /// <summary>
    /// Marked ReadOnly and interleaved like reads, so concurrent writes can reach the device
    /// together; grain state must not be changed here.
    /// </summary>
    [ReadOnly]
    [AlwaysInterleave]
    Task<PlcResult[]> WriteTagsAsync(
        WriteRequest writeRequest,
        CancellationToken cancellationToken);
}

public interface IPlcUnsolicitedMessageListener : IResourceTrait
{
    /// <summary>
    /// Gets the statistics.
    /// </summary>
    /// <returns>An instance of <see cref="UnsolicitedMessageResourceStatistics"/>.</returns>
    [AlwaysInterleave]
    Task<UnsolicitedMessageResourceStatistics> GetStatisticsAsync();

    /// <summary>
    /// Returns the stream id that subscribers listen on. The Orleans grain token lets a caller
    /// cancel across grain calls.
    /// </summary>
    [AlwaysInterleave]
    Task<BroadcastStreamId> SubscribeAsync(
        UnsolicitedMessageSubscription subscription,
        GrainCancellationToken cancellationToken);
}
