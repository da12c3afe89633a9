/*
 * Connects a pipeline resource to a SQLite database file and performs schema discovery, queries,
 * bulk inserts, upserts and migrations against it. Every public operation is pushed onto the
 * injected task scheduler with Task.Factory.StartNew. Each operation opens its own connection
 * through EnsureConnection and disposes it before its task ends, so no connection or transaction
 * state survives between calls. Query results come back as an Arrow RecordBatch plus an
 * affected-row count. SqliteException failures are turned into DbContextException codes, mostly by
 * ConvertException.
 */
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Text;
using Pritador.Arrow;
using Apache.Arrow;
using FluentMigrator;
using FluentMigrator.Infrastructure;
using FluentMigrator.Runner;
using MessagePack;
using Microsoft.Data.Sqlite;
using Polly;

namespace Pritador.Fusion.Pipeline.Database.Sqlite;

using Microsoft.Extensions.Logging;

using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain.Resources;

using Pritador.Fusion.Pipeline.Database.Commands;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Pritador.Fusion.Pipeline.Database.Models;
using Pritador.Fusion.Pipeline.Database.Operators;
using Pritador.Fusion.Pipeline.Database.ResourceHandlers.Commands;
using Apache.Arrow.Types;
using DbCommand = System.Data.Common.DbCommand;

public class SqliteDbContext : IDbContext
{
    /// <summary>
    /// Fallback used by CalculateCommandTimeout when the configuration has no positive timeout.
    /// </summary>
    private static readonly int DefaultCommandTimeoutSeconds = 5;
    /// <summary>
    /// Shared, stateless mapping between SQLite declared types, Arrow type ids and comparison
    /// operator text, used for reading columns and building SQL.
    /// </summary>
    private static readonly SqliteTypeAdapter SqlAdapter = new();

    /// <summary>
    /// Taken from the migration context's connection, so queries here and migrations run by
    /// MigrationRunner use the same connection string.
    /// </summary>
    private string ConnectionString { get; set; }
    private ILogger Logger { get; }

    private Guid ResourceId { get; }
    private SqliteConfiguration Configuration { get; }
    private IMigrationRunner MigrationRunner { get; }
    /// <summary>
    /// Every Task.Factory.StartNew call in this class runs its work on this scheduler.
    /// </summary>
    private TaskScheduler Scheduler { get; }
    public SqlDialect Dialect => SqliteDialect.Instance;

    /// <summary>
    /// Set after the first successful directory creation in EnsureConnection, so later connections
    /// skip that step; it is not synchronized across threads.
    /// </summary>
    private bool IsInitialized { get; set; }

    public SqliteDbContext(Resource resource, SqliteConfiguration config, IMigrationContext context, IMigrationRunner migrationRunner, ILogger<SqliteDbContext> logger, TaskScheduler scheduler)
    {
        ResourceId = resource.Id;
        Configuration = config;
        Logger = logger;
        MigrationRunner = migrationRunner;
        ConnectionString = context.Connection;
        Scheduler = scheduler;
    }

