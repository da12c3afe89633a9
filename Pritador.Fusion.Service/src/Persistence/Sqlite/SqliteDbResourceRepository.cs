/*
 * Stores resources in SQLite across two tables: one row per resource in resources, and its
 * key/value configuration in resource_configurations, linked by resource_id. Each implemented
 * operation passes a delegate to the base class's ExecuteAsync with Serializable isolation, and
 * the delegate issues its commands through the supplied DbContext. Reads build objects from column
 * positions, so each select list and its reader indexes must change together. Writes share two
 * helpers: Add inserts the resources row, and Update replaces the name and the whole configuration
 * set, so adding a resource is an insert followed by an update.
 */
namespace Pritador.Fusion.Service.Persistence.Sqlite;

using Pritador.Fusion.Infrastructure.Database;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Service.Persistence.Database;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

public class SqliteDbResourceRepository : DbRepositoryBase, IResourceRepository
{
    /// <summary>
    /// Hands the factory's connection to the base class, which runs every command issued here.
    /// </summary>
    public SqliteDbResourceRepository(SqliteDbConnectionFactory connectionFactory)
        : base(connectionFactory.Connection)
    {
    }
    
    public async Task<ResourceIndex> GetAllAsync(CancellationToken cancellationToken = default)
    {
        // Rows come back ordered by name; here column 1 is name and column 2 is kind, the reverse
        // of the order in GetAsync.
        return new ResourceIndex(await ExecuteAsync(ctx => ctx
            .Command(@"select id, name, kind, version, date_created, date_last_modified
from resources
order by name")
            .Query(reader => new ResourceItem()
            {
                Id = reader.GetGuid(0),
                Name = reader.GetString(1),
                Kind = reader.GetString(2),
                Version = reader.GetInt32(3),
                DateCreated = reader.GetDateTime(4),
                DateLastModified = reader.GetDateTime(5)
            }), IsolationLevel.Serializable, cancellationToken));
    }

    public Task<Resource?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Sends two statements in one command: the first result set holds at most one resource
        // row, and the second holds that resource's configuration pairs.
        return ExecuteAsync(ctx => ctx
            .Command(@"select id, kind, name, version, date_created, date_last_modified
from resources
where id = @id limit 1;

select key, value from resource_configurations
where resource_id = @id;")
            .Parameter("@id", id, DbType.String)
            .ExecuteReader(reader =>
            {
                // No row: the resource does not exist, which the grain reports as not found.
                if (!reader.Read())
                {
                    return null;
                }

                var itemId = reader.GetGuid(0);
                var itemKind = reader.GetString(1);

                // Name is read from column 2 because this select lists kind before name.
                var item = new Resource(itemId, reader.GetString(2), itemKind, reader.GetInt32(3),
                    reader.GetDateTime(4), reader.GetDateTime(5),
                    new Dictionary<string, string>());

                // Moves to the configuration result set, which is only reached once a resource row
                // has been found.
                reader.NextResult();

                while (reader.Read())
                {
                    // TryAdd keeps the first value if a key appears twice, rather than throwing.
                    item.Configuration.TryAdd(reader.GetString(0), reader.GetString(1));
                }

                return item;
            }), IsolationLevel.Serializable, cancellationToken);
    }

    public Task<IEnumerable<Resource>> GetAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException();
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await ExecuteAsync(ctx =>
        {
            // Configuration rows are removed before the resource row so none are left pointing at
            // a deleted id; matching zero rows is allowed here.
            ctx
                .Command(@"delete from resource_configurations where resource_id = @id")
                .Parameter("@id", id, DbType.String)
                .ExecuteNonQuery();

            // Throws when no resource has this id, so deleting an unknown id fails instead of
            // appearing to succeed.
            ctx
                .Command(@"delete from resources where id = @id")
                .Parameter("@id", id, DbType.String)
                .ExecuteNonQuery(throwIfNoRowsAffected: true);

            return true;
        }, IsolationLevel.Serializable, cancellationToken);
    }

    public async Task UpdateAsync(Resource resource, CancellationToken cancellationToken = default)
    {
        await ExecuteAsync(ctx => { Update(ctx, resource); return true; }, IsolationLevel.Serializable, cancellationToken);
    }

    public Task<Guid> CopyAsync(Guid id, CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException();
    }

    public Task AddAsync(Resource resource, CancellationToken cancellationToken = default)
    {
        return ExecuteAsync(ctx =>
        {
            // Add must run first, because Update's name update requires the row to exist and
            // throws otherwise.
            Add(ctx, resource);
            Update(ctx, resource);
            return true;
        }, IsolationLevel.Serializable, cancellationToken);
    }

    private static void Add(DbContext ctx, Resource resource)
    {
        ctx.Command(@"insert into resources (id, kind, name, version, date_created, date_last_modified)
values (@id, @kind, @name, @version, @dateCreated, @dateLastModified)")
            .Parameter("@id", resource.Id, DbType.String)
            .Parameter("@kind", resource.Kind, DbType.String)
            .Parameter("@name", resource.Name, DbType.String)
            .Parameter("@version", resource.Version, DbType.String)
            .Parameter("@dateCreated", resource.DateCreated, DbType.String)
            .Parameter("@dateLastModified", resource.DateLastModified, DbType.String)
            .ExecuteNonQuery(throwIfNoRowsAffected: true);
    }
    
    /// <summary>
    /// Replaces the configuration wholesale, so an empty dictionary leaves the resource with no
    /// configuration rows; only name is written back, while kind, version and dates keep their
    /// stored values.
    /// </summary>
    private static void Update(DbContext ctx, Resource resource)
    {
        ctx.Command(@"delete from resource_configurations where resource_id = @id")
            .Parameter("@id", resource.Id, DbType.String)
            .ExecuteNonQuery();

        ctx.Command(@"update resources set name = @name where id = @id")
            .Parameter("@id", resource.Id, DbType.String)
            .Parameter("@name", resource.Name, DbType.String)
            .ExecuteNonQuery(throwIfNoRowsAffected: true);

        // Issues one insert per pair, and each insert is required to affect a row.
        foreach (var pair in resource.Configuration)
        {
            ctx.Command(@"insert into resource_configurations (resource_id, key, value)
values (@id, @key, @value)")
                .Parameter("@id", resource.Id, DbType.String)
                .Parameter("@key", pair.Key, DbType.String)
                .Parameter("@value", pair.Value, DbType.String)
                .ExecuteNonQuery(throwIfNoRowsAffected: true);
        }
    }
}
