using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Text;
using Apache.Arrow;
using Pritador.Arrow;
using Pritador.Fusion.Pipeline.Database.Commands;
using Pritador.Fusion.Pipeline.Database.Extensions;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Pritador.Fusion.Pipeline.Database.Models;
using Pritador.Fusion.Pipeline.Database.ResourceHandlers.Commands;
using FluentMigrator.Runner;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using ParameterDirection = Pritador.Fusion.Pipeline.Database.Infrastructure.ParameterDirection;

namespace Pritador.Fusion.Pipeline.Database.SqlServer;

/// <summary>
/// Implements IDbContext over Microsoft SQL Server. Every operation opens its own connection and
/// disposes it, so nothing is kept between calls.
/// </summary>
public class SqlServerContext : IDbContext
{
    /// <summary>
    /// Default timeout in seconds; per-query timeouts replace it in QueryAsync and
    /// QueryParameterizedAsync.
    /// </summary>
    private static readonly int DefaultQueryTimeoutSeconds = 5000;
    private static readonly SqlServerTypeAdapter SqlAdapter = new SqlServerTypeAdapter();

    public SqlDialect Dialect => SqlServerDialect.Instance;

    public string? ConnectionString { get; set; }

    private IMigrationRunner MigrationRunner { get; }

    private ILogger Logger { get; }

