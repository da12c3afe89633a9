/*
 * Stores system flags as key, value and timestamp rows in a SQLite flags table. Setting a flag is
 * a single upsert. Reads map rows through the shared Read helper, and every statement runs through
 * the base ExecuteAsync at serializable isolation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Service.Persistence.Database;

namespace Pritador.Fusion.Service.Persistence.Sqlite
{
    public class SystemFlagsRepository : DbRepositoryBase, ISystemFlagsRepository
    {
        public SystemFlagsRepository(SqliteDbConnectionFactory connectionFactory)
           : base(connectionFactory.Connection)
        { }

        /// <summary>
        /// Inserts a new key, or for an existing key replaces value and timestamp with the incoming
        /// ones. In SQLite, excluded refers to the row that was proposed for insertion. The ON
        /// CONFLICT(key) target requires a unique constraint or index on key.
        /// </summary>
        public async Task SetAsync(SystemFlag flag, CancellationToken cancellationToken)
        {
            string cmd = """
            INSERT INTO flags (key, value, timestamp)
            VALUES (@key, @value, @timestamp)
            ON CONFLICT(key) DO UPDATE
            SET value = excluded.value, timestamp = excluded.timestamp;
            """;

            await ExecuteAsync(ctx =>
                ctx.Command(cmd)
                   .Parameter("@key", flag.Key, DbType.String)
                   .Parameter("@value", flag.Value, DbType.String)
                   .Parameter("@timestamp", flag.Timestamp, DbType.String)
                   .ExecuteNonQuery(),
                System.Data.IsolationLevel.Serializable, cancellationToken);
        }

        /// <summary>
        /// Returns every stored flag wrapped in a read-only list; with no rows, the list is empty.
        /// </summary>
        public async Task<SystemFlags> FetchAllAsync(CancellationToken cancellationToken)
        {
            string cmd = """
            SELECT key, value, timestamp FROM flags
            """;

            var list = await ExecuteAsync(ctx =>
                ctx.Command(cmd)
                   .Query(Read),
                System.Data.IsolationLevel.Serializable, cancellationToken);

            return new SystemFlags(list.AsReadOnly());
        }

        /// <summary>
        /// SingleOrDefault returns null for a missing key and throws if more than one row has the
        /// key.
        /// </summary>
        public async Task<SystemFlag?> FetchAsync(string key, CancellationToken cancellationToken)
        {
            string cmd = """
            SELECT key, value, timestamp FROM flags
            WHERE key = @key
            """;

            var list = await ExecuteAsync(ctx =>
                ctx.Command(cmd)
                   .Parameter("@key", key, DbType.String)
                   .Query(Read),
                System.Data.IsolationLevel.Serializable, cancellationToken);

            return list.SingleOrDefault();
        }

        /// <summary>
        /// A NULL value column becomes a null value. The timestamp is marked as UTC without
        /// shifting its clock value.
        /// </summary>
        private static SystemFlag Read(DbDataReader reader)
        {
            var key = reader.GetString(0);
            var value = reader.IsDBNull(1) ? null : reader.GetString(1);
            var timestamp = DateTime.SpecifyKind(reader.GetDateTime(2), DateTimeKind.Utc);

            return new SystemFlag(key, value, timestamp);
        }
    }
}
