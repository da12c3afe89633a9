/*
 * Exercises the Pritador.Arrow algorithms on small record batches. The operations covered are
 * multi-column sort, joins by equality and by comparison, concatenation, casting with a null
 * default, content hashing and row subsets. Most tests start from the four-row Sample batch built
 * by Batch. Results are read back through Ids and Names and compared with rows traced by hand.
 */
using Apache.Arrow;
using Apache.Arrow.Types;
using Pritador.Arrow;
using Pritador.Arrow.Algorithms;

namespace Pritador.Tests.Libraries;

public class ArrowAlgorithmTests
{
    private static RecordBatch Batch(int[] ids, double[] values, string[] names) =>
        new RecordBatch.Builder()
            .Append("id", false, c => c.Int32(b => b.AppendRange(ids)))
            .Append("value", false, c => c.Double(b => b.AppendRange(values)))
            .Append("name", false, c => c.String(b => b.AppendRange(names)))
            .Build();

    /// <summary>
    /// Sample rows are (3, 3.5, c), (1, 1.5, a), (2, 2.5, b) and (1, 0.5, d); id 1 appears twice,
    /// so ties need the second sort key.
    /// </summary>
    private static RecordBatch Sample() => Batch(new[] { 3, 1, 2, 1 }, new[] { 3.5, 1.5, 2.5, 0.5 }, new[] { "c", "a", "b", "d" });

    private static int[] Ids(RecordBatch b) => b.Column<Int32Array>("id").Values.ToArray();
    /// <summary>
    /// Reads names by row index from the "name" column; after a join this is the left side's
    /// column, because the right side's copy is renamed.
    /// </summary>
    private static string[] Names(RecordBatch b) => Enumerable.Range(0, b.Length).Select(i => b.Column<StringArray>("name").GetString(i)).ToArray();

    [Fact]
    public void Sort_orders_rows_by_int_then_double_descending()
    {
        // The two id-1 rows are ordered by value descending, a (1.5) before d (0.5), followed by b
        // (id 2) and c (id 3).
        var sorted = Sample().Sort(new[] { new SortColumn("id", SortDirection.Ascending), new SortColumn("value", SortDirection.Descending) });

        Assert.Equal(new[] { 1, 1, 2, 3 }, Ids(sorted));
        Assert.Equal(new[] { "a", "d", "b", "c" }, Names(sorted));
    }

    [Fact]
    public void Sort_by_string_and_already_sorted_input()
    {
        Assert.Equal(new[] { "a", "b", "c", "d" }, Names(Sample().Sort(new[] { new SortColumn("name", SortDirection.Ascending) })));
        // Already sorted inputs of 500 and 200,000 rows must keep their order; the double and
        // string columns are there only to fill the schema.
        var sorted = Batch(Enumerable.Range(0, 500).ToArray(), new double[500], new string[500]);
        Assert.Equal(Enumerable.Range(0, 500), Ids(sorted.Sort(new[] { new SortColumn("id", SortDirection.Ascending) })));
        var large = Batch(Enumerable.Range(0, 200_000).ToArray(), new double[200_000], new string[200_000]);
        Assert.Equal(Enumerable.Range(0, 200_000), Ids(large.Sort(new[] { new SortColumn("id", SortDirection.Ascending) })));
        // A sort key that names no column throws KeyNotFoundException.
        Assert.Throws<KeyNotFoundException>(() => Sample().Sort(new[] { new SortColumn("missing", SortDirection.Ascending) }));
    }

    [Theory]
    [InlineData(JoinType.Inner, 3)]
    [InlineData(JoinType.LeftOuter, 4)]
    [InlineData(JoinType.FullOuter, 5)]
    public void Join_on_int_column(JoinType type, int rows)
    {
        // Left ids 3, 1, 2, 1 are joined against right ids 1, 3, 9. Inner keeps the 3 matches (3,
        // 1, 1). Left outer adds the unmatched left id 2, and full outer also adds the right id 9.
        var right = Batch(new[] { 1, 3, 9 }, new[] { 10.0, 30.0, 90.0 }, new[] { "x", "y", "z" });

        var joined = Sample().Join(type, right, new[] { new JoinCondition { LeftColumnName = "id", RightColumnName = "id", Relation = JoinRelation.EqualTo } });

        Assert.Equal(rows, joined.Length);
        // Right columns whose names clash with left ones get the suffix "(1)".
        Assert.Equal(new[] { "id", "value", "name", "id(1)", "value(1)", "name(1)" }, joined.Schema.FieldsList.Select(f => f.Name));
        var first = Enumerable.Range(0, joined.Length).First(i => joined.Column<StringArray>("name").GetString(i) == "c");
        // Left row "c" has id 3, so it pairs with the right row whose value is 30.0.
        Assert.Equal(30.0, joined.Column<DoubleArray>("value(1)").GetValue(first));
    }

