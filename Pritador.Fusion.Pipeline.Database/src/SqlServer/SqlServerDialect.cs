/*
 * Formats values for SQL Server text: it wraps identifiers in square brackets and doubles single
 * quotes in string contents, through one shared instance.
 */
using System.Text;
using Pritador.Fusion.Pipeline.Database.Infrastructure;

namespace Pritador.Fusion.Pipeline.Database.SqlServer;

public class SqlServerDialect : SqlDialect
{
    private SqlServerDialect()
    {
    }

    public static readonly SqlServerDialect Instance = new SqlServerDialect();

    public override void EscapeIdentifier(StringBuilder builder, string value)
    {
        builder.Append('[');
        // Doubling ']' keeps a name such as a]b inside one bracketed identifier, giving [a]]b].
        builder.Append(value.Replace("]", "]]"));
        builder.Append(']');
    }

    public override void EscapeString(StringBuilder builder, string value)
    {
        // No surrounding quotes are added here, so O'Neil becomes O''Neil.
        builder.Append(value.Replace("'", "''"));
    }
}
