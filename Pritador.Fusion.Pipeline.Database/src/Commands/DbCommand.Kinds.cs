/*
 * Declares the serializable command payloads handed to a database context. An insert carries an
 * Arrow record batch plus optional insert and schema-synchronization options. A stored-procedure
 * command carries a name, options and a batch. The query command holds text, a timeout and named
 * parameters, and stands apart from the DbCommand base.
 */
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Pritador.Fusion.Pipeline.Database.Models;
using Pritador.Fusion.Pipeline.Database.StoreForward;
using MessagePack;
using Apache.Arrow;
using System.Collections.Immutable;

namespace Pritador.Fusion.Pipeline.Database.Commands;

public abstract partial class DbCommand
{

}

[GenerateSerializer]
public class DbInsertCommand : DbCommand
{
    /// <summary>
    /// Id numbers identify fields in the generated serializer, so renumbering them breaks payloads
    /// that were already serialized.
    /// </summary>
    [Id(0)]
    public InsertOptions? InsertOptions { get; set; }
    [Id(1)]
    public DbSchemaSynchronizationOptions? SchemaSynchronizationOptions { get; set; }
    [Id(2), MessagePackFormatter(typeof(DbRecordBatchFormatter))]
    public RecordBatch Data { get; set; } = null!;
}

[GenerateSerializer]
public class DbQueryCommand
{
    [Id(0)]
    public string Command { get; set; } = default!;
    [Id(1)]
    public int Timeout { get; set; }
    [Id(2)]
    public ImmutableDictionary<string, object?> Parameters { get; set; } = default!;
}

[GenerateSerializer]
public class DbStoredProcedureCommand : DbCommand
{
    [Id(0)]
    public DbIdentifier Name { get; set; } = default!;
    [Id(1)]
    public StoredProcedureOptions Options { get; set; } = default!;
    [Id(2), MessagePackFormatter(typeof(DbRecordBatchFormatter))]
    public RecordBatch Data { get; set; } = default!;
}
