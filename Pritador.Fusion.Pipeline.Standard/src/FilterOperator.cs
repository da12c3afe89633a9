/*
 * Filters a record batch row by row against configured conditions and emits a new batch that holds
 * only the matching rows. Each condition is bound to one column and wrapped in a visitor that
 * picks a comparison by the column's Arrow type, parses the condition's text value on first use,
 * and compares it with the row value. Conditions combine within a group, and groups combine at the
 * top level, each with And or Or and each short-circuiting. ExecuteAsync checks the configuration,
 * emits null on MissingConditionColumn when a referenced column is absent, and otherwise rebuilds
 * every column from the passing rows and emits the result on Success.
 */
using System.Buffers;
using System.Globalization;
using Apache.Arrow;
using Apache.Arrow.Memory;
using Pritador.Arrow;
using Pritador.Arrow.Algorithms;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Extensions;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Standard;

public class FilterOperator : BasePipelineOperator
{
    /// <summary>
    /// Top-level configuration: the groups, and the operator that joins the groups' results.
    /// </summary>
    public class Options
    {
        public List<ConditionGroup> ConditionGroups { get; set; }

        public LogicalOperator LogicalOperator { get; set; }
    }

    public class ConditionGroup
    {
        public List<Condition> Conditions { get; set; }
        
        public LogicalOperator LogicalOperator { get; set; }
    }

    /// <summary>
    /// Value is text parsed into the column's type, with invariant culture for numbers and dates;
    /// IsNull and IsNotNull never read it.
    /// </summary>
    public class Condition
    {
        public string Column { get; set; }

        public string Value { get; set; }

        public ValueOperator Operator { get; set; }
    }

    /// <summary>
    /// Success carries the filtered batch, while MissingConditionColumn carries null.
    /// </summary>
    public enum Selector
    {
        Success = 0,
        MissingConditionColumn = 1
    }

    /// <summary>
    /// Joins child conditions with one logical operator, and serves both as a group of column
    /// conditions and as the top level over groups.
    /// </summary>
    private class ConditionBase : ICondition
    {
        private readonly LogicalOperator _logicalOperator;

        private readonly IEnumerable<ICondition> _conditionGroups;

        public ConditionBase(LogicalOperator logicalOperator, IEnumerable<ICondition> conditionHelpers)
        {
            _logicalOperator = logicalOperator;

            // Materializing the sequence makes the lazy Select in ExecuteAsync run once, so
            // helpers, and their cached parsed values, are not rebuilt for every row.
            _conditionGroups = conditionHelpers.ToArray();
        }

        /// <summary>
        /// And returns false at the first failing child, and Or returns true at the first passing
        /// one. Reaching the end means all passed for And or none passed for Or, so an empty child
        /// list gives true for And and false for Or. Any other operator value throws after every
        /// child is evaluated. Example: Or over groups yielding false then true returns true at the
        /// second group and never tests a third.
        /// </summary>
        public bool TestRow(int rowIndex)
        {
            foreach (var conditionGroup in _conditionGroups)
            {
                var result = conditionGroup.TestRow(rowIndex);

                switch (_logicalOperator)
                {
                    case LogicalOperator.And when !result:
                        return false;
                    case LogicalOperator.Or when result:
                        return true;
                }
            }

            return _logicalOperator switch
            {
                LogicalOperator.And => true,
                LogicalOperator.Or => false,
                _ => throw new InvalidOperationException()
            };
        }
    }

    /// <summary>
    /// One visitor per condition, so each condition keeps its own cached compare value.
    /// </summary>
    private class ConditionHelper(Condition condition, IArrowArray array) : ICondition
    {
        private readonly FilterVisitor _visitor = new(condition, array);
        
        public bool TestRow(int rowIndex)
        {
            return _visitor.CheckComparison(rowIndex);
        }
    }
    
