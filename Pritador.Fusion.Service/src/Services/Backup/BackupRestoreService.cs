/*
 * Exports chosen dashboards, resources and pipelines, plus completed jobs of those pipelines, into
 * a versioned backup object, and imports such a backup back. Import rejects newer backup versions,
 * then sends dashboards, resources, pipelines and jobs in that order through per-kind resolvers
 * that share one restore context. For each kind, conflicts are resolved, records are included into
 * the context, and they are imported with a conflict strategy per entity. Licenses are then
 * requested from a grain for each imported dashboard and licensable resource. Exceptions during
 * import become error issues on the returned result instead of propagating.
 */
using System.Data.Common;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Dashboards;
using Pritador.Fusion.Infrastructure.Domain.Licensing;
using Pritador.Fusion.Infrastructure.Domain.Modules;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Domain.Backup;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Service.Persistence;
using Pritador.Fusion.Service.Services.Backup.Resolvers;
using Pritador.Fusion.Service.Services.Backup;
using Orleans;
using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Service.Services.Backup;

public class BackupRestoreService(
    ILogger<BackupRestoreService> logger,
    IDashboardRepository dashboardRepository,
    IResourceRepository resourceRepository,
    IPipelineRepository pipelineRepository,
    IPipelineJobRepository pipelineJobRepository,
    IClusterClient clusterClient,
    TimeProvider timeProvider)
{
    /// <summary>
    /// Every export is stamped with this value, and import rejects any backup whose version is
    /// greater, so equal or older versions pass the check.
    /// </summary>
    public static readonly int ExportVersion = 1;
    
    private readonly ILogger<BackupRestoreService> logger = logger;
    private readonly IDashboardRepository dashboardRepository = dashboardRepository;
    private readonly IResourceRepository resourceRepository = resourceRepository;
    private readonly IPipelineRepository pipelineRepository = pipelineRepository;
    private readonly IPipelineJobRepository pipelineJobRepository = pipelineJobRepository;
    private readonly IClusterClient clusterClient = clusterClient;
    private readonly TimeProvider timeProvider = timeProvider;

    public async Task<ImportResult> ImportAsync(BackupResult backupResult, BackupRequest request, CancellationToken cancellationToken)
    {
        // One context serves all four kinds, so issues and the id lookup used by FindNewId build
        // up across the whole import.
        var schemaAssembly = BackupSchemaExtractor.ExtractDefaultSchemaAssembly();
        var context = new BackupRestoreContext(schemaAssembly, clusterClient);

        // For example, a backup with Version 2 against ExportVersion 1 records an error, and the
        // early return below fires before any resolver exists.
        if (backupResult.Version > ExportVersion)
        {
            context.ReportIssue(ImportIssueSeverity.Error, $"The version ({backupResult.Version}) of the backup file is not supported.");
        }

        if (!context.Success)
        {
            return context.Result;
        }

        var pipelineResolver = new PipelineBackupResolver(pipelineRepository, timeProvider);
        var resourceResolver = new ResourceBackupResolver(resourceRepository, timeProvider);
        var dashboardResolver = new DashboardBackupResolver(dashboardRepository, timeProvider);
        // Jobs are resolved through the supervisor grain keyed by Guid.Empty rather than through a
        // repository.
        var pipelineJobResolver = new PipelineJobBackupResolver(clusterClient.GetGrain<IPipelineSupervisorGrain>(Guid.Empty));

        try
        {
            // Looks up a per-entity override by the entity's Id in the context's strategy map; a
            // null map or a missing id falls back to the caller's default.
            ImportConflictStrategy DetermineConflictStrategy(Entity entity, ImportConflictStrategy defaultStrategy)
            {
				var strategies = context.ImportStrategies;

				return strategies is not null
					? strategies.TryGetValue(entity.Id, out var strategy) ? strategy : defaultStrategy
					: defaultStrategy;
            }

            // Runs one kind through the context: it keeps only backup entities whose Id is among
            // the requested ids, and on each pass it resolves conflicts and includes the records.
            // Only the last pass imports. It returns false as soon as the context reports failure,
            // and true otherwise, including when nothing was selected.
            async Task<bool> ResolveImports<T>(
                IEnumerable<T> entities,
                IEnumerable<Guid> ids,
                IBackupResolver<T> resolver,
                int passes = 1,
                ImportConflictStrategy defaultStrategy = ImportConflictStrategy.Rename) where T : Entity
            {
                // A backup without this kind is treated as an empty list, so the loop still runs
                // and returns true.
                entities ??= [];

                // Duplicate requested ids collapse here, so each selected entity is imported once.
                var selectedIds = ids.ToHashSet();
                var records = entities
                    .Where(entity => selectedIds.Contains(entity.Id))
                    .ToArray();

                for (var pass = 0; pass < passes; pass++)
                {
                    // Both keys go through FindNewId, so an entity and a resolution match when
                    // they map to the same id. SelectMany then yields one (entity, resolution)
                    // pair per resolution, so an entity with two resolutions appears twice and an
                    // entity with none is left out.
                    var conflicts = records
                        .GroupJoin(
                            request.Resolutions,
                            entity => context.FindNewId(entity.Id),
                            resolution => context.FindNewId(resolution.EntityId),
                            (entity, resolutions) => (entity, resolutions: resolutions as IEnumerable<EntityConflictResolution>))
                        .SelectMany(
                            entityWithResolutions => entityWithResolutions.resolutions,
                            (pair, resolution) => (pair.entity, resolution));

                    await resolver.ResolveConflictsAsync(context, conflicts, cancellationToken);

                    // Set on every pass and never reset here, so it stays on for every later kind
                    // too.
                    context.DetectConflicts = true;

                    await context.IncludeAsync(resolver, records);

                    if (!context.Success)
                    {
                        return false;
                    }

                    // With passes = 2, pass 0 only resolves and includes, and pass 1 also imports;
                    // with the default of 1, the single pass imports.
                    if (pass >= passes - 1)
                    {
                        await resolver.ImportAsync(context, records.Select(entity => (entity, DetermineConflictStrategy(entity, defaultStrategy))), cancellationToken);
                    }
                }

                return true;
            }
            
            // The kinds always run in this sequence whatever the earlier results. Pipelines take
            // two passes, and jobs default to Ignore instead of Rename.
            var dashboardsImported = await ResolveImports(backupResult.Dashboards, request.DashboardIds, dashboardResolver, defaultStrategy: ImportConflictStrategy.Rename);
            var resourcesImported = await ResolveImports(backupResult.Resources, request.ResourceIds, resourceResolver, defaultStrategy: ImportConflictStrategy.Rename);
            var pipelinesImported = await ResolveImports(backupResult.Pipelines, request.PipelineIds, pipelineResolver, passes: 2, defaultStrategy: ImportConflictStrategy.Rename);
            var jobsImported = await ResolveImports(backupResult.PipelineJobs, request.PipelineJobIds, pipelineJobResolver, defaultStrategy: ImportConflictStrategy.Ignore);

            if (!context.Success)
            {
                // Each kind's success flag is listed, and the job flag appears under the label
                // "Entities".
                context.ReportIssue(ImportIssueSeverity.Error, $"Import(s) failed due to one or more unresolved conflicts.\nDashboards: {dashboardsImported}\nResources: {resourcesImported}\nPipelines: {pipelinesImported}\nEntities: {jobsImported} ");
            }
            
            var licenseGrain = this.clusterClient.GetGrain<ILicenseGrain>(Guid.Empty);

            // Allocations are built from the backup's full lists, and only for kinds whose import
            // returned true; resources are further limited to licensable kinds.
            var imported =
                (
                    dashboardsImported
                        ? backupResult.Dashboards.Select(x => new LicenseAllocation { EntityId = x.Id, EntityType = LicenseConstants.DashboardKind })
                        : []).Concat(
                    resourcesImported
                        ? backupResult.Resources
                            .Where(r => r.Kind.IsResourceKindLicensable())
                            .Select(x => new LicenseAllocation { EntityId = x.Id, EntityType = LicenseConstants.ResourceKind })
                        : []);

            // Each allocation is requested on its own, so a refused or throwing allocation is only
            // logged and the rest still go through.
            foreach (var licensableEntity in imported)
            {
                try
                {
                    var allocationResult = await licenseGrain.AddAllocationAsync(licensableEntity, cancellationToken);

                    if (allocationResult.Success)
                    {
                        logger.LogTrace("Succeeded licensing the imported {EntityType} <{EntityId}>", licensableEntity.EntityType, licensableEntity.EntityId);
                    }
                    else
                    {
                        logger.LogWarning("The imported {EntityType} <{EntityId}> was not licensed", licensableEntity.EntityType, licensableEntity.EntityId);
                    }
                }
                catch (Exception e)
                {
                    logger.LogError(e, "Failed licensing the imported {EntityType} <{EntityId}>", licensableEntity.EntityType, licensableEntity.EntityId);
                }
            }

            // The result is returned here even when issues were reported above; callers read
            // success from it.
            return context.Result;
        }
        catch (DbException e)
        {
            // Database errors are caught before the general handler so they get their own
            // bug-report message.
            logger.LogError(e, "Failed to import backup due to unhandled database error.");
            context.ReportIssue(ImportIssueSeverity.Error, $"Failed to import backup due to unhandled database error. Please submit a bug report.");
            return context.Result;
        }
        catch (Exception e)
        {
            // Any other exception ends the import the same way, with an error issue instead of a
            // throw.
            logger.LogError(e, "Failed to import backup due to unhandled exception.");
            context.ReportIssue(ImportIssueSeverity.Error, $"Failed to import backup due to unexpected error. See diagnostic logs for details.");
            return context.Result;
        }
    }
    
    /// <summary>
    /// All loads start at once: every pipeline job plus one lookup per requested dashboard,
    /// resource and pipeline id, awaited together.
    /// </summary>
    public async Task<BackupResult> ExportAsync(BackupRequest request, CancellationToken cancellationToken)
    {
        var jobsTask = pipelineJobRepository.GetAllAsync(cancellationToken: cancellationToken);

        var resourcesTask = Task.WhenAll(request.ResourceIds.Select(x => resourceRepository.GetAsync(x, cancellationToken)));
        var pipelinesTask = Task.WhenAll(request.PipelineIds.Select(x => pipelineRepository.GetAsync(x, cancellationToken)));
        var dashboardsTask = Task.WhenAll(request.DashboardIds.Select(x => dashboardRepository.GetAsync(x, cancellationToken)));

        await Task.WhenAll(dashboardsTask, resourcesTask, pipelinesTask, jobsTask);

        // Reading Result does not block here because all tasks were awaited above. Only completed
        // jobs whose pipeline was requested are kept.
        var jobs = jobsTask.Result
            .Where(x => x.Status == PipelineJobStatus.Completed && request.PipelineIds.Contains(x.PipelineId))
            .ToArray();

        // Each entity array follows the order of the request's ids, because Task.WhenAll keeps
        // input order.
        return new BackupResult
        {
            Version = ExportVersion,
            Request = request,
            Dashboards = dashboardsTask.Result,
            Pipelines = pipelinesTask.Result,
            Resources = resourcesTask.Result,
            PipelineJobs = jobs
        };
    }
}
