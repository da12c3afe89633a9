using Apache.Arrow;
using Pritador.Arrow.Algorithms;

namespace Pritador.Arrow;

/// <summary>
/// Compares rows of the same columns by row index: two rows are equal when every cell is equal,
/// and a null cell equals only a null cell. Rows hash with <see cref="HashCodeRowVisitor"/>, so
/// rows whose hashes collide are still told apart.
/// </summary>
public class RowEqualityComparer : IEqualityComparer<int>
{
    private readonly IArrowArray[] _columns;
    private readonly HashCodeRowVisitor _visitor = new();

    public RowEqualityComparer(IArrowArray[] columns)
    {
        _columns = columns;
    }

    public bool Equals(int x, int y) => _columns.All(column => column.IsNull(x)
        ? column.IsNull(y)
        : !column.IsNull(y) && column.CompareTo(x, column, y) == 0);

    public int GetHashCode(int row) => _visitor.GetRowHashcode(row, _columns);
}