    /// <summary>
    /// CheckComparison stores the row, Accept routes to the Visit overload for the array's concrete
    /// type, and that overload writes _result. Because the row and the result live in fields, one
    /// instance evaluates one row at a time.
    /// </summary>
    protected class FilterVisitor : IArrowArrayVisitor<Int8Array>,
        IArrowArrayVisitor<Int16Array>,
        IArrowArrayVisitor<Int32Array>,
        IArrowArrayVisitor<Int64Array>,
        IArrowArrayVisitor<UInt8Array>,
        IArrowArrayVisitor<UInt16Array>,
        IArrowArrayVisitor<UInt32Array>,
        IArrowArrayVisitor<UInt64Array>,
        IArrowArrayVisitor<FloatArray>,
        IArrowArrayVisitor<DoubleArray>,
        IArrowArrayVisitor<Date32Array>,
        IArrowArrayVisitor<Date64Array>,
        IArrowArrayVisitor<TimestampArray>,
        IArrowArrayVisitor<StringArray>
    {
        private int _rowIndex = 0;
        private bool _result;
        private readonly Condition _condition;
        private readonly IArrowArray _array;
        /// <summary>
        /// Parsed condition value, boxed; filled on the first non-null comparison and reused for
        /// every later row.
        /// </summary>
        private object _compareValue;

        /// <summary>
        /// The cast holds because one visitor is bound to one array, so it always parses to the
        /// same T. A value that cannot be parsed, such as "abc" on an Int32 column, throws out of
        /// the operator.
        /// </summary>
        private T GetCompareValue<T>(Func<string, T> parseFunc)
        {
            return (T)(_compareValue ??= parseFunc(_condition.Value));
        }
        
        /// <summary>
        /// Reads the null flag at the current row from the bound array, and gives the parser
        /// InvariantCulture, so "1.5" parses with a dot on any machine.
        /// </summary>
        private bool CompareInvariant<T>(Func<int, T> valueFunc, Func<string, IFormatProvider, T> parseFunc, Func<T, T, bool> gtFunc,  Func<T, T, bool> ltFunc, Func<T, T, bool> eqFunc)
        {
            return Compare(_array.IsNull(_rowIndex), valueFunc, x => parseFunc(x, CultureInfo.InvariantCulture), gtFunc, ltFunc, eqFunc);
        }

        /// <summary>
        /// IsNull and IsNotNull are answered from the null flag alone, without parsing Value. For
        /// every other operator a null row never matches, NotEqualTo included. The inclusive
        /// operators combine the strict and equality functions: GreaterThanOrEqualTo with Value
        /// "10" on an Int32 row holding 10 gives gt false, eq true, so true.
        /// </summary>
        private bool Compare<T>(bool isNull, Func<int, T> valueFunc, Func<string, T> parseFunc, Func<T, T, bool> gtFunc,  Func<T, T, bool> ltFunc, Func<T, T, bool> eqFunc)
        {
            switch (_condition.Operator)
            {
                case ValueOperator.IsNull:
                    return isNull;
                case ValueOperator.IsNotNull:
                    return !isNull;
            }

            if (isNull)
            {
                return false;
            }

            // Parsing happens after the null check, so a column whose tested rows are all null
            // never parses Value.
            var compareValue = GetCompareValue(parseFunc);
            
            var value = valueFunc(_rowIndex);

            return _condition.Operator switch
            {
                ValueOperator.GreaterThan => gtFunc(value, compareValue),
                ValueOperator.GreaterThanOrEqualTo => gtFunc(value, compareValue) || eqFunc(value, compareValue),
                ValueOperator.LessThan => ltFunc(value, compareValue),
                ValueOperator.LessThanOrEqualTo => ltFunc(value, compareValue) || eqFunc(value, compareValue),
                ValueOperator.EqualTo => eqFunc(value, compareValue),
                ValueOperator.NotEqualTo => !eqFunc(value, compareValue),
                _ => throw new ArgumentOutOfRangeException()
            };
            
        }
        
        public FilterVisitor(Condition condition, IArrowArray array)
        {
            _condition = condition;
            _array = array;
        }

        /// <summary>
        /// The Visit overloads take only the array, so the row is passed to them through _rowIndex.
        /// </summary>
        public bool CheckComparison(int rowIndex)
        {
            _result = default;
            _rowIndex = rowIndex;

            _array.Accept(this);

            return _result;
        }

        public void Visit(Int8Array array)
        {
            _result = CompareInvariant(index => array.Values[index], sbyte.Parse, (x, y) => x > y,
                (x, y) => x < y, (x, y) => x == y);
        }

        public void Visit(Int16Array array)
        {
            _result = CompareInvariant(index => array.Values[index], short.Parse, (x, y) => x > y,
                (x, y) => x < y, (x, y) => x == y);
        }

        public void Visit(Int32Array array)
        {
            _result = CompareInvariant(index => array.Values[index], int.Parse, (x, y) => x > y,
                (x, y) => x < y, (x, y) => x == y);
        }

        public void Visit(Int64Array array)
        {
            _result = CompareInvariant(index => array.Values[index], long.Parse, (x, y) => x > y,
                (x, y) => x < y, (x, y) => x == y);
        }

        public void Visit(UInt8Array array)
        {
            _result = CompareInvariant(index => array.Values[index], byte.Parse, (x, y) => x > y,
                (x, y) => x < y, (x, y) => x == y);
        }

        public void Visit(UInt16Array array)
        {
            _result = CompareInvariant(index => array.Values[index], ushort.Parse, (x, y) => x > y,
                (x, y) => x < y, (x, y) => x == y);
        }

        public void Visit(UInt32Array array)
        {
            _result = CompareInvariant(index => array.Values[index], uint.Parse, (x, y) => x > y,
                (x, y) => x < y, (x, y) => x == y);
        }

        public void Visit(UInt64Array array)
        {
            _result = CompareInvariant(index => array.Values[index], ulong.Parse, (x, y) => x > y,
                (x, y) => x < y, (x, y) => x == y);
        }

        /// <summary>
        /// Equality uses Equals, under which NaN equals NaN, unlike ==.
        /// </summary>
        public void Visit(FloatArray array)
        {
            _result = CompareInvariant(index => array.Values[index], float.Parse, (x, y) => x > y,
                (x, y) => x < y, (x, y) => x.Equals(y));
        }

        public void Visit(DoubleArray array)
        {
            _result = CompareInvariant(index => array.Values[index], double.Parse, (x, y) => x > y,
                (x, y) => x < y, (x, y) => x.Equals(y));
        }

        /// <summary>
        /// The row string is compared with the raw Value text, with no parsing. Ordering compares
        /// invariant and ignoring case, while equality uses case-sensitive ordinal Equals.
        /// </summary>
        public void Visit(StringArray array)
        {
            // Strings need no culture-aware parser, so the null flag is read here and Compare is
            // called directly.
            var isNull = array.IsNull(_rowIndex);
            
            _result = Compare(isNull, index => array.GetStringSafe(_rowIndex), x => x,
                (x, y) => string.Compare(x, y, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase) == 1,
                (x, y) => string.Compare(x, y, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase) == -1,
                (x, y) => x.Equals(y));
        }

        /// <summary>
        /// The null-forgiving .Value is reached only for non-null rows, because Compare returns
        /// before calling valueFunc on a null. A Value string with no offset is read as UTC.
        /// </summary>
        public void Visit(Date32Array array)
        {
            _result = CompareInvariant(index => array.GetDateTimeOffset(index)!.Value,
                (s, p) => DateTimeOffset.Parse(s, p, DateTimeStyles.AssumeUniversal),
                (x, y) => x > y, (x, y) => x < y, (x, y) => x.Equals(y));
        }

        public void Visit(Date64Array array)
        {
            _result = CompareInvariant(index => array.GetDateTimeOffset(index)!.Value,
                (s, p) => DateTimeOffset.Parse(s, p, DateTimeStyles.AssumeUniversal),
                (x, y) => x > y, (x, y) => x < y, (x, y) => x == y);
        }

        /// <summary>
        /// Timestamps read as DateTimeOffset compare as instants, against a Value parsed the same
        /// way as for dates.
        /// </summary>
        public void Visit(TimestampArray array)
        {
            _result = CompareInvariant(index => array.GetTimestamp(index)!.Value,
                (s, p) => DateTimeOffset.Parse(s, p, DateTimeStyles.AssumeUniversal),
                (x, y) => x > y, (x, y) => x < y, (x, y) => x == y);
        }
        
        /// <summary>
        /// Fallback for any array type not listed above, such as a Boolean column; a condition on
        /// it throws whenever it is evaluated.
        /// </summary>
        public void Visit(IArrowArray array)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Shared by single conditions and groups, so ConditionBase can nest either.
    /// </summary>
    private interface ICondition
    {
        bool TestRow(int rowIndex);
    }

    /// <summary>
    /// Nothing to prepare here, because the configuration is read on each ExecuteAsync call.
    /// </summary>
    public override Task InitializeAsync(IPipelineOperatorContext context)
    {
        return Task.CompletedTask;
    }

    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        var options = context.Configuration<Options>();
        if (options == null)
        {
            context.FatalError("Not configured.");
            return;
        }

        // At least one group must have conditions. A group with a null Conditions list is
        // treated as having no conditions.
        if (options.ConditionGroups is not { Count: > 0 } || 
            options.ConditionGroups.All(x => x.Conditions is not { Count: > 0 }))
        {
            context.FatalError("ConditionGroups are required.");
            return;
        }

        var columns = options.ConditionGroups.SelectMany(x => (x.Conditions ?? Enumerable.Empty<Condition>()).Select(y => y.Column));

        // Reports the missing columns as an error, then emits null on MissingConditionColumn and
        // stops without filtering.
        if (data.IsMissingColumns(columns, out var missing))
        {
            context.Error(missing);
            await context.EmitAsync((RecordBatch)null, Selector.MissingConditionColumn);
            
            return;
        }

        var conditionGroups = new List<ConditionBase>();
        
        foreach (var conditionGroup in options.ConditionGroups)
        {
            // Lazy until ConditionBase calls ToArray, which creates one helper per condition,
            // bound to the column looked up by name.
            var helpers = (conditionGroup.Conditions ?? Enumerable.Empty<Condition>()).Select(x => new ConditionHelper(x, data.Column(x.Column)));

            conditionGroups.Add(new ConditionBase(conditionGroup.LogicalOperator, helpers));
        }

        // Example: Or over groups [A And B] and [C] keeps rows where both A and B hold, or where C
        // holds.
        var filter = new ConditionBase(options.LogicalOperator, conditionGroups);

        // The rented array can be longer than ColumnCount, so only the first ColumnCount slots are
        // used. The finally block returns it even when building or parsing throws.
        var builders = ArrayPool<IArrowArrayBuilder>.Shared.Rent(data.ColumnCount);

        try
        {
            for (var i = 0; i < data.ColumnCount; i++)
            {
                // Each builder matches its column's type, so every output column keeps the input
                // type.
                builders[i] = data.Column(i).BuilderOf();
            }
                
            // Rows are tested in order, and a passing row is appended to every column, so output
            // rows stay aligned and keep their input order. If no row passes, a batch with the
            // same columns and zero rows is emitted.
            for (var i = 0; i < data.Length; i++)
            {
                if (!filter.TestRow(i))
                {
                    continue;
                }

                for (var j = 0; j < data.ColumnCount; j++)
                {
                    data.Column(j).AppendTo(i, builders[j]);
                }
            }

            var builder = new RecordBatch.Builder();

            for (var i = 0; i < data.ColumnCount; i++)
            {
                // Field name and nullability are copied from the input schema for each rebuilt
                // column.
                var field = data.Schema.GetFieldByIndex(i);
                    
                builder.Append(field.Name, field.IsNullable, builders[i].Build());
            }

            await context.EmitAsync(builder.Build(), Selector.Success);
        }
        finally
        {
            ArrayPool<IArrowArrayBuilder>.Shared.Return(builders);
        }
    }
}
