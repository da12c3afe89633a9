/*
 * Helpers shared by the database tests. Resources are configured directly through ConfigureAsync
 * with a proxy context. Batches are built with Rows and read back as text with Lines, and inserts
 * are described by Insert with a create-table schema action. For MariaDB, FreePort,
 * MySqlBehindPort and TcpForwarder together let a test point a resource at a port that only
 * reaches the server while a forwarder is alive.
 */
using System.Collections.Immutable;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Apache.Arrow;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MySqlConnector;
using Pritador.Arrow;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Pipeline.Database.Commands;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Pritador.Fusion.Pipeline.Database.Operators;
using Pritador.Fusion.Pipeline.Database.Traits;

namespace Pritador.Tests.Database;

/// <summary>
/// Shared pieces of the database tests: resources, batches, insert commands and result reading.
/// </summary>
internal static class DatabaseKit
{
    /// <summary>
    /// The MariaDB test database that .ci/mariadb.sh creates on loopback.
    /// </summary>
    public static string MySqlConnectionString =>
        Environment.GetEnvironmentVariable("PRITADOR_TEST_MYSQL")
        ?? "Server=127.0.0.1;Port=3306;Database=pritador_test;User ID=pritador;Password=pritador";

    public static ILoggerFactory Logs => NullLoggerFactory.Instance;

    /// <summary>
    /// Each call creates a resource with a new Guid, so resources never share an id across tests.
    /// </summary>
    public static Resource NewResource(string kind, IDictionary<string, string> configuration)
        => new(Guid.NewGuid(), "test", kind, 1, DateTime.UtcNow, DateTime.UtcNow, configuration);

    /// <summary>
    /// Keeps the first 12 of the 32 hex digits of a new Guid, giving a 14-character name made of
    /// letters, digits and one underscore that can go into SQL text unquoted.
    /// </summary>
    public static string NewTableName() => "t_" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Configures a resource the way the resource grain does, with a context that only carries
    /// the resource.
    /// </summary>
    public static async Task<T> ConfigureAsync<T>(T resource, Resource model) where T : IResource
    {
        // If configuring touches any context member other than Resource, ResourceOnlyContext
        // throws NotSupportedException and the test fails here.
        await resource.ConfigureAsync(ResourceOnlyContext.Create(model));
        return resource;
    }

    /// <summary>
    /// Id is a non-nullable Int32 column and Name is a nullable string column. A null Name is
    /// appended as a null entry, so Rows((3, null)) gives one row that Lines prints as 3|null.
    /// </summary>
    public static RecordBatch Rows(params (int Id, string? Name)[] rows) => new RecordBatch.Builder()
        .Append("Id", false, new Int32Array.Builder().AppendRange(rows.Select(x => x.Id)).Build())
        .Append("Name", true, rows.Aggregate(new StringArray.Builder(), (b, x) => x.Name is null ? b.AppendNull() : b.Append(x.Name)).Build())
        .Build();

    /// <summary>
    /// With only table and data given, the mode is None and KeyColumns is empty; otherwise each key
    /// name becomes one KeyColumn. The create schema action on the same table makes the first
    /// insert build it, without an identity column.
    /// </summary>
    public static DbInsertCommand Insert(string table, RecordBatch data,
        ConflictResolutionMode mode = ConflictResolutionMode.None, params string[] keys) => new()
    {
        Data = data,
        InsertOptions = new InsertOptions
        {
            DestinationTable = new DbIdentifier(table),
            ConflictResolutionMode = mode,
            KeyColumns = keys.Select(x => new SqlInsertOperator.KeyColumn { Name = x }).ToArray(),
            Timeout = 30
        },
        SchemaSynchronizationOptions = new DbSchemaSynchronizationOptions
        {
            Action = "create",
            Table = new DbIdentifier(table),
            CreateIdentityKey = false
        }
    };

    public static async Task<RecordBatch> QueryAsync(IDatabase database, string sql,
        ImmutableDictionary<string, object?>? parameters = null)
    {
        // The second element of the returned tuple is discarded, and missing parameters become an
        // empty dictionary.
        var (output, _) = await database.QueryParameterizedAsync(new DbQueryCommand
        {
            Command = sql,
            Timeout = 30,
            Parameters = parameters ?? ImmutableDictionary<string, object?>.Empty
        }, CancellationToken.None);
        return output;
    }

