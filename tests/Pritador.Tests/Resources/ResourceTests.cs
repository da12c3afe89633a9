/*
 * Exercises resources through the grains a client calls on the shared test cluster, signing in
 * first in every test. The store grain, addressed by Guid.Empty, creates and lists resources. Each
 * resource grain, addressed by its resource id, reads, updates, copies, deletes and links its
 * resource, and also passes commands to its kind's handler. Command answers arrive as JSON text
 * and are parsed before the assertions. The SQLite tests point at a fresh database file in the
 * temp folder.
 */
using System.Text.Json.Nodes;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Apache.Arrow.Types;
using Microsoft.Data.Sqlite;
using Orleans.Concurrency;
using Orleans.Runtime;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Traits;
using Pritador.Tests.Host;

namespace Pritador.Tests.Resources;

/// <summary>
/// Resources through the grains a client calls: the store, each resource's grain, its traits and
/// the commands of the handler registered for its kind.
/// </summary>
[Collection(ClusterCollection.Name)]
public sealed class ResourceTests(ClusterFixture cluster)
{
    // The virtual resources StandardModule registers (kinds "std" and "std/json").
    private static readonly Guid CsvHandlerId = Guid.Parse("874ca096-fef8-4528-ab7f-090cd9a3ba25");
    private static readonly Guid JsonHandlerId = Guid.Parse("5473bba5-3276-4118-92f7-fa49ef988ed6");

    /// <summary>
    /// Creates the resource at version 1 with default timestamps and returns the id chosen here, so
    /// callers can address its grain.
    /// </summary>
    private async Task<Guid> CreateAsync(string name, string kind, Dictionary<string, string> configuration)
    {
        var resource = new Resource(Guid.NewGuid(), name, kind, 1, default, default, configuration);
        await cluster.Grains.GetGrain<IResourceStoreGrain>(Guid.Empty).CreateAsync(resource);
        return resource.Id;
    }

    private async Task<JsonNode> CommandAsync(Guid resourceId, string name, Dictionary<string, string>? parameters = null)
    {
        // The command name selects the handler operation, and a missing parameter set becomes an
        // empty dictionary.
        var answer = await cluster.Grains.GetGrain<IResourceGrain>(resourceId)
            .CommandAsync(new ResourceCommand { Name = name, Parameters = parameters ?? new() });
        return JsonNode.Parse(answer)!;
    }

