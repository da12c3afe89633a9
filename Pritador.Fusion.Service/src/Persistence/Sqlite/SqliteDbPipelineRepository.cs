/*
 * Stores a PipelineTopology across five tables: one pipelines row, plus child rows in
 * pipeline_metadata, pipeline_operators, pipeline_operator_settings and pipeline_pipes, all keyed
 * by pipeline id. AddAsync and UpdateAsync write the parent row and then call WriteChildren, with
 * UpdateAsync first clearing the old children through DeleteChildren; DeleteAsync also calls
 * DeleteChildren before removing the parent. GetAsync reads all five tables back in one
 * multi-statement command and rebuilds the topology through its builder. The position column
 * preserves operator and pipe order, and a scope of "configuration" or "metadata" tells operator
 * settings apart.
 */
using System.Data;
using System.Data.Common;
using Pritador.Fusion.Infrastructure.Database;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Pipelines;
using Pritador.Fusion.Service.Persistence.Database;

namespace Pritador.Fusion.Service.Persistence.Sqlite;

/// <summary>
/// Stores pipeline topologies in SQLite: one pipelines row, its metadata, operators (with their
/// configuration and metadata) and pipes. An update rewrites every child row of the pipeline.
/// </summary>
public class SqliteDbPipelineRepository : DbRepositoryBase, IPipelineRepository
{
    /// <summary>
    /// Uses the connection held by the factory.
    /// </summary>
    public SqliteDbPipelineRepository(SqliteDbConnectionFactory connectionFactory)
        : base(connectionFactory.Connection)
    {
    }

