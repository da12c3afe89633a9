/*
 * Quotes SQLite identifiers by wrapping them in double quotes and doubling each embedded double
 * quote, writing either into a caller's StringBuilder or into a new string.
 */
using System.Text;

namespace Pritador.Fusion.Pipeline.Database.Sqlite;

public static class SqliteStringBuilderExtensions
{
    const char quoteChar = '\"';

    public static StringBuilder AppendSqliteIdentifier(this StringBuilder builder, string value)
    {
        builder.Append(quoteChar);

        var ident = value.AsSpan();

        foreach (var c in ident)
        {
            // Doubling the quote keeps it inside the identifier; for example, my"col becomes
            // "my""col".
            if (c == quoteChar)
                builder.Append(quoteChar);

            builder.Append(c);
        }

        builder.Append(quoteChar);

        return builder;
    }

    /// <summary>
    /// Same escaping as AppendSqliteIdentifier, returned as its own string.
    /// </summary>
    public static string SqliteIdentifierEscape(this string value)
    {
        var builder = new StringBuilder();

        builder.Append(quoteChar);

        var ident = value.AsSpan();

        foreach (var c in ident)
        {
            if (c == quoteChar)
                builder.Append(quoteChar);

            builder.Append(c);
        }

        builder.Append(quoteChar);

        return builder.ToString();
    }
}
