/*
 * Each test checks one part of the SQL Server support against fixed expectations. The parts
 * covered are the temp-table SQL an upsert runs, the CREATE TABLE a migration derives from an
 * Arrow schema, the type mapping in both directions, and the mapping of server error numbers. Most
 * tests call static members or a new SqlServerTypeAdapter directly and compare strings. Only the
 * last test goes through a configured resource, via DatabaseKit's ConfigureAsync, and it uses a
 * connection string aimed at a loopback port where no server is expected.
 */
using System.Data;
using Apache.Arrow;
using Apache.Arrow.Types;
using FluentMigrator.Expressions;
using FluentMigrator.Infrastructure;
using FluentMigrator.Runner.Generators.SqlServer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Pritador.Fusion.Pipeline.Database;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Pritador.Fusion.Pipeline.Database.Operators;
using Pritador.Fusion.Pipeline.Database.SqlServer;
using static Pritador.Tests.Database.DatabaseKit;

namespace Pritador.Tests.Database;

/// <summary>
/// SQL Server without a server: the SQL its context and migrations generate, its type mapping and
/// its error codes.
/// </summary>
public class SqlServerTests
{
    [Fact]
    public void Upsert_sql_joins_the_temp_table_on_each_key_with_its_comparison()
    {
        // Insert and Rows come from DatabaseKit; the command is built for a one-row batch in
        // UpdateOrInsert mode, and the test then sets the destination and keys by hand.
        var command = Insert("readings", Rows((1, "a")), ConflictResolutionMode.UpdateOrInsert);
        command.InsertOptions.DestinationTable = new DbIdentifier("readings", "dbo");
        // Two keys: Id keeps the default comparison, rendered as "=" below, while Name uses
        // GreaterThanOrEquals, rendered as ">=".
        command.InsertOptions.KeyColumns = [new() { Name = "Id" }, new() { Name = "Name", Comparison = SqlInsertOperator.KeyComparison.GreaterThanOrEquals }];
        var temp = new DbIdentifier("#temp_1");

        // SELECT TOP 0 * INTO copies the destination's columns into the temp table without copying
        // any rows.
        Assert.Equal("SELECT TOP 0 * INTO [#temp_1]\nFROM [dbo].[readings]\n",
            Normalize(SqlServerContext.BuildCreateTemporaryTable(command.InsertOptions.DestinationTable, temp)));
        // The update joins destination S to temp T on every key with that key's operator, and sets
        // every column from T, keys included.
        Assert.Equal("UPDATE S\nSET S.[Id] = T.[Id],S.[Name] = T.[Name]\nFROM [dbo].[readings] AS S\n" +
                     "JOIN [#temp_1] AS T ON S.[Id] = T.[Id] AND S.[Name] >= T.[Name]\n",
            Normalize(SqlServerContext.BuildUpdateFromTemporaryTable(command, temp)));
        // The insert side puts T first in each condition and keeps only unmatched rows, where
        // every key column of S is NULL; the expected text holds the builder's exact double and
        // trailing spaces.
        Assert.Equal("INSERT INTO [dbo].[readings]([Id],[Name])\nSELECT T.[Id],T.[Name]\nFROM [#temp_1] AS T\n" +
                     "LEFT JOIN [dbo].[readings] AS S ON T.[Id] = S.[Id] AND T.[Name] >= S.[Name]\nWHERE S.[Id] IS NULL  AND S.[Name] IS NULL ",
            Normalize(SqlServerContext.BuildInsertFromTemporaryTable(command, temp)));
    }

    [Fact]
    public void Created_table_takes_sql_server_types_from_the_arrow_schema()
    {
        // Value is declared non-null, while Label and Ts have no Nullable call.
        var schema = new Apache.Arrow.Schema.Builder()
            .Field(f => f.Name("Value").DataType(Int32Type.Default).Nullable(false))
            .Field(f => f.Name("Label").DataType(StringType.Default))
            .Field(f => f.Name("Ts").DataType(new TimestampType(TimeUnit.Millisecond, TimeZoneInfo.Utc)))
            .Build();
        // The expected SQL shows Value as NOT NULL and Ts, the timestamp column named here, as
        // DATETIME2 NOT NULL, while Label stays nullable.
        var options = new DbSchemaSynchronizationOptions
        {
            Table = new DbIdentifier("readings", "dbo"),
            ForceNulls = false,
            CreateTimestampColumn = true,
            TimestampColumnName = "Ts"
        };
        // Only the context's Expressions list is read after the migration runs.
        var context = new MigrationContext(null!, new ServiceCollection().BuildServiceProvider(), null!);

        new DbMigration(schema, options).GetUpExpressions(context);
        // Single throws unless the migration produced exactly one CreateTableExpression.
        var sql = new SqlServer2016Generator().Generate(context.Expressions.OfType<CreateTableExpression>().Single());

        // A BIGINT identity "id" column comes first and is the primary key; StartsWith is used
        // because the generator appends further statements after the CREATE TABLE.
        Assert.StartsWith("CREATE TABLE [dbo].[readings] ([id] BIGINT NOT NULL IDENTITY(1,1), [Value] INT NOT NULL, " +
                     "[Label] NVARCHAR(MAX), [Ts] DATETIME2 NOT NULL, PRIMARY KEY ([id]));", sql);
        Assert.Contains("sp_addextendedproperty", sql);
    }

