/*
 * Persists requests as rows of a SQLite table named cache and reads them back in sequence order,
 * with commands serialized by MessagePack's typeless contractless resolver and record batches
 * written in the Arrow file format. Every public operation goes through EnsureConnection, which
 * opens the connection lazily. On first open it switches to write-ahead logging, runs embedded
 * migration scripts and loads the table's totals into the statistics. Enqueue and Dequeue then
 * keep those totals current with Interlocked updates after each write. Dispose drops the
 * connection, and the next call reopens it and reloads the totals.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Pritador.StoreForward.Infrastructure;
using MessagePack;
using MessagePack.Resolvers;
using Microsoft.Data.Sqlite;

namespace Pritador.StoreForward.Cache;

/// <summary>
/// A Store Forward cache backed by a SQLite database.
/// </summary>
/// <param name="connectionString">The connection string of the DB which will be used to establish a new SQLite
/// connection if none is provided via <see cref="IStoreForwardCache{T}.Initialize"/>.</param>
/// <param name="taskScheduler">The task scheduler to use.</param>
public partial class SqliteCache<TCommand>(
    string connectionString, 
    TaskScheduler taskScheduler) : IStoreForwardCache<TCommand>
{
    /// <summary>
    /// Cached totals, seeded from the table on open and adjusted afterwards instead of being
    /// queried again on each call.
    /// </summary>
    private StoreUsageStatistics _stats;
    private string ConnectionString { get; } = connectionString;
    private TaskScheduler TaskScheduler { get; set; } = taskScheduler;
    private SqliteConnection Connection { get; set; } = null!;
    public StoreUsageStatistics Statistics => _stats;

    /// <inheritdoc/>
    public void Initialize()
    {
        if (Connection is not null) 
            return;

        EnsureConnection();
    }

    private SqliteConnection EnsureConnection()
    {
        if (Connection is not null)
            return Connection;

        var connection = new SqliteConnection(ConnectionString);
        try
        {
            // On a failed open the connection is disposed and the exception rethrown, leaving
            // Connection null so the next call tries again.
            connection.Open();
        }
        catch (Exception)
        {
            connection?.Dispose();
            throw;
        }

        Connection = connection;
        
        // SetPragmas
        // WriteAheadLog
        using var cmd = CreateCommand(connection, "PRAGMA journal_mode=WAL;");
        cmd.ExecuteNonQuery();
        
        // Runs the migration steps if required.
        Migrate(connection);
        
        // cache the usage statistics.
        using(var cmd1 = CreateCommand(connection, "select coalesce(sum(count), 0), coalesce(sum(len), 0), coalesce(max(sequence), 0) from cache"))
        using(var reader = cmd1.ExecuteReader())
        {
            // An aggregate without grouping yields one row, and coalesce turns an empty table into
            // 0, 0, 0.
            reader.Read();
            var count = reader.GetInt64(0);
            var size = reader.GetInt64(1);
            var maxSeq = (ulong)reader.GetInt64(2);

            Interlocked.Exchange(ref _stats.RecordCount, count);
            Interlocked.Exchange(ref _stats.RecordSize, size);
            Interlocked.Exchange(ref _stats.MaxSequence, maxSeq);
        }

        return connection;
    }

    public void Enqueue(ArraySegment<StoreForwardRequest<TCommand>> requests, CancellationToken cancellationToken = default)
    {
        var conn = EnsureConnection();
        // One transaction covers the whole segment, so a cancel or failure leaves none of its rows
        // behind.
        using var tran = conn.BeginTransaction();

        long size = 0;
        long cnt = 0;
        foreach (var record in requests)
        {
            var buffer = MessagePackSerializer.Serialize(record.Command, TypelessContractlessStandardResolver.Options);
            // The batch is stored in the Arrow file format that Reduce reads back.
            object batchBuffer = DBNull.Value;
            if (record.Batch is not null)
            {
                using var batchStream = new MemoryStream();
                using var batchWriter = new ArrowFileWriter(batchStream, record.Batch.Schema, leaveOpen: true);
                batchWriter.WriteRecordBatch(record.Batch);
                batchWriter.WriteEnd();
                batchBuffer = batchStream.ToArray();
            }
            using var cmd = CreateCommand(conn, "insert into cache (id, timestamp, sequence, count, len, batch, command)" +
                                                " values (@id, @timestamp, @sequence, @count, @len, @batch, @command);");
            cmd.Transaction = tran;
            cmd.Parameters.AddWithValue("id", record.Id);
            // Stored as round-trip "O" text, which Reduce parses back with GetDateTime.
            cmd.Parameters.AddWithValue("timestamp", record.Timestamp.ToString("O", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("sequence", record.Sequence);
            cmd.Parameters.AddWithValue("count", record.Count);
            cmd.Parameters.AddWithValue("len", record.Length);
            cmd.Parameters.AddWithValue("batch", batchBuffer);
            cmd.Parameters.AddWithValue("command", buffer);
            try
            {
                // Cancellation is checked before each insert. It rolls back every row of the
                // segment and returns without throwing, with the totals unchanged.
                cancellationToken.ThrowIfCancellationRequested();
                // An insert that reports no row ends the call before Commit, so the transaction is
                // disposed uncommitted and the totals are left alone.
                if (cmd.ExecuteNonQuery() <= 0) return;
                cnt += record.Count;
                size += record.Length;
            }
            catch (OperationCanceledException)
            {
                tran.Rollback();
                return;
            }
            catch (Exception)
            {
                tran.Rollback();
                throw;
            }
        }
        
        tran.Commit();

        // Totals move only after Commit succeeds, by the summed Count and Length of the inserted
        // records.
        Interlocked.Add(ref _stats.RecordCount, cnt);
        Interlocked.Add(ref _stats.RecordSize, size);
    }

    public void Dequeue(ulong start, ulong end)
    {
        var conn = EnsureConnection();
        
        // Relies on the cached count to skip both queries when the cache is empty.
        if(Statistics.RecordCount == 0)
            return;

        long cnt = 0;
        long size = 0;
        // Sums the range before deleting it so the totals drop by exactly what is removed: rows 3
        // (count 2, len 100) and 4 (count 1, len 50) make Dequeue(3, 4) subtract 3 and 150. The
        // range is inclusive at both ends and need not start at the oldest row.
        using (var cmd = CreateCommand(conn, $"select coalesce(sum(count), 0), coalesce(sum(len), 0) from cache where sequence >= @start and sequence <= @end"))
        {
            cmd.Parameters.AddWithValue("@start", start);
            cmd.Parameters.AddWithValue("@end", end);
            using var reader = cmd.ExecuteReader();
            // coalesce turns the sums over an empty range into zeros.
            if (reader.Read())
            {
                cnt = reader.GetInt64(0);
                size = reader.GetInt64(1);
            }
        }
        
        using (var cmd = CreateCommand(conn, $"delete from cache where sequence >= @start and sequence <= @end"))
        {
            cmd.Parameters.AddWithValue("@start", start);
            cmd.Parameters.AddWithValue("@end", end);
            cmd.ExecuteNonQuery();
        }

        Interlocked.Add(ref _stats.RecordCount, -cnt);
        Interlocked.Add(ref _stats.RecordSize, -size);
    }

    private SqliteCommand CreateCommand(SqliteConnection connection, string query)
    {
        var cmd = connection.CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = query;
        cmd.CommandTimeout = 30;
        return cmd;
    }

    /// <summary>
    /// Maps a row by column position, so the select in Peek must list id, timestamp, sequence,
    /// count, len, batch, command in that order.
    /// </summary>
    private static StoreForwardRequest<TCommand> Reduce(System.Data.Common.DbDataReader reader)
    {
        var id = reader.GetGuid(0);
        var timestamp = reader.GetDateTime(1);
        var sequence = (ulong)reader.GetInt64(2);
        var count = reader.GetInt64(3);
        var size = reader.GetInt64(4);
        RecordBatch? batch = null;
        if (!reader.IsDBNull(5))
        {
            using var stream = reader.GetStream(5);
            using var arrowStream = new ArrowFileReader(stream);
            // Only the first record batch is read, matching the single batch Enqueue writes per
            // row.
            batch = arrowStream.ReadNextRecordBatch();
        }
        using var commandStream = reader.GetStream(6);
        var command = MessagePackSerializer.Deserialize<TCommand>(commandStream, TypelessContractlessStandardResolver.Options);

        return new StoreForwardRequest<TCommand>(id, timestamp, sequence, batch, count, size, command);
    }

    /// <summary>
    /// The finally block zeroes the totals even when opening or deleting throws.
    /// </summary>
    public void Purge()
    {
        try
        {
            var conn = EnsureConnection();
            using var cmd = CreateCommand(conn, "delete from cache where true");
            cmd.ExecuteNonQuery();
        }
        finally
        {
            _stats.Reset();
        }
    }

    public int Peek(StoreForwardRequest<TCommand>[] records)
    {
        try
        {
            var conn = EnsureConnection();
            if (Statistics.RecordCount == 0)
                return 0;

            // Oldest first by sequence, capped at the array length; an empty array gives limit 0
            // and a result of 0.
            using var cmd = CreateCommand(conn,
                $"""
                     select id, timestamp, sequence, count, len, batch, command
                     from cache
                     order by sequence
                     limit {records.Length}
                 """);

            using var reader = cmd.ExecuteReader();
            if (!reader.HasRows)
                return 0;

            var rec = 0;
            while (reader.Read())
            {
                var record = Reduce(reader);
                records[rec++] = record;
            }

            return rec;
        }
        catch (Exception)
        {
            // Any failure, including deserialization, is reported as -1, as the interface says.
            return -1;
        }
    }

    public int PeekWhile(StoreForwardRequest<TCommand>[] records, Predicate<StoreForwardRequest<TCommand>> predicate)
    {
        // A -1 from Peek skips the loop and is returned as it is; records past the stopping point
        // stay written in the array.
        var count = Peek(records);
        // Stops at the first record the predicate rejects, so the result is a contiguous prefix.
        for (var rec = 0; rec < count; rec++)
        {
            if (!predicate(records[rec]))
                return rec;
        }

        return count;
    }

    public void Dispose()
    {
        Connection?.Dispose();
        Connection = null!;
    }

    private record struct Migration(string Name, int Version);

    /// <summary>
    /// Matches embedded resource names ending in sqlite-, four digits and .sql, ignoring case; a
    /// name ending sqlite-0002.sql yields version 2.
    /// </summary>
    [GeneratedRegex("sqlite-(\\d{4})\\.sql$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex SchemaMigrationPattern();

    /// <summary>
    /// Reads the stored schema version. An error with codes 1/1, which the catch filters for, and a
    /// query with no row both count as version 0, so every script runs.
    /// </summary>
    private int GetMigrationVersion(SqliteConnection connection)
    {
        try
        {
            using var cmd = CreateCommand(connection, "select version from schema");
            var value = cmd.ExecuteScalar();
            return value is not null ? Convert.ToInt32(value) : 0;
        }
        catch (SqliteException exception) when (exception is { SqliteErrorCode: 1, SqliteExtendedErrorCode: 1 })
        {
            //schema table doesn't exist.
            return 0;
        }
    }
    
    private void Migrate(SqliteConnection connection)
    {
        // The version is read once, so each script is compared with the value stored before any of
        // them runs.
        var version = GetMigrationVersion(connection);
        //fetch migration sql files
        var assembly = typeof(SqliteCache<>).Assembly;
        var migrations = assembly.GetManifestResourceNames()
            .Select(name =>
            {
                var match = SchemaMigrationPattern().Match(name);
                return match.Success
                    ? new Migration(name, int.Parse(match.Groups[1].Value))
                    : new Migration?();
            })
            .Where(x => x.HasValue)  
            .Cast<Migration>()
            .Where(x => x.Version > version);
        // Scripts run in the order GetManifestResourceNames returns, with no sort by version, each
        // as a single command on the connection.
        foreach (var (name, _) in migrations)
        {
            using var resource = assembly.GetManifestResourceStream(name)!;
            using var reader = new StreamReader(resource, Encoding.UTF8);
            var sql = reader.ReadToEnd();
            using var cmd = CreateCommand(connection, sql);
            cmd.ExecuteNonQuery();
        }
    }
}
