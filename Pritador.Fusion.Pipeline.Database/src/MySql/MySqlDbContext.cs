/*
 * Adapts a MySQL server to the pipeline's IDbContext. It runs queries into Arrow record batches,
 * writes Arrow data through batched parameterized inserts or temporary-table merges, and reads
 * catalog metadata from information_schema. It also fetches object definitions, calls stored
 * procedures and applies FluentMigrator migrations. Each connecting operation opens its own
 * connection through EnsureConnectionAsync from ConnectionString, so that property must be set
 * first and no connection outlives a call. Metadata helpers share one MySqlCommand per call and
 * reset its text and parameters before running, and MySQL errors are translated into
 * DbContextException categories.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Apache.Arrow;
using Pritador.Arrow;
using Pritador.Fusion.Pipeline.Database.Commands;
using Pritador.Fusion.Pipeline.Database.Extensions;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Pritador.Fusion.Pipeline.Database.Models;
using Pritador.Fusion.Pipeline.Database.Operators;
using Pritador.Fusion.Pipeline.Database.ResourceHandlers.Commands;
using FluentMigrator.Infrastructure;
using FluentMigrator.Runner;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using RecordBatch = Apache.Arrow.RecordBatch;

namespace Pritador.Fusion.Pipeline.Database.MySql;

/// <summary>
/// Between calls the context keeps only the connection string, the migration runner and the logger;
/// connections are created and disposed inside each operation.
/// </summary>
public class MySqlDbContext : IDbContext, IAsyncDisposable
{
    /// <summary>
    /// A literal SQL tuple spliced straight into the NOT IN filters of the catalog queries, so the
    /// server's internal schemas never appear in object listings, column lookups or parameter
    /// lookups.
    /// </summary>
    private static readonly string SystemSchemas = "('sys', 'mysql', 'information_schema', 'performance_schema')";

    /// <summary>
    /// Provider keywords that FetchSqlDefinitionAsync accepts; the accepted keyword is also the
    /// word placed after SHOW CREATE, so an object whose adapter name is outside this set gets no
    /// definition.
    /// </summary>
    private static readonly string[] SupportedObjectTypes =
        ["VIEW", "TABLE", "PROCEDURE"];

    /// <summary>
    /// MySqlConnector measures CommandTimeout in seconds; ExecuteQueryAsync applies this value
    /// first, and the caller's prepare action then replaces it with the query's own timeout.
    /// </summary>
    private static readonly int DefaultQueryTimeoutSeconds = 5000;
    /// <summary>
    /// One shared adapter maps between MySQL types, Arrow type ids, parameter directions and
    /// comparison tokens; it is static because the static helpers use it too.
    /// </summary>
    private static readonly MySqlTypeAdapter SqlAdapter = new MySqlTypeAdapter();

    public SqlDialect Dialect => MySqlDialect.Instance;

    /// <summary>
    /// Read by EnsureConnectionAsync on every call; null, empty or whitespace makes each connecting
    /// operation fail with ConnectionFailure.
    /// </summary>
    public string? ConnectionString { get; set; }

    private IMigrationRunner MigrationRunner { get; }

    private ILogger Logger { get; }

    /// <summary>
    /// The runner is kept for CreateTableAsync and AlterSchemaAsync; the logger is passed to record
    /// batch conversion and used for warnings.
    /// </summary>
    public MySqlDbContext(IMigrationContext context, IMigrationRunner migrationRunner, ILogger<MySqlDbContext> logger)
    {
        MigrationRunner = migrationRunner;
        Logger = logger;
    }

    /// <summary>
    /// Probes connectivity by opening a connection and disposing it at once.
    /// InvalidOperationException is reported as Timeout and every other failure as
    /// ConnectionFailure.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        try
        {
            await using var connection = await EnsureConnectionAsync(cancellationToken);
        }
        catch (InvalidOperationException x)
        {
            throw new DbContextException(DbContextErrorCode.Timeout, x);
        }
        catch (MySqlException x)
        {
            throw new DbContextException(DbContextErrorCode.ConnectionFailure, x);
        }
        catch (Exception x)
        {
            throw new DbContextException(DbContextErrorCode.ConnectionFailure, x);
        }
    }

    /// <summary>
    /// Runs raw query text with the caller's row-limit and streaming options; the command gets the
    /// query's text and timeout but no parameters.
    /// </summary>
    public Task<(RecordBatch Result, int RecordsAffected)> QueryAsync(
        DbQueryCommand query,
        DbQueryOptions options,
        CancellationToken cancellationToken)
        => ExecuteQueryAsync(command =>
        {
            command.CommandText = query.Command;
            command.CommandTimeout = query.Timeout;
        }, options, cancellationToken);

    /// <summary>
    /// Sends every insert command through one MySqlBatch in one transaction, so either all of them
    /// apply or the rollback undoes them all. The loop only queues commands; nothing reaches the
    /// server until ExecuteNonQueryAsync. For example, an Insert with 3 rows plus an UpdateOrInsert
    /// with 2 rows queues 3 plain inserts, then create, 2 staging inserts, update, merge insert and
    /// drop: 9 batch commands.
    /// </summary>
    public async Task InsertAsync(ArraySegment<DbInsertCommand> commands, CancellationToken cancellationToken)
    {
        await using var connection = await EnsureConnectionAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        await using var batch = connection.CreateBatch();
        // Binding the batch to the transaction makes all its commands run inside it.
        batch.Transaction = transaction;
        // Every helper reuses this one builder and calls Clear before building, so no statement
        // carries text from the previous one.
        var queryBuilder = new SqlBuilder(new StringBuilder(), MySqlDialect.Instance);
        try
        {
            foreach (var insertCommand in commands)
                switch (insertCommand.InsertOptions.ConflictResolutionMode)
                {
                    // None and Insert both write straight into the destination; the update modes
                    // below go through a staging temporary table.
                    case ConflictResolutionMode.None:
                    case ConflictResolutionMode.Insert:
                        BuildInsertCommand(queryBuilder, batch, insertCommand.InsertOptions.DestinationTable,
                            insertCommand);

                        break;
                    case ConflictResolutionMode.Update:
                    case ConflictResolutionMode.UpdateOrInsert:
                    case ConflictResolutionMode.UpdateOrThrow:
                        BuildInsertUpdateCommand(queryBuilder, batch, insertCommand);
                        break;

                    default:
                        // This DbContextException is caught by the general handler below, which
                        // rolls back and passes it to CreateProviderException.
                        throw new DbContextException(DbContextErrorCode.Unknown,
                            $"Unsupported conflict resolution mode <{insertCommand.InsertOptions.ConflictResolutionMode}>");
                }

            await batch.ExecuteNonQueryAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch (MySqlException x)
        {
            // CancellationToken.None lets the rollback run even when the failure came from the
            // caller's token being cancelled.
            await transaction.RollbackAsync(CancellationToken.None);
            throw ConvertException(x);
        }
        catch (Exception x)
        {
            await transaction.RollbackAsync(CancellationToken.None);
            throw DbContextException.CreateProviderException(x);
        }
    }

    /// <summary>
    /// Opens a fresh connection that the caller owns and must dispose, which every caller does with
    /// await using. A blank ConnectionString fails before any network call, and all failures
    /// surface as DbContextException with ConnectionFailure.
    /// </summary>
    private async Task<MySqlConnection> EnsureConnectionAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(ConnectionString))
                throw new DbContextException(DbContextErrorCode.ConnectionFailure,
                    "Connection string is invalid or not set");

            var connection = new MySqlConnection(ConnectionString);
            await connection.OpenAsync(cancellationToken);

            return connection;
        }

        catch (MySqlException x)
        {
            throw new DbContextException(DbContextErrorCode.ConnectionFailure, x);
        }
        catch (Exception x)
        {
            throw new DbContextException(DbContextErrorCode.ConnectionFailure, x);
        }
    }


    /// <summary>
    /// Same as QueryAsync, but binds each entry of query.Parameters by name. A null dictionary
    /// binds nothing, and the null options become DbQueryOptions.Default in ExecuteQueryAsync.
    /// </summary>
    public Task<(RecordBatch Result, int RecordsAffected)> QueryParameterizedAsync(DbQueryCommand query,
        CancellationToken cancellationToken)
    {
        return ExecuteQueryAsync(command =>
        {
            command.CommandText = query.Command;
            command.CommandTimeout = query.Timeout;

            foreach (var parameter in query.Parameters ?? ImmutableDictionary<string, object?>.Empty)
                command.Parameters.AddWithValue(parameter.Key, parameter.Value);
        }, null, cancellationToken);
    }

    /// <summary>
    /// Shared query path. It opens a connection and applies an optional row limit. It then lets
    /// prepareAction fill in the text, timeout and parameters, and converts the reader into an
    /// Arrow RecordBatch paired with the normalized affected-row count.
    /// </summary>
    private async Task<(RecordBatch Result, int RecordsAffected)> ExecuteQueryAsync(
        Action<MySqlCommand> prepareAction,
        DbQueryOptions? options, CancellationToken cancellationToken)
    {
        options ??= DbQueryOptions.Default;
        try
        {
            await using var connection = await EnsureConnectionAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandType = CommandType.Text;
            // A fallback timeout that stays in force only if prepareAction sets none.
            command.CommandTimeout = DefaultQueryTimeoutSeconds;
            // For example, Limit 100 sends SET SQL_SELECT_LIMIT = 100 on this same connection
            // before the real query, so a following SELECT returns at most 100 rows. A null or
            // non-positive Limit skips the step; the number is formatted into the text, not bound.
            if (options.Limit is > 0)
            {
                command.CommandText = $"SET SQL_SELECT_LIMIT = {options.Limit}";
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            // The action must run after the limit statement because it reuses the same command and
            // overwrites the CommandText used for the limit.
            prepareAction(command);

            // Streaming uses SequentialAccess, under which columns must be read in order and large
            // values need not be buffered as a whole row.
            var behaviorFlags = options.Stream ? CommandBehavior.SequentialAccess : CommandBehavior.Default;
            await using var reader =
                await command.ExecuteReaderAsync(behaviorFlags, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            var recordBatch = await reader.ToRecordBatchAsync(options, Logger, SqlAdapter, cancellationToken);
            return (recordBatch, reader.NormalizeRecordsAffected());
        }

        catch (MySqlException x)
        {
            throw new DbContextException(DbContextErrorCode.ProviderError, x);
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


    /// <summary>
    /// Merges rows through a staging temporary table, all queued into the same batch: create the
    /// table, load the rows, optionally update matches, optionally insert non-matches, then drop
    /// the table. MySQL temporary tables belong to the session, so these steps rely on the batch's
    /// single connection. Example with key Id and incoming Ids 1, 2, 3 where 1 and 2 exist: Update
    /// changes 1 and 2 and leaves 3 unused; UpdateOrInsert also adds 3; UpdateOrThrow leaves 1 and
    /// 2 untouched and adds 3.
    /// </summary>
    private static void BuildInsertUpdateCommand(SqlBuilder builder, MySqlBatch batch, DbInsertCommand command)
    {
        // 1. create a temp table with the same schema
        var batchCommand = batch.CreateBatchCommand();
        var tempTable = BuildTemporaryTable(builder, command.InsertOptions.DestinationTable, batchCommand);
        // Creation is queued before the row inserts, which target the new table.
        batch.BatchCommands.Add(batchCommand);
        BuildInsertCommand(builder, batch, tempTable, command);
        // Pairs each incoming field with its ordinal; these drive the SET list and the insert
        // column list.
        var columns = command.Data.Schema.Fields.Values
            .Select((value, index) => new Column(index, value)).ToArray();
        switch (command.InsertOptions.ConflictResolutionMode)
        {
            case ConflictResolutionMode.Update or ConflictResolutionMode.UpdateOrInsert:
            {
                var updateCommand = batch.CreateBatchCommand();
                // Builds UPDATE destination S JOIN staging T ON each key column, compared with
                // that key's own comparison token, then SETs every incoming column of S from T,
                // key columns included.
                updateCommand.CommandText = builder.Clear()
                    .Update(command.InsertOptions.DestinationTable, "S")
                    .Join(tempTable, "T", command.InsertOptions.KeyColumns,
                        (x, key, _) => x.Column(key.Name, "S").Token(
                            SqlAdapter.AsText(key.Comparison)).Column(
                            key.Name, "T"))
                    .Set(columns, (x, column, _) => x.Column(column.Field.Name, "S")
                        .Token("=").Column(column.Field.Name, "T"))
                    .ToString();
                batch.BatchCommands.Add(updateCommand);
                break;
            }
        }

        switch (command.InsertOptions.ConflictResolutionMode)
        {
            case ConflictResolutionMode.UpdateOrInsert or ConflictResolutionMode.UpdateOrThrow:
            {
                var insertCommand = batch.CreateBatchCommand();
                // Copies only the staging rows whose key finds no partner in the destination. The
                // LEFT JOIN leaves the S key columns NULL for those rows and the WHERE keeps just
                // them, so existing rows are not duplicated.
                insertCommand.CommandText = builder.Clear()
                    .InsertInto(command.InsertOptions.DestinationTable, columns.Select(x => x.Field.Name))
                    .Select(columns.Select(x => x.Field.Name), "T", wrapped: false)
                    .From(tempTable, "T")
                    .LeftJoin(command.InsertOptions.DestinationTable, "S",
                        command.InsertOptions.KeyColumns,
                        (x, key, _) => x.Column(key.Name, "T")
                            .Token(SqlAdapter.AsText(key.Comparison))
                            .Column(key.Name, "S"))
                    .Where(command.InsertOptions.KeyColumns,
                        (x, key, _) => x.Column(key.Name, "S").Token("IS NULL"))
                    .ToString();
                batch.BatchCommands.Add(insertCommand);
                break;
            }
        }

        // Dropping is queued last so the update and insert can still read the staging rows.
        var cleanupCommand = batch.CreateBatchCommand();
        cleanupCommand.CommandText = builder.Clear().Text("DROP TEMPORARY TABLE ").Id(tempTable).ToString();
        batch.BatchCommands.Add(cleanupCommand);
    }

    /// <summary>
    /// CREATE TEMPORARY TABLE ... AS SELECT * FROM source LIMIT 0 copies the source's column layout
    /// without any rows. The name is temp_ followed by the current UTC tick count. This only fills
    /// in the given command's text; the caller adds it to the batch.
    /// </summary>
    private static DbIdentifier BuildTemporaryTable(SqlBuilder builder, DbIdentifier sourceTable,
        DbBatchCommand command)
    {
        var tempTable = new DbIdentifier($"temp_{DateTime.UtcNow.Ticks}");
        command.CommandText = builder.Clear().Text("CREATE TEMPORARY TABLE ").Id(tempTable).Token("AS").SelectAll()
            .From(sourceTable).Token("LIMIT 0").ToString();
        return tempTable;
    }

    private static void BuildInsertCommand(SqlBuilder builder, MySqlBatch batch, DbIdentifier destinationTable,
        DbInsertCommand insertCommand)
    {
        var preparedSql = builder.Clear()
            .InsertInto(destinationTable, insertCommand.Data.Schema.Fields.Select(x => x.Value.Name))
            .Token("VALUES")
            .Token("(")
            .Delimited(insertCommand.Data.Schema.Fields, (x, _, index) => x.Text("@p").Value(index), ",")
            .Token(")")
            .ToString();

        for (var rowIndex = 0; rowIndex < insertCommand.Data.Length; rowIndex++)
        {
            var batchCommand = batch.CreateBatchCommand();
            batchCommand.CommandType = CommandType.Text;
            batchCommand.CommandText = preparedSql;

            for (var columnIndex = 0; columnIndex < insertCommand.Data.ColumnCount; columnIndex++)
            {
                var value = insertCommand.Data.Column(columnIndex).GetValue(rowIndex);
                // The name must match the placeholder built for the same index above.
                var parameter = new MySqlParameter($"@p{columnIndex}", value);

                batchCommand.Parameters.Add(parameter);
            }

            batch.BatchCommands.Add(batchCommand);
        }
    }

    /// <summary>
    /// Returns every table, view and routine outside the system schemas, copied into a list to
    /// satisfy the ICollection return type.
    /// </summary>
    public async Task<ICollection<TableInfo>> FetchSchemaAsync(CancellationToken cancellationToken)
    {
        try
        {
            await using var connection = await EnsureConnectionAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            var results = new List<TableInfo>();
            results.AddRange(await FetchObjectTypesAsync(command, cancellationToken));
            return results;
        }
        catch (MySqlException x)
        {
            throw ConvertException(x);
        }
        catch (Exception x)
        {
            throw DbContextException.CreateProviderException(x);
        }
    }

    public async Task<ICollection<TableColumn>?> FetchTableColumnsAsync(FetchTableColumnOptions options,
        CancellationToken cancellationToken)
    {
        try
        {
            await using var connection = await EnsureConnectionAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            // Matches by bare name, case-insensitively and across all schemas, taking the first
            // hit. The reused command is safe because each helper disposes its reader before
            // returning, and a MySQL connection allows only one open reader.
            var objectType = (await FetchObjectTypesAsync(command, cancellationToken)).FirstOrDefault(x =>
                x.Name.Equals(options.QualifiedName.Name, StringComparison.InvariantCultureIgnoreCase));
            if (objectType is null)
                return null;

            // Tables, views and functions (which map to Unknown) take the
            // information_schema.columns path. Only stored procedures report their parameters,
            // each as a non-nullable TableColumn.
            if (objectType.TableType != TableType.StoredProcedure)
                return await FetchTableOrViewColumnsAsync(options.QualifiedName, command,
                    cancellationToken);


            var parameters =
                await FetchStoredProcedureParametersAsync(options.QualifiedName, command, cancellationToken);
            var columns = new List<TableColumn>();
            columns.AddRange(parameters.Select(x =>
                new TableColumn(x.Name, false, x)));

            return columns;
        }
        catch (Exception x)
        {
            throw DbContextException.CreateProviderException(x);
        }
    }


    /// <summary>
    /// Finds the object by exact qualified name and maps its type to a provider keyword. It then
    /// runs SHOW CREATE with that keyword and name and concatenates the definition column of all
    /// returned rows. A missing object or unsupported keyword logs a warning and returns null.
    /// </summary>
    public async Task<string?> FetchSqlDefinitionAsync(FetchSqlDefinitionRequest request,
        CancellationToken cancellationToken)
    {
        await using var connection = await EnsureConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();

        var objectTypes = await FetchObjectTypesAsync(command, cancellationToken);

        var objectType = objectTypes.FirstOrDefault(x => x.QualifiedName.Equals(request.Name));
        if (objectType == null)
        {
            Logger.LogWarning("Could not find SQL object type <{sqlType}>", request.Name.ToString(Dialect));
            return null;
        }

        var providerObjectType = SqlAdapter.GetObjectTypeName(objectType.TableType);
        if (!SupportedObjectTypes.Contains(providerObjectType))
        {
            Logger.LogWarning("Unsupported object type '{objectType}'", objectType);
            return null;
        }

        // Clears what the catalog query left on the reused command.
        command.Parameters.Clear();
        command.CommandType = CommandType.Text;
        command.CommandText = new SqlBuilder(Dialect).Text("SHOW CREATE").Token(providerObjectType).Id(request.Name)
            .ToString();


        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        // SHOW CREATE TABLE and SHOW CREATE VIEW put the definition in the second column, while
        // SHOW CREATE PROCEDURE has sql_mode second and the definition third, hence index 2 only
        // for procedures.
        var columnIndex = objectType.TableType == TableType.StoredProcedure ? 2 : 1;
        var resultBuilder = new StringBuilder();
        while (await reader.ReadAsync(cancellationToken))
            resultBuilder.Append(reader.GetString(columnIndex));

        return resultBuilder.ToString();
    }

    /// <summary>
    /// Runs a FluentMigrator migration built from the Arrow schema and options. Up is synchronous,
    /// so it runs on the thread pool, and the token can only stop it from starting, not halt a
    /// running migration. MySQL errors are converted and all others become Unknown.
    /// </summary>
    public async Task CreateTableAsync(
        Schema schema,
        DbSchemaSynchronizationOptions options,
        CancellationToken cancellationToken)
    {
        try
        {
            await Task.Run(() =>
            {
                var migration = new DbMigration(schema, options);
                MigrationRunner.Up(migration);
            }, cancellationToken);
        }
        catch (MySqlException x)
        {
            throw ConvertException(x);
        }
        catch (Exception x)
        {
            throw new DbContextException(DbContextErrorCode.Unknown, x);
        }
    }

    /// <summary>
    /// Same path as CreateTableAsync, but with DbAlterTableMigration applied to an existing table.
    /// </summary>
    public async Task AlterSchemaAsync(
        Schema schema,
        DbSchemaSynchronizationOptions options,
        CancellationToken cancellationToken)
    {
        try
        {
            await Task.Run(() =>
            {
                var migration = new DbAlterTableMigration(schema, options);
                MigrationRunner.Up(migration);
            }, cancellationToken);
        }
        catch (MySqlException x)
        {
            throw ConvertException(x);
        }
        catch (Exception x)
        {
            throw new DbContextException(DbContextErrorCode.Unknown, x);
        }
    }

    private static async Task<ICollection<TableColumn>> FetchTableOrViewColumnsAsync(DbIdentifier name,
        MySqlCommand command, CancellationToken cancellationToken)
    {
        var tableName = name.Name;
        var schema = name.Schema;


        // Only this fixed filter fragment is spliced into the text; the name and schema values
        // themselves are bound as parameters.
        var whereSchema = schema == null ? "and Table_Schema in (SELECT DATABASE())" : "and Table_Schema = @schema";
        command.CommandType = CommandType.Text;
        command.CommandText =
            $$"""
              select
                  Column_Name,
                  Data_Type,
                  (
                      case
                          when Is_Nullable = 'NO' then 0
                          else 1
                      end
                  ) 'Is_Nullable',
                  Numeric_Precision,
                  Numeric_Scale,
                  Character_Maximum_Length 'char_max_len',
                  Ordinal_Position 'ordinal_position',
                  Table_Catalog 'catalog',
                  Table_Schema 'schema',
                  Table_Name 'table_name'
              from
                  information_schema.columns
              where
                  table_name = @name
                  {{whereSchema}}
                  and table_schema not in {{SystemSchemas}}
              order by
                  table_name,
                  ordinal_position
              """;

        // The command arrives with parameters from earlier use, so they are cleared before
        // binding.
        command.Parameters.Clear();
        command.Parameters.AddWithValue("@name", tableName);
        if (schema != null) command.Parameters.AddWithValue("@schema", schema);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var columns = new List<TableColumn>();

        while (await reader.ReadAsync(cancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var precision = reader.GetInt32OrNull("Numeric_Precision");
            var scale = reader.GetInt32OrNull("Numeric_Scale");
            var providerDataType = reader.GetString("Data_Type");
            var col = new TableColumn
            {
                Name = reader.GetString("Column_Name"),
                ProviderDataType = providerDataType,
                Nullable = reader.GetBoolean("Is_Nullable"),
                Precision = precision,
                Scale = scale,
                MaxCharacterLength = reader.GetInt64OrNull("char_max_len"),
                ArrowTypeId =
                    SqlAdapter.GetArrowTypeId(providerDataType, precision, scale)
            };
            columns.Add(col);
        }

        return columns;
    }

    /// <summary>
    /// Reads a routine's parameters by name and schema from information_schema.parameters in
    /// ordinal order. A row with no parameter mode but a data type, which is how MySQL lists a
    /// function's return value, is reported as RETURN before the adapter maps it to a direction.
    /// </summary>
    private static async Task<ICollection<StoredProcedureParameter>> FetchStoredProcedureParametersAsync(
        DbIdentifier name, MySqlCommand command, CancellationToken cancellationToken)
    {
        command.CommandType = CommandType.Text;
        command.CommandText =
            $"""
             
                             select
                                 parameter_name 'param_name',
                                 data_type 'data_type',
                                 false 'is_nullable',
                                 numeric_precision 'precision',
                                 numeric_scale 'scale',
                                 case
                                     when parameter_mode is null
                                     and data_type is not null then 'RETURN'
                                     else parameter_mode
                                 end 'parameter_mode',
                                 ordinal_position 'ordinal_position',
                                 character_maximum_length 'char_max_len',
                                 specific_catalog 'catalog',
                                 specific_schema 'schema',
                                 specific_name 'proc_name',
                                 routine_type 'routine_type'
                             from
                                 information_schema.parameters
                             where
                                 specific_name = @name
                                 and specific_schema = @schema
                                 and specific_schema not in {SystemSchemas}
                             order by
                                 specific_schema,
                                 ordinal_position
             """;

        command.Parameters.Clear();
        command.Parameters.AddWithValue("@name", name.Name);
        command.Parameters.AddWithValue("@schema", name.Schema);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var parameters = new List<StoredProcedureParameter>();
        while (await reader.ReadAsync(cancellationToken))
        {
            var dataTypeStr = reader.GetString("data_type");

            var precision = reader.GetInt32OrNull("precision");
            var scale = reader.GetInt32OrNull("scale");
            var param = new StoredProcedureParameter
            {
                Name = reader.GetString("param_name"),
                ProviderDataType = dataTypeStr,
                Direction = SqlAdapter.GetDirection(reader.GetString("parameter_mode")),
                Precision = precision,
                Scale = scale,
                MaxCharacterLength = reader.GetInt64OrNull("char_max_len"),
                ArrowTypeId = SqlAdapter.GetArrowTypeId(dataTypeStr, precision, scale)
            };


            parameters.Add(param);
        }

        return parameters;
    }

    /// <summary>
    /// Lists tables and views from information_schema.tables and routines from
    /// information_schema.routines in one UNION, which also drops exact duplicate rows. BASE TABLE,
    /// VIEW and PROCEDURE map to their TableType and FUNCTION to Unknown. Any other type string
    /// throws NotImplementedException and aborts the whole listing.
    /// </summary>
    private static async Task<IEnumerable<TableInfo>> FetchObjectTypesAsync(MySqlCommand command,
        CancellationToken cancellationToken)
    {
        command.CommandType = CommandType.Text;
        // This query takes no parameters, so leftovers from earlier use are cleared.
        command.Parameters.Clear();
        command.CommandText =
            $"""
             select table_name as 'name',
                         table_type as 'type',
                         table_schema as 'schema',
                         table_catalog as 'catalog'
             from information_schema.tables
             where table_schema not in {SystemSchemas}
             union
             select specific_name as 'name',
                     routine_type as 'type',
                     routine_schema as 'schema',
                     routine_catalog as 'catalog'
             from information_schema.routines
             where routine_schema not in {SystemSchemas}
             """;

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var results = new List<TableInfo>();
        while (await reader.ReadAsync(cancellationToken))
        {
            var name = reader.GetString("name");
            var tableTypeStr = reader.GetString("type");
            var schema = reader.GetString("schema");

            var tableType = tableTypeStr switch
            {
                "BASE TABLE" => TableType.Table,
                "PROCEDURE" => TableType.StoredProcedure,
                "FUNCTION" => TableType.Unknown,
                "VIEW" => TableType.View,
                _ => throw new NotImplementedException("Did not expect value <" + tableTypeStr + ">")
            };
            results.Add(new TableInfo
            {
                Name = name,
                QualifiedName = new DbIdentifier(name, schema),
                TableType = tableType
            });
        }

        return results;
    }

    /// <summary>
    /// Returns the named routine's parameters on a fresh connection without first checking the
    /// object type, unlike FetchTableColumnsAsync.
    /// </summary>
    public async Task<ICollection<StoredProcedureParameter>?> FetchStoredProcedureDefinitionAsync(
        FetchStoredProcedureRequest request, CancellationToken cancellationToken)
    {
        await using var connection = await EnsureConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        return await FetchStoredProcedureParametersAsync(request.Name, command, cancellationToken);
    }

    /// <summary>
    /// Calls a stored procedure by qualified name, binding each supplied parameter with its
    /// direction, MySQL type and optional size. It returns the result rows as a RecordBatch, plus a
    /// second batch of values when any parameter is not a pure input. Only MySqlException raised
    /// while executing is converted; connection and binding errors propagate as thrown.
    /// </summary>
    public async Task<StoredProcedureResult> ExecuteStoredProcedureAsync(StoredProcedureOptions request,
        CancellationToken cancellationToken)
    {
        await using var connection = await EnsureConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        var parameters = request.Parameters ?? System.Array.Empty<StoredProcedureOptions.ParameterValue>();

        command.CommandText = request.Name.ToString(Dialect);
        command.CommandType = CommandType.StoredProcedure;

        foreach (var param in parameters)
        {
            // A DateTimeOffset is sent as its DateTime part, the clock time without the offset;
            // all other values are bound unchanged.
            var sqlParam = param.Value switch
            {
                DateTimeOffset val => command.Parameters.AddWithValue(param.Name, val.DateTime),
                _ => command.Parameters.AddWithValue(param.Name, param.Value)
            };
            sqlParam.Direction = param.Direction.ToDataDirection();
            sqlParam.MySqlDbType = SqlAdapter.ToSqlDbType(param.Type);

            // Size is set only when a maximum length is given; otherwise the provider default
            // applies.
            if (param.MaxCharacterLength != null)
                sqlParam.Size = param.MaxCharacterLength.Value;
        }

        try
        {
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            RecordBatch? parameterBatch = null;
            var resultBatch = await reader.ToRecordBatchAsync(null, Logger, SqlAdapter, cancellationToken);
            // Output values arrive after the last result set, so the reader is closed first.
            await reader.CloseAsync();
            // Output, input-output and return-value parameters all qualify here.
            var outParameters = command.Parameters.Where(x => x.Direction != System.Data.ParameterDirection.Input);
            if (outParameters.Any())
            {
                var builder = new RecordBatch.Builder();
                foreach (var parameter in outParameters)
                {
                    // Parameters whose value is still null are left out, so the batch can have
                    // fewer columns than there are output parameters.
                    if (parameter.Value != null)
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
        catch (MySqlException x)
        {
            throw ConvertException(x);
        }
    }

    /// <summary>
    /// Maps missing table, unknown column and missing stored procedure errors to specific
    /// categories and every other code to ProviderError. Only the message is kept; the
    /// MySqlException itself is not attached.
    /// </summary>
    private static DbContextException ConvertException(MySqlException ex)
    {
        switch (ex.ErrorCode)
        {
            case MySqlErrorCode.NoSuchTable:
                return new DbContextException(DbContextErrorCode.TableNotFound, ex.Message);
            case MySqlErrorCode.BadFieldError:
                return new DbContextException(DbContextErrorCode.MissingColumnMapping, ex.Message);
            default:
                switch (ex.ErrorCode)
                {
                    case MySqlErrorCode.StoredProcedureDoesNotExist:
                        return new DbContextException(DbContextErrorCode.NotFound, ex.Message);

                    default:
                        return new DbContextException(DbContextErrorCode.ProviderError, ex.Message);
                }
        }
    }


    /// <summary>
    /// Returns a completed task, since every operation disposes its own connection.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Pairs a schema field with its ordinal for building the merge statements' column lists.
    /// </summary>
    private record struct Column(int Index, Field Field);
}
