/*
 * Loads and saves the single Preferences object as a JSON string in row id 1 of the preferences
 * table, on the connection taken from the SQLite connection factory. Reads and writes both go
 * through ExecuteAsync under serializable isolation, and both use the same injected JSON options,
 * so a saved document reads back the same way.
 */
using System.Data;
using System.Text.Json;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Service.Persistence.Database;

namespace Pritador.Fusion.Service.Persistence.Sqlite;

/// <summary>
/// Keeps the one preferences record as JSON in a single row.
/// </summary>
public class SqliteDbPreferencesRepository : DbRepositoryBase, IPreferencesRepository
{
    private readonly JsonSerializerOptions jsonSerializerOptions;

    public SqliteDbPreferencesRepository(SqliteDbConnectionFactory connectionFactory, JsonSerializerOptions jsonSerializerOptions)
        : base(connectionFactory.Connection)
    {
        this.jsonSerializerOptions = jsonSerializerOptions;
    }

    /// <summary>
    /// Null when nothing was stored yet.
    /// </summary>
    public async Task<Preferences> GetAsync(CancellationToken cancellationToken = default)
    {
        var data = (await ExecuteAsync(ctx => ctx
            .Command("select data from preferences where id = 1")
            .Query(reader => reader.GetString(0)), IsolationLevel.Serializable, cancellationToken)).FirstOrDefault();

        // FirstOrDefault gives null when the row has not been written yet, and that null is
        // returned through the non-nullable Preferences type.
        return data is null ? null! : JsonSerializer.Deserialize<Preferences>(data, jsonSerializerOptions)!;
    }

    public Task UpdateAsync(Preferences preferences, CancellationToken cancellationToken = default)
    {
        var data = JsonSerializer.Serialize(preferences, jsonSerializerOptions);
        // An upsert: the first call inserts row 1, and every later call overwrites that row's data
        // and its UTC timestamp, so this method keeps the table at one row.
        return ExecuteAsync(ctx => ctx
            .Command(@"insert into preferences (id, data, date_last_modified) values (1, @data, @dateLastModified)
on conflict(id) do update set data = excluded.data, date_last_modified = excluded.date_last_modified")
            .Parameter("@data", data, DbType.String)
            .Parameter("@dateLastModified", DateTime.UtcNow, DbType.String)
            .ExecuteNonQuery(throwIfNoRowsAffected: true), IsolationLevel.Serializable, cancellationToken);
    }
}
