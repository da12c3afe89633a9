using System.Runtime.CompilerServices;
using Apache.Arrow;

namespace Pritador.Arrow.Algorithms;

/// <summary>
/// Specifies the sorting direction.
/// </summary>
public enum SortDirection
{
    Ascending,
    Descending
}

/// <summary>
/// Specifies the sorting columns along with their respective sorting direction.
/// </summary>
public class SortColumn
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SortColumn"/> class.
    /// </summary>
    public SortColumn()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SortColumn"/> class with specific column to be sorted and sorting direction.
    /// </summary>
    /// <param name="name">The name of the column to be sorted.</param>
    /// <param name="direction">The sorting direction.</param>
    public SortColumn(string name, SortDirection direction)
    {
        Name = name;
        SortDirection = direction;
    }

    /// <summary>
    /// Gets or sets the name of the column to be sorted.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the sorting direction.
    /// </summary>
    public SortDirection SortDirection { get; set; }
}

/// <summary>
/// Provides algorithm to sort the columns consisted in provided <see cref="RecordBatch"/>.
/// </summary>
/// <exception cref="ArgumentNullException"><paramref name="data"/> and <paramref name="columns"/> cannot be null.</exception>
/// <exception cref="KeyNotFoundException">Required column(s) is/are not present in <paramref name="data"/></exception>
public static class SortAlgorithm
{
    /// <summary>
    /// Sort the array in the provided <paramref name="data"/> base on the specified <paramref name="columns"/> properties.
    /// </summary>
    /// <param name="data">The <see cref="RecordBatch"/> that contains any array to be sorted.</param>
    /// <param name="columns">List of sorting columns and their sorting direction.</param>
    /// <returns>New sorted <see cref="RecordBatch"/>.</returns>
    public static RecordBatch Sort(this RecordBatch data, IList<SortColumn> columns)
    {
        data = data ?? throw new ArgumentNullException(nameof(data));
        columns = columns ?? throw new ArgumentNullException(nameof(columns));

        // Every sort column must exist in the schema. This check runs before the empty-list and
        // short-batch shortcuts, so a bad name throws even when there is nothing to sort.
        if (columns.Any(x => data.Schema.GetFieldByName(x.Name) == null))
            throw new KeyNotFoundException("Specified columns were not found in provided dataset");

        // With no sort columns or at most one row, the original batch is returned itself, not a
        // copy.
        if (!columns.Any() || data.Length <= 1)
            return data;

        // Rows are reordered through an index map, so the column data is never moved during the
        // sort. For example, the map [2,0,1] means output row 0 takes input row 2.
        var index = Enumerable.Range(0, data.Length).ToArray();
        QuickSort(data, index, 0, data.Length - 1, columns);

        var builder = new RecordBatch.Builder();

        // Every column is rebuilt in the same permuted order, so the values of each row stay
        // together.
        foreach (var (name, field) in data.Schema.Fields)
        {
            var array = data.Column(name);
            var arrayBuilder = array.BuilderOf();

            foreach (var i in index)
            {
                array.AppendTo(i, arrayBuilder);
            }

            builder.Append(name, field.IsNullable, arrayBuilder.Build());
        }

        return builder.Build();
    }

    private static void QuickSort(RecordBatch array, int[] indexMap, int left, int right, IList<SortColumn> properties)
    {
        // A range of zero or one element is already sorted, which ends the loop.
        while (left < right)
        {
            var pivot = Partition(array, indexMap, left, right, properties);

            if (pivot - left < right - pivot)
            {
                QuickSort(array, indexMap, left, pivot - 1, properties);
                left = pivot + 1;
            }
            else
            {
                QuickSort(array, indexMap, pivot + 1, right, properties);
                right = pivot - 1;
            }
        }
    }

    private static int Partition(RecordBatch array, int[] indexMap, int left, int right, IList<SortColumn> properties)
    {
        // The middle element of the range is moved to the end and used as the pivot (Lomuto
        // scheme). The sort is not stable, so rows that compare equal may come out in any order.
        Swap(indexMap, left + (right - left) / 2, right);
        var pivotIndex = indexMap[right];
        var i = left - 1;
        var takeEqual = false;

        for (var j = left; j < right; j++)
        {
            // Elements less than the pivot go to the left side and elements equal to it alternate
            // sides, so after the loop, positions left to i all compare less than or equal to the
            // pivot.
            var cmp = Compare(array, indexMap[j], pivotIndex, properties);
            if (cmp < 0 || (cmp == 0 && (takeEqual = !takeEqual)))
                Swap(indexMap, ++i, j);
        }

        // The pivot is moved to its final position, i + 1, which the caller then excludes from
        // both recursive calls.
        Swap(indexMap, i + 1, right);

        return i + 1;
    }

    private static int Compare(RecordBatch data, int indexA, int indexB, IEnumerable<SortColumn> sortColumns)
    {
        // Columns are compared in list order; a later column only breaks ties left by the earlier
        // ones.
        foreach (var sortColumn in sortColumns)
        {
            var ary = data.Column(sortColumn.Name);

            var val = 0;

            var nullA = ary.IsNull(indexA);
            var nullB = ary.IsNull(indexB);

            // A null sorts before any value in ascending order. The negation below also flips
            // this, so nulls come last in descending order.
            if (nullA != nullB)
                val = nullA ? -1 : 1;
            else if (!nullA)
                val = ary.CompareTo(indexA, ary, indexB);

            if (sortColumn.SortDirection == SortDirection.Descending)
                val = -val;

            if (val != 0)
                return val;
        }

        return 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Swap<T>(IList<T> indexMap, int i, int j)
    {
        var temp = indexMap[i];
        indexMap[i] = indexMap[j];
        indexMap[j] = temp;
    }
}
