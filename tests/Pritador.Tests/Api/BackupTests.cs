/*
 * Tests backup and restore through the system grain, using entities built by CreateEntitiesAsync
 * whose pipeline operators refer to a resource, a dashboard and another pipeline. The first test
 * exports a set of entities together with a completed job and checks the schema's references. It
 * then deletes every entity, previews the backup, imports it with the job restarted and exports
 * again to compare. The second test imports a backup over the very entities it came from. That
 * import is refused for a name clash; the same backup is then imported as new copies with new
 * names, and finally as a replacement of a stored dashboard. Import answers are
 * EntityConflictResolution values keyed by entity id and field, built by Resolve and passed
 * through Request.
 */
using Orleans.Concurrency;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Backup;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Tests.Host;
using Pritador.Tests.Network;

namespace Pritador.Tests.Api;

/// <summary>
/// Backup and restore through ISystemGrain: export of pipelines, resources, dashboards and the
/// completed jobs of the exported pipelines, the schema of what an import would bring (references
/// found through the shipped Schemas/*/_index.schema files, conflicts with what is stored), and
/// import with the strategy chosen per conflict.
/// </summary>
[Collection(ClusterCollection.Name)]
public sealed class BackupTests(ClusterFixture cluster)
{
    /// <summary>
    /// The system grain under Guid.Empty is the one that exports, describes and imports backups.
    /// </summary>
    private ISystemGrain System => cluster.Grains.GetGrain<ISystemGrain>(Guid.Empty);

    /// <summary>
    /// A database resource, a dashboard and a pipeline whose operators refer to all three kinds
    /// of entity (db/sql/query → resource, std/dashboard/output → dashboard, std/pipeline/start → pipeline).
    /// </summary>
    private async Task<(Resource Resource, Guid Dashboard, PipelineTopology Pipeline)> CreateEntitiesAsync(string name, Guid startsPipeline)
    {
        // Each call points its SQLite resource at a new file in the temp folder, so resources from
        // different calls never share a database.
        var resource = new Resource(Guid.NewGuid(), name + " db", "database/sqlite", 1, default, default,
            new Dictionary<string, string> { ["ConnectionString"] = $"Data Source={Path.GetTempPath()}/{Guid.NewGuid():N}.db" });
        await cluster.Grains.GetGrain<IResourceStoreGrain>(Guid.Empty).CreateAsync(resource);

        // The dashboard's pipeline is assigned by the update, which stores it.
        var dashboard = DashboardTests.NewDashboard(name + " board");
        await cluster.Grains.GetGrain<IDashboardStoreGrain>(Guid.Empty).CreateAsync(dashboard);
        // The same startsPipeline id is later the target of the start operator, so the dashboard
        // and the pipeline both refer to one pipeline, which need not exist yet.
        dashboard.PipelineId = startsPipeline;
        await cluster.Grains.GetGrain<IDashboardGrain>(dashboard.Id).UpdateAsync(dashboard.AsImmutable());

        // The operator ids are made first because the entry point, the pipes and the operators all
        // refer to them.
        Guid query = Guid.NewGuid(), output = Guid.NewGuid(), start = Guid.NewGuid();
        // The query is the entry point, piped into the dashboard output, which is piped into the
        // start operator; the Resource, DashboardId and PipelineId settings hold the ids that the
        // schema later turns into references.
        var pipeline = new PipelineTopology.Builder().Id(Guid.NewGuid()).Metadata("name", name + " flow").EntryPoint(query)
            .WithOperator(o => o.Id(query).Kind("db/sql/query").Configure("Resource", resource.Id).Configure("Command", "select 1 as Level"))
            .WithOperator(o => o.Id(output).Kind("std/dashboard/output").Configure("Name", "level").Configure("DashboardId", dashboard.Id))
            .WithOperator(o => o.Id(start).Kind("std/pipeline/start").Configure("PipelineId", startsPipeline))
            .WithPipe(p => p.Source(query).Sink(output).Selector(0))
            .WithPipe(p => p.Source(output).Sink(start))
            .Build();
        await cluster.Grains.GetGrain<IPipelineStoreGrain>(Guid.Empty).AddAsync(pipeline, default);
        // The whole topology is returned because the tests compare operator ids and settings of
        // imported copies against it.
        return (resource, dashboard.Id, pipeline);
    }

