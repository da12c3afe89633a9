using Microsoft.Extensions.Logging;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Pritador.Fusion.Pipeline.Database.Sqlite;
using static Pritador.Tests.Database.DatabaseKit;

namespace Pritador.Tests.Database;

public class SqliteTests
{
    private static Task<SqliteResource> NewSqliteAsync() => ConfigureAsync(
        new SqliteResource(Logs, Logs.CreateLogger<SqliteResource>()),
        NewResource("database/sqlite", new Dictionary<string, string>()));

    [Fact]
    public async Task Insert_creates_the_missing_table_then_query_reads_the_rows_back()
    {
        var sqlite = await NewSqliteAsync();
        var table = NewTableName();

        await sqlite.InsertAsync(new[] { Insert(table, Rows((1, "a"), (2, "b"))) }, false, CancellationToken.None);

        var result = await QueryAsync(sqlite, $"select Id, Name from {table} where Id >= @param0 order by Id",
            System.Collections.Immutable.ImmutableDictionary<string, object?>.Empty.Add("@param0", 1));
        Assert.Equal(["1|a", "2|b"], Lines(result));
    }

    [Theory]
    [InlineData(ConflictResolutionMode.Update, new[] { "1|A", "2|b" })]
    [InlineData(ConflictResolutionMode.Insert, new[] { "1|a", "2|b", "3|C" })]
    [InlineData(ConflictResolutionMode.UpdateOrInsert, new[] { "1|A", "2|b", "3|C" })]
    public async Task Conflict_modes_update_and_or_insert_by_key(ConflictResolutionMode mode, string[] expected)
    {
        var sqlite = await NewSqliteAsync();
        var table = NewTableName();
        await sqlite.InsertAsync(new[] { Insert(table, Rows((1, "a"), (2, "b"))) }, false, CancellationToken.None);

        await sqlite.InsertAsync(new[] { Insert(table, Rows((1, "A"), (3, "C")), mode, "Id") }, false, CancellationToken.None);

        Assert.Equal(expected, Lines(await QueryAsync(sqlite, $"select Id, Name from {table} order by Id")));
    }
}
