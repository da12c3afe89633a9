using System.Data.Common;

namespace Pritador.Fusion.Infrastructure.Database;

/// <summary>
/// Wraps an already opened connection; commands built from it do not join the transaction begun by
/// ExecuteAsync unless the provider enlists them itself.
/// </summary>
public class DbContext
{
    private DbConnection _connection;

    public DbContext(DbConnection connection)
    {
        _connection = connection;
    }
    
    public DbCommandBuilder Command()
    {
        return new DbCommandBuilder(_connection);
    }
    
    public DbCommandBuilder Command(string text)
    {
        return new DbCommandBuilder(_connection).Text(text);
    }
}
