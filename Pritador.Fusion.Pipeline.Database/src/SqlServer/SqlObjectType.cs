/*
 * Lists SQL Server object kinds: user tables, views and stored procedures.
 */
namespace Pritador.Fusion.Pipeline.Database.SqlServer;

public enum SqlObjectType
{
    UserTable, 
    View,
    StoredProcedure
}
