/*
 * Declares the Orleans contract for a Guid-keyed grain that reads a SystemFlags set and writes one
 * SystemFlag at a time, passing both wrapped in Immutable.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Storage;
using Pritador.Fusion.Infrastructure.Storage.Infrastructure;
using Pritador.Fusion.Infrastructure.Storage.Interface;
using Orleans;
using Orleans.Concurrency;

namespace Pritador.Fusion.Infrastructure.Grains
{
    public interface ISystemFlagsGrain : IGrainWithGuidKey
    {
        /// <summary>
        /// ReadOnly together with AlwaysInterleave lets a fetch run alongside any other request,
        /// including a pending SetAsync.
        /// </summary>
        [ReadOnly]
        [AlwaysInterleave]
        Task<Immutable<SystemFlags>> FetchAsync(CancellationToken token);
        /// <summary>
        /// Writes may also interleave, so two sets on one grain can overlap.
        /// </summary>
        [AlwaysInterleave]
        Task SetAsync( Immutable<SystemFlag> flag, CancellationToken token);
    }
}
