/*
 * Inserts each incoming Arrow record batch into a database table and then sends the same batch on,
 * picking a Selector by outcome. InitializeAsync reads and checks Options once. ExecuteAsync then
 * uses the stored _options for every batch: it checks the key columns against the batch schema,
 * may append a timestamp column, and schedules a DbInsertCommand on the resource's IDatabase
 * trait. EmitErrorAsync sorts database errors by code, and any other failure goes to
 * UnhandledError.
 */
using Apache.Arrow;
using Apache.Arrow.Types;
using Orleans;

using Pritador.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Pipeline.Database.Operators;

public class SqlInsertOperator : SqlOperator
{
    /// <summary>
    /// Set by InitializeAsync and read by ExecuteAsync, so InitializeAsync must run first.
    /// </summary>
    private Options _options = null!;

    public override async Task InitializeAsync(IPipelineOperatorContext context)
    {
        // A null configuration is reported as fatal, and the checks below are skipped.
        _options = context.Configuration<Options>();

        if (_options == null)
        {
            context.FatalError("Configuration is required");
            return;
        }

        // DestinationTable takes precedence over Table, which older configurations carry alone.
        var tableName = _options.DestinationTable?.Name ?? _options.Table;

        // Each check that fails reports a fatal error and returns, so only the first problem found
        // is reported; a zero or negative Timeout fails here.
        if (_options.Timeout <= 0)
        {
            context.FatalError("Invalid Timeout");
            return;
        }

        if (string.IsNullOrWhiteSpace(tableName))
        {
            context.FatalError("Table name is invalid or missing");
            return;
        }

        // A timestamp column name is required only when the timestamp column is to be created; a
        // name with the flag off passes.
        if (string.IsNullOrWhiteSpace(_options.SchemaTimestampColumnName) && _options.SchemaCreateTimestampColumn)
        {
            context.FatalError("Missing a Timestamp column name");
            return;
        }

        // Null KeyColumns count as empty, so any mode other than None with no key columns is
        // reported as fatal.
        var keyColumns = _options.KeyColumns ?? [];

        if (_options.ConflictResolutionMode != ConflictResolutionMode.None && !keyColumns.Any())
        {
            context.FatalError($"Update method <{_options.ConflictResolutionMode}> requires one or more comparison columns to be configured.");    
        }
    }

    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        // If key columns are missing from this batch, a warning has already been logged and the
        // batch ends here without being emitted on any selector.
        var validated = CheckConfiguration(_options, data, context);

        if (!validated) return;

        // The column is added only if no field already has exactly that name (case-sensitive), so
        // an incoming column with the same name is kept unchanged.
        if (_options.SchemaCreateTimestampColumn && data.Schema.Fields.All(f => !f.Key.Equals(_options.SchemaTimestampColumnName, StringComparison.InvariantCulture)))
        {
            data = new RecordBatch.Builder()
                .Enrich(data, (_options.SchemaTimestampColumnName, CreateTimestampArray))
                .Build();
        }

