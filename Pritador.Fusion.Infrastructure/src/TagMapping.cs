/*
 * Checks that an Arrow record batch can be written to a set of tags, then reads the batch's last
 * row, either by matching column names to tag names or by column position. ValidateInput reports
 * problems through the pipeline context and returns false. The readers assume validation passed,
 * because they index the last row and, when reading by position, the tag array.
 */
using Apache.Arrow;
using Pritador.Arrow;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Infrastructure;

public static class TagMapping
{
    public static bool ValidateInput(IPipelineOperatorContext context, MapMode mappingMode, RecordBatch data, IEnumerable<string> tagNames)
    {
        if (data.IsEmpty())
        {
            context.Warning(PipelineConstants.EmptyDatasetMessage + " No data written.");
            return false;
        }

        // Several rows only raise a warning; writing continues, and the readers below take only
        // the last row.
        if (data.Length > 1)
        {
            context.Warning("Attempt to write multiple rows. Only the last row is written. If writing to a tag array, convert the incoming column into an array before writing to the tag.");
        }

        // Alias mode needs a non-empty list of non-empty names, each matching a column name. Any
        // other mode is index-aligned and needs exactly one column per tag.
        if (mappingMode == MapMode.Alias)
        {
            if (tagNames == null || !tagNames.Any())
            {
                context.FatalError("There are no tags selected.");
                return false;
            }

            if (tagNames.Any(x => string.IsNullOrEmpty(x)))
            {
                context.FatalError("One or more tags do not have a name/alias or an address.");
                return false;
            }

            var fieldNames = data.Schema.Fields.Select(x => x.Value.Name).ToHashSet();
            
            var missingFields = tagNames.Where(x => fieldNames.Contains(x) == false);
            if (missingFields.Any())
            {
                context.Error("Incoming dataset is missing the following field/s [" + string.Join(",", missingFields) + "]");
                return false;
            }
        }
        else
        {
            var tagCount = tagNames.Count();
            if (data.Schema.Fields.Count != tagCount)
            {
                context.Error("Index aligned writes require the incoming dataset to have the same number of columns as tags selected in the operator. " +
                              $"Expected {tagCount} column/s but got {data.Schema.Fields.Count} column/s");
                return false;
            }
        }

        return true;
    }
    
    /// <summary>
    /// Values are produced lazily, so column lookups and casts run only while the result is
    /// enumerated. Without generateResult the raw value is cast straight to TResult, which throws
    /// when the boxed type differs.
    /// </summary>
    public static IEnumerable<TResult> GetValuesByAlias<TTag, TResult>(this RecordBatch recordBatch, TTag[] tags, 
        Func<TTag, string> getTagName, 
        Func<TTag, object?, TResult>? generateResult = null)
    {
        var lastRowIndex = recordBatch.Length - 1;
            
        foreach (var tag in tags)
        {
            var value = recordBatch.Column(getTagName(tag)).GetValue(lastRowIndex);
            if(generateResult == null) yield return (TResult)value;
            else yield return generateResult(tag, value);
        }
    }
    
    public static IEnumerable<TResult> GetValuesByIndex<TTag, TResult>(this RecordBatch recordBatch, TTag[] tags, 
        Func<TTag, object?, TResult>? generateResult = null)
    {
        // For a 3-row batch this reads row 2 of each column.
        var lastRowIndex = recordBatch.Length - 1;
            
        var schemaFields = recordBatch.Schema.Fields;
        for (var i = 0; i < schemaFields.Count; i++)
        {
            var value = recordBatch.Column(i).GetValue(lastRowIndex);
            // Column i pairs with tags[i], so tags needs at least one entry per schema field,
            // which the index-mode count check in ValidateInput ensures.
            var tag = tags[i];
            if(generateResult == null) yield return (TResult)value;
            else yield return generateResult(tag, value);
        }
    }
}
