/*
 * Carries an insert request as an Orleans-serializable message: an Arrow record batch of rows plus
 * optional insert and schema-synchronization settings.
 */
using Apache.Arrow;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Orleans;

namespace Pritador.Fusion.Pipeline.Database.Commands;

[GenerateSerializer]
public class DbInsertCommand : DbCommand
{
    [Id(0)] public InsertOptions? InsertOptions { get; set; }
    [Id(1)] public DbSchemaSynchronizationOptions? SchemaSynchronizationOptions { get; set; }
    [Id(2)] public RecordBatch? Data { get; set; }
}
