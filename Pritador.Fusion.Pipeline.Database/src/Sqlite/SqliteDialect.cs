using System.Text;
using Pritador.Fusion.Pipeline.Database.Infrastructure;

namespace Pritador.Fusion.Pipeline.Database.Sqlite;

/// <summary>
/// SQLite quoting: identifiers in double quotes, string literals in single quotes.
/// </summary>
public class SqliteDialect : SqlDialect
{
    private SqliteDialect()
    {
    }

    public static readonly SqliteDialect Instance = new SqliteDialect();

    public override void EscapeIdentifier(StringBuilder builder, string value)
    {
        builder.AppendSqliteIdentifier(value);
    }

    /// <summary>
    /// Writes a whole literal: a single quote inside is doubled, so it's becomes 'it''s'.
    /// </summary>
    public override void EscapeString(StringBuilder builder, string value)
    {
        builder.Append('\'');
        builder.Append(value.Replace("'", "''"));
        builder.Append('\'');
    }
}
