using Apache.Arrow;
using Apache.Arrow.Types;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Pritador.Fusion.Pipeline.Database.Commands;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Pritador.Fusion.Pipeline.Database.MySql;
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
    public async Task Stored_procedure_returns_its_rows_and_output_parameter_and_describes_itself()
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

        var definition = await mysql.FetchStoredProcedureDefinitionAsync(new FetchStoredProcedureRequest { Name = name }, CancellationToken.None);
        Assert.Equal([("upto", ParameterDirection.Input, ArrowTypeId.Int32), ("total", ParameterDirection.Output, ArrowTypeId.Int32)],
            definition.Parameters.Select(x => (x.Name, x.Direction, x.ArrowTypeId!.Value)));

        var columns = await mysql.FetchTableColumnsAsync(new FetchTableColumnOptions(name), CancellationToken.None);
        Assert.Equal(["upto", "total"], columns.Columns.Select(x => x.Name));

        var sql = await mysql.FetchSqlDefinitionAsync(new FetchSqlDefinitionRequest { Name = name }, CancellationToken.None);
        Assert.Contains("select count(*) into total", sql.Result);
    }
}
