using Apache.Arrow;
using Microsoft.Extensions.Logging;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Pipeline.Database.ResourceHandlers;
using Pritador.Fusion.Pipeline.Database.ResourceHandlers.Commands;
using Pritador.Fusion.Pipeline.Database.Sqlite;
using static Pritador.Tests.Database.DatabaseKit;

namespace Pritador.Tests.Database;

/// <summary>
/// The database resource handler's commands against a SQLite resource.
/// </summary>
public class SqliteHandlerTests
{
    private readonly DatabaseResourceHandler _handler = new(Logs.CreateLogger<DatabaseResourceHandler>());

    private async Task<(Resource Model, SqliteResource Sqlite, string Table)> NewSqliteWithTableAsync()
    {
        var model = NewResource("database/sqlite", new Dictionary<string, string>());
        var sqlite = await ConfigureAsync(new SqliteResource(Logs, Logs.CreateLogger<SqliteResource>()), model);
        var table = NewTableName();
        await sqlite.InsertAsync(new[] { Insert(table, Rows((1, "a"), (2, "b"))) }, false, CancellationToken.None);
        return (model, sqlite, table);
    }

    private async Task<T> CommandAsync<T>(Resource model, SqliteResource sqlite, string name, IDictionary<string, string>? parameters = null)
        => (T)await _handler.CommandAsync(CommandContext.Create(model, sqlite, name, parameters), CancellationToken.None);

    [Fact]
    public async Task Schema_commands_list_tables_columns_and_definitions()
    {
        var (model, sqlite, table) = await NewSqliteWithTableAsync();

        var schema = await CommandAsync<FetchSchemaResponse>(model, sqlite, "fetchSchema");
        Assert.Contains(schema.Tables, x => x.Name == table);

        var exists = await CommandAsync<CheckTableExistsResponse>(model, sqlite, "checkTableExists", new Dictionary<string, string> { ["name:name"] = table.ToUpperInvariant() });
        var missing = await CommandAsync<CheckTableExistsResponse>(model, sqlite, "checkTableExists", new Dictionary<string, string> { ["name:name"] = "no_such_table" });
        Assert.True(exists is { Success: true, Exists: true });
        Assert.True(missing is { Success: true, Exists: false });

        var columns = await CommandAsync<FetchTableColumnsResponse>(model, sqlite, "fetchTableColumns", new Dictionary<string, string> { ["name:name"] = table });
        Assert.Equal(["Id", "Name"], columns.Columns.Select(x => x.Name));

        var definition = await CommandAsync<FetchSqlDefinitionResponse>(model, sqlite, "fetchSqlDefinition", new Dictionary<string, string> { ["name:name"] = table });
        Assert.StartsWith("CREATE TABLE", definition.Result);
    }

    [Fact]
    public async Task Test_query_answers_rows_or_the_error()
    {
        var (model, sqlite, table) = await NewSqliteWithTableAsync();

        dynamic ok = await _handler.CommandAsync(CommandContext.Create(model, sqlite, "testQuery",
            new Dictionary<string, string> { ["query"] = $"select Name from {table} order by Id" }), CancellationToken.None);
        dynamic bad = await _handler.CommandAsync(CommandContext.Create(model, sqlite, "testQuery",
            new Dictionary<string, string> { ["query"] = "select * from no_such_table" }), CancellationToken.None);

        Assert.True((bool)ok.Success);
        Assert.Equal(["a", "b"], Lines(FromBase64((string)ok.Response)));
        Assert.False((bool)bad.Success);
        Assert.Contains("no such table", (string)bad.StatusMessage);
    }

    [Fact]
    public async Task Test_connection_opens_the_given_settings()
    {
        var (model, sqlite, _) = await NewSqliteWithTableAsync();

        var ok = await CommandAsync<TestConnectionResponse>(model, sqlite, "testConnection");
        var bad = await CommandAsync<TestConnectionResponse>(model, sqlite, "testConnection",
            new Dictionary<string, string> { ["ConnectionString"] = "Data Source=/no/such/dir/x.db;Mode=ReadOnly" });

        Assert.True(ok.Success);
        Assert.False(bad.Success);
        Assert.NotEmpty(bad.Errors);
    }
}