    /// <summary>
    /// A batch sent as base64 Arrow file bytes, as the handler commands answer.
    /// </summary>
    public static RecordBatch FromBase64(string base64)
    {
        // Only the first record batch in the Arrow file is returned.
        using var reader = new Apache.Arrow.Ipc.ArrowFileReader(new MemoryStream(Convert.FromBase64String(base64)));
        return reader.ReadNextRecordBatch();
    }

    /// <summary>
    /// The rows of a batch as "value|value" lines, nulls as "null".
    /// </summary>
    public static string[] Lines(RecordBatch batch) => Enumerable.Range(0, batch.Length)
        .Select(row => string.Join("|", Enumerable.Range(0, batch.ColumnCount)
            .Select(column => batch.Column(column).GetValue(row)?.ToString() ?? "null")))
        .ToArray();

    /// <summary>
    /// A resource context that only carries its resource; any other member throws.
    /// </summary>
    public class ResourceOnlyContext : DispatchProxy
    {
        /// <summary>
        /// Create sets this right after the proxy is built; until then it is null.
        /// </summary>
        private Resource _resource = null!;

        public static IResourceContext Create(Resource resource)
        {
            // DispatchProxy.Create returns a ResourceOnlyContext instance that implements
            // IResourceContext. Casting through object reaches its private field.
            var context = DispatchProxy.Create<IResourceContext, ResourceOnlyContext>();
            ((ResourceOnlyContext)(object)context)._resource = resource;
            return context;
        }

        /// <summary>
        /// Property getters arrive as methods named get_ plus the property name, so get_Resource is
        /// the only call answered.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
            => targetMethod!.Name == "get_Resource" ? _resource : throw new NotSupportedException(targetMethod.Name);
    }

    /// <summary>
    /// The port of the MariaDB test server.
    /// </summary>
    public static int ServerPort => new MySqlConnectionStringBuilder(MySqlConnectionString).Port is var p and > 0 ? (int)p : 3306;

    /// <summary>
    /// The test database behind a loopback port where nothing listens until a TcpForwarder opens it.
    /// </summary>
    public static string MySqlBehindPort(int port) =>
        new MySqlConnectionStringBuilder(MySqlConnectionString) { Port = (uint)port, Pooling = false }.ConnectionString;

    /// <summary>
    /// Reads through its own connection using the default connection string, not through a resource
    /// or a forwarder. Each row comes back as Id|Name, ordered by Id.
    /// </summary>
    public static async Task<string[]> ReadMySqlTableAsync(string table)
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

    /// <summary>
    /// Polls every 100 ms and fails the test with "timed out" once 30 seconds pass with the
    /// condition still false.
    /// </summary>
    public static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(100);
        }
    }

    public static int FreePort()
    {
        // Binding to port 0 lets the system choose a free port. The listener is stopped before the
        // method returns, so the caller can bind that port itself.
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
    public sealed class TcpForwarder : IAsyncDisposable
    {
        private readonly TcpListener _listener;
        private readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// Holds both ends of every relayed connection so DisposeAsync can close them. A lock
        /// guards the list because the accept loop adds to it while disposal walks it.
        /// </summary>
        private readonly List<TcpClient> _clients = [];

        public TcpForwarder(int port, int targetPort)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            // The accept loop runs without being awaited, so the constructor returns as soon as
            // the listener is bound.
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
                    // Each accepted client gets its own new connection to the target, which is
                    // opened only after the accept.
                    await server.ConnectAsync(IPAddress.Loopback, targetPort);
                    lock (_clients) _clients.AddRange([client, server]);
                    // Two copies that are not awaited pump bytes in each direction. They stop when
                    // the token is cancelled or a socket is disposed.
                    _ = client.GetStream().CopyToAsync(server.GetStream(), _stop.Token);
                    _ = server.GetStream().CopyToAsync(client.GetStream(), _stop.Token);
                }
                catch (Exception)
                {
                    // Any exception ends the loop and no further connections are accepted. This
                    // covers cancellation after the listener stops as well as a failed connect to
                    // the target.
                    return;
                }
            }
        }

        public ValueTask DisposeAsync()
        {
            _stop.Cancel();
            _listener.Stop();
            // Disposing both ends also cuts the connections that are still relaying, not only the
            // ability to accept new ones.
            lock (_clients) _clients.ForEach(x => x.Dispose());
            return ValueTask.CompletedTask;
        }
    }
}
