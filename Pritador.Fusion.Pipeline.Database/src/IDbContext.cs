/*
 * Defines the asynchronous operations a database connection offers the pipeline: connecting,
 * listing tables and columns, running queries, inserting batches, creating or altering tables from
 * an Arrow schema, fetching SQL and stored procedure definitions, and executing stored procedures.
 * Query results come back as an optional Arrow record batch paired with an affected-row count. The
 * context is async-disposable, so whoever obtains it must dispose it.
 */
using Apache.Arrow;
using Pritador.Fusion.Pipeline.Database.Commands;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Pritador.Fusion.Pipeline.Database.Models;
using Pritador.Fusion.Pipeline.Database.ResourceHandlers.Commands;
using Pritador.StoreForward;

namespace Pritador.Fusion.Pipeline.Database;

public interface IDbContext : IAsyncDisposable
{
    SqlDialect Dialect { get; }

    Task ConnectAsync(CancellationToken cancellationToken);

    Task<ICollection<TableInfo>> FetchSchemaAsync(CancellationToken cancellationToken);

    Task<ICollection<TableColumn>> FetchTableColumnsAsync(FetchTableColumnOptions options, CancellationToken cancellationToken);

    Task<(RecordBatch? Result, int RecordsAffected)> QueryParameterizedAsync(DbQueryCommand command, CancellationToken cancellationToken);

    Task<(RecordBatch? Result, int RecordsAffected)> QueryAsync(DbQueryCommand command, DbQueryOptions options, CancellationToken cancellationToken);

    /// <summary>
    /// Takes an ArraySegment so a caller can pass a slice of a larger command array without copying
    /// it.
    /// </summary>
    Task InsertAsync(ArraySegment<DbInsertCommand> commands, CancellationToken cancellationToken);

    Task CreateTableAsync(Schema schema, DbSchemaSynchronizationOptions schemaOptions, CancellationToken cancellationToken);

    Task AlterSchemaAsync(Schema dataSchema, DbSchemaSynchronizationOptions options, CancellationToken cancellationToken);

    Task<string> FetchSqlDefinitionAsync(FetchSqlDefinitionRequest request, CancellationToken cancellationToken);

    Task<ICollection<StoredProcedureParameter>> FetchStoredProcedureDefinitionAsync(FetchStoredProcedureRequest request, CancellationToken cancellationToken);

    Task<StoredProcedureResult> ExecuteStoredProcedureAsync(StoredProcedureOptions options, CancellationToken cancellationToken);
}
