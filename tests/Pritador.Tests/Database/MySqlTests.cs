using Apache.Arrow;
using Apache.Arrow.Types;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Pritador.Fusion.Pipeline.Database.Commands;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Pritador.Fusion.Pipeline.Database.MySql;
using Pritador.Fusion.Pipeline.Database.ResourceHandlers;
using Pritador.Fusion.Pipeline.Database.ResourceHandlers.Commands;
using Pritador.StoreForward;
using static Pritador.Tests.Database.DatabaseKit;

namespace Pritador.Tests.Database;

/// <summary>
/// The MySQL resource against the MariaDB test database (.ci/mariadb.sh).
/// </summary>
public class MySqlTests
{
    private static Task<MySqlResource> NewMySqlAsync() => ConfigureAsync(
        new MySqlResource(Logs, Logs.CreateLogger<MySqlResource>()),
        NewResource("database/mysql", new Dictionary<string, string> { ["ConnectionString"] = MySqlConnectionString }));

    private static async Task ExecuteAsync(string sql)
    {
        await using var connection = new MySqlConnection(MySqlConnectionString);
        await connection.OpenAsync();
        await using var command = new MySqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }

    [Fact]
    public async Task Insert_creates_the_missing_table_then_query_reads_the_rows_back()
    {
        var mysql = await NewMySqlAsync();
        var table = NewTableName();

        await mysql.InsertAsync(new[] { Insert(table, Rows((1, "a"), (2, "b"))) }, false, CancellationToken.None);

        var result = await QueryAsync(mysql, $"select Id, Name from {table} where Id >= @param0 order by Id",
            System.Collections.Immutable.ImmutableDictionary<string, object?>.Empty.Add("@param0", 1));
        Assert.Equal(["1|a", "2|b"], Lines(result));
    }

    [Theory]
    [InlineData(ConflictResolutionMode.Update, new[] { "1|A", "2|b" })]
    [InlineData(ConflictResolutionMode.UpdateOrInsert, new[] { "1|A", "2|b", "3|C" })]
    [InlineData(ConflictResolutionMode.UpdateOrThrow, new[] { "1|a", "2|b", "3|C" })]
    // Insert is a plain insert in MySQL: the key columns are not consulted.
    [InlineData(ConflictResolutionMode.Insert, new[] { "1|a", "1|A", "2|b", "3|C" })]
    public async Task Conflict_modes_update_and_or_insert_by_key(ConflictResolutionMode mode, string[] expected)
    {
        var mysql = await NewMySqlAsync();
        var table = NewTableName();
        await mysql.InsertAsync(new[] { Insert(table, Rows((1, "a"), (2, "b"))) }, false, CancellationToken.None);

        await mysql.InsertAsync(new[] { Insert(table, Rows((1, "A"), (3, "C")), mode, "Id") }, false, CancellationToken.None);

        Assert.Equal(expected, Lines(await QueryAsync(mysql, $"select Id, Name from {table} order by Id, Name desc")));
    }

    [Fact]
    public async Task Stored_procedure_returns_its_rows_and_output_parameter_and_the_handler_describes_and_tries_it()
    {
        var mysql = await NewMySqlAsync();
        var table = NewTableName();
        var procedure = "p_" + table;
        await mysql.InsertAsync(new[] { Insert(table, Rows((1, "a"), (2, "b"), (3, "c"))) }, false, CancellationToken.None);
        await ExecuteAsync($"create procedure {procedure}(in upto int, out total int) " +
                           $"begin select Id, Name from {table} where Id <= upto order by Id; select count(*) into total from {table}; end");
        var name = new DbIdentifier(procedure, "pritador_test");

        var result = await mysql.CallAsync(new DbStoredProcedureCommand
        {
            Name = name,
            Options = new StoredProcedureOptions
            {
                Name = name,
                Parameters =
                [
                    new("upto", ParameterDirection.Input, 2, ArrowTypeId.Int32),
                    new("total", ParameterDirection.Output, 0, ArrowTypeId.Int32)
                ]
            }
        }, null!, CancellationToken.None);

        Assert.Equal(StoreForwardAction.OK, result.Action);
        Assert.Equal(["1|a", "2|b"], Lines(result.Dataset!));
        Assert.Equal(["3"], Lines(result.Parameters!));

        // The handler commands that describe and try a procedure.
        var model = NewResource("database/mysql", new Dictionary<string, string>());
        var handler = new DatabaseResourceHandler(Logs.CreateLogger<DatabaseResourceHandler>());
        var names = new Dictionary<string, string> { ["name:name"] = procedure, ["name:schema"] = "pritador_test" };
        var definition = (FetchStoredProcedureResponse)await handler.CommandAsync(CommandContext.Create(model, mysql, "fetchStoredProcedure", names), CancellationToken.None);
        Assert.Equal([("upto", ParameterDirection.Input, ArrowTypeId.Int32), ("total", ParameterDirection.Output, ArrowTypeId.Int32)],
            definition.Parameters.Select(x => (x.Name, x.Direction, x.ArrowTypeId!.Value)));

        var trial = (TestStoredProcedureResponse)await handler.CommandAsync(CommandContext.Create(model, mysql, "testStoredProcedure",
            new Dictionary<string, string>(names)
            {
                ["parameters:0:name"] = "upto", ["parameters:0:direction"] = "Input", ["parameters:0:type"] = "Int32", ["parameters:0:value"] = "1",
                ["parameters:1:name"] = "total", ["parameters:1:direction"] = "Output", ["parameters:1:type"] = "Int32",
            }), CancellationToken.None);
        Assert.Equal(["1|a"], Lines(FromBase64(trial.DatasetResult!)));
        Assert.Equal(["3"], Lines(FromBase64(trial.ParameterResult!)));

        var columns = (FetchTableColumnsResponse)await handler.CommandAsync(CommandContext.Create(model, mysql, "fetchTableColumns", names), CancellationToken.None);
        Assert.Equal(["upto", "total"], columns.Columns.Select(x => x.Name));

        var sql = (FetchSqlDefinitionResponse)await handler.CommandAsync(CommandContext.Create(model, mysql, "fetchSqlDefinition", names), CancellationToken.None);
        Assert.Contains("select count(*) into total", sql.Result);
    }
}
