/*
 * Stores tags in a tags table with id and name columns. Each method builds one parameterized SQL
 * command in the base class's ExecuteAsync context and runs it at Serializable isolation with the
 * caller's cancellation token. Reads map each row to a Tag from column 0 as a Guid and column 1 as
 * a string. Writes pass throwIfNoRowsAffected set to true.
 */
using System.Data;
using Pritador.Fusion.Infrastructure.Database;
using Pritador.Fusion.Infrastructure.Domain.Dashboards;
using Pritador.Fusion.Service.Persistence.Database;

namespace Pritador.Fusion.Service.Persistence.Sqlite
{
    public partial class SqliteDbTagRepository : DbRepositoryBase, ITagRepository
    {
        public SqliteDbTagRepository(SqliteDbConnectionFactory connectionFactory)
            : base(connectionFactory.Connection)
        {
        }

        public Task AddAsync(Tag tag, CancellationToken cancellationToken = default)
        {
            // Both id and name are bound as DbType.String, and GetAsync and GetAllAsync read id
            // back with GetGuid.
            return ExecuteAsync(ctx => ctx
                .Command("insert into tags (id, name) values (@id, @name)")
                .Parameter("@id", tag.Id, DbType.String)
                .Parameter("@name", tag.Name, DbType.String)
                .ExecuteNonQuery(throwIfNoRowsAffected: true), IsolationLevel.Serializable, cancellationToken);
        }

        public Task UpdateAsync(Tag tag, CancellationToken cancellationToken = default)
        {
            return ExecuteAsync(ctx => ctx
                .Command("update tags set name = @name where id = @id")
                .Parameter("@id", tag.Id, DbType.String)
                .Parameter("@name", tag.Name, DbType.String)
                .ExecuteNonQuery(throwIfNoRowsAffected: true), IsolationLevel.Serializable, cancellationToken);
        }

        /// <summary>
        /// Single() on the query result throws InvalidOperationException when no row matches, so a
        /// missing id fails instead of returning null; limit 1 keeps a second row from reaching
        /// Single.
        /// </summary>
        public async Task<Tag> GetAsync(Guid id, CancellationToken cancellationToken = default)
        {
            return (await ExecuteAsync(ctx => ctx
                .Command("select id, name from tags where id = @id limit 1")
                .Parameter("@id", id, DbType.String)
                .Query(reader => new Tag(reader.GetGuid(0), reader.GetString(1))), IsolationLevel.Serializable, cancellationToken)).Single();
        }

        /// <summary>
        /// Rows come back sorted by name.
        /// </summary>
        public async Task<ICollection<Tag>> GetAllAsync(CancellationToken cancellationToken = default)
        {
            return await ExecuteAsync(ctx => ctx
                .Command("select id, name from tags order by name")
                .Query(reader => new Tag(reader.GetGuid(0), reader.GetString(1))), IsolationLevel.Serializable, cancellationToken);
        }

        public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
        {
            return ExecuteAsync(ctx => ctx
                .Command("delete from tags where id = @id")
                .Parameter("@id", id, DbType.String)
                .ExecuteNonQuery(throwIfNoRowsAffected: true), IsolationLevel.Serializable, cancellationToken);
        }

        /// <summary>
        /// Each matching row maps to true, and the result is true when the row count is above zero:
        /// one match gives true, none gives false.
        /// </summary>
        public async Task<bool> ExistsAsync(Guid id, CancellationToken cancellationToken = default)
        {
            return (await ExecuteAsync(ctx => ctx
                .Command("select 1 from tags where id = @id")
                .Parameter("@id", id, DbType.String)
                .Query(reader => true), IsolationLevel.Serializable, cancellationToken)).Count > 0;
        }
    }
}
