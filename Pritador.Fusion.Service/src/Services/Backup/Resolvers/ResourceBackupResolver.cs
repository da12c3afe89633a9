/*
 * Backs up and restores resources. ExtractSchema records the references in a resource's
 * configuration using the schema for its kind. DetectConflictsAsync flags imported resources whose
 * id or name already exists. ResolveConflictsAsync applies the user's answer by renaming, marking
 * for replace, or creating a copy with a new id and remapped references. ImportAsync then adds or
 * updates each resource as its strategy says, while the BackupContext carries schemas, id mapping
 * calls and strategies between these steps.
 */
using System.Collections.Immutable;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Backup;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Domain.Schema;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Service.Persistence;
using Pritador.Schema;
using Pritador.Schema.Configuration;
using Microsoft.Extensions.Configuration;
using Orleans.Concurrency;

namespace Pritador.Fusion.Service.Services.Backup.Resolvers;

public class ResourceBackupResolver : BackupResolver<Resource>
{
    /// <summary>
    /// Provides the stored resources for conflict detection and adds resources imported with
    /// Create.
    /// </summary>
    private readonly IResourceRepository _resourceRepository;
    /// <summary>
    /// Gives the UTC time passed to FixTimestamps on import.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public ResourceBackupResolver(
        IResourceRepository resourceRepository,
        TimeProvider timeProvider)
    {
        _resourceRepository = resourceRepository;
        _timeProvider = timeProvider;
    }

    public override string SchemaTypeId => "resource";

    public override SchemaItem ExtractSchema(
        BackupContext ctx,
        Resource entity)
    {
        // Description has no separate source and is set to the name; Kind selects the schema used
        // below.
        var entry = new SchemaItem
        {
            EntityType = SchemaTypeId,
            Id = entity.Id,
            Name = entity.Name,
            Description = entity.Name,
            Kind = entity.Kind,
            References = new List<SchemaReference>(),
            DateCreated = entity.DateCreated,
            DateLastModified = entity.DateLastModified
        };

        var schema = ctx.FindSchemaByKind(entry.Kind);

        // Without a schema for the kind, the item keeps an empty References list.
        if (schema is not null)
        {
            var dic = entity.Configuration.ToDictionary(
                kv => kv.Key, kv => kv.Value);

            var refs = ctx.GetReferences(schema, dic);
            foreach (var item in refs)
            {
                entry.References.Add(item);
            }
        }

        return entry;
    }

    public override async Task DetectConflictsAsync(
        BackupContext ctx,
        IEnumerable<(Resource, SchemaItem)> entities,
        CancellationToken cancellationToken)
    {
        // Every stored resource is loaded once and reduced to id and name sets; the caller's token
        // is passed, so cancellation can stop this read.
        ResourceIndex resources =
            await _resourceRepository.GetAllAsync(cancellationToken);

        ImmutableHashSet<Guid> existingIds =
            resources
                .Items
                .Select(x => x.Id)
                .ToImmutableHashSet();

        ImmutableHashSet<string> existingNames =
            resources
                .Items
                .Select(x => x.Name)
                .ToImmutableHashSet();

        foreach (var (entity, item) in entities)
        {
            DetectDuplicateIds(ctx, existingIds, entity, item);
            DetectDuplicateName(ctx, existingNames, entity, item);
        }
    }

    public override Task ResolveConflictsAsync(
        BackupContext ctx,
        IEnumerable<(Resource, EntityConflictResolution)> entities,
        CancellationToken cancellationToken)
    {
        // Rewrites configuration fields whose schema carries a hint attribute: a Guid value
        // becomes ctx.FindNewId of it, a non-Guid value becomes an empty string, and matched keys
        // missing from the dictionary are not added.
        void UpdateResourceIds(Resource entity)
        {
            Pritador.Schema.Schema schema = ctx.FindSchemaByKind(entity.Kind);

            if (schema is null)
                return;

            var entry = new ConfigurationBuilder()
                .AddInMemoryCollection(entity.Configuration)
                .Build();

            foreach (var (sfield, field,value) in entry.MatchSchema(schema,
                         x => x.HasAttribute("hint", StringComparison.InvariantCultureIgnoreCase),
                         ctx.SchemaAssembly))
            {
                if (entity.Configuration.ContainsKey(field))
                {
                    entity.Configuration[field] = Guid.TryParse(value, out Guid id)
                        ? ctx.FindNewId(id).ToString()
                        : string.Empty;
                }

            }
        }

        foreach (var (entity, value) in entities)
        {
            switch (value.Field)
            {
                // A name resolution replaces the name unconditionally and leaves the import
                // strategy as it was.
                case nameof(Resource.Name):
                    entity.Name = value.Value;
                    break;

                // Values other than "replace" or "create" leave the entity unchanged; the
                // comparison is ordinal and case-sensitive, so "Create" matches neither.
                case nameof(Resource.Id):
                    if (value.Value.Equals("replace"))
                    {
                        entity.DateLastModified = ctx.Timestamp;
                        ctx.SetImportStrategy(entity, ImportConflictStrategy.Replace);
                    }
                    else if (value.Value.Equals("create"))
                    {
                        // Create gives the resource a new id and fresh dates, then remaps ids
                        // inside its configuration; Replace above keeps the id so the stored
                        // resource is overwritten.
                        entity.Id = ctx.CreateId(entity.Id);
                        entity.DateLastModified = ctx.Timestamp;
                        entity.DateCreated = ctx.Timestamp;
                        ctx.SetImportStrategy(entity, ImportConflictStrategy.Create);

                        UpdateResourceIds(entity);
                    }
                    break;
            }
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public override Task ImportAsync(
        BackupRestoreContext ctx,
        IEnumerable<(Resource, ImportConflictStrategy)> entities,
        CancellationToken cancellationToken)
    {
        // Timestamps are fixed for all resources before any write starts.
        FixTimestamps(
            entities.Select(x => x.Item1),
            _timeProvider.GetUtcNow().UtcDateTime);

        async Task Process(Resource entity, ImportConflictStrategy strategy)
        {
            switch (strategy)
            {
                case ImportConflictStrategy.Create:
                    await _resourceRepository.AddAsync(entity, cancellationToken);
                    break;

                case ImportConflictStrategy.Replace:
                    // The resource goes to its grain wrapped by AsImmutable, which tells Orleans
                    // not to copy the value when passing it.
                    await ctx.ClusterClient
                        .GetGrain<IResourceGrain>(entity.Id)
                        .UpdateAsync(entity.AsImmutable(), CancellationToken.None);
                    break;

                // Strategies other than Create and Replace throw ArgumentOutOfRangeException and
                // fault the returned task.
                default:
                    throw new ArgumentOutOfRangeException(nameof(strategy), strategy, null);
            }
        }

        // Resources are written concurrently; the task completes when all finish and faults if any
        // write throws.
        return Task.WhenAll(entities.Select(x => Process(x.Item1, x.Item2)));
    }
}