    public SqlServerContext(IMigrationRunner migrationRunner, ILogger<SqlServerContext> logger)
    {
        MigrationRunner = migrationRunner;
        Logger = logger;
    }

    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        // The connection is opened only to check that it works, and is disposed straight away.
        await using var connection = await EnsureConnectionAsync(cancellationToken);
    }

    private async Task<SqlConnection> EnsureConnectionAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(ConnectionString))
                throw new DbContextException(DbContextErrorCode.ConnectionFailure,
                    "Connection string is invalid or not set");

            var connection = new SqlConnection(ConnectionString);
            await connection.OpenAsync(cancellationToken);

            return connection;
        }
        catch (DbContextException)
        {
            throw;
        }
        catch (SqlException x) when (GetErrorCode(x.Number) == DbContextErrorCode.Timeout)
        {
            throw new DbContextException(DbContextErrorCode.Timeout, x);
        }
        catch (Exception x)
        {
            throw new DbContextException(DbContextErrorCode.ConnectionFailure, x);
        }
    }

    public Task<(RecordBatch? Result, int RecordsAffected)> QueryAsync(DbQueryCommand query, DbQueryOptions options,
        CancellationToken cancellationToken)
        => ExecuteQueryAsync(command =>
        {
            command.CommandText = query.Command;
            command.CommandTimeout = query.Timeout;
        }, options, cancellationToken);

    public Task<(RecordBatch? Result, int RecordsAffected)> QueryParameterizedAsync(DbQueryCommand query,
        CancellationToken cancellationToken)
        => ExecuteQueryAsync(command =>
        {
            command.CommandText = query.Command;
            command.CommandTimeout = query.Timeout;

            foreach (var parameter in query.Parameters ?? ImmutableDictionary<string, object?>.Empty)
                command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
        }, null, cancellationToken);

    private async Task<(RecordBatch? Result, int RecordsAffected)> ExecuteQueryAsync(Action<SqlCommand> prepareAction,
        DbQueryOptions? options, CancellationToken cancellationToken)
    {
        options ??= DbQueryOptions.Default;
        try
        {
            await using var connection = await EnsureConnectionAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandType = CommandType.Text;
            command.CommandTimeout = DefaultQueryTimeoutSeconds;
            // ROWCOUNT is a session setting, so it is set on the same connection before the query.
            if (options.Limit is > 0)
            {
                command.CommandText = $"SET ROWCOUNT {options.Limit.Value}";
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            prepareAction(command);

            var behaviorFlags = options.Stream ? CommandBehavior.SequentialAccess : CommandBehavior.Default;
            await using var reader = await command.ExecuteReaderAsync(behaviorFlags, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            var recordBatch = await reader.ToRecordBatchAsync(options, Logger, SqlAdapter, cancellationToken);
            return (recordBatch, reader.NormalizeRecordsAffected());
        }
        catch (SqlException x)
        {
            throw ConvertException(x);
        }
        catch (InvalidCastException x) when (x.Message.Contains("DBNull"))
        {
            throw new DbContextException(DbContextErrorCode.UnexpectedNullValues, x);
        }
        catch (InvalidOperationException)
        {
            throw new DbContextException(DbContextErrorCode.ProviderError,
                "Attempt to execute an invalid or empty query");
        }
        catch (DbContextException)
        {
            throw;
        }
        catch (Exception x)
        {
            throw new DbContextException(DbContextErrorCode.Unknown, x);
        }
    }

    public async Task InsertAsync(ArraySegment<DbInsertCommand> commands, CancellationToken cancellationToken)
    {
        await using var connection = await EnsureConnectionAsync(cancellationToken);
        // All commands share one transaction, so any failure rolls back every request of the segment.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            foreach (var insertCommand in commands)
            {
                var options = insertCommand.InsertOptions;
                switch (options.ConflictResolutionMode)
                {
                    case ConflictResolutionMode.None:
                    case ConflictResolutionMode.Insert:
                        await BulkCopyAsync(connection, transaction, options.DestinationTable, insertCommand.Data,
                            options.Timeout, cancellationToken);
                        break;

                    case ConflictResolutionMode.Update:
                    case ConflictResolutionMode.UpdateOrInsert:
                    case ConflictResolutionMode.UpdateOrThrow:
                        await InsertUpdateAsync(connection, transaction, insertCommand, cancellationToken);
                        break;

                    default:
                        throw new DbContextException(DbContextErrorCode.Unknown,
                            $"Unsupported conflict resolution mode <{options.ConflictResolutionMode}>");
                }
            }

            await transaction.CommitAsync(cancellationToken);
        }
        catch (Exception x)
        {
            await transaction.RollbackAsync(CancellationToken.None);
            throw x switch
            {
                DbContextException dbx => dbx,
                SqlException sqlx => ConvertException(sqlx),
                // SqlBulkCopy reads the destination's metadata first and reports a missing table
                // as an InvalidOperationException around the server error.
                InvalidOperationException { InnerException: SqlException sqlx } => ConvertException(sqlx),
                InvalidOperationException when x.Message.Contains("ColumnMapping") =>
                    new DbContextException(DbContextErrorCode.MissingColumnMapping, x),
                _ => DbContextException.CreateProviderException(x)
            };
        }
    }

    /// <summary>
    /// Upsert through a temp table shaped like the destination: load every row into it, update
    /// and/or insert from it, then drop it, all on the same connection and transaction.
    /// </summary>
    private async Task InsertUpdateAsync(SqlConnection connection, SqlTransaction transaction,
        DbInsertCommand command, CancellationToken cancellationToken)
    {
        var tempTable = new DbIdentifier($"#temp_{Guid.NewGuid():N}");
        var timeout = command.InsertOptions.Timeout;

        await ExecuteNonQueryAsync(connection, transaction,
            BuildCreateTemporaryTable(command.InsertOptions.DestinationTable, tempTable), timeout, cancellationToken);
        await BulkCopyAsync(connection, transaction, tempTable, command.Data, timeout, cancellationToken);

        if (command.InsertOptions.ConflictResolutionMode is ConflictResolutionMode.Update or ConflictResolutionMode.UpdateOrInsert)
        {
            await ExecuteNonQueryAsync(connection, transaction, BuildUpdateFromTemporaryTable(command, tempTable),
                timeout, cancellationToken);
        }

        if (command.InsertOptions.ConflictResolutionMode is ConflictResolutionMode.UpdateOrInsert or ConflictResolutionMode.UpdateOrThrow)
        {
            await ExecuteNonQueryAsync(connection, transaction, BuildInsertFromTemporaryTable(command, tempTable),
                timeout, cancellationToken);
        }

        await ExecuteNonQueryAsync(connection, transaction,
            new SqlBuilder(SqlServerDialect.Instance).Text("DROP TABLE ").Id(tempTable).ToString(), timeout, cancellationToken);
    }

    /// <summary>
    /// SELECT TOP 0 ... INTO copies the destination's columns with no rows.
    /// </summary>
    internal static string BuildCreateTemporaryTable(DbIdentifier sourceTable, DbIdentifier tempTable)
    {
        return new SqlBuilder(SqlServerDialect.Instance)
            .Text("SELECT TOP 0 * INTO ").Id(tempTable).Line()
            .From(sourceTable)
            .ToString();
    }

    /// <summary>
    /// UPDATE S SET every incoming column FROM the destination S joined to the temp table T on the
    /// key columns, each with its own comparison.
    /// </summary>
    internal static string BuildUpdateFromTemporaryTable(DbInsertCommand command, DbIdentifier tempTable)
    {
        var columns = command.Data.Schema.FieldsList.Select(x => x.Name).ToArray();
        return new SqlBuilder(SqlServerDialect.Instance)
            .Text("UPDATE S").Line()
            .Set(columns, (x, column, _) => x.Column(column, "S").Token("=").Column(column, "T"))
            .From(command.InsertOptions.DestinationTable, "S")
            .Join(tempTable, "T", command.InsertOptions.KeyColumns,
                (x, key, _) => x.Column(key.Name, "S").Token(SqlAdapter.AsText(key.Comparison)).Column(key.Name, "T"))
            .ToString();
    }

    /// <summary>
    /// Inserts the temp rows that match no destination row on the keys.
    /// </summary>
    internal static string BuildInsertFromTemporaryTable(DbInsertCommand command, DbIdentifier tempTable)
    {
        var columns = command.Data.Schema.FieldsList.Select(x => x.Name).ToArray();
        return new SqlBuilder(SqlServerDialect.Instance)
            .InsertInto(command.InsertOptions.DestinationTable, columns)
            .Select(columns, "T", wrapped: false)
            .From(tempTable, "T")
            .LeftJoin(command.InsertOptions.DestinationTable, "S", command.InsertOptions.KeyColumns,
                (x, key, _) => x.Column(key.Name, "T").Token(SqlAdapter.AsText(key.Comparison)).Column(key.Name, "S"))
            .Where(command.InsertOptions.KeyColumns, (x, key, _) => x.Column(key.Name, "S").Token("IS NULL"))
            .ToString();
    }

    private static async Task ExecuteNonQueryAsync(SqlConnection connection, SqlTransaction transaction, string sql,
        int timeout, CancellationToken cancellationToken)
    {
        await using var command = new SqlCommand(sql, connection, transaction);
        command.CommandTimeout = timeout > 0 ? timeout : DefaultQueryTimeoutSeconds;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private static async Task BulkCopyAsync(SqlConnection connection, SqlTransaction transaction, DbIdentifier table,
        RecordBatch data, int timeout, CancellationToken cancellationToken)
    {
        using var bulkCopy = new SqlBulkCopy(connection, SqlBulkCopyOptions.Default, transaction);
        bulkCopy.DestinationTableName = table.ToString(SqlServerDialect.Instance);
        bulkCopy.BulkCopyTimeout = timeout > 0 ? timeout : DefaultQueryTimeoutSeconds;

        // Columns are matched by name, so the batch may list them in any order.
        foreach (var field in data.Schema.FieldsList)
            bulkCopy.ColumnMappings.Add(field.Name, field.Name);

        using var rows = ToDataTable(data);
        await bulkCopy.WriteToServerAsync(rows, cancellationToken);
    }

    /// <summary>
    /// The rows of a batch as a table of provider values: nulls become DBNull and timestamps UTC
    /// DateTime, which datetime2 columns take.
    /// </summary>
    internal static DataTable ToDataTable(RecordBatch data)
    {
        var table = new DataTable();
        foreach (var field in data.Schema.FieldsList)
            table.Columns.Add(field.Name, typeof(object));

        var values = new object[data.ColumnCount];
        for (var rowIndex = 0; rowIndex < data.Length; rowIndex++)
        {
            for (var columnIndex = 0; columnIndex < data.ColumnCount; columnIndex++)
            {
                values[columnIndex] = data.Column(columnIndex).GetValue(rowIndex) switch
                {
                    null => DBNull.Value,
                    DateTimeOffset offset => offset.UtcDateTime,
                    var value => value
                };
            }

            table.Rows.Add(values);
        }

        return table;
    }

    public async Task<ICollection<TableInfo>> FetchSchemaAsync(CancellationToken cancellationToken)
    {
        try
        {
            await using var connection = await EnsureConnectionAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            return await FetchObjectTypesAsync(command, cancellationToken);
        }
        catch (SqlException x)
        {
            throw ConvertException(x);
        }
        catch (DbContextException)
        {
            throw;
        }
        catch (Exception x)
        {
            throw DbContextException.CreateProviderException(x);
        }
    }

    private static async Task<List<TableInfo>> FetchObjectTypesAsync(SqlCommand command,
        CancellationToken cancellationToken)
    {
        command.CommandType = CommandType.Text;
        command.Parameters.Clear();
        command.CommandText =
            """
            select o.name as [name], s.name as [schema], o.type as [type]
            from sys.objects o
            join sys.schemas s on s.schema_id = o.schema_id
            where o.type in ('U', 'V', 'P') and o.is_ms_shipped = 0
            order by s.name, o.name
            """;

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var results = new List<TableInfo>();
        while (await reader.ReadAsync(cancellationToken))
        {
            var name = reader.GetString(0);
            var schema = reader.GetString(1);
            results.Add(new TableInfo
            {
                Name = name,
                QualifiedName = new DbIdentifier(name, schema),
                TableType = ToTableType(GetObjectType(reader.GetString(2)))
            });
        }

        return results;
    }

    /// <summary>
    /// The sys.objects type codes of user tables, views and procedures.
    /// </summary>
    internal static SqlObjectType? GetObjectType(string typeCode)
    {
        return typeCode.Trim() switch
        {
            "U" => SqlObjectType.UserTable,
            "V" => SqlObjectType.View,
            "P" => SqlObjectType.StoredProcedure,
            _ => null
        };
    }

    private static TableType ToTableType(SqlObjectType? objectType)
    {
        return objectType switch
        {
            SqlObjectType.UserTable => TableType.Table,
            SqlObjectType.View => TableType.View,
            SqlObjectType.StoredProcedure => TableType.StoredProcedure,
            _ => TableType.Unknown
        };
    }

    public async Task<ICollection<TableColumn>?> FetchTableColumnsAsync(FetchTableColumnOptions options,
        CancellationToken cancellationToken)
    {
        try
        {
            await using var connection = await EnsureConnectionAsync(cancellationToken);
            await using var command = connection.CreateCommand();

            command.CommandText = "select type from sys.objects where object_id = OBJECT_ID(@name)";
            command.Parameters.AddWithValue("@name", options.QualifiedName.ToString(SqlServerDialect.Instance));
            var typeCode = await command.ExecuteScalarAsync(cancellationToken) as string;
            if (typeCode is null)
                return null;

            // Tables and views return their columns; procedures return their parameters as
            // non-nullable columns.
            if (GetObjectType(typeCode) != SqlObjectType.StoredProcedure)
                return await FetchTableOrViewColumnsAsync(options.QualifiedName, command, cancellationToken);

            var parameters = await FetchStoredProcedureParametersAsync(options.QualifiedName, command, cancellationToken);
            return parameters.Select(x => new TableColumn(x.Name, false, x)).ToList();
        }
        catch (SqlException x)
        {
            throw ConvertException(x);
        }
        catch (DbContextException)
        {
            throw;
        }
        catch (Exception x)
        {
            throw DbContextException.CreateProviderException(x);
        }
    }

    private static async Task<ICollection<TableColumn>> FetchTableOrViewColumnsAsync(DbIdentifier name,
        SqlCommand command, CancellationToken cancellationToken)
    {
        // Without a schema the lookup uses the caller's default schema.
        command.CommandType = CommandType.Text;
        command.CommandText =
            """
            select
                column_name,
                data_type,
                cast(case when is_nullable = 'NO' then 0 else 1 end as bit) as is_nullable,
                cast(numeric_precision as int) as numeric_precision,
                cast(numeric_scale as int) as numeric_scale,
                cast(character_maximum_length as bigint) as char_max_len
            from information_schema.columns
            where table_name = @name and table_schema = coalesce(@schema, schema_name())
            order by ordinal_position
            """;

        command.Parameters.Clear();
        command.Parameters.AddWithValue("@name", name.Name);
        command.Parameters.AddWithValue("@schema", (object?)name.Schema ?? DBNull.Value);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var columns = new List<TableColumn>();
        while (await reader.ReadAsync(cancellationToken))
        {
            var precision = reader.GetInt32OrNull("numeric_precision");
            var scale = reader.GetInt32OrNull("numeric_scale");
            var providerDataType = reader.GetString("data_type");
            columns.Add(new TableColumn
            {
                Name = reader.GetString("column_name"),
                ProviderDataType = providerDataType,
                Nullable = reader.GetBoolean("is_nullable"),
                Precision = precision,
                Scale = scale,
                MaxCharacterLength = reader.GetInt64OrNull("char_max_len"),
                ArrowTypeId = SqlAdapter.GetArrowTypeId(providerDataType, precision, scale)
            });
        }

        return columns;
    }

    private static async Task<ICollection<StoredProcedureParameter>> FetchStoredProcedureParametersAsync(
        DbIdentifier name, SqlCommand command, CancellationToken cancellationToken)
    {
        command.CommandType = CommandType.Text;
        command.CommandText =
            """
            select
                p.name as param_name,
                t.name as data_type,
                cast(p.precision as int) as [precision],
                cast(p.scale as int) as scale,
                cast(case when p.max_length < 0 then null else p.max_length end as bigint) as char_max_len,
                p.is_output
            from sys.parameters p
            join sys.types t on t.user_type_id = p.user_type_id
            where p.object_id = OBJECT_ID(@name)
            order by p.parameter_id
            """;

        command.Parameters.Clear();
        command.Parameters.AddWithValue("@name", name.ToString(SqlServerDialect.Instance));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var parameters = new List<StoredProcedureParameter>();
        while (await reader.ReadAsync(cancellationToken))
        {
            var dataType = reader.GetString("data_type");
            var precision = reader.GetInt32OrNull("precision");
            var scale = reader.GetInt32OrNull("scale");
            parameters.Add(new StoredProcedureParameter
            {
                Name = reader.GetString("param_name"),
                ProviderDataType = dataType,
                Direction = reader.GetBoolean("is_output") ? ParameterDirection.Output : ParameterDirection.Input,
                Precision = precision,
                Scale = scale,
                MaxCharacterLength = reader.GetInt64OrNull("char_max_len"),
                ArrowTypeId = SqlAdapter.GetArrowTypeId(dataType, precision, scale)
            });
        }

        return parameters;
    }

    public async Task<string?> FetchSqlDefinitionAsync(FetchSqlDefinitionRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            await using var connection = await EnsureConnectionAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText = "select OBJECT_DEFINITION(OBJECT_ID(@name))";
            command.Parameters.AddWithValue("@name", request.Name.ToString(Dialect));
            var definition = await command.ExecuteScalarAsync(cancellationToken);
            if (definition is null or DBNull)
            {
                Logger.LogWarning("Could not find SQL object <{sqlType}>", request.Name.ToString(Dialect));
                return null;
            }

            return (string)definition;
        }
        catch (SqlException x)
        {
            throw ConvertException(x);
        }
    }

    public async Task<ICollection<StoredProcedureParameter>?> FetchStoredProcedureDefinitionAsync(
        FetchStoredProcedureRequest request, CancellationToken cancellationToken)
    {
        try
        {
            await using var connection = await EnsureConnectionAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            return await FetchStoredProcedureParametersAsync(request.Name, command, cancellationToken);
        }
        catch (SqlException x)
        {
            throw ConvertException(x);
        }
    }

    public async Task<StoredProcedureResult> ExecuteStoredProcedureAsync(StoredProcedureOptions request,
        CancellationToken cancellationToken)
    {
        await using var connection = await EnsureConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = request.Name.ToString(Dialect);
        command.CommandType = CommandType.StoredProcedure;
        AddParameters(command, request.Parameters ?? System.Array.Empty<StoredProcedureOptions.ParameterValue>());

        try
        {
            RecordBatch? resultBatch;
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                resultBatch = await reader.ToRecordBatchAsync(null, Logger, SqlAdapter, cancellationToken);
            }

            // Output values are set only once the reader is closed. Null outputs are left out.
            RecordBatch? parameterBatch = null;
            var outParameters = command.Parameters.Cast<SqlParameter>()
                .Where(x => x.Direction != System.Data.ParameterDirection.Input).ToArray();
            if (outParameters.Length > 0)
            {
                var builder = new RecordBatch.Builder();
                foreach (var parameter in outParameters)
                {
                    if (parameter.Value is not null and not DBNull)
                        builder.AppendValue(parameter.Value, parameter.ParameterName);
                }

                parameterBatch = builder.Build();
            }

            return new StoredProcedureResult
            {
                Dataset = resultBatch,
                Parameters = parameterBatch
            };
        }
        catch (SqlException x)
        {
            throw ConvertException(x);
        }
    }

    /// <summary>
    /// Binds the procedure's parameters with their provider types; a variable-length output
    /// without a length is sized to MAX, as SQL Server requires a size for it.
    /// </summary>
    internal static void AddParameters(SqlCommand command, IEnumerable<StoredProcedureOptions.ParameterValue> parameters)
    {
        foreach (var param in parameters)
        {
            var sqlParam = command.Parameters.AddWithValue(param.Name, param.Value switch
            {
                null => DBNull.Value,
                DateTimeOffset offset => offset.UtcDateTime,
                var value => value
            });
            sqlParam.Direction = param.Direction.ToDataDirection();
            sqlParam.SqlDbType = SqlAdapter.ToSqlDbType(param.Type);

            if (param.MaxCharacterLength != null)
                sqlParam.Size = param.MaxCharacterLength.Value;
            else if (param.Direction != ParameterDirection.Input && sqlParam.SqlDbType is SqlDbType.NVarChar or SqlDbType.Binary)
                sqlParam.Size = -1;
        }
    }

    public async Task CreateTableAsync(Schema schema, DbSchemaSynchronizationOptions options,
        CancellationToken cancellationToken)
    {
        try
        {
            // The migration runner is synchronous, so it runs on the thread pool.
            await Task.Run(() => MigrationRunner.Up(new DbMigration(schema, options)), cancellationToken);
        }
        catch (Exception x)
        {
            throw ConvertMigrationException(x);
        }
    }

    public async Task AlterSchemaAsync(Schema schema, DbSchemaSynchronizationOptions options,
        CancellationToken cancellationToken)
    {
        try
        {
            await Task.Run(() => MigrationRunner.Up(new DbAlterTableMigration(schema, options)), cancellationToken);
        }
        catch (Exception x)
        {
            throw ConvertMigrationException(x);
        }
    }

    private static DbContextException ConvertMigrationException(Exception ex)
    {
        // FluentMigrator may wrap the server error.
        return (ex as SqlException ?? ex.InnerException as SqlException) is { } sqlException
            ? ConvertException(sqlException)
            : new DbContextException(DbContextErrorCode.Unknown, ex);
    }

    /// <summary>
    /// The context error code of a SQL Server error number.
    /// </summary>
    internal static DbContextErrorCode GetErrorCode(int number)
    {
        return number switch
        {
            // Invalid object name
            208 => DbContextErrorCode.TableNotFound,
            // Invalid column name
            207 => DbContextErrorCode.MissingColumnMapping,
            // Could not find stored procedure
            2812 => DbContextErrorCode.NotFound,
            // Client-side timeout
            -2 => DbContextErrorCode.Timeout,
            // Network path, connection, database open and login failures
            53 or -1 or 4060 or 18456 => DbContextErrorCode.ConnectionFailure,
            _ => DbContextErrorCode.ProviderError
        };
    }

    private static DbContextException ConvertException(SqlException ex)
    {
        return new DbContextException(GetErrorCode(ex.Number), ex);
    }

    /// <summary>
    /// There is nothing to release, because each operation opens and disposes its own connection.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }
}