    /// <summary>
    /// The parent row and its children are written within one ExecuteAsync call, and a failure in
    /// either throws out of it. The id returned is the topology's own, not one the database
    /// generates.
    /// </summary>
    public Task<Guid> AddAsync(PipelineTopology topology, CancellationToken cancellationToken)
    {
        return ExecuteAsync(ctx =>
        {
            ctx.Command(@"insert into pipelines (id, tag_id, entry_point_id, date_created, date_last_modified, date_last_executed)
values (@id, @tagId, @entryPointId, @dateCreated, @dateLastModified, @dateLastExecuted)")
                .Parameter("@id", topology.Id, DbType.String)
                .Parameter("@tagId", topology.TagId, DbType.String)
                .Parameter("@entryPointId", topology.EntryPointId, DbType.String)
                .Parameter("@dateCreated", topology.DateCreated, DbType.String)
                .Parameter("@dateLastModified", topology.DateLastModified, DbType.String)
                .Parameter("@dateLastExecuted", topology.DateLastExecuted, DbType.String)
                .ExecuteNonQuery(throwIfNoRowsAffected: true);

            // Children are written only after the parent row they refer to has been inserted.
            WriteChildren(ctx, topology);
            return topology.Id;
        }, IsolationLevel.Serializable, cancellationToken);
    }

    /// <summary>
    /// Reads five result sets in the order of the statements, and each NextResult call below moves
    /// to the next SELECT; reordering either the statements or the reads breaks the mapping.
    /// </summary>
    public Task<PipelineTopology> GetAsync(Guid id, CancellationToken cancellationToken)
    {
        return ExecuteAsync(ctx => ctx
            .Command(@"select id, tag_id, entry_point_id, date_created, date_last_modified, date_last_executed
from pipelines where id = @id;

select key, value from pipeline_metadata where pipeline_id = @id;

select id, kind from pipeline_operators where pipeline_id = @id order by position;

select operator_id, scope, key, value from pipeline_operator_settings where pipeline_id = @id;

select id, source_id, sink_id, selector from pipeline_pipes where pipeline_id = @id order by position;")
            .Parameter("@id", id, DbType.String)
            .ExecuteReader(reader =>
            {
                // An unknown id gives null, which the grains report as a missing pipeline.
                if (!reader.Read())
                {
                    return null!;
                }

                // Reaching this point means the first result set held the pipeline row; only that
                // first row is used.
                var builder = new PipelineTopology.Builder()
                    .Id(reader.GetGuid(0))
                    .TagId(reader.GetGuidOrNull(1))
                    .EntryPoint(reader.GetGuid(2))
                    .DateCreated(reader.GetDateTime(3))
                    .DateLastModified(reader.GetDateTime(4))
                    .DateLastExecuted(reader.GetDateTimeOrNull(5));

                // Metadata values may be NULL in the table, so they are read with GetStringOrNull.
                reader.NextResult();
                var metadata = new Dictionary<string, string>();
                // If a key is repeated, the last row read overwrites the earlier ones.
                while (reader.Read())
                    metadata[reader.GetString(0)] = reader.GetStringOrNull(1);
                builder.Metadata(metadata);

                reader.NextResult();
                // Operators are collected first, so their settings, which arrive in the next
                // result set, can be attached before each operator is added to the builder.
                var operators = new List<(Guid Id, string Kind)>();
                while (reader.Read())
                    operators.Add((reader.GetGuid(0), reader.GetString(1)));

                reader.NextResult();
                var settings = new List<(Guid OperatorId, string Scope, string Key, string Value)>();
                while (reader.Read())
                    settings.Add((reader.GetGuid(0), reader.GetString(1), reader.GetString(2), reader.GetStringOrNull(3)));
                // Grouping by operator and scope gives each operator its two sets of settings. A
                // lookup with no match returns an empty sequence, so an operator without settings
                // gets empty dictionaries. ToDictionary throws if one operator has the same key
                // twice within a scope.
                var settingsByOperator = settings.ToLookup(x => (x.OperatorId, x.Scope));

                // Operators are added in the position order they were read in.
                foreach (var (operatorId, kind) in operators)
                {
                    builder.WithOperator(op => op
                        .Id(operatorId)
                        .Kind(kind)
                        .Configuration(settingsByOperator[(operatorId, "configuration")].ToDictionary(x => x.Key, x => x.Value))
                        .Metadata(settingsByOperator[(operatorId, "metadata")].ToDictionary(x => x.Key, x => x.Value)));
                }

                // Pipes come back in their stored position order.
                reader.NextResult();
                while (reader.Read())
                {
                    var pipeId = reader.GetGuid(0);
                    var source = reader.GetGuid(1);
                    var sink = reader.GetGuid(2);
                    var selector = reader.GetInt32(3);
                    builder.WithPipe(pipe => pipe.Id(pipeId).Source(source).Sink(sink).Selector(selector));
                }

                return builder.Build();
            }), IsolationLevel.Serializable, cancellationToken);
    }

    /// <summary>
    /// Only the tag, entry point and last-modified date change on the parent row; date_created and
    /// date_last_executed keep their stored values. An unknown id throws before any child row is
    /// touched. The children are then replaced in full, so operators, settings and pipes missing
    /// from the new topology are gone afterwards.
    /// </summary>
    public Task UpdateAsync(PipelineTopology topology, CancellationToken cancellationToken)
    {
        return ExecuteAsync(ctx =>
        {
            ctx.Command(@"update pipelines
set tag_id = @tagId, entry_point_id = @entryPointId, date_last_modified = @dateLastModified
where id = @id")
                .Parameter("@id", topology.Id, DbType.String)
                .Parameter("@tagId", topology.TagId, DbType.String)
                .Parameter("@entryPointId", topology.EntryPointId, DbType.String)
                .Parameter("@dateLastModified", topology.DateLastModified, DbType.String)
                .ExecuteNonQuery(throwIfNoRowsAffected: true);

            DeleteChildren(ctx, topology.Id);
            WriteChildren(ctx, topology);
            // The value is discarded: the task is returned as a plain Task.
            return true;
        }, IsolationLevel.Serializable, cancellationToken);
    }

    /// <summary>
    /// Changes only date_last_executed, and throws when the pipeline does not exist.
    /// </summary>
    public Task UpdateExecutionStatusAsync(Guid id, DateTime dateExecuted, CancellationToken cancellationToken)
    {
        return ExecuteAsync(ctx => ctx
            .Command("update pipelines set date_last_executed = @dateLastExecuted where id = @id")
            .Parameter("@id", id, DbType.String)
            .Parameter("@dateLastExecuted", dateExecuted, DbType.String)
            .ExecuteNonQuery(throwIfNoRowsAffected: true), IsolationLevel.Serializable, cancellationToken);
    }

    /// <summary>
    /// The left joins keep pipelines that have no name or description, and a missing name becomes
    /// an empty string. Sorting uses the raw name, and SQLite orders NULL before any value, so
    /// unnamed pipelines come first.
    /// </summary>
    public async Task<PipelineIndex> GetAllAsync(CancellationToken cancellationToken)
    {
        // Name and description live in the pipeline's metadata under "name" and "description".
        return new PipelineIndex(await ExecuteAsync(ctx => ctx
            .Command(@"select p.id, n.value, d.value, p.date_created, p.date_last_modified, p.date_last_executed
from pipelines p
left join pipeline_metadata n on n.pipeline_id = p.id and n.key = 'name'
left join pipeline_metadata d on d.pipeline_id = p.id and d.key = 'description'
order by n.value")
            .Query(reader => new PipelineItem
            {
                Id = reader.GetGuid(0),
                Name = reader.GetStringOrNull(1) ?? string.Empty,
                Description = reader.GetStringOrNull(2),
                DateCreated = reader.GetDateTime(3),
                DateLastModified = reader.GetDateTime(4),
                DateLastExecuted = reader.GetDateTimeOrNull(5)
            }), IsolationLevel.Serializable, cancellationToken));
    }

    /// <summary>
    /// The data source names that operators of any pipeline send to the dashboard: the "name"
    /// setting of each operator configured with that "dashboardId".
    /// </summary>
    public async Task<ICollection<string>> GetDataSourcesByDashboardAsync(Guid id, CancellationToken cancellationToken)
    {
        // Setting keys are matched case-insensitively through lower(), and the id is compared with
        // the upper-cased stored value. Distinct merges a name used by several operators or
        // pipelines into one entry.
        return await ExecuteAsync(ctx => ctx
            .Command(@"select distinct n.value
from pipeline_operator_settings d
join pipeline_operator_settings n on n.pipeline_id = d.pipeline_id and n.operator_id = d.operator_id
    and n.scope = 'configuration' and lower(n.key) = 'name'
where d.scope = 'configuration' and lower(d.key) = 'dashboardid' and upper(d.value) = @id")
            .Parameter("@id", id, DbType.String)
            .Query(reader => reader.GetString(0)), IsolationLevel.Serializable, CancellationToken.None);
    }

    /// <summary>
    /// Children are removed first, then the parent row; an unknown id deletes nothing and does not
    /// throw, since the row count is not checked.
    /// </summary>
    public Task DeleteAsync(Guid id)
    {
        return ExecuteAsync(ctx =>
        {
            DeleteChildren(ctx, id);
            return ctx.Command("delete from pipelines where id = @id")
                .Parameter("@id", id, DbType.String)
                .ExecuteNonQuery();
        }, IsolationLevel.Serializable, CancellationToken.None);
    }

    /// <summary>
    /// Removes all four kinds of child row for one pipeline; it runs inside the caller's
    /// ExecuteAsync, so it shares that call's isolation.
    /// </summary>
    private static void DeleteChildren(DbContext ctx, Guid id)
    {
        foreach (var table in new[] { "pipeline_metadata", "pipeline_operator_settings", "pipeline_operators", "pipeline_pipes" })
        {
            ctx.Command($"delete from {table} where pipeline_id = @id")
                .Parameter("@id", id, DbType.String)
                .ExecuteNonQuery();
        }
    }

    private static void WriteChildren(DbContext ctx, PipelineTopology topology)
    {
        // Null metadata writes no rows.
        foreach (var pair in topology.Metadata ?? new Dictionary<string, string>())
        {
            ctx.Command("insert into pipeline_metadata (pipeline_id, key, value) values (@id, @key, @value)")
                .Parameter("@id", topology.Id, DbType.String)
                .Parameter("@key", pair.Key, DbType.String)
                .Parameter("@value", pair.Value, DbType.String)
                .ExecuteNonQuery(throwIfNoRowsAffected: true);
        }

        // Positions restart at 0 for operators and again for pipes, and GetAsync orders by them,
        // so the list order of Operators and Pipes is what gets read back: operators [A, B, C] are
        // stored at positions 0, 1 and 2.
        var position = 0;
        foreach (var op in topology.Operators)
        {
            ctx.Command("insert into pipeline_operators (pipeline_id, id, kind, position) values (@pipelineId, @id, @kind, @position)")
                .Parameter("@pipelineId", topology.Id, DbType.String)
                .Parameter("@id", op.Id, DbType.String)
                .Parameter("@kind", op.Kind, DbType.String)
                .Parameter("@position", position++, DbType.Int32)
                .ExecuteNonQuery(throwIfNoRowsAffected: true);

            // Configuration and metadata go to the same table and differ only by scope, which
            // GetAsync uses to group them.
            WriteSettings(ctx, topology.Id, op.Id, "configuration", op.Configuration);
            WriteSettings(ctx, topology.Id, op.Id, "metadata", op.Metadata);
        }

        position = 0;
        foreach (var pipe in topology.Pipes)
        {
            ctx.Command(@"insert into pipeline_pipes (pipeline_id, id, source_id, sink_id, selector, position)
values (@pipelineId, @id, @sourceId, @sinkId, @selector, @position)")
                .Parameter("@pipelineId", topology.Id, DbType.String)
                .Parameter("@id", pipe.Id, DbType.String)
                .Parameter("@sourceId", pipe.SourceId, DbType.String)
                .Parameter("@sinkId", pipe.SinkId, DbType.String)
                .Parameter("@selector", pipe.Selector, DbType.Int32)
                .Parameter("@position", position++, DbType.Int32)
                .ExecuteNonQuery(throwIfNoRowsAffected: true);
        }
    }

    /// <summary>
    /// Writes one row per key; a null dictionary writes none, and GetAsync then reads back an empty
    /// dictionary for that scope.
    /// </summary>
    private static void WriteSettings(DbContext ctx, Guid pipelineId, Guid operatorId, string scope, IDictionary<string, string>? values)
    {
        foreach (var pair in values ?? new Dictionary<string, string>())
        {
            ctx.Command(@"insert into pipeline_operator_settings (pipeline_id, operator_id, scope, key, value)
values (@pipelineId, @operatorId, @scope, @key, @value)")
                .Parameter("@pipelineId", pipelineId, DbType.String)
                .Parameter("@operatorId", operatorId, DbType.String)
                .Parameter("@scope", scope, DbType.String)
                .Parameter("@key", pair.Key, DbType.String)
                .Parameter("@value", pair.Value, DbType.String)
                .ExecuteNonQuery(throwIfNoRowsAffected: true);
        }
    }
}
