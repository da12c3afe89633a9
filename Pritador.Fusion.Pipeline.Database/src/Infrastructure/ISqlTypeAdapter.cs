/*
 * Lets each provider map a result column to an Arrow type, read a cell, and append it to a
 * builder, returning false to decline.
 */
using Apache.Arrow;
using Apache.Arrow.Types;
using System.Data.Common;

namespace Pritador.Fusion.Pipeline.Database.Infrastructure;

public interface ISqlTypeAdapter
{
    IArrowType GetArrowType(DbColumn column);

    bool AppendToBuilder(IArrowArrayBuilder builder, Field field, DbColumn column, object value);

    object? GetValue(DbDataReader reader, Field field, DbColumn column, int ordinalIndex);
}
