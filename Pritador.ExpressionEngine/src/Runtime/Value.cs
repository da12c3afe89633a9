/*
 * Base class for every expression value. Each subclass reports a KnownTypeId, and Expect<T> lets
 * handlers cast an operand to the class they need, or else throws ExpressionInvalidTypeException
 * naming the expected and actual types.
 */
namespace Pritador.ExpressionEngine.Runtime;

using Pritador.ExpressionEngine.Runtime.Values;

public abstract class Value
{
    public abstract KnownTypeId GetTypeId();
    public virtual bool IsNull => false;

    public T Expect<T>()
        where T : Value
    {
        if (this is T value)
        {
            return value;
        }

        throw new ExpressionInvalidTypeException(ValueTypeToTypeId<T>(), GetTypeId());
    }

    /// <summary>
    /// Maps a Value subclass to its type id, repeating the TypeId fields of the subclasses. A new
    /// subclass must also be added here: for any unlisted T this throws NotImplementedException,
    /// which Expect then raises instead of the type error.
    /// </summary>
    public static KnownTypeId ValueTypeToTypeId<T>()
        where T : Value
    {
        if (typeof(T) == typeof(NullValue))
        {
            return KnownTypeId.Null;
        }
        else if (typeof(T) == typeof(NumberValue))
        {
            return KnownTypeId.Number;
        }
        else if (typeof(T) == typeof(StringValue))
        {
            return KnownTypeId.String;
        }
        else if(typeof(T) == typeof(ArrayValue))
        {
            return KnownTypeId.Array;
        }
        else if (typeof(T) == typeof(RecordBatchValue))
        {
            return KnownTypeId.RecordBatch;
        }

        throw new NotImplementedException();
    }
}
