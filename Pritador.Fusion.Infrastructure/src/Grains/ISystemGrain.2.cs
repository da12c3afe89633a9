/*
 * Orleans contract for the Guid-keyed grain that handles system-wide work: schema retrieval,
 * installation, pings and node summaries, advisories, backup export and import, log deletion,
 * reset, database compaction, and maintenance runs and schedules. Read members are marked
 * read-only and always interleaving. State-changing calls such as InstallAsync, ImportAsync,
 * ResetAsync and RunMaintenanceAsync are not, so Orleans runs them one at a time on the grain.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Orleans;
using Orleans.Concurrency;
using Pritador.Fusion.Infrastructure.Domain.Backup;
using Pritador.Fusion.Infrastructure.Domain.Schema;
using Pritador.Fusion.Infrastructure.Domain.System;
using Pritador.Scheduling.Models;

namespace Pritador.Fusion.Infrastructure.Grains;

public interface ISystemGrain : IGrainWithGuidKey
{
    [AlwaysInterleave, ReadOnly]
    Task<SchemaAssemblyContainer?> GetSchemaAsync();

    [AlwaysInterleave, ReadOnly]
    Task<SchemaAssemblyContainer> GetExportSchemaAsync(Immutable<BackupResult> exportData);

    Task<InstallResult> InstallAsync(Immutable<InstallConfiguration> config);
 
    [AlwaysInterleave, ReadOnly]
    Task<Ping> PingAsync();

    [AlwaysInterleave, ReadOnly]
    Task<SystemInformation> GetSystemInformationAsync();

    Task RecordNodeSummaryAsync(Immutable<SystemInformation.Node> summary);

    Task AcknowledgeAdvisoryAsync(int code);

    /// <summary>
    /// Always interleaves, so an advisory can be dispatched while the non-interleaving
    /// AcknowledgeAdvisoryAsync is still awaiting.
    /// </summary>
    [AlwaysInterleave]
    Task DispatchAdvisoryAsync(Immutable<Advisory> advisory);

    /// <summary>
    /// Read-only and interleaving, so an export may overlap an import or reset that is still in
    /// progress on the same grain.
    /// </summary>
    [AlwaysInterleave, ReadOnly]
    Task<BackupResult> ExportAsync(BackupRequest request, CancellationToken cancellationToken);

    Task<ImportResult> ImportAsync(BackupResult backupResult, BackupRequest request, CancellationToken cancellationToken);

    Task DeleteLogsAsync(DateTime? cutoff);

    Task ResetAsync(ResetRequest request);

    Task CompactDatabaseAsync();

    Task<MaintenanceHistory> RunMaintenanceAsync(MaintenanceRequest maintenance, CancellationToken cancellation = default);

    Task InitializeAsync();

    Task SaveMaintenanceConfigurationAsync(ScheduledMaintenanceConfiguration request);

    Task EnableScheduledMaintenanceAsync(bool value);

    [AlwaysInterleave, ReadOnly]
    Task<ScheduledMaintenanceConfiguration?> FetchMaintenanceConfigurationAsync();

    [AlwaysInterleave, ReadOnly]
    Task<ICollection<MaintenanceHistory>?> FetchMaintenanceScheduleHistoryAsync(Guid? scheduleId, int? limit);

    [AlwaysInterleave, ReadOnly]
    Task<DateTime[]?> FetchNextScheduleExecutionsAsync(DateTime start, int count, Schedule schedule);
}