    /// <summary>
    /// money maps to Decimal128 but decimal(50, 2) maps to Double, and sql_variant has no Arrow
    /// type, so null is expected.
    /// </summary>
    [Theory]
    [InlineData("money", null, null, ArrowTypeId.Decimal128)]
    [InlineData("decimal", 50, 2, ArrowTypeId.Double)]
    [InlineData("float", null, null, ArrowTypeId.Double)]
    [InlineData("bit", null, null, ArrowTypeId.Boolean)]
    [InlineData("tinyint", null, null, ArrowTypeId.UInt8)]
    [InlineData("rowversion", null, null, ArrowTypeId.UInt64)]
    [InlineData("datetimeoffset", null, null, ArrowTypeId.Timestamp)]
    [InlineData("uniqueidentifier", null, null, ArrowTypeId.String)]
    [InlineData("varbinary", null, null, ArrowTypeId.Binary)]
    [InlineData("sql_variant", null, null, null)]
    public void Type_names_map_to_arrow_types(string name, int? precision, int? scale, ArrowTypeId? expected)
    {
        Assert.Equal(expected, new SqlServerTypeAdapter().GetArrowTypeId(name, precision, scale));
    }

    [Fact]
    public void Arrow_types_map_to_column_and_parameter_types()
    {
        var adapter = new SqlServerTypeAdapter();
        // UInt64 needs numeric(20, 0) because its maximum, 18446744073709551615, has 20 digits;
        // UInt32 fits into bigint.
        Assert.Equal(["bigint", "numeric(20, 0)", "NVARCHAR(MAX)", "datetime2"],
            new[] { ArrowTypeId.UInt32, ArrowTypeId.UInt64, ArrowTypeId.String, ArrowTypeId.Timestamp }.Select(adapter.GetProviderType));
        Assert.Equal([SqlDbType.BigInt, SqlDbType.NVarChar, SqlDbType.DateTime2, SqlDbType.Time],
            new[] { ArrowTypeId.Int64, ArrowTypeId.String, ArrowTypeId.Timestamp, ArrowTypeId.Time64 }.Select(adapter.ToSqlDbType));
    }

    /// <summary>
    /// Numbers without a specific case, such as 2627, fall back to ProviderError.
    /// </summary>
    [Theory]
    [InlineData(208, DbContextErrorCode.TableNotFound)]
    [InlineData(207, DbContextErrorCode.MissingColumnMapping)]
    [InlineData(2812, DbContextErrorCode.NotFound)]
    [InlineData(-2, DbContextErrorCode.Timeout)]
    [InlineData(18456, DbContextErrorCode.ConnectionFailure)]
    [InlineData(2627, DbContextErrorCode.ProviderError)]
    public void Server_error_numbers_map_to_context_errors(int number, DbContextErrorCode expected)
    {
        Assert.Equal(expected, SqlServerContext.GetErrorCode(number));
    }

    [Fact]
    public async Task Resource_builds_its_context_and_reports_an_unreachable_server()
    {
        // Port 1 on loopback with a 2-second connect timeout makes the connection attempt fail
        // quickly.
        var resource = await ConfigureAsync(new SqlServerResource(Logs, Logs.CreateLogger<SqlServerResource>()),
            NewResource("database/mssql", new Dictionary<string, string> { ["ConnectionString"] = "Server=127.0.0.1,1;Connect Timeout=2;Encrypt=false" }));

        var result = await resource.TestConnectionAsync(new Dictionary<string, string> { ["ConnectionString"] = "Server=127.0.0.1,1;Connect Timeout=2;Encrypt=false" }, CancellationToken.None);

        Assert.False(result.Success);
        // Single also asserts that exactly one error was reported.
        Assert.StartsWith("Failed to connect to database", result.Errors.Single().Message);
    }

    /// <summary>
    /// Line endings are normalized so the expected strings with "\n" match whichever line ending
    /// the builders emit.
    /// </summary>
    private static string Normalize(string sql) => sql.Replace("\r\n", "\n");
}
