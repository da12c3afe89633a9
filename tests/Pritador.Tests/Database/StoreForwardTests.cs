/*
 * Drives a MySQL resource's store-and-forward through its cache states and checks them through the
 * counters of GetStoreForwardStateAsync. The connection string goes through a loopback port where
 * the server can be reached only while a TcpForwarder to ServerPort exists, so each `await using`
 * block marks when the server is up. WaitUntilAsync polls a condition, so no test depends on a
 * fixed delay. The last test calls SqliteCache directly, with no resource.
 */
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Pritador.Fusion.Pipeline.Database.MySql;
using Pritador.StoreForward;
using Pritador.StoreForward.Cache;
using static Pritador.Tests.Database.DatabaseKit;

namespace Pritador.Tests.Database;

/// <summary>
/// Store-and-forward of the MySQL resource: the server sits behind a loopback port that is opened
/// and closed to take it up and down.
/// </summary>
// Shares AppInfo.DataDirectory with the host tests, which clear it.
[Collection(Pritador.Tests.Host.ClusterCollection.Name)]
public class StoreForwardTests
{
    [Fact]
    public async Task Inserts_wait_in_the_sqlite_cache_while_the_server_is_down_and_are_sent_when_it_is_back()
    {
        // Nothing is forwarded on this port until a TcpForwarder opens it, so the first inserts
        // cannot reach the server.
        var port = FreePort();
        var table = NewTableName();
        var model = NewResource("database/mysql", new Dictionary<string, string>
        {
            ["ConnectionString"] = MySqlBehindPort(port),
            // Straight to the persistent (SQLite) cache.
            ["storeForward:MemoryStore:Enabled"] = "false",
        });
        var mysql = await ConfigureAsync(new MySqlResource(Logs, Logs.CreateLogger<MySqlResource>()), model);
        await mysql.StartAsync();
        try
        {
            // Three rows arrive in two inserts; the expected count of 3 below is in rows, not in
            // insert calls.
            await mysql.InsertAsync(new[] { Insert(table, Rows((1, "a"), (2, "b"))) }, true, CancellationToken.None);
            await mysql.InsertAsync(new[] { Insert(table, Rows((3, "c"))) }, true, CancellationToken.None);
            // At least one failed forward attempt must happen before the count is checked, so the
            // rows have been tried and kept.
            await WaitUntilAsync(async () => (await mysql.GetStoreForwardStateAsync()).ForwardErrorCount > 0);
            Assert.Equal(3, (await mysql.GetStoreForwardStateAsync()).PersistentCacheRecordCount);

            // A restarted resource reads the queue back from its cache file.
            await mysql.StopAsync();
            // The count was checked before the stop; the three rows sent after this start can only
            // come from the cache file.
            await mysql.StartAsync();

            await using (new TcpForwarder(port, ServerPort))
            {
                await WaitUntilAsync(async () => (await mysql.GetStoreForwardStateAsync()).PersistentCacheRecordCount == 0);
                Assert.Equal(["1|a", "2|b", "3|c"], await ReadMySqlTableAsync(table));
                // ForwardRecordsOut counts rows, so it matches the three rows in the table.
                Assert.Equal(3, (await mysql.GetStoreForwardStateAsync()).ForwardRecordsOut);
            }

            // Purged while the server is down: only what comes after the purge is sent.
            await mysql.InsertAsync(new[] { Insert(table, Rows((4, "d"))) }, true, CancellationToken.None);
            // No forwarder is open here, so row 4 is still queued when the purge drops it.
            await mysql.PurgeStoreForwardAsync();
            Assert.Equal(0, (await mysql.GetStoreForwardStateAsync()).PersistentCacheRecordCount);
            // Row 5 is queued after the purge and is the only new row that reaches the table.
            await mysql.InsertAsync(new[] { Insert(table, Rows((5, "e"))) }, true, CancellationToken.None);
            await using (new TcpForwarder(port, ServerPort))
            {
                await WaitUntilAsync(async () => (await mysql.GetStoreForwardStateAsync()).PersistentCacheRecordCount == 0);
                Assert.Equal(["1|a", "2|b", "3|c", "5|e"], await ReadMySqlTableAsync(table));
            }
        }
        finally
        {
            // Stops the resource even when an assertion fails partway.
            await mysql.StopAsync();
        }
    }

