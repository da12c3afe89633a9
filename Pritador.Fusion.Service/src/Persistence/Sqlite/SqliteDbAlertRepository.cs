/*
 * Stores alerts in the SQLite alerts table over the connection owned by SqliteDbConnectionFactory.
 * Every method hands a lambda to the base class's ExecuteAsync with Serializable isolation. Inside
 * it the method builds a parameterized command, then either maps rows through Read or checks
 * affected-row counts. The three queries select the same seven columns in the order Read expects
 * and list results by date_created ascending.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Database;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Service.Persistence.Database;
using Microsoft.Data.Sqlite;

namespace Pritador.Fusion.Service.Persistence.Sqlite
{
    public class SqliteDbAlertRepository : DbRepositoryBase, IAlertRepository
    {
        /// <summary>
        /// Repositories built from the same factory share its single connection.
        /// </summary>
        public SqliteDbAlertRepository(SqliteDbConnectionFactory connectionFactory) 
            : base(connectionFactory.Connection)
        {
        }

        public async Task<Alert> GetAsync(Guid id, CancellationToken cancellationToken = default)
        {
            // Single throws when the id has no row, so a missing alert surfaces as an exception
            // rather than null; limit 1 keeps a second matching row from reaching Single.
            return await ExecuteAsync(ctx =>
            {
                var result = ctx.Command(
                        "select id, status, severity, date_created, date_acknowledged, title, message\n" +
                        "from alerts\n" +
                        "where id = @id limit 1")
                    .Parameter("@id", id, DbType.String)
                    .Query(Read);

                return result.Single();
            }, IsolationLevel.Serializable, cancellationToken);
        }

        /// <summary>
        /// Returns every alert, acknowledged or not, oldest first.
        /// </summary>
        public async Task<ICollection<Alert>> GetAllAsync(CancellationToken cancellationToken = default)
        {
            return await ExecuteAsync(ctx =>
            {
                var cursor = ctx.Command(
                    "select id, status, severity, date_created, date_acknowledged, title, message\n" +
                    "from alerts\n" +
                    "order by date_created");

                return cursor.Query(Read);
            }, IsolationLevel.Serializable, cancellationToken);
        }

        public async Task<ICollection<Alert>> GetAllUnacknowledgedAsync(DateTime? cutoff, CancellationToken cancellationToken = default)
        {
            // A null cutoff drops the date filter; otherwise only alerts created at or after the
            // cutoff are returned, so cutoff 10:00 keeps one created at 10:00 but not one created
            // at 09:59.
            if (cutoff != null)
            {
                return await ExecuteAsync(ctx =>
                {
                    var cursor = ctx.Command(
                            "select id, status, severity, date_created, date_acknowledged, title, message\n" +
                            "from alerts\n" +
                            "where status != @status and date_created >= @cutoff\n" +
                            "order by date_created")
                        .Parameter("@status", AlertStatus.Acknowledged, DbType.String)
                        .Parameter("@cutoff", cutoff, DbType.String);

                    return cursor.Query(Read);
                }, IsolationLevel.Serializable, cancellationToken);
            }
            else
            {
                return await ExecuteAsync(ctx =>
                {
                    var cursor = ctx.Command(
                            "select id, status, severity, date_created, date_acknowledged, title, message\n" +
                            "from alerts\n" +
                            "where status != @status\n" +
                            "order by date_created")
                        .Parameter("@status", AlertStatus.Acknowledged, DbType.String);

                    return cursor.Query(Read);
                }, IsolationLevel.Serializable, cancellationToken);
            }

        }

        /// <summary>
        /// Reads columns by ordinal, so the select lists must keep id, status, severity,
        /// date_created, date_acknowledged, title, message in this order; status and severity are
        /// read as integers and cast to their enums, and a null date_acknowledged becomes null.
        /// </summary>
        private static Alert Read(DbDataReader reader)
        {
            return new Alert
            {
                Id = reader.GetGuid(0),
                Status = (AlertStatus)reader.GetInt32(1),
                Severity = (AlertSeverity)reader.GetInt32(2),
                DateCreated = reader.GetDateTime(3),
                DateAcknowledged = reader.GetDateTimeOrNull(4),
                Title = reader.GetString(5),
                Message = reader.GetString(6)
            };
        }

        public async Task PutAsync(Alert alert, CancellationToken cancellationToken = default)
        {
            await ExecuteAsync(ctx =>
            {
                // The predicate passed to ExecuteNonQuery accepts an affected-row count of exactly
                // one for this insert.
                var result = ctx.Command(
                        "insert into alerts (id, status, severity, date_created, date_acknowledged, title, message)\n" +
                        "values (@id, @status, @severity, @dateCreated, @dateAcknowledged, @title, @message)")
                    .Parameter("@id", alert.Id, DbType.String)
                    .Parameter("@status", alert.Status, DbType.String)
                    .Parameter("@severity", alert.Severity, DbType.String)
                    .Parameter("@dateCreated", alert.DateCreated, DbType.String)
                    .Parameter("@dateAcknowledged", alert.DateAcknowledged, DbType.String)
                    .Parameter("@title", alert.Title, DbType.String)
                    .Parameter("@message", alert.Message, DbType.String)
                    .ExecuteNonQuery(n => n == 1, throwOnError: true);

                return result;
            }, IsolationLevel.Serializable, cancellationToken);
        }

        /// <summary>
        /// Every id is stamped with the same acknowledged timestamp.
        /// </summary>
        public async Task AcknowledgeAsync(Guid[] ids, DateTime acknowledged, CancellationToken cancellationToken = default)
        {
            await ExecuteAsync(ctx =>
            {
                // All ids are updated inside the one ExecuteAsync call and share its isolation
                // level; an empty array runs no statement and still returns true.
                foreach (var id in ids)
                {
                    var result = ctx.Command(
                            "update alerts set status = @status, date_acknowledged = @timestamp where id = @id")
                        .Parameter("@id", id, DbType.String)
                        .Parameter("@timestamp", acknowledged, DbType.String)
                        .Parameter("@status", AlertStatus.Acknowledged, DbType.String)
                        .ExecuteNonQuery(throwOnError: true);
                }

                return true;
            }, IsolationLevel.Serializable, cancellationToken);
        }

        /// <summary>
        /// Cutoff and acknowledged are separate values: cutoff chooses which alerts change, and
        /// acknowledged is the time written to them.
        /// </summary>
        public async Task AcknowledgeAllAsync(DateTime cutoff, DateTime acknowledged, CancellationToken cancellationToken = default)
        {
            await ExecuteAsync(ctx =>
            {
                // Rows are chosen by a null date_acknowledged, not by status, and the cutoff is
                // inclusive, so with cutoff 10:00 an alert created at 10:00 is acknowledged.
                var result = ctx.Command(
                        "update alerts\n" +
                        "set status = @status, date_acknowledged = @timestamp\n" +
                        "where date_acknowledged is null and date_created <= @cutoff")
                    .Parameter("@timestamp", acknowledged, DbType.String)
                    .Parameter("@cutoff", cutoff, DbType.String)
                    .Parameter("@status", AlertStatus.Acknowledged, DbType.String)
                    .ExecuteNonQuery(throwOnError: true);

                return result;
            }, IsolationLevel.Serializable, cancellationToken);
        }

        public async Task DeleteAsync(DateTime cutoff, CancellationToken cancellationToken = default)
        {
            await ExecuteAsync(ctx =>
            {
                // Removes alerts of any status created strictly before the cutoff, so with cutoff
                // 10:00 one created at 10:00 is kept.
                var result = ctx.Command(
                        "delete from alerts where date_created < @cutoff")
                    .Parameter("@cutoff", cutoff, DbType.String)
                    .ExecuteNonQuery(throwOnError: true);

                return result;
            }, IsolationLevel.Serializable, cancellationToken);
        }
    }
}