    /// <summary>
    /// Job ids default to none, and resolutions are passed as trailing arguments, so the same
    /// helper builds both export and import requests.
    /// </summary>
    private static BackupRequest Request(Guid[] resources, Guid[] dashboards, Guid[] pipelines, Guid[]? jobs = null, params EntityConflictResolution[] resolutions) => new()
    {
        FileName = "backup.fusion", ResourceIds = resources, DashboardIds = dashboards, PipelineIds = pipelines,
        PipelineJobIds = jobs ?? [], Resolutions = resolutions
    };

    /// <summary>
    /// One answer to one conflict: the Value is either one of the offered choices, such as create,
    /// replace or start, or a new text, such as a name.
    /// </summary>
    private static EntityConflictResolution Resolve(Guid id, string field, string value) => new() { EntityId = id, Field = field, Value = value };

    [Fact]
    public async Task Backup_Exported_DeletedEntitiesRestoredByImport_JobRestarted()
    {
        cluster.SignIn();
        // The feed id is fixed before the entities are made, so the new dashboard and start
        // operator point at the feed pipeline created just after with that id.
        var feedId = Guid.NewGuid();
        var (resource, dashboardId, pipeline) = await CreateEntitiesAsync("backup", feedId);
        var feed = DashboardTests.FeedPipeline("backup feed", dashboardId, count: 1, id: feedId);
        var job = await cluster.StartAsync(feed);
        // The job has to be completed before the export, since only completed jobs of exported
        // pipelines go into a backup.
        Assert.Equal(PipelineJobStatus.Completed, await HostRuns.FinishedAsync(job));
        var jobId = (await job.GetAsync()).Id;

        // No job id is requested, yet the feed's completed job is exported, as checked below.
        var backup = await System.ExportAsync(Request([resource.Id], [dashboardId], [pipeline.Id, feed.Id]), default);

        Assert.Equal(1, backup.Version);
        Assert.Equal(resource.Configuration["ConnectionString"], Assert.Single(backup.Resources).Configuration["ConnectionString"]);
        var dashboard = Assert.Single(backup.Dashboards);
        Assert.Equal((feed.Id, 2), (dashboard.PipelineId, dashboard.Widgets.Count));
        // Both exported pipelines, listed by name in sorted order.
        Assert.Equal(new[] { "backup feed", "backup flow" }, backup.Pipelines.Select(x => x.Name).Order());
        Assert.Equal((jobId, feed.Id), (Assert.Single(backup.PipelineJobs).Id, backup.PipelineJobs[0].PipelineId));

        // The stored system's schema: the hinted operator settings become references; a job is
        // named after its pipeline.
        var schema = await System.GetSchemaAsync();
        // The schema item of the new pipeline lists one reference of each kind, sorted here as
        // dashboard, pipeline (the feed) and resource.
        var flow = schema!.Items.Single(x => x.Id == pipeline.Id);
        Assert.Equal(new[] { new SchemaReferenceView(dashboardId, "dashboard"), new(feed.Id, "pipeline"), new(resource.Id, "resource") },
            flow.References.Select(x => new SchemaReferenceView(x.Id, x.Kind)).OrderBy(x => x.Kind));
        Assert.Equal("backup feed", schema.Items.Single(x => x.Id == jobId).Name);

        // All four entities are deleted so that the import below meets no stored entity to clash
        // with.
        await cluster.Grains.GetGrain<IDashboardGrain>(dashboardId).DeleteAsync();
        await cluster.Grains.GetGrain<IResourceGrain>(resource.Id).DeleteAsync();
        await cluster.Grains.GetGrain<IPipelineGrain>(pipeline.Id).DeleteAsync();
        await cluster.Grains.GetGrain<IPipelineGrain>(feed.Id).DeleteAsync();

        // Nothing clashes any more; the job only asks whether to start its pipeline again.
        var preview = await System.GetExportSchemaAsync(backup.AsImmutable());
        // The only conflict left concerns the job: its Status, at Information severity, with the
        // choices start and stop.
        var conflict = Assert.Single(preview.Items.SelectMany(x => x.Conflicts));
        Assert.Equal((jobId, "Status", EntityConflictSeverity.Information), (conflict.EntityId, conflict.Field, conflict.Severity));
        Assert.Equal(new[] { "start", "stop" }, ((EntityConflictChoiceResolution)conflict.Resolution).Choices.Select(x => x.Value));

        // The job id is now given, and its Status conflict is answered with start.
        var result = await System.ImportAsync(backup, Request([resource.Id], [dashboardId], [pipeline.Id, feed.Id], [jobId],
            Resolve(jobId, "Status", "start")), default);
        // The issue messages are joined into the failure text so that a failed import shows why.
        Assert.True(result.Succeeded, string.Join("; ", result.Issues?.Select(x => x.Message) ?? []));

        var restored = await System.ExportAsync(Request([resource.Id], [dashboardId], [pipeline.Id, feed.Id]), default);
        Assert.Equal("backup db", Assert.Single(restored.Resources).Name);
        Assert.Equal((feed.Id, 2, "backup board"), (restored.Dashboards[0].PipelineId, restored.Dashboards[0].Widgets.Count, restored.Dashboards[0].Name));
        var flowBack = restored.Pipelines.Single(x => x.Id == pipeline.Id);
        // The Resource setting holds the resource id as a string, so it is compared without regard
        // to case.
        Assert.Equal(resource.Id.ToString(), flowBack.Operators.Single(x => x.Kind == "db/sql/query").Configuration["Resource"], ignoreCase: true);

        // "start" ran the restored pipeline again as a new job.
        var supervisor = cluster.Grains.GetGrain<IPipelineSupervisorGrain>(Guid.Empty);
        // UntilAsync polls until the supervisor lists an active job of the feed pipeline whose id
        // differs from the old job's.
        Assert.True(await HostRuns.UntilAsync(async () =>
            (await supervisor.GetActiveJobsAsync(default)).Any(x => x.PipelineId == feed.Id && x.Id != jobId)));
    }

