/*
 * Joins two record batches by testing every left row against every right row under at most one
 * condition. The result holds all left columns followed by all right columns. Index enumerates
 * matching row-index pairs, using a null index for a missing side. Join appends values or nulls
 * for each pair into per-column builders, then names and assembles the columns. Right outer joins
 * reuse the left-outer pass with the batches swapped and the condition mirrored.
 */
using Apache.Arrow;
using Apache.Arrow.Memory;

namespace Pritador.Arrow.Algorithms;

/// <summary>
/// 結合条件
/// </summary>
public class JoinCondition {
    /// <summary>
    /// 比較方法
    /// </summary>
    public JoinRelation? Relation { get; set; }

    /// <summary>
    /// 左側のカラム名
    /// </summary>
    public string LeftColumnName { get; set; }

    /// <summary>
    /// 右側のカラム名
    /// </summary>
    public string RightColumnName { get; set; }
}

/// <summary>
/// 結合アルゴリズム
/// </summary>
public static class JoinAlgorithm {
    /// <summary>
    /// As a record, JoinIndex compares by value, which lets Distinct drop pairs that both outer
    /// passes produce.
    /// </summary>
    private record JoinIndex(int? Left, int? Right);

    /// <summary>
    /// Nested loopで結合を行う
    /// </summary>
    public static RecordBatch Join(this RecordBatch left, JoinType joinType, RecordBatch right, ICollection<JoinCondition>? conditions = default) {
        // Left columns occupy the first builder slots and right columns start at offset
        // left.ColumnCount; the loops below rely on this layout.
        IArrowArrayBuilder[] builders = new IArrowArrayBuilder[left.ColumnCount + right.ColumnCount];
        for (int i = 0; i < left.ColumnCount; i++)
            builders[i] = left.Column(i).BuilderOf();

        for (int i = 0; i < right.ColumnCount; i++)
            builders[left.ColumnCount + i] = right.Column(i).BuilderOf();

        // Only the first condition is used. With none, rows are paired by position.
        JoinCondition? condition = conditions?.FirstOrDefault();

        IEnumerable<JoinIndex> InnerJoin() => Index(condition, left, right, keepNull: false);

        IEnumerable<JoinIndex> LeftOuterJoin() => Index(condition, left, right, keepNull: true);

        // The right batch drives the loop under the mirrored condition, and each pair is swapped
        // back so Left still indexes the left batch. For example, left.a > right.b is evaluated as
        // right.b < left.a.
        IEnumerable<JoinIndex> RightOuterJoin() => Index(Mirror(condition), right, left, keepNull: true).Select(idx => new JoinIndex(idx.Right, idx.Left));

        IEnumerable<JoinIndex> FullOuterJoin() {
            IEnumerable<JoinIndex> leftOuter = LeftOuterJoin();
            IEnumerable<JoinIndex> rightOuter = RightOuterJoin();

            // Matched pairs appear in both passes and collapse into one. Left-outer rows come
            // first, then right rows that have no match.
            return leftOuter.Concat(rightOuter).Distinct();
        }

        // null/null以外はdistinct
        IEnumerable<JoinIndex> join = joinType switch {
            JoinType.Inner      => InnerJoin(),
            JoinType.LeftOuter  => LeftOuterJoin(),
            JoinType.RightOuter => RightOuterJoin(),
            JoinType.FullOuter  => FullOuterJoin(),
            _                   => throw new NotImplementedException(),
        };

        foreach ((int? lidx, int? ridx) in join) {
            for (int i = 0; i < left.ColumnCount; i++) {
                if (lidx.HasValue) {
                    left.Column(i).AppendTo(lidx.Value, builders[i]);
                }
                else {
                    // A missing side becomes a null in each of its columns, so every builder grows
                    // by one per pair and the columns stay equal in length.
                    builders[i].AppendNull();
                }
            }

            for (int i = 0; i < right.ColumnCount; i++) {
                if (ridx.HasValue) {
                    right.Column(i).AppendTo(ridx.Value, builders[left.ColumnCount + i]);
                }
                else {
                    builders[left.ColumnCount + i].AppendNull();
                }
            }
        }

        RecordBatch.Builder builder = new RecordBatch.Builder();
            
        Dictionary<string, int> counts = new();

        // Repeated names get a counter suffix: if the left and right batches both have a column
        // named id, the first keeps id, the second becomes id(1) and a third becomes id(2).
        string GetFieldName(Field field) {
            if (!counts.ContainsKey(field.Name)) {
                counts.Add(field.Name, 1);
                return field.Name;
            }
            else {
                int count = ++counts[field.Name];
                return $"{field.Name}({count - 1})";
            }
        }

        for (int i = 0; i < left.ColumnCount; i++) {
            Field field = left.Schema.GetFieldByIndex(i);
            IArrowArray array = builders[i].Build();
            string name = GetFieldName(field);

            // Every output field is declared nullable, since outer joins can insert nulls into any
            // column.
            builder.Append(name, true, array);
        }

        for (int i = 0; i < right.ColumnCount; i++) {
            Field field = right.Schema.GetFieldByIndex(i);
            IArrowArray array = builders[left.ColumnCount + i].Build();
            string name = GetFieldName(field);

            builder.Append(name, true, array);
        }

        return builder.Build();
    }

