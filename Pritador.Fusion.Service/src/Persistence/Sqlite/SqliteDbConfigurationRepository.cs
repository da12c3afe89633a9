/*
 * Keeps typed configuration objects as UTF-8 JSON blobs in the configurations table, one row per
 * id. SetAsync serializes the object and upserts it with timestamps from the injected
 * TimeProvider. GetAsync reads the row through Read and deserializes the blob back to T. Both run
 * under Serializable isolation through the base class's ExecuteAsync.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure.Database;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Service.Persistence.Database;

namespace Pritador.Fusion.Service.Persistence.Sqlite
{
    public class SqliteDbConfigurationRepository : DbRepositoryBase, IConfigurationRepository
    {
        /// <summary>
        /// Source of the timestamps that SetAsync writes.
        /// </summary>
        private TimeProvider TimeProvider
        {
            get;
        }

        public SqliteDbConfigurationRepository(SqliteDbConnectionFactory connectionFactory, TimeProvider timeProvider)
            : base(connectionFactory.Connection)
        {
            TimeProvider = timeProvider;
        }

        public async Task<T> GetAsync<T>(string id, CancellationToken cancellationToken = default)
        {
            var systemConfiguration = await ExecuteAsync(ctx =>
            {
                return ctx.Command(
                    "select id, version, date_created, date_modified, configuration\n" +
                    "from configurations\n" +
                    "where id = @id")
                    .Parameter("@id", id, DbType.String)
                    .ExecuteReader(Read<T>);
            }, System.Data.IsolationLevel.Serializable, cancellationToken);

            // Read yields null when the id has no row, and the caller then gets default(T): null
            // for reference types, the zero value for structs.
            if (systemConfiguration == null)
            {
                return default(T);
            }

            return JsonSerializer.Deserialize<T>(systemConfiguration.Configuration);
        }

        public Task SetAsync<T>(string id, string version, T configuration, CancellationToken cancellationToken = default)
        {
            // Taken once before the command runs, so on a first insert date_created and
            // date_modified hold the same value.
            var now = TimeProvider.GetUtcNow().DateTime;
            var configurationBytes = JsonSerializer.SerializeToUtf8Bytes(configuration);

            return ExecuteAsync(ctx =>
            {
                // On a conflicting id only date_modified, configuration and version are
                // overwritten, so date_created keeps the time of the first save.
                return ctx.Command(
                    "insert into configurations\n" +
                    "(id, version, date_created, date_modified, configuration)\n" +
                    "values (@id, @version, @date_created, @date_modified, @configuration)\n" +
                    "on conflict(id) do update \n" +
                    "   set date_modified = @date_modified,\n" +
                    "       configuration = @configuration,\n" +
                    "       version = @version;")
                .Parameter("@id", id, DbType.String)
                .Parameter("@version", version, DbType.String)
                .Parameter("@date_created", now, DbType.String)
                .Parameter("@date_modified", now, DbType.String)
                .Parameter("@configuration", configurationBytes, DbType.String)
                .ExecuteNonQuery(throwOnError: true);
            }, System.Data.IsolationLevel.Serializable, cancellationToken);
        }

        /// <summary>
        /// Advances the reader once and maps only the first row; T plays no part in the mapping.
        /// Column 4 is cast straight to byte[], so it has to hold a BLOB.
        /// </summary>
        internal static SystemConfiguration Read<T>(DbDataReader reader)
        {
            if (!reader.Read())
            {
                return null;
            }

            return new SystemConfiguration
            {
                Id = reader.GetString(0),
                Version = reader.GetString(1),
                DateCreated = reader.GetDateTime(2),
                DateModified = reader.GetDateTime(3),
                Configuration = (byte[])reader.GetValue(4)
            };
        }
    }
}
