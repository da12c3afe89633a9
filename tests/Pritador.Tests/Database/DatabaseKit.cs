using System.Collections.Immutable;
using System.Reflection;
using Apache.Arrow;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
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

    public static Resource NewResource(string kind, IDictionary<string, string> configuration)
        => new(Guid.NewGuid(), "test", kind, 1, DateTime.UtcNow, DateTime.UtcNow, configuration);

    public static string NewTableName() => "t_" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Configures a resource the way the resource grain does, with a context that only carries
    /// the resource.
    /// </summary>
    public static async Task<T> ConfigureAsync<T>(T resource, Resource model) where T : IResource
    {
        await resource.ConfigureAsync(ResourceOnlyContext.Create(model));
        return resource;
    }

    public static RecordBatch Rows(params (int Id, string? Name)[] rows) => new RecordBatch.Builder()
        .Append("Id", false, new Int32Array.Builder().AppendRange(rows.Select(x => x.Id)).Build())
        .Append("Name", true, rows.Aggregate(new StringArray.Builder(), (b, x) => x.Name is null ? b.AppendNull() : b.Append(x.Name)).Build())
        .Build();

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
        private Resource _resource = null!;

        public static IResourceContext Create(Resource resource)
        {
            var context = DispatchProxy.Create<IResourceContext, ResourceOnlyContext>();
            ((ResourceOnlyContext)(object)context)._resource = resource;
            return context;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
            => targetMethod!.Name == "get_Resource" ? _resource : throw new NotSupportedException(targetMethod.Name);
    }

    /// <summary>
    /// A resource command context: the resource, the command and the resource itself as every
    /// trait, which is what the resource grain hands a handler; any other member throws.
    /// </summary>
    public class CommandContext : DispatchProxy
    {
        private Resource _resource = null!;
        private ResourceCommand _command = null!;
        private object _traits = null!;

        public static IResourceCommandContext Create(Resource resource, object traits, string name,
            IDictionary<string, string>? parameters = null)
        {
            var context = DispatchProxy.Create<IResourceCommandContext, CommandContext>();
            var self = (CommandContext)(object)context;
            self._resource = resource;
            self._traits = traits;
            self._command = new ResourceCommand { Name = name, Parameters = parameters ?? new Dictionary<string, string>() };
            return context;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod!.Name switch
        {
            "get_Resource" => _resource,
            "get_Command" => _command,
            "get_Logger" => NullLogger.Instance,
            "GetResourceTrait" => _traits,
            _ => throw new NotSupportedException(targetMethod.Name)
        };
    }
}