    /// <summary>
    /// Swaps the column names and mirrors the relation so the condition applies with the sides exchanged.
    /// </summary>
    private static JoinCondition? Mirror(JoinCondition? condition) => condition is null ? null : new JoinCondition {
        Relation = condition.Relation switch {
            JoinRelation.GreaterThan        => JoinRelation.LessThan,
            JoinRelation.GreaterThanEqualTo => JoinRelation.LessThanEqualTo,
            JoinRelation.LessThan           => JoinRelation.GreaterThan,
            JoinRelation.LessThanEqualTo    => JoinRelation.GreaterThanEqualTo,
            var other                       => other,
        },
        LeftColumnName = condition.RightColumnName,
        RightColumnName = condition.LeftColumnName,
    };

    /// <summary>
    /// インデックスを生成する
    /// </summary>
    private static IEnumerable<JoinIndex> Index(JoinCondition? condition, RecordBatch outer, RecordBatch inner, bool keepNull = false) {
        for (int i = 0; i < outer.Length; i++) {
            bool matched = false;

            for (int j = 0; j < inner.Length; j++)
                if (EvaluateJoinCondition(condition, outer, i, inner, j)) {
                    matched = true;
                    yield return new JoinIndex(i, j);
                }

            // An outer row with no match is kept once, paired with a null index for the other
            // side.
            if (keepNull & !matched) yield return new JoinIndex(i, default);
        }
    }

    /// <summary>
    /// 結合条件を評価する
    /// </summary>
    private static bool EvaluateJoinCondition(JoinCondition? condition, RecordBatch left, int i, RecordBatch right, int j) {
        // Without a relation, rows match only at equal positions. With 3 left rows and 2 right
        // rows, an inner join yields (0,0) and (1,1), and a left outer join adds (2,null).
        if (condition is not { Relation: { } relation })
            return i == j; // just zip

        IArrowArray? lhs = left.Column(condition.LeftColumnName);
        IArrowArray? rhs = right.Column(condition.RightColumnName);

        if (lhs is null || rhs is null)
            return false;

        // Null keys never match under any relation, including NotEqualTo, so such rows survive
        // only through outer joins.
        if (lhs.IsNull(i) || rhs.IsNull(j))
            return false;

        return relation switch {
            JoinRelation.EqualTo            => lhs.CompareTo(i, rhs,j) == 0,
            JoinRelation.NotEqualTo         => lhs.CompareTo(i, rhs,j) != 0,
            JoinRelation.GreaterThan        => lhs.CompareTo(i, rhs,j) > 0,
            JoinRelation.GreaterThanEqualTo => lhs.CompareTo(i, rhs,j) >= 0,
            JoinRelation.LessThan           => lhs.CompareTo(i, rhs,j) < 0,
            JoinRelation.LessThanEqualTo    => lhs.CompareTo(i, rhs,j) <= 0,
            _                               => throw new ArgumentException(nameof(condition.Relation))
        };
    }
}
