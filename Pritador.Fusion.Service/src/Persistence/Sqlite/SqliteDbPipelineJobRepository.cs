/*
 * Maps PipelineJob records to the pipeline_jobs table, passing every operation to the base class's
 * ExecuteAsync at Serializable isolation. Reads share the Columns list and the Read mapper, and
 * writes share Bind, so the column order in Columns and the ordinals in Read must stay aligned.
 * GetActiveAsync leaves out jobs in a final status, and those are the only jobs DeleteHistoryAsync
 * removes. Every insert or update sets date_last_modified to the current UTC time.
 */
using System.Data;
using System.Data.Common;
using Pritador.Fusion.Infrastructure.Database;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Service.Persistence.Database;
using DbCommandBuilder = Pritador.Fusion.Infrastructure.Database.DbCommandBuilder;

namespace Pritador.Fusion.Service.Persistence.Sqlite;

/// <summary>
/// Stores pipeline jobs in SQLite. A job is active until it reaches a final status: Completed,
/// Faulted or Cancelled.
/// </summary>
public class SqliteDbPipelineJobRepository : DbRepositoryBase, IPipelineJobRepository
{
    /// <summary>
    /// Order matters: Read takes id from ordinal 0 through date_cancelled at ordinal 7, and the
    /// insert's value list follows the same order.
    /// </summary>
    private const string Columns = "id, pipeline_id, status, date_created, date_last_modified, date_started, date_completed, date_cancelled";

    public SqliteDbPipelineJobRepository(SqliteDbConnectionFactory connectionFactory)
        : base(connectionFactory.Connection)
    {
    }

    /// <summary>
    /// Returns jobs not in a final status, oldest first by date_created; statuses are compared as
    /// their integer values.
    /// </summary>
    public async Task<ICollection<PipelineJob>> GetActiveAsync(CancellationToken cancellationToken = default)
    {
        return await ExecuteAsync(ctx => ctx
            .Command($"select {Columns} from pipeline_jobs where status not in (@completed, @faulted, @cancelled) order by date_created")
            .Parameter("@completed", (int)PipelineJobStatus.Completed, DbType.Int32)
            .Parameter("@faulted", (int)PipelineJobStatus.Faulted, DbType.Int32)
            .Parameter("@cancelled", (int)PipelineJobStatus.Cancelled, DbType.Int32)
            .Query(Read), IsolationLevel.Serializable, cancellationToken);
    }

    /// <summary>
    /// Throws if no row is inserted; date_last_modified comes from Bind, not from the job.
    /// </summary>
    public Task AddAsync(PipelineJob job, CancellationToken cancellationToken = default)
    {
        return ExecuteAsync(ctx => Bind(ctx.Command($"insert into pipeline_jobs ({Columns})\nvalues (@id, @pipelineId, @status, @dateCreated, @dateLastModified, @dateStarted, @dateCompleted, @dateCancelled)"), job)
            .ExecuteNonQuery(throwIfNoRowsAffected: true), IsolationLevel.Serializable, cancellationToken);
    }

