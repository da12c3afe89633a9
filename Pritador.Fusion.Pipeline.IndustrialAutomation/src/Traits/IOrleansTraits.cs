/*
 * Defines the contracts for two resource traits: a PLC client that connects, reads its identity
 * and reads or writes values by request, by tag name or in bulk, and a listener for unsolicited
 * PLC messages that reports statistics and issues stream subscriptions. Every member returns a
 * Task.
 */
using Pritador.Fusion.Pipeline.IndustrialAutomation.PlcUnsolicitedMessages;
using Pritador.Fusion.Pipeline.IndustrialAutomation.Models;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Orleans;
using Orleans.Serialization;
using Pritador.Fusion.Infrastructure.Streaming;
using Pritador.Fusion.Infrastructure.Domain.Resources;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation.Traits
{
    /// <summary>
    /// Interface for resource traits
    /// </summary>
    public interface IPlcClient : Pritador.Fusion.Infrastructure.Domain.Resources.IResourceTrait
    {
        public Task ConnectAsync();
        public Task DisconnectAsync();
        public Task<bool> IsConnectedAsync();
        public Task<string> ReadIdentityAsync();
        /// <summary>
        /// The result is an untyped, nullable object, so callers must cast it and handle null.
        /// </summary>
        public Task<object?> ReadAsync(ReadRequest request, CancellationToken cancellationToken = default);
        public Task WriteAsync(WriteRequest request, CancellationToken cancellationToken = default);
        public Task<PritadorBulkReadResult?> ReadDatabaseAsync(ReadTagDatabaseOptions options, CancellationToken cancellationToken = default);
        /// <summary>
        /// Unlike the request-based methods, the raw-byte write and read methods take no
        /// cancellation token.
        /// </summary>
        public Task WriteDatabaseAsync(IList<string> tagNames, int startIndex, byte[] data);
        public Task<byte[]> ReadTagValueAsync(string tagName);
        public Task WriteTagValueAsync(string tagName, byte[] data, int size);
    }


    public interface IPlcUnsolicitedMessageListener : Pritador.Fusion.Infrastructure.Domain.Resources.IResourceTrait
    {
        public Task<UnsolicitedMessageResourceStatistics> GetStatisticsAsync();
        /// <summary>
        /// Cancellation uses an Orleans GrainCancellationToken instead of a CancellationToken, and
        /// the result is a BroadcastStreamId.
        /// </summary>
        public Task<BroadcastStreamId> SubscribeAsync(UnsolicitedMessageSubscription subscription, GrainCancellationToken cancellationToken);
    }
}
