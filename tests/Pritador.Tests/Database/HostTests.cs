/*
 * Exercises the database module inside the running host cluster. Resources are created through the
 * resource store grain and then referred to by their Guid, both in operator configuration and in
 * resource grain calls. Pipelines are built as topologies and started by the cluster. Their
 * effects are checked by polling the SQLite resource's testQuery command until the expected row
 * count appears. The MariaDB tests use the server named by MySqlConnectionString, and the
 * store-and-forward test reaches it only through a TcpForwarder on a free port.
 */
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Traits;
using Pritador.Fusion.Pipeline.Database.Operators;
using Pritador.Tests.Host;
using static Pritador.Tests.Database.DatabaseKit;

namespace Pritador.Tests.Database;

/// <summary>
/// The database module in the running host: its operators in pipelines, its resources' traits and
/// the handler commands, through the grains a client calls.
/// </summary>
[Collection(ClusterCollection.Name)]
public sealed class HostTests(ClusterFixture cluster)
{
    /// <summary>
    /// The store grain is keyed by Guid.Empty. The new resource's own Guid is returned for later
    /// grain calls and operator configuration.
    /// </summary>
    private async Task<Guid> CreateResourceAsync(string kind, Dictionary<string, string> configuration)
    {
        var resource = NewResource(kind, configuration);
        await cluster.Grains.GetGrain<IResourceStoreGrain>(Guid.Empty).CreateAsync(resource);
        return resource.Id;
    }

    /// <summary>A SQLite resource on a new file holding table src (Code, Label) with rows 1|a and 2|b.</summary>
    private Task<Guid> CreateSqliteAsync()
    {
        // A fresh temp file per call, so each test gets its own src table.
        var path = Path.Combine(Path.GetTempPath(), $"database-{Guid.NewGuid():N}.db");
        // Pooling=false makes disposing this setup connection close the file, before the resource
        // opens it with its own connection string.
        using (var connection = new SqliteConnection($"Data Source={path};Pooling=false"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "create table src (Code integer, Label text); insert into src values (1, 'a'), (2, 'b');";
            command.ExecuteNonQuery();
        }

        return CreateResourceAsync("database/sqlite", new() { ["ConnectionString"] = $"Data Source={path}" });
    }

    private async Task<JsonNode> CommandAsync(Guid resource, string name, Dictionary<string, string>? parameters = null)
        => JsonNode.Parse(await cluster.Grains.GetGrain<IResourceGrain>(resource)
            .CommandAsync(new ResourceCommand { Name = name, Parameters = parameters ?? new() }))!;

    /// <summary>The rows a query gives, through the resource's testQuery command; empty until it succeeds.</summary>
    private async Task<string[]> TestQueryAsync(Guid resource, string query)
    {
        // A failed query returns an empty array rather than failing, so callers that poll on the
        // row count simply try again.
        var answer = await CommandAsync(resource, "testQuery", new() { ["query"] = query });
        return (bool)answer["success"]! ? Lines(FromBase64((string)answer["response"]!)) : [];
    }

    private async Task<PipelineJobStatus> RunAsync(Action<PipelineTopology.Builder> build)
    {
        var builder = new PipelineTopology.Builder().Id(Guid.NewGuid()).Metadata("name", "database");
        build(builder);
        var topology = builder.Build();
        var job = await cluster.StartAsync(topology);
        // Returns the status once the run is finished. The store-and-forward and command-invalid
        // tests ignore it and judge only by the rows that arrive.
        return (await job.WaitForAsync(PipelineRun.IsFinished, 20)).Status;
    }

    /// <summary>
    /// Unlike WaitUntilAsync, reaching the 20-second deadline ends the wait silently. The assertion
    /// that follows then reports the rows that were actually read.
    /// </summary>
    private static async Task UntilAsync(Func<Task<bool>> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!await condition() && DateTime.UtcNow < deadline)
            await Task.Delay(100);
    }

    /// <summary>
    /// The operator is given its resource id, the SQL text and a command timeout of 30.
    /// </summary>
    private static Action<PipelineTopology.Operator.Builder> Query(Guid id, Guid resource, string sql) => o => o.Id(id).Kind("db/sql/query")
        .Configure("Resource", resource).Configure("Command", sql).Configure("CommandTimeout", 30);

