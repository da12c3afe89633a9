/*
 * Stores and loads serialized grain state in a SQLite table named states, where each row is
 * identified by its key and type. Each method builds one parameterized command and passes it to
 * the inherited ExecuteAsync with Serializable isolation, on the connection taken from the
 * connection factory at construction. Reads turn the returned row back into a GrainState through
 * Read.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure.Database;
using Pritador.Fusion.Service.Persistence.Database;

namespace Pritador.Fusion.Service.Persistence.Sqlite
{
    public class SqliteDbGrainStateRepository : DbRepositoryBase, IGrainStateRepository
    {
        public SqliteDbGrainStateRepository(SqliteDbConnectionFactory connectionFactory) : base(connectionFactory.Connection)
        {
        }

        /// <summary>
        /// Removes the row for this key and type; if no row matches, the delete affects nothing and
        /// no error is raised.
        /// </summary>
        public async Task ClearStateAsync(string id, string type, CancellationToken cancellationToken = default)
        {
            await ExecuteAsync(
                ctx => ctx
                    .Command("delete from states \nwhere \"key\" = @key and \"type\" = @type")
                    .Parameter("@key", id, DbType.String)
                    .Parameter("@type", type, DbType.String)
                    .ExecuteNonQuery(),
                IsolationLevel.Serializable,
                cancellationToken);
        }

        /// <summary>
        /// Returns null when no row matches the key and type. The limit 1 leaves at most one row
        /// for SingleOrDefault.
        /// </summary>
        public async Task<GrainState?> ReadStateAsync(string id, string type,
            CancellationToken cancellationToken = default)
        {
            return await ExecuteAsync(
                ctx => ctx
                    .Command(
                        "SELECT \"key\", \"type\", version, etag, \"data\"\nFROM states\nwhere \"key\" = @key and \"type\" = @type limit 1")
                    .Parameter("@key", id, DbType.String)
                    .Parameter("@type", type, DbType.String)
                    .Query(Read)
                    .SingleOrDefault(),
                IsolationLevel.Serializable,
                cancellationToken);
        }

        /// <summary>
        /// Reads columns by position. The select list in ReadStateAsync must keep the order key,
        /// type, version, etag, data, or the values land in the wrong properties.
        /// </summary>
        private GrainState Read(DbDataReader reader)
        {
            return new GrainState
            {
                Key = reader.GetString(0),
                Type = reader.GetString(1),
                Version = reader.GetString(2),
                ETag = reader.GetString(3),
                Data = reader.GetFieldValue<byte[]>(4)
            };
        }

        /// <summary>
        /// Insert or replace makes this an upsert. A row that conflicts on a unique key of states
        /// is removed, and the new row is written with the given version and etag.
        /// </summary>
        public async Task WriteStateAsync(GrainState state, CancellationToken cancellationToken = default)
        {
            await ExecuteAsync(
                ctx => ctx
                    .Command(
                        "insert or replace into states (\"key\", \"type\", version, etag, \"data\")\nvalues (@key, @type, @version, @etag, @data)")
                    .Parameter("@key", state.Key, DbType.String)
                    .Parameter("@type", state.Type, DbType.String)
                    .Parameter("@version", state.Version, DbType.String)
                    .Parameter("@etag", state.ETag, DbType.String)
                    .Parameter("@data", state.Data, DbType.String)
                    .ExecuteNonQuery(),
                IsolationLevel.Serializable,
                cancellationToken);
        }
    }
}