        await context.ScheduleAsync(async _ =>
        {
            var database = context.GetResourceTrait<Traits.IDatabase>(_options.Resource);

            try
            {
                // DestinationTable falls back to an identifier built from Table, while schema
                // synchronization is given an identifier built from the Table name alone.
                var command = new Commands.DbInsertCommand()
                {
                    Data = data,
                    InsertOptions = new InsertOptions()
                    {
                        BypassStoreForward = _options.BypassStoreForward,
                        DestinationTable = _options.DestinationTable ?? new DbIdentifier(_options.Table),
                        ConflictResolutionMode = _options.ConflictResolutionMode,
                        KeyColumns = _options.KeyColumns,
                        Timeout = _options.Timeout
                    },
                    SchemaSynchronizationOptions = new DbSchemaSynchronizationOptions()
                    {
                        Action = _options.SchemaSyncAction,
                        Table = new DbIdentifier(_options.Table, null, null, null),
                        ForceNulls = _options.SchemaForceNulls,
                        CreateIdentityKey = _options.SchemaCreateIdentityKey,
                        CreateTimestampColumn = _options.SchemaCreateTimestampColumn,
                        TimestampColumnName = _options.SchemaTimestampColumnName,
                    }
                };

                var commands = new[]
                {
                    command
                };

                // With the default BypassStoreForward of true, enqueue is false and the batch is
                // emitted on Success after the insert; set to false, the insert is enqueued and
                // the batch goes to StoreForward.
                var enqueue = !_options.BypassStoreForward;

                await database.InsertAsync(commands, enqueue, cancellationToken);

                await context.EmitAsync(data, enqueue ? Selector.StoreForward : Selector.Success);
            }
            catch (ApiException ex) when (ex.InnerException is DbContextException dbEx)
            {
                // An ApiException reaches this handler only when it wraps a DbContextException;
                // any other ApiException falls through to the generic handler and UnhandledError.
                await EmitErrorAsync(context, dbEx, data);
            }
            catch (DbContextException ex)
            {
                await EmitErrorAsync(context, ex, data);
                
            }
            catch (Exception ex) when (ex is TaskCanceledException or OperationCanceledException)
            {
                // TaskCanceledException derives from OperationCanceledException, so both match;
                // cancellation is logged only as a warning, yet the batch still goes to
                // UnhandledError.
                context.Log.LogWarning("Operation cancelled");
                await context.EmitAsync(data, Selector.UnhandledError);
            }
            catch (Exception ex)
            {
                context.Log.LogError(ex, "Unhandled error");
                await context.EmitAsync(data, Selector.UnhandledError);
            }
        });
    }

    private async Task EmitErrorAsync(IPipelineOperatorContext context, DbContextException ex, RecordBatch recordBatch)
    {
        // Timeout and ConnectionFailure both emit on ConnectionFailed and differ only in the
        // message; every other code, such as a provider error, emits on SqlError.
        switch (ex.ErrorCode)
        {
            case DbContextErrorCode.Timeout:
                context.Error("Failed to establish database connection due to timeout");
                await context.EmitAsync(recordBatch, Selector.ConnectionFailed);
                break;
            case DbContextErrorCode.ConnectionFailure:
                context.Error($"Failed to establish database connection: {ex.Message}");
                await context.EmitAsync(recordBatch, Selector.ConnectionFailed);
                break;
            default:
                context.Error($"Failed to insert records: {ex.Message}");
                await context.EmitAsync(recordBatch, Selector.SqlError);
                break;
        }
    }

    // Ensure key columns are present in the incoming binary
    private bool CheckConfiguration(Options options, RecordBatch recordBatch, IPipelineOperatorContext context)
    {
        // With no conflict resolution the key columns are not needed, so every schema passes.
        if (options.ConflictResolutionMode == ConflictResolutionMode.None)
            return true;

        // Names are deduplicated before lookup: KeyColumns [Id, Id, Site] against a batch holding
        // only Id yields [Site], one warning that lists Site, and a result of false.
        var missingKeyColumns = (options.KeyColumns ?? [])
            .Select(x => x.Name)
            .Distinct()
            .Where(x => recordBatch.Schema.GetFieldByName(x) is null)
            .ToArray();

        if (missingKeyColumns.Length == 0)
            return true;

        context.Warning($"The following comparison columns were not found in the incoming dataset [{string.Join(",", missingKeyColumns)}]");

        return false;
    }

    internal static TimestampArray CreateTimestampArray(int length)
    {
        // Every row gets the same instant, read once from DateTimeOffset.UtcNow, at millisecond
        // precision in UTC; a length of 3 gives three identical timestamps.
        return new TimestampArray.Builder(TimeUnit.Millisecond, TimeZoneInfo.Utc)
            .AppendRange(Enumerable.Repeat(DateTimeOffset.UtcNow, length))
            .Build();
    }
    
    /// <summary>
    /// Orleans serializes members by their Id numbers, so existing ids must keep their values and
    /// must not be reused.
    /// </summary>
    [GenerateSerializer]
    public class KeyColumn
    {
        [Id(0)]
        public string Name { get; set; } = null!;
        [Id(1)]
        public KeyComparison Comparison { get; set; }
    }

    public enum KeyComparison
    {
        Equals, NotEquals,
        GreaterThan, GreaterThanOrEquals,
        LessThan, LessThanOrEquals,
    }

    public class Options: SqlOptions
    {
        /// <summary>
        /// These defaults hold for any setting the configuration leaves out; the Timeout of 5000
        /// passes the positive check, and BypassStoreForward is true unless configured otherwise.
        /// </summary>
        public Options()
        {
            Table = string.Empty;
            Timeout = 5000;
            SchemaSyncAction = "none";
            SchemaForceNulls = true;
            SchemaCreateIdentityKey = true;
            KeyColumns = [];
            ConflictResolutionMode = ConflictResolutionMode.None;

            BypassStoreForward = true;
        }

        public string Table { get; set; }
        public DbIdentifier? DestinationTable { get; set; }
        public int Timeout { get; set; }

        // Schema properties
        public string SchemaSyncAction { get; set; }
        public bool SchemaForceNulls { get; set; }
        public bool SchemaCreateIdentityKey { get; set; }
        public bool SchemaCreateTimestampColumn { get; set; }
        public string? SchemaTimestampColumnName { get; set; }
        
        public KeyColumn[] KeyColumns { get; set; }
        
        public ConflictResolutionMode ConflictResolutionMode { get; set; }
    }

    public enum Selector
    {
        Success,
        ConnectionFailed,
        /// <summary>
        /// SqlError is fixed at 3, so UnhandledError is 4 and StoreForward is 5, and no member has
        /// the value 2.
        /// </summary>
        SqlError = 3,
        UnhandledError,
        StoreForward
    }
}
