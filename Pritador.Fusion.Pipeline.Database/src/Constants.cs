/*
 * Holds the resource type keys for SQL Server, SQLite and MySQL database resources.
 */
namespace Pritador.Fusion.Pipeline.Database;

public static class Constants
{
    public const string SqlServerResource = "database/mssql";
    public const string SqliteResource = "database/sqlite";
    public const string MySqlResource = "database/mysql";
}