    /// <summary>
    /// The destination table is created on first use, without an identity key. BypassStoreForward
    /// defaults to true, so rows go straight to the database unless a test passes false.
    /// </summary>
    private static Action<PipelineTopology.Operator.Builder> InsertInto(Guid id, Guid resource, string table, bool bypassStoreForward = true) => o => o.Id(id).Kind("db/sql/insert")
        .Configure("Resource", resource).Configure("DestinationTable:Name", table).Configure("SchemaSyncAction", "create")
        .Configure("SchemaCreateIdentityKey", false).Configure("BypassStoreForward", bypassStoreForward);

    [Fact]
    public async Task Rows_go_from_sqlite_to_mariadb_and_back_through_the_query_and_insert_operators()
    {
        cluster.SignIn();
        var sqlite = await CreateSqliteAsync();
        var mysql = await CreateResourceAsync("database/mysql", new() { ["ConnectionString"] = MySqlConnectionString });
        var (inMysql, inSqlite) = (NewTableName(), NewTableName());
        Guid q1 = Guid.NewGuid(), i1 = Guid.NewGuid(), q2 = Guid.NewGuid(), i2 = Guid.NewGuid();

        // query(sqlite src) → insert(mariadb, new table) → query(that table) → insert(sqlite, new table)
        var status = await RunAsync(p => p.EntryPoint(q1)
            .WithOperator(Query(q1, sqlite, "select Code, Label from src union all select 3, null order by Code"))
            .WithOperator(InsertInto(i1, mysql, inMysql))
            .WithOperator(Query(q2, mysql, $"select Code, Label from {inMysql} order by Code"))
            .WithOperator(InsertInto(i2, sqlite, inSqlite))
            .WithPipe(x => x.Source(q1).Sink(i1).Selector(0))
            .WithPipe(x => x.Source(i1).Sink(q2).Selector(0))
            .WithPipe(x => x.Source(q2).Sink(i2).Selector(0)));

        // Completed alone is not enough: the final SQLite table is still polled until it holds 3
        // rows.
        Assert.Equal(PipelineJobStatus.Completed, status);
        string[] rows = [];
        await UntilAsync(async () => (rows = await TestQueryAsync(sqlite, $"select Code, Label from {inSqlite} order by Code")).Length == 3);
        // The null Label from the union row survives both databases and prints as null.
        Assert.Equal(["1|a", "2|b", "3|null"], rows);
    }