    [Fact]
    public void Join_on_double_relation()
    {
        var right = Batch(new[] { 7 }, new[] { 2.0 }, new[] { "t" });
        // The left values above 2.0 are 3.5 (c) and 2.5 (b), and they stay in left order.
        var joined = Sample().Join(JoinType.Inner, right, new[] { new JoinCondition { LeftColumnName = "value", RightColumnName = "value", Relation = JoinRelation.GreaterThan } });
        Assert.Equal(new[] { "c", "b" }, Names(joined));
        // The single right row matches two left rows, so a right outer join adds no unmatched rows
        // and gives the same result.
        var rightOuter = Sample().Join(JoinType.RightOuter, right, new[] { new JoinCondition { LeftColumnName = "value", RightColumnName = "value", Relation = JoinRelation.GreaterThan } });
        Assert.Equal(new[] { "c", "b" }, Names(rightOuter));
    }

    [Fact]
    public void Concat_appends_rows_and_refuses_other_schema()
    {
        // The appended row lands at index 4, after the four Sample rows.
        var joined = Sample().Concat(Batch(new[] { 5 }, new[] { 5.5 }, new[] { "e" }))!;

        Assert.Equal(new[] { 3, 1, 2, 1, 5 }, Ids(joined));
        Assert.Equal(5.5, joined.Column<DoubleArray>("value").GetValue(4));
        Assert.Equal("e", joined.Column<StringArray>("name").GetString(4));

        // A batch with a single id column of type double does not match Sample's schema.
        var other = new RecordBatch.Builder().Append("id", false, c => c.Double(b => b.Append(1))).Build();
        Assert.Throws<ArgumentException>(() => Sample().Concat(other));
    }

    [Fact]
    public void Cast_converts_columns_and_fills_nulls_with_default()
    {
        var source = new RecordBatch.Builder()
            .Append("id", false, c => c.Int32(b => b.AppendRange(new[] { 1, 2 })))
            .Append("text", true, c => c.String(b => b.Append("7").AppendNull()))
            .Build();
        var builder = new RecordBatch.Builder();

        // The Int32 values become the doubles 1.0 and 2.0.
        new CastVisitor().CastAndAppend("id", builder, source.Column("id"), ArrowTypeId.Double);
        // "7" parses to 7, and the null row takes the default "42", giving 42.
        new CastVisitor().CastAndAppend("text", builder, source.Column("text"), ArrowTypeId.Int32, "42");
        var cast = builder.Build();

        Assert.Equal(new[] { 1.0, 2.0 }, cast.Column<DoubleArray>("id").Values.ToArray());
        Assert.Equal(new int?[] { 7, 42 }, new[] { cast.Column<Int32Array>("text").GetValue(0), cast.Column<Int32Array>("text").GetValue(1) });
    }

    [Fact]
    public void Hash_follows_column_values()
    {
        // Two separate builds with equal contents hash alike; changing one double (0.5 to 9.5) or
        // one string (d to x) changes the hash.
        Assert.Equal(Sample().ToHashCode(), Sample().ToHashCode());
        Assert.NotEqual(Sample().ToHashCode(), Batch(new[] { 3, 1, 2, 1 }, new[] { 3.5, 1.5, 2.5, 9.5 }, new[] { "c", "a", "b", "d" }).ToHashCode());
        Assert.NotEqual(Sample().ToHashCode(), Batch(new[] { 3, 1, 2, 1 }, new[] { 3.5, 1.5, 2.5, 0.5 }, new[] { "c", "a", "b", "x" }).ToHashCode());
    }

    [Fact]
    public void Subset_by_rows_counts_and_percent()
    {
        // Rows at indices 1 and 2 are a and b.
        Assert.Equal(new[] { "a", "b" }, Names(Sample().Subset(1, 2)));
        // Reading the two subsets as offset then size: from the bottom, skip one row (d), then
        // take 25% of 4 rows, which is one row, giving b.
        Assert.Equal(new[] { "b" }, Names(Sample().Subset(new Subset(SubsetKind.Count, 1), new Subset(SubsetKind.Percent, 25), SubsetDirection.Bottom)));

        // From the top, skip c and take 50% of 4, which is 2 rows: a and b.
        Assert.True(Sample().TopSubset(new Subset(SubsetKind.Count, 1), new Subset(SubsetKind.Percent, 50)).TryGetValue(out var top));
        Assert.Equal(new[] { "a", "b" }, Names(top));
        // From the bottom, skip nothing and take one row: d.
        Assert.True(Sample().BottomSubset(new Subset(SubsetKind.Count, 0), new Subset(SubsetKind.Count, 1)).TryGetValue(out var bottom));
        Assert.Equal(new[] { "d" }, Names(bottom));
        // Skipping 3 of the 4 rows leaves one, fewer than the 2 asked for, so no subset is
        // returned.
        Assert.False(Sample().TopSubset(new Subset(SubsetKind.Count, 3), new Subset(SubsetKind.Count, 2)).TryGetValue(out _));
    }
}
