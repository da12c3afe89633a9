/*
 * Handles one entity type T during backup and restore. ExtractSchema builds a SchemaItem for each
 * entity, and DetectConflictsAsync takes entity and schema pairs. ResolveConflictsAsync applies a
 * resolution to each entity. ImportAsync, under a BackupRestoreContext, imports entities that each
 * carry their own conflict strategy.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Pritador.Fusion.Infrastructure.Domain.Backup;
using Pritador.Fusion.Infrastructure.Domain.Schema;

namespace Pritador.Fusion.Service.Services.Backup.Resolvers;

public interface IBackupResolver<T>
{
    SchemaItem ExtractSchema(BackupContext ctx, T entity);

    Task DetectConflictsAsync(BackupContext ctx,
        IEnumerable<(T entity, SchemaItem schema)> entities,
        CancellationToken cancellationToken);

    Task ResolveConflictsAsync(BackupContext ctx,
        IEnumerable<(T entity, EntityConflictResolution strategy)> entities,
        CancellationToken cancellationToken);

    Task ImportAsync(BackupRestoreContext ctx,
        IEnumerable<(T entity, ImportConflictStrategy strategy)> entities,
        CancellationToken cancellationToken);
}
