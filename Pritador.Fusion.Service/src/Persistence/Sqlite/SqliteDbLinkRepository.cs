/*
 * Stores and loads links in the SQLite links table, keeping each link's data dictionary as a
 * compact JSON string in the data column. Every operation runs through ExecuteAsync from the
 * repository base at Serializable isolation. Writes serialize with options that include
 * LinkDataJsonConverter, and Read parses the column back through the same options, so one
 * converter governs both directions.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Pritador.Fusion.Infrastructure.Database;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Service.Persistence.Database;
using Pritador.Licensing;

namespace Pritador.Fusion.Service.Persistence.Sqlite;

public class SqliteDbLinkRepository : DbRepositoryBase, ILinkRepository {
    private JsonSerializerOptions baseJsonSerializerOptions;

    public SqliteDbLinkRepository(SqliteDbConnectionFactory connectionFactory, JsonSerializerOptions baseJsonSerializerOptions)
        : base(connectionFactory.Connection) {
        this.baseJsonSerializerOptions = baseJsonSerializerOptions;
    }

    /// <summary>
    /// Built anew on each access. It copies the injected options, turns indentation off and adds
    /// the link data converter, leaving the injected instance unchanged.
    /// </summary>
    private JsonSerializerOptions JsonSerializerOptions => new JsonSerializerOptions(baseJsonSerializerOptions) {
        WriteIndented = false,
        Converters = { LinkDataJsonConverter.Default }
    };

    public async Task AddLinkAsync(Link link, CancellationToken cancellationToken) {
        // Serialized before ExecuteAsync is called, so a serialization failure throws before any
        // database work starts.
        var data = JsonSerializer.Serialize(link.Data, JsonSerializerOptions);

        await ExecuteAsync(ctx => {
            // The predicate given to ExecuteNonQuery checks that exactly one row was inserted.
            var added = ctx.Command(@"insert into links (id, data, ref)
values (@id, @data, @ref)")
                           .Parameter("@id", link.Id)
                           .Parameter("@ref", link.Ref)
                           .Parameter("@data", data)
                           .ExecuteNonQuery(n => n == 1);

            return added;
        }, IsolationLevel.Serializable, cancellationToken);
    }

    public async Task<Link?> GetLinkByIdAsync(string linkId, CancellationToken cancellationToken) {
        // With limit 1 and SingleOrDefault, a missing id yields null instead of an exception.
        return await ExecuteAsync(ctx => ctx.Command(@"select id, data, ref
from links
where id = @id
limit 1")
                                            .Parameter("@id", linkId)
                                            .Query(Read)
                                            .SingleOrDefault(),
                                  IsolationLevel.Serializable,
                                  cancellationToken);
    }

    /// <summary>
    /// Works like the id lookup but matches the ref column. There is no order by, so if several
    /// links share a ref, SQLite picks which row comes back.
    /// </summary>
    public async Task<Link?> GetLinkByRefAsync(string refId, CancellationToken cancellationToken) {
        return await ExecuteAsync(ctx => ctx.Command(@"select id, data, ref
from links
where ref = @ref
limit 1")
                                            .Parameter("@ref", refId)
                                            .Query(Read)
                                            .SingleOrDefault(),
                                  IsolationLevel.Serializable,
                                  cancellationToken);
    }

    /// <summary>
    /// Maps columns by position (id, data, ref) to match both select lists. ref may be NULL, and a
    /// null deserialization result falls back to an empty dictionary.
    /// </summary>
    private Link Read(DbDataReader reader) {
        string id = reader.GetString(0);
        string data = reader.GetString(1);
        string? refId = reader.IsDBNull(2) ? null : reader.GetString(2);
        var linkData = JsonSerializer.Deserialize<IDictionary<string, object>>(data, JsonSerializerOptions);

        return new Link {
            Id = id,
            Ref = refId,
            Data = linkData ?? new Dictionary<string, object>(),
        };
    }
}
