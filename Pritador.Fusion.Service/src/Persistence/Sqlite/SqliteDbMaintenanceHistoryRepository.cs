/*
 * Records and reads maintenance run history in the SQLite maintenance_history table.
 * AddHistoryAsync derives start, completion and success values from the run's initialization
 * record or its action results. It then inserts one row that holds the schedule configuration and
 * the results as JSON. FetchHistoryAsync builds a select, newest first, with an optional schedule
 * id filter and an optional row limit, and turns each row back into a MaintenanceHistory through
 * Read. Both run through ExecuteAsync at Serializable isolation without cancellation and use
 * default JSON serializer settings.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using Pritador.Fusion.Infrastructure.Database;
using Pritador.Fusion.Infrastructure.Domain.System;
using static Pritador.Fusion.Infrastructure.Domain.System.ScheduledMaintenanceConfiguration;
using Pritador.Fusion.Service.Persistence.Database;

namespace Pritador.Fusion.Service.Persistence.Sqlite;

public class SqliteDbMaintenanceHistoryRepository : DbRepositoryBase, IMaintenanceHistoryRepository {
    private TimeProvider timeProvider;

    public SqliteDbMaintenanceHistoryRepository(SqliteDbConnectionFactory connectionFactory, TimeProvider timeProvider)
        : base(connectionFactory.Connection) {
        this.timeProvider = timeProvider;
    }

    public async Task AddHistoryAsync(MaintenanceHistory maintenanceHistory) {
        var results = maintenanceHistory.ActionResults;
        var config = maintenanceHistory.Configuration;
        var ini = maintenanceHistory.Initialization;
        DateTime started;
        DateTime completed;
        // success stays false when there is neither an initialization record nor any result.
        bool success = false;
        // An initialization record takes precedence, and its single timestamp serves as both start
        // and completion. Otherwise the span covers all action results. For example, starts at
        // minutes 0 and 5 with completions at minutes 2 and 9 give a span from 0 to 9, and success
        // requires every result to succeed.
        if (ini is not null) {
            started = ini.Timestamp;
            completed = ini.Timestamp;
            success = ini.Success;
        } else if (results.Length > 0) {
            started = results.Min(x => x.Started);
            completed = results.Max(x => x.Completed);
            success = results.All(x => x.Success);
        } else {
            // Must have one of these (for db)
            started = completed = timeProvider.GetUtcNow().UtcDateTime;
        }

        await ExecuteAsync(ctx => {
            // The schema version is fixed at 1. Configuration and results are stored as JSON with
            // default settings, and Read parses them back the same way.
            ctx.Command(@"insert into  maintenance_history (scheduleId, configuration, version, date_executed, date_completed, results, success)
values (@scheduleId, @configuration, @version, @date_executed, @date_completed, @results, @success)")
               .Parameter("@scheduleId", config.Id)                        // schedule id          
               .Parameter("@configuration", JsonSerializer.Serialize(config))          // configuration
               .Parameter("@version", 1)                                   // version
               .Parameter("@date_executed", started)                       // date_executed
               .Parameter("@date_completed", completed)                    // date_completed
               .Parameter("@results", JsonSerializer.Serialize(results))   // results
               .Parameter("@success", success)                             // success
               .ExecuteNonQuery(null, true);
            return true;
        }, IsolationLevel.Serializable, CancellationToken.None);
    }
    public async Task<ICollection<MaintenanceHistory>> FetchHistoryAsync(Guid? scheduleId, int? limit) {
        // A limit below 1 is rejected, while a null limit means no cap. For example, a limit of 0
        // throws, but null returns every matching row.
        if (limit is not null and < 1) {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }
        bool hasScheduleIdFilter = scheduleId is not null;
        bool haslimit = limit is not null;

        // Only fixed clauses are appended; the schedule id and limit reach SQL as parameters bound
        // below. The same flags decide both which clauses are added and which parameters are
        // bound, which keeps the text and the parameters in step.
        var commandTextBuilder = new StringBuilder(@"select 
    configuration, 
    results
    from maintenance_history")
            .AppendLine();
        if (hasScheduleIdFilter) {
            commandTextBuilder.AppendLine("where scheduleId = @scheduleId");
        }
        commandTextBuilder.AppendLine("order by date_executed desc");
        if (haslimit) {
            commandTextBuilder.AppendLine("limit @limit");
        }


        var history = await ExecuteAsync(ctx => {
            var command = ctx.Command(commandTextBuilder.ToString());
            if (hasScheduleIdFilter) {
                command.Parameter("@scheduleId", scheduleId!.Value);
            }
            if (haslimit) {
                command.Parameter("@limit", limit!.Value);
            }
            return command.Query<MaintenanceHistory>(Read);
        }, IsolationLevel.Serializable, CancellationToken.None);

        // Copies the query result into a new list sized to its count.
        var initHistory = new List<MaintenanceHistory>(history.Count);
        initHistory.AddRange(history);

        return initHistory;
    }

    /// <summary>
    /// Reads columns by position in select order, configuration then results. Only Configuration
    /// and ActionResults are set here; Initialization and the stored dates are not read back.
    /// </summary>
    private static MaintenanceHistory Read(DbDataReader reader) {
        string config = reader.GetString(0);
        string results = reader.GetString(1);
        var history = new MaintenanceHistory {
            Configuration = JsonSerializer.Deserialize<ScheduleItem>(config)!,
            ActionResults = JsonSerializer.Deserialize<MaintenanceActionResult[]>(results)!
        };
        return history;
    }

}
