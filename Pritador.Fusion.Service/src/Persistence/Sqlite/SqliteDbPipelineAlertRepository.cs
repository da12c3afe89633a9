/*
 * Inserts, queries, summarizes and prunes rows of the pipeline_alerts table, running every call
 * through the base class's ExecuteAsync at Serializable isolation. Timestamps are written as UTC
 * values and marked as UTC when read back, so the resulting DateTimeOffset always has a zero
 * offset. Ids are bound as strings and read back as Guids.
 */
using System.Data;
using System.Data.Common;
using Pritador.Fusion.Infrastructure.Database;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Service.Persistence.Database;

namespace Pritador.Fusion.Service.Persistence.Sqlite;

/// <summary>
/// Stores the alerts raised while pipeline jobs run. Timestamps are kept in UTC.
/// </summary>
public class SqliteDbPipelineAlertRepository : DbRepositoryBase, IPipelineAlertRepository
{
    /// <summary>
    /// Uses the connection held by the factory.
    /// </summary>
    public SqliteDbPipelineAlertRepository(SqliteDbConnectionFactory connectionFactory)
        : base(connectionFactory.Connection)
    {
    }

    /// <summary>
    /// Throws through throwIfNoRowsAffected if no row is written; severity is stored as its integer
    /// value.
    /// </summary>
    public Task InsertPipelineAlertAsync(PipelineAlert alert, CancellationToken cancellationToken)
    {
        return ExecuteAsync(ctx => ctx
            .Command(@"insert into pipeline_alerts (timestamp, severity, job_id, pipeline_id, operator_id, message)
values (@timestamp, @severity, @jobId, @pipelineId, @operatorId, @message)")
            .Parameter("@timestamp", alert.Timestamp.UtcDateTime, DbType.String)
            .Parameter("@severity", (int)alert.Severity, DbType.Int32)
            .Parameter("@jobId", alert.JobId, DbType.String)
            .Parameter("@pipelineId", alert.PipelineId, DbType.String)
            .Parameter("@operatorId", alert.OperatorId, DbType.String)
            .Parameter("@message", alert.Message, DbType.String)
            .ExecuteNonQuery(throwIfNoRowsAffected: true), IsolationLevel.Serializable, cancellationToken);
    }

    public async Task<ICollection<PipelineAlert>> GetPipelineAlertsAsync(Guid jobId, PipelineAlertSeverity? severityFilter, CancellationToken cancellationToken)
    {
        return await ExecuteAsync(ctx => ctx
            .Command(@"select timestamp, severity, job_id, pipeline_id, operator_id, message
from pipeline_alerts
where job_id = @jobId and (@severity is null or severity = @severity)
order by timestamp, rowid")
            .Parameter("@jobId", jobId, DbType.String)
            .Parameter("@severity", (int?)severityFilter, DbType.Int32)
            .Query(reader => new PipelineAlert(
                new DateTimeOffset(DateTime.SpecifyKind(reader.GetDateTime(0), DateTimeKind.Utc)),
                (PipelineAlertSeverity)reader.GetInt32(1),
                reader.GetGuid(2),
                reader.GetGuid(3),
                reader.GetGuidOrNull(4),
                reader.GetString(5))), IsolationLevel.Serializable, cancellationToken);
    }

    /// <summary>
    /// Gives one summary per severity that has at least one alert for the job; a severity with no
    /// alerts is left out rather than given a count of zero.
    /// </summary>
    public async Task<ICollection<PipelineAlertSummary>> GetAlertSummaryAsync(Guid jobId, CancellationToken cancellationToken)
    {
        return await ExecuteAsync(ctx => ctx
            .Command("select severity, count(*) from pipeline_alerts where job_id = @jobId group by severity")
            .Parameter("@jobId", jobId, DbType.String)
            .Query(reader => new PipelineAlertSummary((PipelineAlertSeverity)reader.GetInt32(0), reader.GetInt32(1))),
            IsolationLevel.Serializable, cancellationToken);
    }

    /// <summary>
    /// The cutoff is converted to UTC to match the stored timestamps, and ToUniversalTime treats a
    /// DateTime of Unspecified kind as local time. Deleting nothing is not an error.
    /// </summary>
    public Task DeleteAsync(DateTime cutoff, CancellationToken cancellationToken)
    {
        return ExecuteAsync(ctx => ctx
            .Command("delete from pipeline_alerts where timestamp < @cutoff")
            .Parameter("@cutoff", cutoff.ToUniversalTime(), DbType.String)
            .ExecuteNonQuery(), IsolationLevel.Serializable, cancellationToken);
    }
}
