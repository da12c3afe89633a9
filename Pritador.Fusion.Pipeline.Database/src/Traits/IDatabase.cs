/*
 * Declares the database operations a resource offers as a trait: parameterized queries and
 * stored-procedure calls whose rows travel as Apache Arrow record batches, batch inserts, and
 * lookups of schema, table columns and SQL or procedure definitions. Every member is asynchronous
 * and takes a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Apache.Arrow;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Pipeline.Database.Commands;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Pritador.Fusion.Pipeline.Database.ResourceHandlers;
using Pritador.Fusion.Pipeline.Database.ResourceHandlers.Commands;
using Orleans;

namespace Pritador.Fusion.Pipeline.Database.Traits;

/// <summary>
/// The Orleans alias fixes the type name used for serialization, so moving or renaming the
/// interface keeps that name.
/// </summary>
[Alias("Pritador.Fusion.Pipeline.Database.Traits.IDatabase")]
public interface IDatabase : IResourceTrait
{
    /// <summary>
    /// Returns the rows as one Arrow batch together with the affected-row count.
    /// </summary>
    Task<(RecordBatch Records
        , int RecordsAffected)> QueryParameterizedAsync(DbQueryCommand query, CancellationToken cancellationToken);

    /// <summary>
    /// The segment lets callers pass a slice of a larger array without copying it.
    /// </summary>
    Task InsertAsync(ArraySegment<DbInsertCommand> inserts, bool intermediateCommit, CancellationToken cancellationToken);

    Task<StoredProcedureResult> CallAsync(DbStoredProcedureCommand sproc, RecordBatch payload, CancellationToken cancellationToken);

    Task<FetchSqlDefinitionResponse> FetchSqlDefinitionAsync(FetchSqlDefinitionRequest request, CancellationToken cancellationToken);

    Task<FetchSchemaResponse> FetchSchemaAsync(CancellationToken cancellationToken);

    Task<FetchTableColumnsResponse> FetchTableColumnsAsync(FetchTableColumnOptions options, CancellationToken cancellationToken);

    Task<FetchStoredProcedureResponse> FetchStoredProcedureDefinitionAsync(FetchStoredProcedureRequest request, CancellationToken cancellationToken);

    Task<StoredProcedureResult> ExecuteStoredProcedureAsync(TestStoredProcedureRequest request, CancellationToken cancellationToken);
}
