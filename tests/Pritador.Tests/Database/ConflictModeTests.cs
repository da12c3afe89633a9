using Microsoft.Extensions.Logging;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Pritador.Fusion.Pipeline.Database.MySql;
using Pritador.Fusion.Pipeline.Database.Sqlite;
using Pritador.Fusion.Pipeline.Database.Traits;
using static Pritador.Tests.Database.DatabaseKit;

namespace Pritador.Tests.Database;

/// <summary>
/// The insert conflict modes of the SQLite and MySQL (MariaDB) resources: rows 1|a, 2|b are in the
/// table, then 1|A, 3|C arrive keyed on Id.
/// </summary>
// Shares AppInfo.DataDirectory with the host tests, which clear it.
[Collection(Pritador.Tests.Host.ClusterCollection.Name)]
public class ConflictModeTests
{
    private static async Task<IDatabase> NewDatabaseAsync(string kind) => kind == "sqlite"
        ? await ConfigureAsync(new SqliteResource(Logs, Logs.CreateLogger<SqliteResource>()),
            NewResource("database/sqlite", new Dictionary<string, string>()))
        : await ConfigureAsync(new MySqlResource(Logs, Logs.CreateLogger<MySqlResource>()),
            NewResource("database/mysql", new Dictionary<string, string> { ["ConnectionString"] = MySqlConnectionString }));

    [Theory]
    [InlineData("sqlite", ConflictResolutionMode.Update, new[] { "1|A", "2|b" })]
    [InlineData("sqlite", ConflictResolutionMode.Insert, new[] { "1|a", "2|b", "3|C" })]
    [InlineData("sqlite", ConflictResolutionMode.UpdateOrInsert, new[] { "1|A", "2|b", "3|C" })]
    [InlineData("mysql", ConflictResolutionMode.None, new[] { "1|a", "1|A", "2|b", "3|C" })]
    [InlineData("mysql", ConflictResolutionMode.Update, new[] { "1|A", "2|b" })]
    [InlineData("mysql", ConflictResolutionMode.UpdateOrInsert, new[] { "1|A", "2|b", "3|C" })]
    [InlineData("mysql", ConflictResolutionMode.UpdateOrThrow, new[] { "1|a", "2|b", "3|C" })]
    // Insert is a plain insert in MySQL: the key columns are not consulted.
    [InlineData("mysql", ConflictResolutionMode.Insert, new[] { "1|a", "1|A", "2|b", "3|C" })]
    public async Task Conflict_modes_update_and_or_insert_by_key(string kind, ConflictResolutionMode mode, string[] expected)
    {
        var database = await NewDatabaseAsync(kind);
        var table = NewTableName();
        // The first insert creates the table (schema synchronisation "create").
        await database.InsertAsync(new[] { Insert(table, Rows((1, "a"), (2, "b"))) }, false, CancellationToken.None);

        await database.InsertAsync(new[] { Insert(table, Rows((1, "A"), (3, "C")), mode, "Id") }, false, CancellationToken.None);

        Assert.Equal(expected, Lines(await QueryAsync(database, $"select Id, Name from {table} order by Id, Name desc")));
    }
}
