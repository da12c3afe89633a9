/*
 * Keeps the set of licensed dashboards and resources in a SQLite license_allocations table.
 * GetAllocationsAsync joins each allocated id against dashboards and resources, then maps each
 * matching row through Read to an allocation with its entity kind. SetAllocationsAsync replaces
 * the whole table with a new id list inside one Serializable ExecuteAsync call. A retry policy
 * wraps that call and repeats the whole replace on any exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain.Licensing;
using Pritador.Fusion.Infrastructure.Database;
using Pritador.Fusion.Service.Persistence.Database;
using Microsoft.Extensions.Logging;
using Polly;

namespace Pritador.Fusion.Service.Persistence.Sqlite
{
    public class SqliteDbLicenseRepository : DbRepositoryBase, ILicenseRepository
    {
        private readonly ILogger<SqliteDbLicenseRepository> _logger;

        public SqliteDbLicenseRepository(SqliteDbConnectionFactory connectionFactory, ILogger<SqliteDbLicenseRepository> logger)
            : base(connectionFactory.Connection)
        {
            _logger = logger;
        }

        /// <summary>
        /// The where clause drops allocations whose id matches neither a dashboard nor a resource.
        /// Such ids stay in the table but are not returned.
        /// </summary>
        public async Task<LicenseAllocations> GetAllocationsAsync(
            CancellationToken cancellationToken = new())
        {
            return new LicenseAllocations((await ExecuteAsync(
                ctx =>
                    ctx
                        .Command(
                            "select\n   d.id as dashboardId,\n   r.id as resourceId\n   from license_allocations la\nleft join dashboards as d on d.id = la.entity_id\nleft join resources as r on r.id = la.entity_id\nwhere r.id is not null or d.id is not null")
                        .Query(Read),
                IsolationLevel.Serializable,
                cancellationToken)).ToArray());
        }

        public async Task SetAllocationsAsync(IReadOnlyList<Guid> entityIds,
            CancellationToken cancellationToken = new())
        {
            // Yields five delays, so the policy allows up to five retries after the first try. The
            // log line is written as each delay is drawn from the sequence.
            IEnumerable<TimeSpan> RetryDelays()
            {
                for (var attempt = 0; attempt < 5; attempt++)
                {
                    _logger.LogInformation(
                        "Retrying to set license allocations (attempt {AttemptNumber})", attempt + 1);

                    yield return Backoff.Exponential(attempt, 1d, 10d);
                }
            }

            await Policy
                .Handle<Exception>()
                .WaitAndRetryAsync(RetryDelays())
                .ExecuteAsync(
                    async () => await ExecuteAsync(
                        ctx =>
                        {
                            // Clears the table first. Any affected count is accepted, including
                            // zero when the table is already empty.
                            ctx
                                .Command("delete from license_allocations")
                                .ExecuteNonQuery(_ => true);

                            // Distinct keeps a repeated id from being inserted twice: [A, B, A]
                            // gives two rows. Each insert expects exactly one affected row. An
                            // empty list leaves the table empty.
                            foreach (var entityId in entityIds.Distinct())
                                ctx
                                    .Command("insert into license_allocations (entity_id)\nvalues (@id)")
                                    .Parameter("@id", entityId, DbType.String)
                                    .ExecuteNonQuery(x => x == 1);

                            return true;
                        },
                        IsolationLevel.Serializable,
                        cancellationToken));
        }

        private LicenseAllocation Read(DbDataReader reader)
        {
            // A non-null first column means the id matched a dashboard. If an id matched both
            // tables, it is returned as a dashboard. Otherwise the second column holds the
            // resource id.
            if (!reader.IsDBNull(0))
                return new LicenseAllocation
                {
                    EntityId = reader.GetGuid(0),
                    EntityType = LicenseConstants.DashboardKind
                };

            return new LicenseAllocation
            {
                EntityId = reader.GetGuid(1),
                EntityType = LicenseConstants.ResourceKind
            };
        }
    }
}
