/*
 * Checks how TagMapping pairs tags with record batch columns and when ValidateInput accepts a
 * batch. Alias mode matches tags to columns by name, and index mode matches them by position.
 * Failures and unusual input are written to the log of a LogOnlyContext, and the tests inspect
 * those messages.
 */
using Apache.Arrow;
using Microsoft.Extensions.Logging;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Tests.Infrastructure;

public class TagMappingTests
{
    // Two rows; the columns are in another order than the tags.
    private static RecordBatch Data() => new RecordBatch.Builder()
        .Append("Pressure", false, c => c.Double(b => b.Append(1.0).Append(2.0)))
        .Append("Speed", false, c => c.Int32(b => b.Append(10).Append(20)))
        .Build();

    /// <summary>
    /// The tags name the same columns as Data, but in reverse order.
    /// </summary>
    private static readonly string[] Tags = ["Speed", "Pressure"];

    [Fact]
    public void Values_by_alias_follow_the_tags_and_by_index_follow_the_columns()
    {
        var data = Data();

        // Both lookups read the last row; by name, Speed gets 20 and Pressure gets 2.
        Assert.Equal(new object[] { "Speed=20", "Pressure=2" },
            data.GetValuesByAlias(Tags, t => t, (t, v) => (object)$"{t}={v}").ToArray());
        // By position, the first tag "Speed" takes column 0 (Pressure, value 2) and the second tag
        // takes column 1 (Speed, value 20).
        Assert.Equal(new object[] { "Speed=2", "Pressure=20" },
            data.GetValuesByIndex(Tags, (t, v) => (object)$"{t}={v}").ToArray());
    }

    [Fact]
    public void Name_mode_needs_a_column_for_every_tag()
    {
        var (context, log) = LogOnlyContext.Create();
        var mode = MapMode.Alias;

        Assert.True(TagMapping.ValidateInput(context, mode, Data(), Tags));
        // "Flow" has no column, and the error message names it in brackets.
        Assert.False(TagMapping.ValidateInput(context, mode, Data(), ["Speed", "Flow"]));
        Assert.False(TagMapping.ValidateInput(context, mode, Data(), ["Speed", ""]));

        Assert.Contains(log.Messages, m => m.Level == LogLevel.Error && m.Text.Contains("[Flow]"));
        // A Critical entry is expected among the messages from the failing calls.
        Assert.Contains(log.Messages, m => m.Level == LogLevel.Critical);
    }

    [Fact]
    public void Position_mode_needs_as_many_columns_as_tags()
    {
        var (context, log) = LogOnlyContext.Create();
        var mode = MapMode.Index;

        // Names do not matter by position, only the count.
        Assert.True(TagMapping.ValidateInput(context, mode, Data(), ["x", "y"]));
        Assert.False(TagMapping.ValidateInput(context, mode, Data(), ["x"]));
        // "Expected" counts the tags (1) and "got" counts the columns (2).
        Assert.Contains(log.Messages, m => m.Level == LogLevel.Error && m.Text.Contains("Expected 1 column/s but got 2"));
    }

    [Fact]
    public void Empty_input_writes_nothing_and_several_rows_only_warn()
    {
        var (context, log) = LogOnlyContext.Create();

        // Empty input is refused without any message at error level.
        Assert.False(TagMapping.ValidateInput(context, MapMode.Alias, PipelineConstants.EmptyRecordBatch, Tags));
        Assert.True(TagMapping.ValidateInput(context, MapMode.Alias, Data(), Tags));

        // The two calls together log exactly two warnings.
        Assert.Equal(2, log.Messages.Count(m => m.Level == LogLevel.Warning));
        Assert.DoesNotContain(log.Messages, m => m.Level >= LogLevel.Error);
    }
}
