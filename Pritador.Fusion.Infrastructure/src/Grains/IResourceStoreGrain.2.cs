/*
 * Declares the Orleans contract for a Guid-keyed grain that returns a ResourceIndex and accepts
 * new Resource objects. Creation is allowed to run interleaved.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Storage;
using Pritador.Fusion.Infrastructure.Storage.Infrastructure;
using Pritador.Fusion.Infrastructure.Storage.Interface;
using Orleans;
using Orleans.Concurrency;

namespace Pritador.Fusion.Infrastructure.Grains
{ 
    public interface IResourceStoreGrain : IGrainWithGuidKey
    {
        Task<ResourceIndex> GetAllAsync(CancellationToken token);
        /// <summary>
        /// AlwaysInterleave lets Orleans start this call while another request on the same grain is
        /// still awaiting, so two creates can overlap.
        /// </summary>
        [AlwaysInterleave]
        Task CreateAsync(Resource resource, CancellationToken token);
    }
}
