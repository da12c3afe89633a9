/*
 * Fluent wrapper around one IDbCommand. The command text is set directly or read from a file,
 * stream or embedded resource, parameters are added, and the command then runs as a reader, a
 * projected list or a non-query. The type is a struct, so every fluent call returns a copy: the
 * copies share one command object, but each carries its own _prepared flag, so callers should keep
 * using the returned value. Prepare runs lazily just before execution and is skipped while the
 * flag is set.
 */
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Text;

namespace Pritador.Fusion.Infrastructure.Database;

public struct DbCommandBuilder
{
    private readonly IDbCommand _command;
    /// <summary>
    /// True once Prepare has run, or when the text was loaded with prepared: true. A newly created
    /// parameter resets it.
    /// </summary>
    private bool _prepared;

    public DbCommandBuilder(DbConnection connection, DbTransaction? transaction = null)
    {
        _command = connection.CreateCommand();
        // A command on a connection with an open transaction must name it (Microsoft.Data.Sqlite
        // refuses to execute it otherwise).
        _command.Transaction = transaction;
        _prepared = false;
    }

    public DbCommandBuilder Text(string text, bool prepared = false)
    {
        // Setting the same text again keeps the current command type and prepared state, so a
        // repeated call does not force another Prepare.
        if (_command.CommandText == text)
        {
            return this;
        }

        _command.CommandType = CommandType.Text;
        _command.CommandText = text;
        _prepared = prepared;
        return this;
    }

    public DbCommandBuilder FromFile(string filename, Encoding? encoding = null)
    {
        var text = File.ReadAllText(filename, encoding ?? Encoding.UTF8);
        // Text loaded from a file, stream or resource is marked prepared, so Prepare is skipped
        // for it. It runs only if a new parameter is added afterwards, for example FromFile then
        // Parameter("@id", 5).
        return Text(text, prepared: true);
    }

    public DbCommandBuilder FromStream(Stream stream, Encoding? encoding = null, bool leaveOpen = true)
    {
        using var reader = new StreamReader(stream, encoding ?? Encoding.UTF8, leaveOpen: leaveOpen);
        var text = reader.ReadToEnd();
        return Text(text, prepared: true);
    }

    public DbCommandBuilder FromResource(Assembly assembly, string name, Encoding? encoding = null)
    {
        // GetManifestResourceStream gives null for an unknown name, which is turned into
        // FileNotFoundException.
        using var stream = assembly.GetManifestResourceStream(name);
        return FromStream(stream ?? throw new FileNotFoundException(), encoding, leaveOpen: false);
    }

    public DbCommandBuilder Parameter(string key, object? value, DbType type = DbType.String)
    {
        var p = GetOrCreateParameter(key, type);
        // A null value is stored as DBNull.Value so the provider sends SQL NULL.
        p.Value = value ?? DBNull.Value;
        return this;
    }

    public IList<T> Query<T>(Func<DbDataReader, T> projector)
    {
        using var reader = ExecuteReader();
        var result = new List<T>();
        while (reader.Read())
        {
            // The projector runs once per row and must copy what it needs, because the reader is
            // disposed when Query returns.
            result.Add(projector(reader));
        }

        return result;
    }

    /// <summary>
    /// The projector gets the reader before its first row and must call Read itself. The reader is
    /// disposed as soon as the projector returns, so the result must not read from it lazily.
    /// </summary>
    public T ExecuteReader<T>(Func<DbDataReader, T> projector)
    {
        using var reader = ExecuteReader();
        return projector(reader);
    }

    public DbDataReader ExecuteReader()
    {
        Prepare();
        return (DbDataReader)_command.ExecuteReader();
    }

    /// <summary>
    /// The predicate checks the affected row count, for example r =&gt; r == 1 to require exactly
    /// one row; a failing check throws DataException, as does no row at all with
    /// throwIfNoRowsAffected. Without throwOnError a failing command returns -1 instead of throwing.
    /// </summary>
    public int ExecuteNonQuery(Predicate<int>? predicate = null, bool dispose = true, bool throwOnError = true,
        bool throwIfNoRowsAffected = false)
    {
        try
        {
            Prepare();
            var result = _command.ExecuteNonQuery();
            // DataException does not derive from DbException, so a failed row-count check still
            // throws when throwOnError is false.
            if ((predicate != null && !predicate(result)) || (throwIfNoRowsAffected && result == 0))
            {
                throw new DataException($"Command affected <{result}> row(s) which was unexpected");
            }

            return result;
        }
        catch (DbException) when (!throwOnError)
        {
            return -1;
        }
        finally
        {
            // With the default dispose: true the command is disposed after a single non-query, so
            // the builder cannot run again. The reader methods never dispose the command.
            if (dispose)
            {
                _command.Dispose();
            }
        }
    }

    private void Prepare()
    {
        if (_prepared)
        {
            return;
        }

        _command.Prepare();
        _prepared = true;
    }

    private DbParameter GetOrCreateParameter(string name, DbType type)
    {
        // An existing key keeps its original DbType, and only its value is replaced.
        if (_command.Parameters.Contains(name))
        {
            return (DbParameter)_command.Parameters[name]!;
        }

        var p = (DbParameter)_command.CreateParameter();
        p.ParameterName = name;
        p.DbType = type;
        _command.Parameters.Add(p);
        // A new parameter invalidates any earlier Prepare, so the next execution prepares the
        // command again.
        _prepared = false;
        return p;
    }
}
