/*
 * Declares the Orleans contract for a grain identified by a string key. The grain serves a
 * SchemaAssemblyContainer, either plain or shaped for export by a BackupResult, and runs an
 * installation from an InstallConfiguration.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Backup;
using Pritador.Fusion.Infrastructure.Domain.Commands;
using Pritador.Fusion.Infrastructure.Domain.Pages;
using Pritador.Fusion.Infrastructure.Domain.Schema;
using Pritador.Fusion.Infrastructure.Storage;
using Pritador.Fusion.Infrastructure.Storage.Interface;
using Pritador.Fusion.Service.Abstracts.Commands;
using Orleans;
using Orleans.Concurrency;

namespace Pritador.Fusion.Infrastructure.Grains
{
    public interface ISystemGrain : IGrainWithStringKey
    {
        /// <summary>
        /// Both schema reads are marked ReadOnly and AlwaysInterleave, so they can run at the same
        /// time as each other and as other calls.
        /// </summary>
        [ReadOnly]
        [AlwaysInterleave]
        Task<SchemaAssemblyContainer> GetSchemaAsync();

        [ReadOnly]
        [AlwaysInterleave]
        Task<SchemaAssemblyContainer> GetExportSchemaAsync(Immutable<BackupResult> options);
        /// <summary>
        /// This call has no interleaving attribute, so Orleans keeps it from overlapping other
        /// non-interleaving calls on the same grain.
        /// </summary>
        Task<Domain.System.InstallResult> InstallAsync( Immutable<Domain.System.InstallConfiguration> configuration);

    }
}
