using System.Data.Common;

namespace Pritador.Fusion.Infrastructure.Database;

/// <summary>
/// Wraps an already opened connection; commands built from it join the transaction begun by
/// ExecuteAsync, when there is one.
/// </summary>
public class DbContext
{
    private DbConnection _connection;
    private DbTransaction? _transaction;

    public DbContext(DbConnection connection, DbTransaction? transaction = null)
    {
        _connection = connection;
        _transaction = transaction;
    }
    
    public DbCommandBuilder Command()
    {
        return new DbCommandBuilder(_connection, _transaction);
    }
    
    public DbCommandBuilder Command(string text)
    {
        return new DbCommandBuilder(_connection, _transaction).Text(text);
    }
}