    [Fact]
    public async Task Inserts_held_in_memory_move_to_the_sqlite_cache_when_stale_and_are_sent_when_the_server_is_back()
    {
        var port = FreePort();
        var table = NewTableName();
        var model = NewResource("database/mysql", new Dictionary<string, string>
        {
            ["ConnectionString"] = MySqlBehindPort(port),
            ["storeForward:MemoryStore:MaximumStorageDuration"] = "3000",
            // No limit: nothing is forced out to disk before it is stale.
            ["storeForward:MemoryStore:MaximumCapacity"] = "0",
        });
        var mysql = await ConfigureAsync(new MySqlResource(Logs, Logs.CreateLogger<MySqlResource>()), model);
        await mysql.StartAsync();
        try
        {
            await mysql.InsertAsync(new[] { Insert(table, Rows((1, "a"), (2, "b"))) }, true, CancellationToken.None);
            await WaitUntilAsync(async () => (await mysql.GetStoreForwardStateAsync()).ForwardErrorCount > 0);
            var held = await mysql.GetStoreForwardStateAsync();
            // Right after the first failed forward, both rows are still in memory and none are on
            // disk.
            Assert.Equal((2L, 0L), (held.MemoryCacheRecordCount, held.PersistentCacheRecordCount));

            // Once the storage duration set above has passed, both rows have moved from memory to
            // the persistent cache.
            await WaitUntilAsync(async () => await mysql.GetStoreForwardStateAsync() is { MemoryCacheRecordCount: 0, PersistentCacheRecordCount: 2 });

            await using (new TcpForwarder(port, ServerPort))
            {
                await WaitUntilAsync(async () => (await mysql.GetStoreForwardStateAsync()).PersistentCacheRecordCount == 0);
                Assert.Equal(["1|a", "2|b"], await ReadMySqlTableAsync(table));
            }
        }
        finally
        {
            await mysql.StopAsync();
        }
    }

    [Fact]
    public async Task With_both_caches_off_inserts_go_straight_to_the_server()
    {
        var table = NewTableName();
        var model = NewResource("database/mysql", new Dictionary<string, string>
        {
            ["ConnectionString"] = MySqlConnectionString,
            ["storeForward:MemoryStore:Enabled"] = "false",
            ["storeForward:PersistentStore:Enabled"] = "false",
        });
        var mysql = await ConfigureAsync(new MySqlResource(Logs, Logs.CreateLogger<MySqlResource>()), model);
        await mysql.StartAsync();
        try
        {
            // The insert waits for the engine to let it through, so it runs on its own task.
            await Task.Run(() => mysql.InsertAsync(new[] { Insert(table, Rows((1, "a"))) }, true, CancellationToken.None)).WaitAsync(TimeSpan.FromSeconds(30));
            // With no cache in the way, the row is in the table as soon as the insert returns, so
            // there is nothing to wait for.
            Assert.Equal(["1|a"], await ReadMySqlTableAsync(table));
        }
        finally
        {
            await mysql.StopAsync();
        }
    }

    [Fact]
    public void The_sqlite_cache_reads_back_a_request_with_its_batch()
    {
        // A new file under the temp folder for each run, so no rows from an earlier run can be
        // peeked.
        using var cache = new SqliteCache<string>($"Data Source={Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db")}", TaskScheduler.Default);
        cache.Enqueue(new[] { new StoreForwardRequest<string>(Guid.NewGuid(), DateTime.UtcNow, 1, Rows((1, "a")), 1, 10, "insert") });

        var read = new StoreForwardRequest<string>[1];
        // Peek fills the one-slot buffer and returns the number of requests read.
        Assert.Equal(1, cache.Peek(read));
        Assert.Equal("insert", read[0].Command);
        // Rebuilds each row as "Id|Name" from the Arrow columns; the casts show that the batch
        // from Rows holds Id as Int32 and Name as string.
        Assert.Equal(["1|a"], Enumerable.Range(0, read[0].Batch.Length)
            .Select(i => $"{((Apache.Arrow.Int32Array)read[0].Batch.Column("Id")).GetValue(i)}|{((Apache.Arrow.StringArray)read[0].Batch.Column("Name")).GetString(i)}"));
    }
}
