/*
 * Exposes a database resource as an Orleans grain contract, passing tabular data as Arrow record
 * batches. Queries return a batch with a row count, inserts take command batches, stored
 * procedures take and return data, and other calls read schema, columns and definitions.
 */
using Apache.Arrow;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Pipeline.Database.Commands;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Pritador.Fusion.Pipeline.Database.ResourceHandlers;
using Pritador.Fusion.Pipeline.Database.ResourceHandlers.Commands;
using Orleans.Concurrency;

namespace Pritador.Fusion.Pipeline.Database.Traits;

/// <summary>
/// The alias fixes the name Orleans uses for this interface, so renaming or moving the type keeps
/// calls routed.
/// </summary>
[Alias("Pritador.Fusion.Pipeline.Database.Traits.IDatabase")]
public interface IDatabase : IResourceTrait
{
    /// <summary>
    /// Each method interleaves, so one grain can run several calls at once; implementations cannot
    /// assume exclusive access to shared state.
    /// </summary>
    [AlwaysInterleave]
    Task<(RecordBatch output, int rowsProcessed)> QueryParameterizedAsync(DbQueryCommand command, CancellationToken cancellationToken);
    
    [AlwaysInterleave]
    Task InsertAsync(ArraySegment<DbInsertCommand> commandBatch, bool storeForward, CancellationToken cancellationToken);
    
    [AlwaysInterleave]
    Task<StoredProcedureResult> CallAsync(DbStoredProcedureCommand command, RecordBatch data, CancellationToken cancellationToken);
    
    [AlwaysInterleave]
    Task<FetchSqlDefinitionResponse> FetchSqlDefinitionAsync(FetchSqlDefinitionRequest request, CancellationToken cancellationToken);
    
    [AlwaysInterleave]
    Task<FetchSchemaResponse> FetchSchemaAsync(CancellationToken cancellationToken);
    
    [AlwaysInterleave]
    Task<FetchTableColumnsResponse> FetchTableColumnsAsync(FetchTableColumnOptions fetchTableColumnOptions, CancellationToken cancellationToken);
    
    [AlwaysInterleave]
    Task<FetchStoredProcedureResponse> FetchStoredProcedureDefinitionAsync(FetchStoredProcedureRequest request, CancellationToken cancellationToken);
    
    [AlwaysInterleave]
    Task<StoredProcedureResult> ExecuteStoredProcedureAsync(TestStoredProcedureRequest request, CancellationToken cancellationToken);
}
