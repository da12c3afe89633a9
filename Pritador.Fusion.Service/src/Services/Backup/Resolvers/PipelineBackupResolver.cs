/*
 * Backs up and restores pipeline topologies. ExtractSchema turns a pipeline into a SchemaItem that
 * lists the references found in its operators' configuration. DetectConflictsAsync compares
 * imported pipelines with the stored ones by id and name. ResolveConflictsAsync applies the user's
 * answer to each conflict: a rename, a copy with fresh ids, or a replacement of the stored
 * pipeline. ImportAsync then writes each pipeline according to its strategy, and the BackupContext
 * carries schemas, id mapping calls and chosen strategies between these steps.
 */
using System.Collections.Immutable;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Backup;
using Pritador.Fusion.Infrastructure.Domain.Pipelines;
using Pritador.Fusion.Infrastructure.Domain.Schema;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Service.Persistence;
using Pritador.Schema;
using Pritador.Schema.Configuration;
using Microsoft.Extensions.Configuration;

#nullable disable

namespace Pritador.Fusion.Service.Services.Backup.Resolvers;

public class PipelineBackupResolver : BackupResolver<PipelineTopology>
{
    /// <summary>
    /// Read to learn the stored pipelines during conflict detection, and used to add pipelines
    /// imported with the Create strategy.
    /// </summary>
    private readonly IPipelineRepository _pipelineRepository;
    /// <summary>
    /// Supplies the current UTC time that ImportAsync passes to FixTimestamps.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public PipelineBackupResolver(
        IPipelineRepository pipelineRepository,
        TimeProvider timeProvider)
    {
        _pipelineRepository = pipelineRepository;
        _timeProvider = timeProvider;
    }

    public override string SchemaTypeId => "pipeline";

    public override SchemaItem ExtractSchema(
        BackupContext ctx, PipelineTopology entity)
    {
        // A pipeline with no description metadata reuses its name as description, so both are null
        // when neither key exists.
        var name = entity.FindMetadataValue("name");
        var description = entity.FindMetadataValue("description") ?? name;
        var entry = new SchemaItem
        {
            Id = entity.Id,
            EntityType = SchemaTypeId,
            Kind = string.Empty,
            Name = name,
            Description = description,
            DateCreated = entity.DateCreated,
            DateLastModified = entity.DateLastModified,
            References = new List<SchemaReference>(),
        };

        // Operators whose Kind has no known schema are skipped without error, so the item can end
        // with an empty References list.
        foreach (var op in entity.Operators)
        {
            var kindSchema = ctx.FindSchemaByKind(op.Kind);
            if (kindSchema != null)
            {
                var value = op.Configuration.ToDictionary(
                    kv => kv.Key, kv => kv.Value);

                var refs = ctx.GetReferences(kindSchema, value);
                foreach (var item in refs)
                {
                    entry.References.Add(item);
                }
            }
        }

        return entry;
    }

    public override async Task DetectConflictsAsync(
        BackupContext ctx,
        IEnumerable<(PipelineTopology, SchemaItem)> entities,
        CancellationToken cancellationToken)
    {
        // Stored pipelines are loaded once and reduced to sets of ids and names, so each imported
        // entity is checked by set lookup.
        PipelineIndex pipelines =
            await _pipelineRepository.GetAllAsync(CancellationToken.None);

        ImmutableHashSet<Guid> existingIds =
            pipelines.Items.Select(x => x.Id).ToImmutableHashSet();

        ImmutableHashSet<string> existingNames =
            pipelines.Items.Select(x => x.Name).ToImmutableHashSet();

        foreach (var (entity, item) in entities)
        {
            DetectDuplicateIds(ctx, existingIds, entity, item);
            DetectDuplicateName(ctx, existingNames, entity, item);
        }
    }

    public override Task ResolveConflictsAsync(
        BackupContext ctx,
        IEnumerable<(PipelineTopology, EntityConflictResolution)> entities,
        CancellationToken cancellationToken)
    {
        // Rewrites operator configuration fields whose schema carries a hint attribute: a value
        // that parses as a Guid is replaced by ctx.FindNewId of it, and a value that does not
        // parse becomes an empty string.
        void UpdateResourceIds(PipelineTopology.Operator op)
        {
            Pritador.Schema.Schema schema = ctx.FindSchemaByKind(op.Kind);
            if (schema is null)
                return;

            var kvs =
                new ConfigurationBuilder()
                    .AddInMemoryCollection(op.Configuration)
                    .Build()
                    .MatchSchema(schema, f => f.HasAttribute("hint", StringComparison.InvariantCultureIgnoreCase), ctx.SchemaAssembly);

            foreach (var (sfield, id, value) in kvs)
            {
                // Only keys already present in the configuration are overwritten, so matching
                // never adds keys.
                if (op.Configuration.ContainsKey(id))
                {
                    op.Configuration[id] = Guid.TryParse(value, out Guid lid)
                        ? ctx.FindNewId(lid).ToString()
                        : string.Empty;
                }
            }
        }

        foreach ((PipelineTopology entity, EntityConflictResolution value) in entities)
        {
            switch (value.Field)
            {
                case nameof(PipelineTopology.Name):
                    // The new name is written only when the pipeline already has name metadata;
                    // otherwise this resolution changes nothing.
                    if (!entity.Metadata.ContainsKey("name"))
                        break;

                    entity.Metadata["name"] = value.Value;
                    break;

                // Creating a copy gives the pipeline, every operator and every pipe a new id and
                // resets the dates, including clearing the last execution.
                case nameof(PipelineTopology.Id) when value.Value == "create":
                    entity.Id = ctx.CreateId(entity.Id);
                    entity.DateCreated = ctx.Timestamp;
                    entity.DateLastModified = ctx.Timestamp;
                    entity.DateLastExecuted = null;
                    // All operators get new ids in this loop before any configuration is rewritten
                    // or any pipe is remapped, so every operator's CreateId call has already
                    // happened when FindNewId is asked for pipe endpoints.
                    foreach (PipelineTopology.Operator op in entity.Operators)
                    {
                        op.Id = ctx.CreateId(op.Id);
                    }

                    foreach (PipelineTopology.Operator op in entity.Operators)
                    {
                        UpdateResourceIds(op);
                    }

                    foreach (PipelineTopology.Pipe pipe in entity.Pipes)
                    {
                        pipe.Id = ctx.CreateId(pipe.Id);
                        pipe.SourceId = ctx.FindNewId(pipe.SourceId);
                        pipe.SinkId = ctx.FindNewId(pipe.SinkId);
                    }

                    ctx.SetImportStrategy(entity, ImportConflictStrategy.Create);
                    break;


                // Replace keeps the existing id so the import overwrites the stored pipeline; only
                // the modification date changes.
                case nameof(PipelineTopology.Id) when value.Value == "replace":
                    entity.DateLastModified = ctx.Timestamp;
                    ctx.SetImportStrategy(entity, ImportConflictStrategy.Replace);
                    break;
            }

            // Runs after every resolution, including a rename or an unmatched value, so the entry
            // point always passes through FindNewId.
            entity.EntryPointId = ctx.FindNewId(entity.EntryPointId);
        }

        return Task.CompletedTask;
    }

    public override Task ImportAsync(
        BackupRestoreContext ctx,
        IEnumerable<(PipelineTopology, ImportConflictStrategy)> entities,
        CancellationToken cancellationToken)
    {
        FixTimestamps(
            entities.Select(x => x.Item1),
            _timeProvider.GetUtcNow().UtcDateTime);

        async Task Process(PipelineTopology entity, ImportConflictStrategy strategy)
        {
            switch (strategy)
            {
                // Running jobs for the pipeline are cancelled through the supervisor grain, keyed
                // by Guid.Empty, before the pipeline grain receives the new topology.
                case ImportConflictStrategy.Replace:
                    // Ensure the flow is stopped
                    await ctx.ClusterClient
                        .GetGrain<IPipelineSupervisorGrain>(Guid.Empty, null)
                        .CancelAllJobsAsync(entity.Id);

                    await ctx.ClusterClient
                        .GetGrain<IPipelineGrain>(entity.Id)
                        .UpdateAsync(entity, CancellationToken.None);
                    break;

                case ImportConflictStrategy.Create:
                    await _pipelineRepository.AddAsync(entity, cancellationToken);
                    break;

                // Any strategy other than Replace or Create throws ArgumentOutOfRangeException and
                // faults the returned task.
                default:
                    throw new ArgumentOutOfRangeException(nameof(strategy), strategy, null);
            }
        }

        // All pipelines are processed concurrently; the task completes when every write finishes
        // and faults if any throws.
        return Task.WhenAll(entities.Select(x => Process(x.Item1, x.Item2)));
    }
}