    /// <summary>
    /// Prepares the resource data folder and proves the database can be opened by opening a
    /// connection and disposing it at once; any open failure surfaces as the DbContextException
    /// raised by EnsureConnection.
    /// </summary>
    public Task ConnectAsync(CancellationToken cancellationToken)
    {
        // LongRunning is only a hint to the scheduler; the cancellation token is also passed so a
        // token cancelled before the task starts prevents it from running.
        return Task.Factory.StartNew(() =>
        {
            // create resource data directory
            var resourceFolder = Path.Combine(AppInfo.ResourceDataDirectory, ResourceId.ToString());
            if (!Directory.Exists(resourceFolder))
            {
                Directory.CreateDirectory(resourceFolder);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Opened only to validate the connection string and file access; the using declaration
            // closes it when the lambda returns.
            using var connection = this.EnsureConnection();
        }, cancellationToken, TaskCreationOptions.LongRunning, Scheduler);
    }

    /// <summary>
    /// Returns an already opened connection that the caller owns and must dispose. A blank
    /// connection string is rejected before any SQLite call. InvalidOperationException maps to
    /// Timeout, SqliteException goes through ConvertException, and anything else becomes
    /// ConnectionFailure.
    /// </summary>
    private SqliteConnection EnsureConnection()
    {
        try
        {
            if (!IsInitialized)
            {
                Directory.CreateDirectory(AppInfo.GetResourceDataDirectory(ResourceId));
                IsInitialized = true;
            }

            if (string.IsNullOrWhiteSpace(ConnectionString))
            {
                throw new DbContextException(DbContextErrorCode.ConnectionFailure, "Connection string is invalid or not set");
            }

            var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            return connection;
        }
        catch (InvalidOperationException operation)
        {
            throw new DbContextException(DbContextErrorCode.Timeout, operation);
        }
        catch (SqliteException exception)
        {
            throw ConvertException(exception);
        }
        catch (Exception e)
        {
            throw new DbContextException(DbContextErrorCode.ConnectionFailure, e);
        }
    }

    /// <summary>
    /// Lists the tables and views recorded in sqlite_master, one TableInfo per row, with the
    /// unqualified name also used as the qualified identifier.
    /// </summary>
    public Task<ICollection<TableInfo>> FetchSchemaAsync(CancellationToken cancellationToken)
    {
        return Task.Factory.StartNew(() =>
        {
            using var connection = this.EnsureConnection();
            using var command = connection.CreateCommand();
            // The filter keeps only table and view rows, so indexes and triggers in sqlite_master
            // are never returned.
            command.CommandText = "select * from sqlite_master where (type == 'table' OR type = 'view');";
            command.CommandTimeout = this.CalculateCommandTimeout();
            var result = new List<TableInfo>();
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Cancellation is checked once per row, so a cancelled fetch stops mid-list and
                // the partial list is discarded by the thrown exception.
                cancellationToken.ThrowIfCancellationRequested();
                var tableName = reader.GetString("name");
                var tableType = reader.GetString("type");

                // Rows with a blank name are skipped rather than reported as an error.
                if (string.IsNullOrWhiteSpace(tableName))
                    continue;

                result.Add(new TableInfo
                {
                    Name = tableName,
                    QualifiedName = new DbIdentifier(tableName),
                    TableType = tableType switch
                    {
                        "table" => TableType.Table,
                        "view" => TableType.View,
                        _ => TableType.Unknown
                    }
                });
            }

            return (ICollection<TableInfo>)result;
        }, cancellationToken, TaskCreationOptions.LongRunning, Scheduler);
    }

