/*
 * Turns dashboards into schema items, flags conflicts against the dashboards already stored,
 * applies the chosen resolutions and imports the result. Conflict detection reads the repository
 * index once and marks items whose id or name already exists. Resolution edits each entity in
 * place and records an import strategy on the context. ImportAsync then writes each dashboard
 * according to the strategy paired with it: an update through the dashboard grain for Replace, or
 * an add through the repository for Create.
 */
using System.Collections.Immutable;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Backup;
using Pritador.Fusion.Infrastructure.Domain.Dashboards;
using Pritador.Fusion.Infrastructure.Domain.Schema;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Service.Persistence;
using Microsoft.Extensions.Logging;
using Orleans.Concurrency;
using Orleans.Runtime;

namespace Pritador.Fusion.Service.Services.Backup.Resolvers;

public class DashboardBackupResolver(IDashboardRepository dashboardRepository, TimeProvider timeProvider) : BackupResolver<Dashboard>
{
    public override string SchemaTypeId => "dashboard";

    /// <summary>
    /// Adds the dashboard and then updates it with the same entity; the strategy argument is not
    /// read.
    /// </summary>
    private async Task CreateNew(Dashboard entity, ImportConflictStrategy strategy, CancellationToken cancellationToken)
    {
        await dashboardRepository.AddAsync(entity, cancellationToken);
        await dashboardRepository.UpdateAsync(entity, cancellationToken);
    }

    public override Task ImportAsync(BackupRestoreContext ctx, IEnumerable<(Dashboard entity, ImportConflictStrategy strategy)> entities, CancellationToken cancellationToken)
    {
        // Timestamps cleared to DateTime.MinValue are set to the current UTC time before any
        // import task is built, so dashboards are not written with empty dates.
        FixTimestamps(entities.Select(x => x.entity), timeProvider.GetUtcNow().UtcDateTime);

        // currently we only support replacing and creating
        var imports = entities.Select(async (x) =>
        {
            var (entity, strategy) = x;
            switch (strategy)
            {
                case ImportConflictStrategy.Replace:
                    // Note: we assume here that if somehow the dashboard was missing, it will be created.
                    await ctx.ClusterClient.GetGrain<IDashboardGrain>(entity.Id).UpdateAsync(entity.AsImmutable());
                    break;
                case ImportConflictStrategy.Create:
                    await CreateNew(entity, strategy, cancellationToken);
                    break;
                default:
                    // any other strategy is not supported
                    throw new NotImplementedException();
            }
        });

        // Task.WhenAll enumerates the lazy Select, starting every import at once; an unsupported
        // strategy faults its task with NotImplementedException instead of throwing here.
        return Task.WhenAll(imports);
    }

    public override SchemaItem ExtractSchema(BackupContext ctx, Dashboard entity)
    {
        return new SchemaItem
        {
            EntityType = SchemaTypeId,
            Id = entity.Id,
            Name = entity.Name,
            Kind = string.Empty,
            Description = entity.Description,
            DateCreated = entity.DateCreated,
            DateLastModified= entity.DateLastModified,
        };
    }

    public override async Task DetectConflictsAsync(BackupContext ctx, IEnumerable<(Dashboard entity, SchemaItem schema)> entities, CancellationToken cancellationToken)
    {
        // Existing ids and names are collected once into hash sets, so each incoming dashboard is
        // checked by lookup. Names are compared with default string equality, which is
        // case-sensitive.
        var index = await dashboardRepository.GetAllAsync(cancellationToken);
        var existingIds = index.Items.Select(x => x.Id).ToImmutableHashSet();
        var existingNames = index.Items.Select(x => x.Name).ToImmutableHashSet();

        foreach (var (entity, item) in entities)
        {
            // An id clash only becomes a conflict while no import strategy has been set for the
            // entity.
            DetectDuplicateIds(ctx, existingIds, entity, item);
            DetectDuplicateName(ctx, existingNames, entity, item);
        }
    }

    public override Task ResolveConflictsAsync(BackupContext ctx, IEnumerable<(Dashboard entity, EntityConflictResolution strategy)> entities, CancellationToken cancellationToken)
    {
        foreach (var (entity, resolution) in entities)
        {
            // Each resolution targets one field; Name and Description take the given value as is,
            // and any other field is ignored.
            switch (resolution.Field)
            {
                case nameof(entity.Name):
                    entity.Name = resolution.Value;
                    continue;
                case nameof(entity.Description):
                    entity.Description = resolution.Value;
                    continue;
                // The value "create" gives the dashboard and every widget fresh ids from the
                // context and stamps them with the context timestamp. Layout ids go through
                // FindOrCreateNewId rather than CreateId.
                case nameof(entity.Id) when resolution.Value.Equals("create"):
                    entity.Id = ctx.CreateId(entity.Id);
                    entity.DateCreated = ctx.Timestamp;
                    entity.DateLastModified = ctx.Timestamp;
                    foreach (var widget in entity.Widgets)
                    {
                        widget.Id = ctx.CreateId(widget.Id);
                        widget.DateCreated = ctx.Timestamp;
                        foreach (var layout in widget.Layouts)
                        {
                            layout.Id = ctx.FindOrCreateNewId(layout.Id);
                        }
                    }
                    ctx.SetImportStrategy(entity, ImportConflictStrategy.Create);
                    continue;
                // Any other Id value leaves the switch, and only "replace" then sets a strategy;
                // other values leave the entity unchanged.
                case nameof(entity.Id):
                    break;
                default:
                    // no conflict resolution needed
                    continue;
            }

            // string.Equals is ordinal and case-sensitive, so "Replace" would not match.
            if (resolution.Value.Equals("replace"))
            {
                entity.DateLastModified = ctx.Timestamp;
                ctx.SetImportStrategy(entity, ImportConflictStrategy.Replace);
            }
        }

        return Task.CompletedTask;
    }
}
