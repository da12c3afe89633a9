using System.Collections.Immutable;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Backup;
using Pritador.Fusion.Infrastructure.Domain.Schema;

namespace Pritador.Fusion.Service.Services.Backup.Resolvers;

/// <summary>
/// Base for per-type resolvers: schema extraction, conflict detection and resolution, and import of
/// one entity type.
/// </summary>
public abstract class BackupResolver<T> : IBackupResolver<T>
{
    public abstract SchemaItem ExtractSchema(BackupContext ctx, T entity);

    public abstract Task DetectConflictsAsync(BackupContext ctx, IEnumerable<(T entity, SchemaItem schema)> entities, CancellationToken cancellationToken);

    /// <summary>
    /// With the provided conflict resolution options, resolves the represented entity
    /// </summary>
    public abstract Task ResolveConflictsAsync(BackupContext ctx, IEnumerable<(T entity, EntityConflictResolution strategy)> entities, CancellationToken cancellationToken);

    public abstract string SchemaTypeId { get; }

    /// <summary>
    /// Imports the backup data to the system.
    /// </summary>
    public abstract Task ImportAsync(BackupRestoreContext ctx, IEnumerable<(T entity, ImportConflictStrategy strategy)> entities, CancellationToken cancellationToken);

    /// <summary>
    /// Flags the item when its name is already taken by an existing entity; the entity parameter is
    /// not used.
    /// </summary>
    protected void DetectDuplicateName(BackupContext ctx, ISet<string> names, Entity entity, SchemaItem item)
    {
        if (names.Contains(item.Name))
        {
            ctx.Conflict(item, conflict => conflict.HasDuplicateName(SchemaTypeId, item.Name));
        }
    }

    /// <summary>
    /// A duplicate id only counts as a conflict while no import strategy has been set; once Create
    /// or Replace is chosen it is no longer reported.
    /// </summary>
    protected void DetectDuplicateIds(BackupContext ctx, ISet<Guid> ids, Entity entity, SchemaItem item)
    {
        if (ids.Contains(entity.Id) && ctx.GetImportStrategy(entity) == default(ImportConflictStrategy))
        {
            // no strategy chosen yet, so the entity would be imported with the id of an existing one
            ctx.Conflict(item, conflict => conflict.HasDuplicateIds(SchemaTypeId));
        }
    }

    /// <summary>
    /// Fills timestamps cleared before export with the given time, and keeps DateLastModified from
    /// being earlier than DateCreated.
    /// </summary>
    protected void FixTimestamps(IEnumerable<Entity> entities, DateTime now)
    {
        DateTime FixTimestamp(DateTime timestamp, DateTime defaultTimestamp)
        {
            if (timestamp == DateTime.MinValue)
            {
                // timestamp was cleared before export, as it is not consistent toward the new system it was
                // imported to
                timestamp = defaultTimestamp;
            }

            return timestamp;
        }

        foreach (var entity in entities)
        {
            entity.DateCreated = FixTimestamp(entity.DateCreated, now);
            entity.DateLastModified = FixTimestamp(entity.DateLastModified, now);

            // A cleared creation date set to now can land after an older kept modification date;
            // the modification date is then raised to match.
            if (entity.DateLastModified < entity.DateCreated)
            {
                entity.DateLastModified = entity.DateCreated;
            }
        }
    }
}
