using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Backup;
using Pritador.Fusion.Infrastructure.Domain.Dashboards;
using Pritador.Fusion.Infrastructure.Domain.Pipelines;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Domain.Schema;
using Pritador.Fusion.Service.Persistence;
using Pritador.Fusion.Service.Services.Backup.Resolvers;
using Pritador.Schema;
using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Service.Services.Backup;

/// <summary>
/// Builds the schema of a set of dashboards, resources, pipelines and completed jobs, either from
/// backup data or from what is currently stored.
/// </summary>
public class BackupSchemaExtractor(
    IDashboardRepository dashboardRepository,
    IResourceRepository resourceRepository,
    IPipelineRepository pipelineRepository,
    IPipelineJobRepository pipelineJobRepository,
    TimeProvider timeProvider)
{
    private IDashboardRepository dashboardRepository = dashboardRepository;
    private IResourceRepository resourceRepository = resourceRepository;
    private IPipelineRepository pipelineRepository = pipelineRepository;
    private IPipelineJobRepository pipelineJobRepository = pipelineJobRepository;
    private TimeProvider timeProvider = timeProvider;

    /// <summary>
    /// Runs every resolver over its entities against one shared context, then fills in job names
    /// and, when asked, flags dangling references. A null collection is treated as empty.
    /// </summary>
    private async Task<SchemaAssemblyContainer> GetSchema(
        SchemaAssembly schemaAssembly,
        bool detectConflicts,
        IEnumerable<PipelineTopology>? pipelines,
        IEnumerable<Resource>? resources,
        IEnumerable<Dashboard>? dashboards,
        IEnumerable<PipelineJob>? pipelineJobs)
    {
        var ctx = new BackupContext(schemaAssembly);
        ctx.DetectConflicts = detectConflicts;

        // resolvers

        var dashboardResolver = new DashboardBackupResolver(dashboardRepository, timeProvider);
        var resourceResolver = new ResourceBackupResolver(resourceRepository, timeProvider);
        var pipelineResolver = new PipelineBackupResolver(pipelineRepository, timeProvider);
        // Pipeline jobs are only read into the schema here, so this resolver gets no repository.
        var pipelineJobResolver = new PipelineJobBackupResolver(null);

        // extract schema

        await ctx.IncludeAsync(dashboardResolver, dashboards ?? []);
        await ctx.IncludeAsync(resourceResolver, resources ?? []);
        await ctx.IncludeAsync(pipelineResolver, pipelines ?? []);
        await ctx.IncludeAsync(pipelineJobResolver, pipelineJobs ?? []);

        // pipeline job names are not included in the backup, but are provided in the schema as well, so we need to fix this
        foreach (var s in ctx.Schema.Items.Where(x => x.EntityType == pipelineJobResolver.SchemaTypeId))
        {
            // Each job item is expected to carry at least one reference, its pipeline; First
            // throws on a job item with none.
            var reference = s.References.First();
            // Only works because the pipelines were included above; moving the job include before
            // them would still find them, but dropping the pipeline include would leave every job
            // name empty.
            var target = ctx.Schema.Items.FirstOrDefault(x => x.Id == reference.Id);

            // NOTE: if the target does not exist, the name is left empty
            s.Name = target?.Name;
        }

        // detect conflicts

        DetectSchemaConflicts(ctx);

        return ctx.Schema;
    }

    /// <summary>
    /// Only runs for backup data; the live export passes false, since everything it reads already
    /// exists.
    /// </summary>
    private void DetectSchemaConflicts(BackupContext context)
    {
        if (!context.DetectConflicts)
        {
            return;
        }

        // conflict: references to entities not included

        foreach (var item in context.Schema.Items ?? [])
        {
            // Counts references whose id matches no item in the whole schema, across all entity
            // types. An item referring to two absent ids reports 2.
            var missingReferences = item.References?.Count(r => context.Schema.Items.All(s => s.Id != r.Id)) ?? 0;

            if (missingReferences > 0)
            {
                // Raised as an error, as the import would leave these entities pointing at
                // nothing.
                context.Conflict(item, conflict => conflict
                    .WithSeverity(EntityConflictSeverity.Error)
                    .WithMessage($"The entity <{item.Name}> is missing <{missingReferences}> reference(s) not included in the import data."));
            }
        }
    }

    /// <summary>
    /// The pipeline, resource and dashboard schema files are always loaded from disk, never from
    /// the backup itself.
    /// </summary>
    internal static SchemaAssembly ExtractDefaultSchemaAssembly()
    {
        var schemaAssembly = SchemaAssembly.FromFiles([
            "Schemas/pipeline/_index.schema",
            "Schemas/resource/_index.schema",
            "Schemas/dashboard/_index.schema",
        ]);

        return schemaAssembly;
    }

    public async Task<SchemaAssemblyContainer> GetSchemaAsync(BackupResult backupData)
    {
        // Note: we assume the schema embedded is valid, if the schema provided with the import data
        // is different, the final result will be different, which is what we want, but we can also just
        // trust the one embedded as we know that the backup uses it anyway
        var schemaAssembly = ExtractDefaultSchemaAssembly();
        // Conflict detection is on, since backup content may clash with what already exists.
        var schema = await GetSchema(schemaAssembly, true, backupData.Pipelines, backupData.Resources, backupData.Dashboards, backupData.PipelineJobs);
        return schema;
    }

    public async Task<SchemaAssemblyContainer> GetSchemaAsync()
    {
        // The indexes only give ids and names; each full entity is fetched separately below.
        var resourceIndex = await resourceRepository.GetAllAsync();
        var pipelineIndex = await pipelineRepository.GetAllAsync(CancellationToken.None);
        var dashboardIndex = await dashboardRepository.GetAllAsync();
        var jobs = await pipelineJobRepository.GetAllAsync();

        // get data to be exported

        var resources = Task.WhenAll(resourceIndex.Items.Select(x => resourceRepository.GetAsync(x.Id)));
        var pipelines = Task.WhenAll(pipelineIndex.Items.Select(x => pipelineRepository.GetAsync(x.Id, CancellationToken.None)));
        var dashboards = Task.WhenAll(dashboardIndex.Items.Select(x => dashboardRepository.GetAsync(x.Id)));

        // After this all three tasks are complete, so reading Result below does not block.
        await Task.WhenAll(resources, pipelines, dashboards);

        // extract schema

        var completedJobs = jobs.Where(x => x.Status == Pritador.Fusion.Infrastructure.Domain.PipelineJobStatus.Completed).ToArray();

        // Note: we assume the schema embedded is valid, if the schema provided with the import data
        // is different, the final result will be different, which is what we want, but we can also just
        // trust the one embedded as we know that the backup uses it anyway
        var schemaAssembly = ExtractDefaultSchemaAssembly();
        var schema = await GetSchema(schemaAssembly, false, pipelines.Result, resources.Result, dashboards.Result, completedJobs);
        return schema;
    }
}
