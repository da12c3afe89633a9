/*
 * Helpers over Arrow record batches: checking that expected columns exist, serializing a batch to
 * Base64 through the Arrow IPC file format, and looking up a column by name without throwing when
 * it is absent.
 */
using System.Text;
using Apache.Arrow;
using Apache.Arrow.Ipc;

namespace Pritador.Fusion.Infrastructure.Extensions;

public static class RecordBatchExtensions
{

    /// <summary>
    /// Builds one message listing every expected name missing from the schema; for expected
    /// ["a","b","c"] against columns a and c it returns true with "Column(s) [b] missing from
    /// incoming dataset". A name repeated in the expected list is listed as often as it appears.
    /// </summary>
    public static bool IsMissingColumns(this RecordBatch value, IEnumerable<string> expectedColumnNames, out string? errorMessage)
    {
        var columnNames = value.Schema.Fields.Select(x => x.Value.Name).ToHashSet();
        StringBuilder? msg = null;
        
        foreach (var x in expectedColumnNames)
        {
            if (columnNames.Contains(x))
                continue;

            msg ??= new StringBuilder().Append("Column(s) [");
            msg.Append(x);
            msg.Append(", ");
        }

        if (msg is not null)
        {
            // Drops the trailing ", " left after the last missing name.
            msg.Remove(msg.Length - 2, 2);
            msg.Append(']');
            msg.Append(" missing from incoming dataset");

            errorMessage = msg.ToString();
            return true;
        }

        errorMessage = null;
        return false;
    }
    
    /// <summary>
    /// Serializes an `RecordBatch` into a Base64 encoded string.
    /// </summary>
    public static string ToBase64(this RecordBatch recordBatch)
    {
        if (recordBatch == null)
            return string.Empty;

        using var buffer = new MemoryStream();
        using var writer = new ArrowFileWriter(buffer, recordBatch.Schema);

        writer.WriteRecordBatch(recordBatch);
        // WriteEnd writes the file footer, without which the bytes would not form a complete Arrow
        // file.
        writer.WriteEnd();

        return Convert.ToBase64String(buffer.ToArray());
    }

    /// <summary>
    /// Finds a column by its name.
    /// </summary>
    public static IArrowArray? FindColumnByName(this RecordBatch recordBatch, string columnName)
    {
        // Checks the schema first so an unknown name yields null instead of a failed lookup.
        return recordBatch.Schema.GetFieldByName(columnName) is null ? null : recordBatch.Column(columnName);
    }
}