    /// <summary>
    /// Overwrites the status and the date columns; id, pipeline_id and date_created are bound but
    /// left unchanged. An unknown id affects no row and throws through throwIfNoRowsAffected.
    /// </summary>
    public Task UpdateAsync(PipelineJob job, CancellationToken cancellationToken = default)
    {
        return ExecuteAsync(ctx => Bind(ctx.Command(@"update pipeline_jobs
set status = @status, date_last_modified = @dateLastModified, date_started = @dateStarted,
    date_completed = @dateCompleted, date_cancelled = @dateCancelled
where id = @id"), job)
            .ExecuteNonQuery(throwIfNoRowsAffected: true), IsolationLevel.Serializable, cancellationToken);
    }

    /// <summary>
    /// An unknown id deletes nothing and does not throw, since the row count is not checked.
    /// </summary>
    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return ExecuteAsync(ctx => ctx
            .Command("delete from pipeline_jobs where id = @id")
            .Parameter("@id", id, DbType.String)
            .ExecuteNonQuery(), IsolationLevel.Serializable, cancellationToken);
    }

    /// <summary>
    /// Removes every job of one pipeline, whether active or finished.
    /// </summary>
    public Task DeleteAllByPipelineIdAsync(Guid pipelineTopologyId, CancellationToken cancellationToken = default)
    {
        return ExecuteAsync(ctx => ctx
            .Command("delete from pipeline_jobs where pipeline_id = @pipelineId")
            .Parameter("@pipelineId", pipelineTopologyId, DbType.String)
            .ExecuteNonQuery(), IsolationLevel.Serializable, cancellationToken);
    }

    /// <summary>
    /// An unknown id gives an empty result, so FirstOrDefault returns null.
    /// </summary>
    public async Task<PipelineJob?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return (await ExecuteAsync(ctx => ctx
            .Command($"select {Columns} from pipeline_jobs where id = @id limit 1")
            .Parameter("@id", id, DbType.String)
            .Query(Read), IsolationLevel.Serializable, cancellationToken)).FirstOrDefault();
    }

    public async Task<ICollection<PipelineJob>> GetAllAsync(Guid? pipelineTopologyId = default, CancellationToken cancellationToken = default)
    {
        return await ExecuteAsync(ctx => ctx
            .Command($"select {Columns} from pipeline_jobs where @pipelineId is null or pipeline_id = @pipelineId order by date_created")
            .Parameter("@pipelineId", pipelineTopologyId, DbType.String)
            .Query(Read), IsolationLevel.Serializable, cancellationToken);
    }

    /// <summary>
    /// Removes finished jobs last modified before the cutoff; active jobs are kept.
    /// </summary>
    public Task DeleteHistoryAsync(DateTime cutoff, CancellationToken cancellationToken = default)
    {
        // Because Bind sets date_last_modified on every write, the cutoff is compared with the
        // time each job was last saved.
        return ExecuteAsync(ctx => ctx
            .Command("delete from pipeline_jobs where status in (@completed, @faulted, @cancelled) and date_last_modified < @cutoff")
            .Parameter("@completed", (int)PipelineJobStatus.Completed, DbType.Int32)
            .Parameter("@faulted", (int)PipelineJobStatus.Faulted, DbType.Int32)
            .Parameter("@cancelled", (int)PipelineJobStatus.Cancelled, DbType.Int32)
            .Parameter("@cutoff", cutoff, DbType.String)
            .ExecuteNonQuery(), IsolationLevel.Serializable, cancellationToken);
    }

    /// <summary>
    /// Binds all eight parameters of the insert, while the update text uses only some of them.
    /// date_last_modified is always set to the current UTC time, and any value held on the job is
    /// ignored.
    /// </summary>
    private static DbCommandBuilder Bind(DbCommandBuilder command, PipelineJob job)
    {
        return command
            .Parameter("@id", job.Id, DbType.String)
            .Parameter("@pipelineId", job.PipelineId, DbType.String)
            .Parameter("@status", (int)job.Status, DbType.Int32)
            .Parameter("@dateCreated", job.DateCreated, DbType.String)
            .Parameter("@dateLastModified", DateTime.UtcNow, DbType.String)
            .Parameter("@dateStarted", job.DateStarted, DbType.String)
            .Parameter("@dateCompleted", job.DateCompleted, DbType.String)
            .Parameter("@dateCancelled", job.DateCancelled, DbType.String);
    }

    /// <summary>
    /// The three event dates are read as nullable, because a job may not yet have started,
    /// completed or been cancelled.
    /// </summary>
    private static PipelineJob Read(DbDataReader reader)
    {
        return new PipelineJob(
            reader.GetGuid(0),
            reader.GetGuid(1),
            (PipelineJobStatus)reader.GetInt32(2),
            reader.GetDateTime(3),
            reader.GetDateTime(4),
            reader.GetDateTimeOrNull(5),
            reader.GetDateTimeOrNull(6),
            reader.GetDateTimeOrNull(7));
    }
}