    [Fact]
    public async Task Stored_procedure_operator_emits_the_rows_and_output_parameters_of_a_mariadb_procedure()
    {
        cluster.SignIn();
        var sqlite = await CreateSqliteAsync();
        var mysql = await CreateResourceAsync("database/mysql", new() { ["ConnectionString"] = MySqlConnectionString });
        var (table, procedure, rowsOut, parametersOut) = (NewTableName(), "p_" + NewTableName(), NewTableName(), NewTableName());
        await using (var connection = new MySqlConnection(MySqlConnectionString))
        {
            await connection.OpenAsync();
            // The procedure returns the rows with Code up to upto, inclusive, and sets total to
            // the row count of the whole table, 3.
            await new MySqlCommand($"create table {table} (Code int, Label text); insert into {table} values (1, 'a'), (2, 'b'), (3, 'c'); " +
                                   $"create procedure {procedure}(in upto bigint, out total bigint) " +
                                   $"begin select Code, Label from {table} where Code <= upto order by Code; select count(*) into total from {table}; end", connection)
                .ExecuteNonQueryAsync();
        }

        // query(upto = 2, an INT) → procedure ─Dataset→ insert(sqlite) and ─Parameters→ insert(sqlite)
        Guid q = Guid.NewGuid(), call = Guid.NewGuid(), rows = Guid.NewGuid(), parameters = Guid.NewGuid();
        // The query gives one row with upto = 2, which feeds the procedure's Int32 input. Output 0
        // of the procedure carries its result rows, and output 1 carries its output parameters.
        var status = await RunAsync(p => p.EntryPoint(q)
            .WithOperator(Query(q, mysql, "select 2 as upto"))
            .WithOperator(o => o.Id(call).Kind("db/sql/storedprocedure").Configure("Resource", mysql).Configure("BypassStoreForward", true)
                .Configure("Name:Name", procedure).Configure("Name:Schema", "pritador_test")
                .Configure("Parameters:0:Name", "upto").Configure("Parameters:0:TypeId", "Int32").Configure("Parameters:0:Direction", "Input")
                .Configure("Parameters:1:Name", "total").Configure("Parameters:1:TypeId", "Int64").Configure("Parameters:1:Direction", "Output"))
            .WithOperator(InsertInto(rows, sqlite, rowsOut))
            .WithOperator(InsertInto(parameters, sqlite, parametersOut))
            .WithPipe(x => x.Source(q).Sink(call).Selector(0))
            .WithPipe(x => x.Source(call).Sink(rows).Selector(0))
            .WithPipe(x => x.Source(call).Sink(parameters).Selector(1)));

        Assert.Equal(PipelineJobStatus.Completed, status);
        string[] written = [], totals = [];
        await UntilAsync(async () => (written = await TestQueryAsync(sqlite, $"select Code, Label from {rowsOut} order by Code")).Length == 2
                                     && (totals = await TestQueryAsync(sqlite, $"select * from {parametersOut}")).Length == 1);
        // Code <= 2 keeps rows 1 and 2, while total counts all 3 rows no matter what upto is.
        Assert.Equal(["1|a", "2|b"], written);
        Assert.Equal(["3"], totals);

        // The handler describes and tries the procedure through the resource's command dispatch.
        var name = new Dictionary<string, string> { ["name:name"] = procedure, ["name:schema"] = "pritador_test" };
        var definition = await CommandAsync(mysql, "fetchStoredProcedure", name);
        // The parameters come back in declaration order, upto first.
        Assert.Equal(["upto", "total"], definition["parameters"]!.AsArray().Select(x => (string)x!["name"]!));
        var trial = await CommandAsync(mysql, "testStoredProcedure", new(name)
        {
            ["parameters:0:name"] = "upto", ["parameters:0:direction"] = "Input", ["parameters:0:type"] = "Int64", ["parameters:0:value"] = "1",
            ["parameters:1:name"] = "total", ["parameters:1:direction"] = "Output", ["parameters:1:type"] = "Int64",
        });
        // With upto = 1, only 1|a is returned, and total is still 3.
        Assert.Equal(["1|a"], Lines(FromBase64((string)trial["datasetResult"]!)));
        Assert.Equal(["3"], Lines(FromBase64((string)trial["parameterResult"]!)));
    }

    [Fact]
    public async Task Handler_commands_answer_through_the_sqlite_resource()
    {
        cluster.SignIn();
        var sqlite = await CreateSqliteAsync();
        var src = new Dictionary<string, string> { ["name:name"] = "SRC" };

        // Looking up SRC finds the table created as src, because SQLite matches table names
        // without regard to case.
        Assert.True((bool)(await CommandAsync(sqlite, "checkTableExists", src))["exists"]!);
        Assert.False((bool)(await CommandAsync(sqlite, "checkTableExists", new() { ["name:name"] = "missing" }))["exists"]!);
        var columns = await CommandAsync(sqlite, "fetchTableColumns", src);
        Assert.Equal(["Code", "Label"], columns["columns"]!.AsArray().Select(x => (string)x!["name"]!));
        // The definition comes back as text that starts with the statement that created src in
        // setup.
        Assert.StartsWith("CREATE TABLE src", (string)(await CommandAsync(sqlite, "fetchSqlDefinition", src))["result"]!);

        Assert.Equal(["1|a", "2|b"], await TestQueryAsync(sqlite, "select Code, Label from src order by Code"));
        var badQuery = await CommandAsync(sqlite, "testQuery", new() { ["query"] = "select * from missing" });
        Assert.False((bool)badQuery["success"]!);
        // SQLite's error text comes back in statusMessage, inside a normal answer with success
        // false.
        Assert.Contains("no such table", (string)badQuery["statusMessage"]!);

        // ReadOnly mode will not create the file, and its directory does not exist, so opening
        // fails. The command reports this as success false with a non-empty errors list.
        var badConnection = await CommandAsync(sqlite, "testConnection", new() { ["ConnectionString"] = "Data Source=/no/such/dir/x.db;Mode=ReadOnly" });
        Assert.False((bool)badConnection["success"]!);
        Assert.NotEmpty(badConnection["errors"]!.AsArray());
    }