    [Fact]
    public async Task Import_OfStoredEntities_ReportsConflicts_ThenCreatesOrReplacesAsResolved()
    {
        cluster.SignIn();
        // A fresh Guid as the start target keeps this pipeline from referring to any stored
        // pipeline.
        var (resource, dashboardId, pipeline) = await CreateEntitiesAsync("conflict", Guid.NewGuid());
        var request = Request([resource.Id], [dashboardId], [pipeline.Id]);
        var backup = await System.ExportAsync(request, default);
        var dashboards = cluster.Grains.GetGrain<IDashboardStoreGrain>(Guid.Empty);
        // The dashboard count is taken before the imports to prove below that a refused import
        // stores nothing.
        var count = (await dashboards.GetAllAsync()).Items.Count;

        // Same ids and names as what is stored: duplicate names are errors, so nothing is imported.
        var refused = await System.ImportAsync(backup, request, default);
        Assert.False(refused.Succeeded);
        Assert.Contains(refused.Issues, x => x.Severity == ImportIssueSeverity.Error && x.Message.StartsWith("Import(s) failed due to one or more unresolved conflicts."));
        var conflicts = refused.Schema.Items.Single(x => x.Id == dashboardId).Conflicts;
        // The name clash is an Error, and its text resolution offers the current name; the same-id
        // clash is only a Warning, with create and replace as choices.
        var name = Assert.Single(conflicts, x => x.Severity == EntityConflictSeverity.Error);
        Assert.Equal(("Name", "A dashboard with the name <conflict board> already exists."), (name.Field, name.Message));
        Assert.Equal("conflict board", ((EntityConflictTextResolution)name.Resolution).Text);
        var id = Assert.Single(conflicts, x => x.Severity == EntityConflictSeverity.Warning);
        Assert.Equal(("Id", "A dashboard with the same ID already exists."), (id.Field, id.Message));
        Assert.Equal(new[] { "create", "replace" }, ((EntityConflictChoiceResolution)id.Resolution).Choices.Select(x => x.Value));
        Assert.Contains(refused.Schema.Items, x => x.Id == pipeline.Id && x.Conflicts.Any(c => c.Message == "A pipeline with the name <conflict flow> already exists."));
        // The count is unchanged, so a refused import leaves the store as it was.
        Assert.Equal(count, (await dashboards.GetAllAsync()).Items.Count);

        // "create" under a new name: new ids, and the new pipeline refers to the new resource and dashboard.
        var created = await System.ImportAsync(backup, Request([resource.Id], [dashboardId], [pipeline.Id], null,
            Resolve(resource.Id, "Id", "create"), Resolve(resource.Id, "Name", "conflict db 2"),
            Resolve(dashboardId, "Id", "create"), Resolve(dashboardId, "Name", "conflict board 2"),
            Resolve(pipeline.Id, "Id", "create"), Resolve(pipeline.Id, "Name", "conflict flow 2")), default);
        Assert.True(created.Succeeded, string.Join("; ", created.Issues?.Select(x => x.Message) ?? []));
        var newResource = (await cluster.Grains.GetGrain<IResourceStoreGrain>(Guid.Empty).GetAllAsync()).Items.Single(x => x.Name == "conflict db 2").Id;
        var newDashboard = (await dashboards.GetAllAsync()).Items.Single(x => x.Name == "conflict board 2").Id;
        // The new entities are found by name, which is unique since duplicate names are refused.
        var newPipeline = (await cluster.Grains.GetGrain<IPipelineStoreGrain>(Guid.Empty).GetAllAsync()).Value.Items.Single(x => x.Name == "conflict flow 2").Id;
        Assert.DoesNotContain(newPipeline, new[] { pipeline.Id });
        var copy = (await cluster.Grains.GetGrain<IPipelineGrain>(newPipeline).GetAsync()).Value;
        // The copied pipeline's Resource and DashboardId settings are rewritten to the new
        // resource and dashboard ids.
        Assert.Equal(newResource.ToString(), copy.Operators.Single(x => x.Kind == "db/sql/query").Configuration["Resource"], ignoreCase: true);
        Assert.Equal(newDashboard.ToString(), copy.Operators.Single(x => x.Kind == "std/dashboard/output").Configuration["DashboardId"], ignoreCase: true);
        // The operators of the copy get new ids too, and the original pipeline is still stored
        // under its own id.
        Assert.DoesNotContain(copy.Operators, x => pipeline.Operators.Any(o => o.Id == x.Id));
        Assert.Equal(pipeline.Id, (await cluster.Grains.GetGrain<IPipelineGrain>(pipeline.Id).GetAsync()).Value.Id);

        // "replace" keeps the id and overwrites what is stored.
        var replaced = await System.ImportAsync(backup, Request([], [dashboardId], [], null,
            Resolve(dashboardId, "Id", "replace"), Resolve(dashboardId, "Name", "conflict board replaced")), default);
        Assert.True(replaced.Succeeded, string.Join("; ", replaced.Issues?.Select(x => x.Message) ?? []));
        // Both the store's list and the dashboard grain itself report the replaced name.
        Assert.Equal("conflict board replaced", (await dashboards.GetAllAsync()).Items.Single(x => x.Id == dashboardId).Name);
        Assert.Equal("conflict board replaced", (await cluster.Grains.GetGrain<IDashboardGrain>(dashboardId).GetAsync(default)).Value.Name);
    }

    /// <summary>
    /// Value equality of this record lets the expected references be compared as pairs of id and
    /// kind.
    /// </summary>
    private sealed record SchemaReferenceView(Guid Id, string Kind);
}
