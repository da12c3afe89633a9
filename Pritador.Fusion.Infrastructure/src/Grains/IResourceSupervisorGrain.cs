/*
 * Declares an Orleans grain contract, keyed by a Guid, whose only operation is an initialization
 * call that takes no arguments and returns no result.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Scheduling.Domain;
using Pritador.Scheduling.Grains;
using Orleans;

namespace Pritador.Fusion.Infrastructure.Grains
{
    public interface IResourceSupervisorGrain : IGrainWithGuidKey
    {
        Task InitializeAsync();
    }
    
}
