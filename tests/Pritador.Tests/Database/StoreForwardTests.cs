using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Pritador.Fusion.Pipeline.Database.MySql;
using static Pritador.Tests.Database.DatabaseKit;

namespace Pritador.Tests.Database;

/// <summary>
/// Store-and-forward of the MySQL resource: the server sits behind a loopback port that is opened
/// and closed to take it up and down.
/// </summary>
public class StoreForwardTests
{
    private static readonly int ServerPort = new MySqlConnectionStringBuilder(MySqlConnectionString).Port is var p and > 0 ? (int)p : 3306;

    [Fact]
    public async Task Inserts_wait_in_the_sqlite_cache_while_the_server_is_down_and_are_sent_when_it_is_back()
    {
        var port = FreePort();
        var table = NewTableName();
        var model = NewResource("database/mysql", new Dictionary<string, string>
        {
            ["ConnectionString"] = new MySqlConnectionStringBuilder(MySqlConnectionString) { Port = (uint)port, Pooling = false }.ConnectionString,
            // Straight to the persistent (SQLite) cache.
            ["storeForward:MemoryStore:Enabled"] = "false",
        });
        var mysql = await ConfigureAsync(new MySqlResource(Logs, Logs.CreateLogger<MySqlResource>()), model);
        await mysql.StartAsync();
        try
        {
            await mysql.InsertAsync(new[] { Insert(table, Rows((1, "a"), (2, "b"))) }, true, CancellationToken.None);
            await mysql.InsertAsync(new[] { Insert(table, Rows((3, "c"))) }, true, CancellationToken.None);
            await WaitUntilAsync(async () => (await mysql.GetStoreForwardStateAsync()).ForwardErrorCount > 0);
            Assert.Equal(3, (await mysql.GetStoreForwardStateAsync()).PersistentCacheRecordCount);

            // A restarted resource reads the queue back from its cache file.
            await mysql.StopAsync();
            await mysql.StartAsync();

            await using (new TcpForwarder(port, ServerPort))
            {
                await WaitUntilAsync(async () => (await mysql.GetStoreForwardStateAsync()).PersistentCacheRecordCount == 0);
                Assert.Equal(["1|a", "2|b", "3|c"], await ReadTableAsync(table));
                Assert.Equal(3, (await mysql.GetStoreForwardStateAsync()).ForwardRecordsOut);
            }

            // Purged while the server is down: only what comes after the purge is sent.
            await mysql.InsertAsync(new[] { Insert(table, Rows((4, "d"))) }, true, CancellationToken.None);
            await mysql.PurgeStoreForwardAsync();
            Assert.Equal(0, (await mysql.GetStoreForwardStateAsync()).PersistentCacheRecordCount);
            await mysql.InsertAsync(new[] { Insert(table, Rows((5, "e"))) }, true, CancellationToken.None);
            await using (new TcpForwarder(port, ServerPort))
            {
                await WaitUntilAsync(async () => (await mysql.GetStoreForwardStateAsync()).PersistentCacheRecordCount == 0);
                Assert.Equal(["1|a", "2|b", "3|c", "5|e"], await ReadTableAsync(table));
            }
        }
        finally
        {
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
            ["ConnectionString"] = new MySqlConnectionStringBuilder(MySqlConnectionString) { Port = (uint)port, Pooling = false }.ConnectionString,
            ["storeForward:MemoryStore:MaximumStorageDuration"] = "300",
        });
        var mysql = await ConfigureAsync(new MySqlResource(Logs, Logs.CreateLogger<MySqlResource>()), model);
        await mysql.StartAsync();
        try
        {
            await mysql.InsertAsync(new[] { Insert(table, Rows((1, "a"), (2, "b"))) }, true, CancellationToken.None);
            Assert.Equal(2, (await mysql.GetStoreForwardStateAsync()).MemoryCacheRecordCount);

            await WaitUntilAsync(async () => await mysql.GetStoreForwardStateAsync() is { MemoryCacheRecordCount: 0, PersistentCacheRecordCount: 2 });

            await using (new TcpForwarder(port, ServerPort))
            {
                await WaitUntilAsync(async () => (await mysql.GetStoreForwardStateAsync()).PersistentCacheRecordCount == 0);
                Assert.Equal(["1|a", "2|b"], await ReadTableAsync(table));
            }
        }
        finally
        {
            await mysql.StopAsync();
        }
    }

    private static async Task<string[]> ReadTableAsync(string table)
    {
        await using var connection = new MySqlConnection(MySqlConnectionString);
        await connection.OpenAsync();
        await using var command = new MySqlCommand($"select concat(Id, '|', Name) from {table} order by Id", connection);
        await using var reader = await command.ExecuteReaderAsync();
        var lines = new List<string>();
        while (await reader.ReadAsync())
            lines.Add(reader.GetString(0));
        return lines.ToArray();
    }

    private static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(100);
        }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Relays a loopback port to the database server while it lives; disposing it cuts every
    /// connection, which takes the server "down" for the resource.
    /// </summary>
    private sealed class TcpForwarder : IAsyncDisposable
    {
        private readonly TcpListener _listener;
        private readonly CancellationTokenSource _stop = new();
        private readonly List<TcpClient> _clients = [];

        public TcpForwarder(int port, int targetPort)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _ = AcceptAsync(targetPort);
        }

        private async Task AcceptAsync(int targetPort)
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    var client = await _listener.AcceptTcpClientAsync(_stop.Token);
                    var server = new TcpClient();
                    await server.ConnectAsync(IPAddress.Loopback, targetPort);
                    lock (_clients) _clients.AddRange([client, server]);
                    _ = client.GetStream().CopyToAsync(server.GetStream(), _stop.Token);
                    _ = server.GetStream().CopyToAsync(client.GetStream(), _stop.Token);
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        public ValueTask DisposeAsync()
        {
            _stop.Cancel();
            _listener.Stop();
            lock (_clients) _clients.ForEach(x => x.Dispose());
            return ValueTask.CompletedTask;
        }
    }
}
