/*
 * Compiles the configured pattern once at initialization, then for each batch turns every row of
 * the source text column into one output row per regex match. The other input columns are copied
 * into the new rows through builders of their own types, and each named group fills its own string
 * column. A batch without the column, or whose column is not a string array, goes unchanged to the
 * Error selector; otherwise the rebuilt batch goes to Success. Execution depends on initialization
 * having built the regex, since a null regex makes ExecuteAsync return without emitting anything.
 */
using System.Text.RegularExpressions;
using Apache.Arrow;
using Pritador.Arrow;
using Pritador.Arrow.Algorithms;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Extensions;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Standard;

/// <summary>
/// Parses a text column with a regular expression: every match gives one output row holding the
/// other input columns of its row and one text column per named group ("(?&lt;Name&gt;...)"). Rows
/// without a match give no output row; a group that took no part in a match is null.
/// </summary>
public class TextParseOperator : BasePipelineOperator
{
    /// <summary>
    /// Used whenever Column is unset, empty or whitespace.
    /// </summary>
    public static readonly string DefaultSourceColumn = "Text";

    public class Options
    {
        public string? Column { get; set; }
        public string? Pattern { get; set; }
        public bool IgnoreCase { get; set; }
    }

    public enum Selector
    {
        Success,
        Error
    }

    private string _column = DefaultSourceColumn;
    private Regex? _regex;
    /// <summary>
    /// Named groups in the order GetGroupNames returns them; this order fixes both the group
    /// builder array and the order of the output group columns.
    /// </summary>
    private string[] _groups = [];

    public override Task InitializeAsync(IPipelineOperatorContext context)
    {
        var options = context.Configuration<Options>() ?? new Options();

        _column = string.IsNullOrWhiteSpace(options.Column) ? DefaultSourceColumn : options.Column;

        if (string.IsNullOrEmpty(options.Pattern))
        {
            context.FatalError("A pattern is required.");
            return Task.CompletedTask;
        }

        // IgnoreCase is the only option a user can add; an ArgumentException from a malformed
        // pattern becomes a fatal error and leaves _regex null.
        try
        {
            // Multiline, so ^ and $ match at each line of a multi-line text.
            _regex = new Regex(options.Pattern, RegexOptions.Multiline | (options.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None));
        }
        catch (ArgumentException ex)
        {
            context.FatalError("Invalid pattern: {0}", ex.Message);
            return Task.CompletedTask;
        }

        // Unnamed groups are numbered and left out; only named groups become columns.
        _groups = _regex.GetGroupNames().Where(x => !int.TryParse(x, out _)).ToArray();

        // GetGroupNames always includes "0" for the whole match, so a pattern with only unnamed
        // groups leaves this list empty.
        if (_groups.Length == 0)
        {
            context.FatalError("The pattern has no named groups.");
        }

        return Task.CompletedTask;
    }

    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        // Null only when initialization failed, in which case the batch is dropped and nothing is
        // emitted.
        if (_regex is null)
        {
            return;
        }

        if (data.IsMissingColumns([_column], out var message))
        {
            context.Error(message!);
            await context.EmitAsync(data, Selector.Error);
            return;
        }

        if (data.Column(_column) is not StringArray text)
        {
            context.Error("Source column must be a String array");
            await context.EmitAsync(data, Selector.Error);
            return;
        }

        // Indices of every column except the source text column, in schema order; for example,
        // columns [Id, Text, Source] give kept = [0, 2].
        var kept = Enumerable.Range(0, data.ColumnCount).Where(i => data.Schema.GetFieldByIndex(i).Name != _column).ToArray();
        var keptBuilders = kept.Select(i => data.Column(i).BuilderOf()).ToArray();
        var groupBuilders = _groups.Select(_ => new StringArray.Builder()).ToArray();

        for (var row = 0; row < text.Length; row++)
        {
            // A null text yields no rows, the same as a text with no match.
            if (text.IsNull(row))
            {
                continue;
            }

            // Each match gives one row, so one input row can yield several: with pattern
            // ^(?<k>\w)=(?<v>\d)$, a two-line text "a=1" then "b=2" gives the rows (k=a, v=1) and
            // (k=b, v=2), and both repeat that row's kept values.
            foreach (Match match in _regex.Matches(text.GetString(row)))
            {
                for (var k = 0; k < kept.Length; k++)
                {
                    // Kept values are appended once per match, which keeps every kept builder the
                    // same length as the group builders.
                    data.Column(kept[k]).AppendTo(row, keptBuilders[k]);
                }

                for (var g = 0; g < _groups.Length; g++)
                {
                    var group = match.Groups[_groups[g]];
                    if (group.Success) groupBuilders[g].Append(group.Value);
                    else groupBuilders[g].AppendNull();
                }
            }
        }

        var builder = new RecordBatch.Builder();

        for (var k = 0; k < kept.Length; k++)
        {
            var field = data.Schema.GetFieldByIndex(kept[k]);
            // Kept columns keep their input name and nullability; group columns are always
            // nullable, because a group that did not take part in a match appends null.
            builder.Append(field.Name, field.IsNullable, keptBuilders[k].Build());
        }

        for (var g = 0; g < _groups.Length; g++)
        {
            builder.Append(_groups[g], true, groupBuilders[g].Build());
        }

        // Emitted on Success even when no row matched, in which case every column is empty.
        await context.EmitAsync(builder.Build(), Selector.Success);
    }
}