    /// <summary>A SQLite database file with one table, and the configuration of a resource on it.</summary>
    private static Dictionary<string, string> CreateSqliteDatabase()
    {
        // Every call gets a new file name, so tests never share a database; the file is left in
        // place.
        var path = Path.Combine(Path.GetTempPath(), $"resource-{Guid.NewGuid():N}.db");
        // The block closes this connection before the configuration is handed out.
        using (var connection = new SqliteConnection($"Data Source={path}"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "create table readings (id integer primary key, value real)";
            command.ExecuteNonQuery();
        }

        // Clearing the pools releases any pooled connection this method left open on the file
        // before the resource uses it.
        SqliteConnection.ClearAllPools();
        return new() { ["ConnectionString"] = $"Data Source={path}" };
    }

    [Fact]
    public async Task Resource_CreatedListedUpdatedCopiedAndDeleted()
    {
        cluster.SignIn();
        var store = cluster.Grains.GetGrain<IResourceStoreGrain>(Guid.Empty);
        var id = await CreateAsync("board", "presentation/dashboard", new() { ["title"] = "one" });

        // Single fails unless the new id is listed exactly once.
        var item = (await store.GetAllAsync()).Items.Single(x => x.Id == id);
        Assert.Equal(("board", "presentation/dashboard", 1), (item.Name, item.Kind, item.Version));
        var grain = cluster.Grains.GetGrain<IResourceGrain>(id);
        Assert.Equal("one", (await grain.GetAsync()).Configuration["title"]);

        // The update changes the name, the version and the title together.
        await grain.UpdateAsync(new Resource(id, "renamed", "presentation/dashboard", 2, default, default,
            new Dictionary<string, string> { ["title"] = "two" }).AsImmutable());
        // The copy takes the updated configuration, and its name gets a " (copy)" suffix.
        var copyId = await grain.CopyAsync();

        var index = (await store.GetAllAsync()).Items;
        Assert.Equal("renamed", index.Single(x => x.Id == id).Name);
        Assert.Equal("renamed (copy)", index.Single(x => x.Id == copyId).Name);
        var copy = await cluster.Grains.GetGrain<IResourceGrain>(copyId).GetAsync();
        Assert.Equal(("presentation/dashboard", "two"), (copy.Kind, copy.Configuration["title"]));

        await grain.DeleteAsync();
        Assert.DoesNotContain((await store.GetAllAsync()).Items, x => x.Id == id);

        // The id now matches no stored resource: its grain refuses to activate.
        var error = await Assert.ThrowsAsync<ApiException>(() => grain.GetAsync());
        // "00007" is the code the grain gives for an id with no stored resource.
        Assert.Equal(("00007", "Resource not found"), (error.Code, error.Message));
    }

    [Fact]
    public async Task DashboardLink_CreatedOnce_OtherKindsRefused()
    {
        cluster.SignIn();
        var board = cluster.Grains.GetGrain<IResourceGrain>(await CreateAsync("linked", "presentation/dashboard", new()));

        var key = await board.CreateLinkAsync();
        Assert.False(string.IsNullOrEmpty(key));
        // A second call hands back the same key instead of creating another link.
        Assert.Equal(key, await board.CreateLinkAsync());

        var database = cluster.Grains.GetGrain<IResourceGrain>(await CreateAsync("db", "database/sqlite", CreateSqliteDatabase()));
        // A "database/sqlite" resource cannot have a link, and the call is refused with code
        // "00003".
        var error = await Assert.ThrowsAsync<ApiException>(() => database.CreateLinkAsync());
        Assert.Equal("00003", error.Code);
    }

    [Fact]
    public async Task Resources_StartAtBootstrap_FromWhatWasStored_TraitsReachable()
    {
        cluster.SignIn();
        var configuration = CreateSqliteDatabase();
        var id = await CreateAsync("stored db", "database/sqlite", configuration);
        // The rename goes through the grain, so the log line after the restart shows the stored
        // name.
        await cluster.Grains.GetGrain<IResourceGrain>(id).UpdateAsync(
            new Resource(id, "bootstrapped db", "database/sqlite", 1, default, default, configuration).AsImmutable());

        // After the restart the test signs in again before making any more grain calls.
        await cluster.RestartAsync();

        Assert.True(cluster.Logs.Contains($"Bootstrapped resource <{id}> with name bootstrapped db"));
        cluster.SignIn();
        var grain = cluster.Grains.GetGrain<IResourceGrain>(id);
        Assert.Equal(configuration["ConnectionString"], (await grain.GetAsync()).Configuration["ConnectionString"]);

        // Operators reach a resource's traits as grain extensions of its grain (GetResourceTrait).
        var result = await grain.AsReference<IConnectable>().TestConnectionAsync(configuration, default);
        Assert.True(result.Success);
    }

    [Fact]
    public async Task SqliteResource_AnswersTestConnectionAndFetchSchema()
    {
        cluster.SignIn();
        var configuration = CreateSqliteDatabase();
        var id = await CreateAsync("commands db", "database/sqlite", configuration);

        // testConnection takes the connection settings as its parameters and answers with success
        // and a list of errors.
        var connection = await CommandAsync(id, "testConnection", configuration);
        Assert.True((bool)connection["success"]!);
        Assert.Empty(connection["errors"]!.AsArray());

        // fetchSchema needs no parameters; the one table created earlier must appear among the
        // tables.
        var schema = await CommandAsync(id, "fetchSchema");
        var table = Assert.Single(schema["tables"]!.AsArray());
        Assert.Contains("readings", table!.ToJsonString());
    }

    [Fact]
    public async Task VirtualHandlers_AnswerThroughTheirIds()
    {
        cluster.SignIn();
        // A header row followed by two data rows. Column types are given by index: the name column
        // as String and the count column as Int64.
        var csv = new Dictionary<string, string>
        {
            ["csvData"] = "name,count\na,1\nb,2",
            ["separatorCharacter"] = ",",
            ["hasHeaders"] = "true",
            ["useHeaderColumnNames"] = "true",
            ["columns:0:dataType"] = "String",
            ["columns:1:dataType"] = "Int64"
        };

        var parsed = await CommandAsync(CsvHandlerId, "csvParse/parse", csv);
        Assert.True((bool)parsed["success"]!);
        // resultData holds the Arrow IPC file as base64, and the first record batch carries the
        // parsed rows.
        using var reader = new ArrowFileReader(new MemoryStream(Convert.FromBase64String((string)parsed["resultData"]!)));
        var batch = reader.ReadNextRecordBatch();
        Assert.Equal(["name", "count"], batch.Schema.FieldsList.Select(x => x.Name));
        var (names, counts) = ((StringArray)batch.Column(0), (Int64Array)batch.Column(1));
        Assert.Equal(("a", 1L, "b", 2L), (names.GetString(0), counts.GetValue(0), names.GetString(1), counts.GetValue(1)));

        var schema = await CommandAsync(CsvHandlerId, "csvParse/getSchema", csv);
        // dataType is compared as the numeric ArrowTypeId value.
        Assert.Equal((int)ArrowTypeId.Int64, (int)schema["columnHeaders"]![1]!["dataType"]!);

        // The JSON handler has its own id and kind, and also answers the CSV commands.
        var evaluated = await CommandAsync(JsonHandlerId, "evaluate", new() { ["input"] = "{\"a\": 2}", ["query"] = "a * 3" });
        Assert.Equal("6", (string)evaluated["result"]!);
        Assert.True((bool)(await CommandAsync(JsonHandlerId, "csvParse/parse", csv))["success"]!);

        // No handler here offers streams: a stream of the resource ends at once.
        Assert.Empty(await cluster.Grains.GetGrain<IResourceGrain>(CsvHandlerId).StreamAsync("rows").ToListAsync());
    }

    [Fact]
    public async Task UnknownCommand_AndKindWithoutHandler_Refused()
    {
        cluster.SignIn();
        // The CSV handler has no "evaluate" operation, so the call throws NotSupportedException
        // rather than ApiException.
        var unknown = await Assert.ThrowsAsync<NotSupportedException>(() => CommandAsync(CsvHandlerId, "evaluate"));
        Assert.Equal("Resource command <evaluate> is not supported", unknown.Message);

        var board = await CreateAsync("no handler", "presentation/dashboard", new());
        // A kind with no registered handler is refused with ApiException code "00003".
        var error = await Assert.ThrowsAsync<ApiException>(() => CommandAsync(board, "testConnection"));
        Assert.Equal(("00003", "Unsupported resource kind"), (error.Code, error.Message));
    }
}
