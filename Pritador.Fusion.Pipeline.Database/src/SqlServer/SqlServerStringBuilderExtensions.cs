using System.Text;

namespace Pritador.Fusion.Pipeline.Database.SqlServer;

public static class SqlServerStringBuilderExtensions
{
    /// <summary>
    /// Appends a fully qualified identifier, escaping both schema and a identifier.
    /// </summary>
    public static StringBuilder AppendIdentifier(this StringBuilder builder, string schemaName,
        string objectName)
    {
        // The schema and object are escaped separately, so a dot inside either name stays part of
        // that name and is not read as a separator.
        return builder.AppendIdentifier(schemaName).Append(".").AppendIdentifier(objectName);
    }

    /// <summary>
    /// Appends an identifier while escaping.
    /// </summary>
    public static StringBuilder AppendIdentifier(this StringBuilder builder, string identifier)
    {
        builder.Append("[");
        // Doubling each bracket keeps a name such as a]b inside one bracketed identifier, giving
        // [a]]b]; without it the closing bracket would end the identifier early.
        builder.Append(identifier.Replace("[", "[[").Replace("]", "]]"));
        builder.Append("]");
        return builder;
    }

    /// <summary>
    /// Returns the escaped identifier
    /// </summary>
    public static string AppendIdentifier(this string value)
    {
        var builder = new StringBuilder();
        builder.AppendIdentifier(value);

        return builder.ToString();
    }
}