    public Task<ICollection<TableColumn>> FetchTableColumnsAsync(FetchTableColumnOptions options, CancellationToken cancellationToken)
    {
        return Task.Factory.StartNew(() =>
        {
            using var connection = this.EnsureConnection();
            using var command = connection.CreateCommand();
            // Only the Name part of the qualified identifier is used, and it goes through the
            // builder's Value call rather than plain text.
            command.CommandText = new SqlBuilder(new StringBuilder(), SqliteDialect.Instance)
                .Text("PRAGMA table_info(")
                .Value(options.QualifiedName.Name)
                .Text(")")
                .ToString()
                ;
            command.CommandTimeout = this.CalculateCommandTimeout();
            var result = new List<TableColumn>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // get column name
                var name = reader.GetString("name");
                // get column type
                var typeString = reader.GetString("type");

                // get if not null
                var notNull = reader.GetBoolean("notnull");

                // Nullable is the inverse of the notnull flag; for example notnull = 1 gives
                // Nullable = false. The Arrow type id is derived from the declared type string
                // alone, with no precision or scale passed.
                var column = new TableColumn
                {
                    Name = name,
                    Nullable = !notNull,
                    ProviderDataType = typeString,
                    ArrowTypeId = SqlAdapter.GetArrowTypeId(typeString, null, null)
                };
                result.Add(column);
            }

            return (ICollection<TableColumn>)result;

        }, cancellationToken, TaskCreationOptions.None, Scheduler);
    }

    /// <summary>
    /// Runs caller-supplied SQL with named parameters; a null parameter dictionary is treated as
    /// empty, so the command runs with no parameters.
    /// </summary>
    public Task<(RecordBatch, int)> QueryParameterizedAsync(DbQueryCommand query, CancellationToken cancellationToken)
    {
        return ExecuteQueryAsync(command =>
        {
            command.CommandText = query.Command;
            // Replaces the default timeout ExecuteQueryAsync set before invoking this callback, so
            // the query's own Timeout wins, including a zero value.
            command.CommandTimeout = query.Timeout;
            foreach (var (key, value) in query.Parameters ?? ImmutableDictionary<string, object>.Empty)
            {
                command.Parameters.Add(new SqliteParameter(key, value));
            }
        }, null, cancellationToken);
    }

    /// <summary>
    /// Returns the configured timeout only when the configuration exists and its value is above
    /// zero; for example Timeout = 30 gives 30, while 0, a negative value or a missing
    /// configuration gives 5.
    /// </summary>
    private int CalculateCommandTimeout()
    {
        return this.Configuration?.Timeout is > 0 ? this.Configuration.Timeout : DefaultCommandTimeoutSeconds;
    }

    /// <summary>
    /// Shared query path: opens a connection, creates a text command with the default timeout, then
    /// lets the prepare callback set the SQL, parameters and any timeout override, so settings in
    /// the callback take precedence. Results are read into a RecordBatch before the connection
    /// closes.
    /// </summary>
    private Task<(RecordBatch, int)> ExecuteQueryAsync(Action<DbCommand> prepare, DbQueryOptions? options, CancellationToken cancellationToken)
    {
        // StartNew with an async lambda yields a Task of a Task; the Unwrap at the end makes the
        // returned task finish only when the inner query finishes.
        return Task.Factory.StartNew(async () =>
        {
            try
            {
                // A null options argument falls back to DbQueryOptions.Default before anything
                // reads from it.
                options ??= DbQueryOptions.Default;

                using var connection = this.EnsureConnection();
                using var command = connection.CreateCommand();
                command.CommandType = CommandType.Text;
                command.CommandTimeout = this.CalculateCommandTimeout();
                prepare.Invoke(command);
                // Streaming switches the reader to sequential access, so columns must be consumed
                // in order by the RecordBatch conversion.
                var commandBehaviour = options.Stream
                    ? CommandBehavior.SequentialAccess
                    : CommandBehavior.Default;
                using var reader = command.ExecuteReader(commandBehaviour);
                // This awaits without blocking the scheduler's worker thread. The reader and connection must
                // stay open until the batch is fully built, and the using declarations keep them
                // open until the method returns.
                var result = await reader.ToRecordBatchAsync(options, Logger, SqlAdapter, cancellationToken);
                // Read after the result set has been consumed, alongside the batch it belongs to.
                var affected = reader.NormalizeRecordsAffected();
                return (result, affected);
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates unchanged so callers see a cancelled task rather than a
                // DbContextException.
                throw;
            }
            catch (SqliteException e)
            {
                throw new DbContextException(DbContextErrorCode.ProviderError, e);
            }
            catch (InvalidCastException c)
            {
                // Cast failures while reading values are reported as unexpected nulls.
                throw new DbContextException(DbContextErrorCode.UnexpectedNullValues, c);
            }
            catch (InvalidOperationException)
            {
                throw new DbContextException(DbContextErrorCode.ProviderError, "Attempt to execute an invalid or empty query");
            }
            catch (DbContextException)
            {
                // Errors already converted, such as those from EnsureConnection, pass through
                // without being wrapped again.
                throw;
            }
            catch (Exception e)
            {
                throw new DbContextException(DbContextErrorCode.Unknown, e);
            }

        }, cancellationToken, TaskCreationOptions.None, Scheduler).Unwrap();
    }

    /// <summary>
    /// Runs unparameterized SQL using the configured timeout and the given read options.
    /// </summary>
    public Task<(RecordBatch, int)> QueryAsync(DbQueryCommand query, DbQueryOptions? options, CancellationToken cancellationToken)
    {
        return this.ExecuteQueryAsync(command =>
        {
            command.CommandText = query.Command;
            command.CommandTimeout = this.CalculateCommandTimeout();
        }, options, cancellationToken);
    }

    /// <summary>
    /// Builds the merge step from the temporary table into options.DestinationTable. Insert mode
    /// adds only rows from the temp table that have no matching key row in the destination, Update
    /// mode updates destination rows whose key columns match, and UpdateOrInsert emits both
    /// statements into one command text, insert first. Key comparisons use each key column's own
    /// Comparison operator.
    /// </summary>
    private void BuildUpdateInsertCommand(RecordBatch recordBatch, DbCommand command, DbIdentifier tempTableName, InsertOptions options, int timeoutSeconds)
    {
        command.CommandType = CommandType.Text;
        command.CommandTimeout = timeoutSeconds;

        // build SQL
        SqlBuilder sql = new SqlBuilder(Dialect);

        // base data set
        var fields = Enumerable.Range(0, recordBatch.ColumnCount).Select(x => recordBatch.Schema.GetFieldByIndex(x)).ToArray();
        // With mode None neither branch runs and the command text ends up empty; BulkCopyAsync
        // never calls this for None.
        if (options.ConflictResolutionMode == ConflictResolutionMode.Insert || options.ConflictResolutionMode == ConflictResolutionMode.UpdateOrInsert)
        {
            /*
            insert into  STAGE(col_1, col_2, col_3)
            select col_1, col_2, col_3 from _temp 
            WHERE (
                SELECT COUNT(*) FROM STAGE where col_1 > S.col_1 AND col_2 == S.col_2
            ) == 0                
            */
            sql
                .InsertInto(options.DestinationTable, fields.Select(x => x.Name))
                .SelectAll().From(tempTableName, "S")
                .Where(sql => sql
                        .Text("SELECT COUNT(*) ")
                        .From(options.DestinationTable)
                        .Where(options.KeyColumns, (x, column, _) =>
                        {
                            // Each key column contributes a comparison between the destination
                            // column and the same column of the staging alias S.
                            return x.Column(column.Name).Token(SqlAdapter.AsText(column.Comparison)).Column(column.Name, "S");
                        }))
                .Token("=").Text("0").End().Line();
        }
        /*
        UPDATE T SET [Price] = S.[Price]
        FROM STAGE S
        WHERE T.[OrderID] = S.[OrderID] AND T.[ProductID] = S.[ProductID]
         */
        if (options.ConflictResolutionMode == ConflictResolutionMode.Update || options.ConflictResolutionMode == ConflictResolutionMode.UpdateOrInsert)
        {
            // Every batch column, keys included, is assigned from the staging alias S.
            sql.Update(options.DestinationTable, "T")
                .Set(fields, (sql, field, _) => sql.Column(field.Name).Token("=").Column(field.Name, "S"))
                .From(sql => sql.SelectAll().From(tempTableName), "S").Line()
                .Where(options.KeyColumns, (sql, key, _) => sql.Column(key.Name, "T").Text(SqlAdapter.AsText(key.Comparison)).Column(key.Name, "S")).End().Line()
                ;
        }

        command.CommandText = sql.ToString();
    }

    private void BuildInsertCommand(RecordBatch recordBatch, DbCommand command, InsertOptions options, int timeoutSeconds)
    {
        command.CommandType = CommandType.Text;
        command.CommandTimeout = timeoutSeconds;

        // build SQL
        var fields = Enumerable.Range(0, recordBatch.ColumnCount).Select(x => recordBatch.Schema.GetFieldByIndex(x)).ToArray();
        command.CommandText = new SqlBuilder(Dialect)
            .InsertInto(options.DestinationTable, fields.Select(x => x.Name))
            .Values(fields, (sql, _, index) => sql.Text($"@p{index}"))
            .ToString();

        BuildParameters(recordBatch, command);
    }

    /// <summary>
    /// Builds the CREATE TEMPORARY TABLE statement for a staging table shaped like the batch and
    /// returns its generated name; the command is prepared here but executed by the caller.
    /// </summary>
    private DbIdentifier BuildCreateTemporaryTableCommand(RecordBatch recordBatch, DbCommand command)
    {
        // The name comes from the current UTC tick count; SQLite temporary tables belong to the
        // connection that creates them, and each call here runs on its own connection, so separate
        // calls do not share staging tables.
        DbIdentifier tempName = new DbIdentifier($"temp_{DateTime.UtcNow.Ticks}");
        command.CommandText = new SqlBuilder(Dialect)
                .Text("CREATE TEMPORARY TABLE ")
                .Id(tempName)
                .List(recordBatch.Schema.Fields.Select(x =>
                {
                    return x.Value;
                }), (sql, field, _) =>
                {
                    // Each column's SQLite type is derived from its Arrow type id.
                    return sql.Id(field.Name).Token(SqlAdapter.GetProviderType(field.DataType.TypeId));
                }, ",")
                .ToString()
            ;

        return tempName;
    }

    /// <summary>
    /// Upsert path, all on one connection and one transaction: create the staging table, insert
    /// every row into it, run the merge statements, drop the staging table and commit. The order
    /// matters because the merge reads from the staging table, and the staging table exists only on
    /// this connection.
    /// </summary>
    private Task InsertUpdateAsync(RecordBatch recordBatch, InsertOptions options, CancellationToken cancellationToken)
    {
        return Task.Factory.StartNew(() =>
        {
            using SqliteConnection connection = this.EnsureConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();
            using SqliteCommand command = connection.CreateCommand();

            // The same command object is reused for every step, so the @p parameters added for the
            // staging insert stay attached while later statements run.
            command.Transaction = transaction;
            var tempTableName = this.BuildCreateTemporaryTableCommand(recordBatch, command);
            try
            {
                native("Create temp table");
                this.BuildInsertCommand(recordBatch, command, new InsertOptions { DestinationTable = tempTableName }, this.CalculateCommandTimeout());
                this.RunCommandForEachRow(recordBatch, command);
                this.BuildUpdateInsertCommand(recordBatch, command, tempTableName, options, this.CalculateCommandTimeout());
                native("Update from temp table");
                command.CommandText = new SqlBuilder(Dialect).Text("DROP TABLE IF EXISTS ").Id(tempTableName).ToString();
                native("Drop temp table");

                transaction.Commit();
                // Executes whatever text the command currently holds and logs the step name with
                // the SQL at debug level before rethrowing.
                void native(string commandName)
                {
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        Logger.LogDebug($"Failed to run '{commandName}' command, {e.Message} , {command.CommandText}");
                        throw;
                    }
                }
            }
            catch (SqliteException ex)
            {
                // Only SQLite errors trigger an explicit rollback and conversion; other exceptions
                // leave the uncommitted transaction to its using declaration and surface
                // unchanged.
                transaction.Rollback();
                throw ConvertException(ex);
            }
        }, cancellationToken, TaskCreationOptions.None, Scheduler);
    }

    /// <summary>
    /// Copies one row into the command's existing parameters by position, so parameter order must
    /// match column order; nulls become DBNull.Value.
    /// </summary>
    static void FillParameters(DbCommand command, RecordBatch recordBatch, int rowIndex)
    {
        for (int columnIndex = 0; columnIndex < recordBatch.ColumnCount; columnIndex++)
        {
            object? item = recordBatch.Column(columnIndex).GetValue(rowIndex);
            command.Parameters[columnIndex].Value = item ?? DBNull.Value;
        }
    }

    static void BuildParameters(RecordBatch recordBatch, DbCommand command)
    {
        var parameters = Enumerable.Range(0, recordBatch.ColumnCount)
            .Select(x => new SqliteParameter(name: $"@p{x}", value: DBNull.Value))
            .ToArray();
        command.Parameters.AddRange(parameters);
    }

    /// <summary>
    /// Executes the prepared command once per row; an empty batch runs nothing. The first failing
    /// row is logged with the SQL and rethrown, so later rows are not attempted.
    /// </summary>
    void RunCommandForEachRow(RecordBatch recordBatch, DbCommand command)
    {
        for (int i = 0; i < recordBatch.Length; i++)
        {
            FillParameters(command, recordBatch, rowIndex: i);

            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception)
            {
                Logger.LogDebug("Failed to execute row query <" + command.CommandText + ">");
                throw;
            }
        }
    }

    /// <summary>
    /// Plain append when no conflict resolution is requested: every row is inserted directly into
    /// the destination inside one transaction, so a failure on any row leaves none of the batch
    /// committed. Any other mode is sent to InsertUpdateAsync.
    /// </summary>
    private Task BulkCopyAsync(RecordBatch recordBatch, InsertOptions options, CancellationToken cancellationToken)
    {
        if (options.ConflictResolutionMode != ConflictResolutionMode.None)
            return this.InsertUpdateAsync(recordBatch, options, cancellationToken);

        return Task.Factory.StartNew(() =>
        {
            using SqliteConnection connection = this.EnsureConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();
            using SqliteCommand command = connection.CreateCommand();

            command.Transaction = transaction;
            this.BuildInsertCommand(recordBatch, command, options, this.CalculateCommandTimeout());

            try
            {
                this.RunCommandForEachRow(recordBatch, command);
                transaction.Commit();
            }
            catch (SqliteException ex)
            {
                // SQLite errors are classified by ConvertException; any other failure becomes
                // Unknown.
                throw ConvertException(ex);
            }
            catch (Exception ex)
            {
                throw new DbContextException(DbContextErrorCode.Unknown, ex);
            }

        }, cancellationToken, TaskCreationOptions.None, Scheduler);
    }

    /// <summary>
    /// Processes the batch strictly one command at a time; each command commits in its own
    /// transaction, so commands finished before a failure stay committed.
    /// </summary>
    public async Task InsertAsync(ArraySegment<DbInsertCommand> commandBatch, CancellationToken cancellationToken)
    {
        foreach (DbInsertCommand command in commandBatch)
        {
            // perform insertion
            await this.BulkCopyAsync(command.Data, command.InsertOptions, cancellationToken);
        }
    }


    /// <summary>
    /// Creates a table from an Arrow schema by running a migration through the migration runner on
    /// the scheduler.
    /// </summary>
    public Task CreateTableAsync(Schema schema, DbSchemaSynchronizationOptions schemaOptions, CancellationToken cancellationToken)
    {
        return Task.Factory.StartNew(() =>
        {
            try
            {
                var table = new DbMigration(schema, schemaOptions);
                this.MigrationRunner.Up(table);
            }
            catch (SqliteException ex)
            {
                throw ConvertException(ex);
            }
            catch (Exception e)
            {
                // A SqliteException wrapped by the migration runner is unwrapped so it gets the
                // same error codes as a direct failure.
                if (e.InnerException is SqliteException exception)
                {
                    throw ConvertException(exception);
                }

                throw new DbContextException(DbContextErrorCode.Unknown, e);
            }

        }, cancellationToken, TaskCreationOptions.None, Scheduler);
    }


    /// <summary>
    /// Alters an existing table to match the schema through a migration, with the same error
    /// mapping as CreateTableAsync.
    /// </summary>
    public Task AlterSchemaAsync(Schema schema, DbSchemaSynchronizationOptions schemaOptions, CancellationToken cancellationToken)
    {
        return Task.Factory.StartNew(() =>
        {
            try
            {
                var updateTable = new DbAlterTableMigration(schema, schemaOptions);
                this.MigrationRunner.Up(updateTable);
            }
            catch (SqliteException ex)
            {
                throw ConvertException(ex);
            }
            catch (Exception e)
            {
                if (e.InnerException != null)
                {
                    if (e.InnerException is SqliteException exception)
                    {
                        throw ConvertException(exception);
                    }
                }

                throw new DbContextException(DbContextErrorCode.Unknown, e);
            }

        }, cancellationToken, TaskCreationOptions.None, Scheduler);
    }

    public Task<string?> FetchSqlDefinitionAsync(FetchSqlDefinitionRequest request, CancellationToken cancellationToken)
    {
        return Task.Factory.StartNew(() =>
        {
            // SQLite keeps the CREATE statement of each table, view, index and trigger in sqlite_master;
            // its names match without regard to case.
            using var connection = this.EnsureConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "select sql from sqlite_master where name = @name collate nocase";
            command.CommandTimeout = this.CalculateCommandTimeout();
            command.Parameters.AddWithValue("@name", request.Name.Name);
            // The result is null when no object has that name or its stored sql is NULL, since as
            // string yields null for a missing row or DBNull.
            return command.ExecuteScalar() as string;
        }, cancellationToken, TaskCreationOptions.None, Scheduler);
    }

    /// <summary>
    /// Maps SQLite errors to DbContextException codes. Message text is checked before the numeric
    /// code, so a missing-table message wins even if another code is present. Error code 14 becomes
    /// ConnectionFailure; everything unmatched becomes ProviderError.
    /// </summary>
    static DbContextException ConvertException(SqliteException ex)
    {
        // TABLE does not exist
        // 1: no such table: STAGE
        if (ex.Message.Contains("no such table"))
        {
            return new DbContextException(DbContextErrorCode.TableNotFound, ex);
        }

        // 1: table STAGE has no column named Price
        if (ex.Message.Contains("has no column named"))
        {
            return new DbContextException(DbContextErrorCode.MissingColumnMapping, ex);
        }

        // 14: unable to open database file
        if (ex.SqliteErrorCode == 14)
        {
            return new DbContextException(DbContextErrorCode.ConnectionFailure, ex);
        }

        return new DbContextException(DbContextErrorCode.ProviderError, ex);
    }

    /// <summary>
    /// Stored procedures are unsupported here; the exception is returned inside a faulted task
    /// rather than thrown synchronously.
    /// </summary>
    public Task<ICollection<StoredProcedureParameter>> FetchStoredProcedureDefinitionAsync(FetchStoredProcedureRequest request, CancellationToken cancellationToken)
    {
        return Task.FromException<ICollection<StoredProcedureParameter>>(new NotImplementedException());
    }

    public Task<StoredProcedureResult> ExecuteStoredProcedureAsync(StoredProcedureOptions options, CancellationToken cancellationToken)
    {
        return Task.FromException<StoredProcedureResult>(new NotImplementedException());
    }

    /// <summary>
    /// Nothing to release, because every operation opens and disposes its own connection.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }
}
