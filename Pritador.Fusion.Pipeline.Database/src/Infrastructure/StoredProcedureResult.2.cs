/*
 * Holds a stored procedure outcome: a store-and-forward action plus optional Arrow batches for the
 * returned rows and the parameter values.
 */
using Apache.Arrow;
using Pritador.StoreForward;

namespace Pritador.Fusion.Pipeline.Database.Infrastructure;


[GenerateSerializer]
public class StoredProcedureResult
{
    [Id(0)]
    public StoreForwardAction Action { get; set; }
    [Id(1)]
    public RecordBatch? Dataset { get; set; }
    [Id(2)]
    public RecordBatch? Parameters { get; set; }
}