    [Fact]
    public async Task Insert_operator_hands_rows_to_store_and_forward_while_mariadb_is_down()
    {
        cluster.SignIn();
        var sqlite = await CreateSqliteAsync();
        var port = FreePort();
        // Nothing listens on this port until the forwarder opens it, so inserts cannot connect.
        // With the memory store disabled, held records go to the persistent cache counted below.
        var mysql = await CreateResourceAsync("database/mysql", new()
        {
            ["ConnectionString"] = MySqlBehindPort(port),
            ["storeForward:MemoryStore:Enabled"] = "false"
        });
        var (table, queued) = (NewTableName(), NewTableName());
        Guid q = Guid.NewGuid(), insert = Guid.NewGuid(), routed = Guid.NewGuid();

        // query(sqlite src) → insert(mariadb, through store-and-forward) ─StoreForward→ insert(sqlite)
        await RunAsync(p => p.EntryPoint(q)
            .WithOperator(Query(q, sqlite, "select Code as Id, Label as Name from src order by Code"))
            .WithOperator(InsertInto(insert, mysql, table, bypassStoreForward: false))
            .WithOperator(InsertInto(routed, sqlite, queued))
            .WithPipe(x => x.Source(q).Sink(insert).Selector(0))
            .WithPipe(x => x.Source(insert).Sink(routed).Selector((int)SqlInsertOperator.Selector.StoreForward)));

        string[] rows = [];
        // The StoreForward output passes the two rows handed to store-and-forward on to the SQLite
        // insert, so they appear in queued even though MariaDB was never reached.
        await UntilAsync(async () => (rows = await TestQueryAsync(sqlite, $"select Id, Name from {queued}")).Length == 2);
        Assert.Equal(["1|a", "2|b"], rows);
        var storeForward = cluster.Grains.GetGrain<IResourceGrain>(mysql).AsReference<IStoreForward>();
        // Both rows are still waiting to be sent to MariaDB.
        Assert.Equal(2, (await storeForward.GetStoreForwardStateAsync()).PersistentCacheRecordCount);

        // While the forwarder lives, the port reaches the real server, and the held rows are
        // expected to drain to zero and land in the table.
        await using (new TcpForwarder(port, ServerPort))
        {
            await WaitUntilAsync(async () => (await storeForward.GetStoreForwardStateAsync()).PersistentCacheRecordCount == 0);
            // Read straight from the server, the rows match the Code and Label values that the
            // query renamed to Id and Name.
            Assert.Equal(["1|a", "2|b"], await ReadMySqlTableAsync(table));
        }
    }

    [Fact]
    public async Task Query_operator_routes_a_failing_query_to_its_command_invalid_output()
    {
        cluster.SignIn();
        var sqlite = await CreateSqliteAsync();
        var invalid = NewTableName();
        Guid q = Guid.NewGuid(), bad = Guid.NewGuid(), routed = Guid.NewGuid();

        // query(src) → query(no such table) ─CommandInvalid→ insert(the batch it was given)
        await RunAsync(p => p.EntryPoint(q)
            .WithOperator(Query(q, sqlite, "select Code, Label from src order by Code"))
            .WithOperator(Query(bad, sqlite, "select * from missing"))
            .WithOperator(InsertInto(routed, sqlite, invalid))
            .WithPipe(x => x.Source(q).Sink(bad).Selector(0))
            .WithPipe(x => x.Source(bad).Sink(routed).Selector((int)SqlQueryOperator.Selectors.CommandInvalid)));

        string[] rows = [];
        // The rows written are the batch the failing query received, 1|a and 2|b from src, sent on
        // through its CommandInvalid output.
        await UntilAsync(async () => (rows = await TestQueryAsync(sqlite, $"select Code, Label from {invalid}")).Length == 2);
        Assert.Equal(["1|a", "2|b"], rows);
    }
}
