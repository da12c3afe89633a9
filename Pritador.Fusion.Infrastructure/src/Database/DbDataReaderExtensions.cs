using System.Data.Common;

namespace Pritador.Fusion.Infrastructure.Database;

/// <summary>
/// Column reads that give null for a database NULL instead of throwing.
/// </summary>
public static class DbDataReaderExtensions
{
    public static DateTime? GetDateTimeOrNull(this DbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : reader.GetDateTime(ordinal);

    public static Guid? GetGuidOrNull(this DbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : reader.GetGuid(ordinal);

    public static string? GetStringOrNull(this DbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
}
