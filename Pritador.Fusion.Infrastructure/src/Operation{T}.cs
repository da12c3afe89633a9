/*
 * Generic arithmetic, comparison and absolute value for a single type T. Each method calls a
 * delegate cached in a static Lazy field. The fields are created once per closed T through
 * Operation's builder helpers, and the comparison fields return bool rather than T.
 */
using System.Linq.Expressions;

namespace Pritador.Fusion.Infrastructure;

internal static class Operation<T>
{
    /// <summary>
    /// Zero relies on default(T), which is 0 for the built-in numeric types and null for reference
    /// types.
    /// </summary>
    public static T Zero() => default;

    public static T Add(T lhs, T rhs)
    {
        return OpAdd.Value(lhs, rhs);
    }

    public static T Subtract(T lhs, T rhs)
    {
        return OpSub.Value(lhs, rhs);
    }

    public static T Multiply(T lhs, T rhs)
    {
        return OpMul.Value(lhs, rhs);
    }

    public static T Divide(T lhs, T rhs)
    {
        return OpDiv.Value(lhs, rhs);
    }

    /// <summary>
    /// This overload uses its own delegate, built with int as the right operand type, so callers
    /// can pass a plain count; for double, Divide(10.0, 4) gives 2.5.
    /// </summary>
    public static T Divide(T lhs, int rhs)
    {
        return OpDivInt.Value(lhs, rhs);
    }

    public static bool Equal(T lhs, T rhs)
    {
        return OpEq.Value(lhs, rhs);
    }
    
    public static bool GreaterThan(T lhs, T rhs)
    {
        return OpGt.Value(lhs, rhs);
    }

    public static bool GreaterThanEqualTo(T lhs, T rhs)
    {
        return OpGte.Value(lhs, rhs);
    }

    public static bool LessThan(T lhs, T rhs)
    {
        return OpLt.Value(lhs, rhs);
    }

    public static bool LessThanEqualTo(T lhs, T rhs)
    {
        return OpLte.Value(lhs, rhs);
    }

    public static T Abs(T value)
    {
        return OpAbs.Value(value);
    }

    private static readonly Lazy<Func<T, T, T>> OpAdd =
        Operation.BinaryExpression<T>(Expression.Add, false);

    private static readonly Lazy<Func<T, T, T>> OpSub =
        Operation.BinaryExpression<T>(Expression.Subtract, false);

    private static readonly Lazy<Func<T, T, T>> OpMul =
        Operation.BinaryExpression<T>(Expression.Multiply, false);

    private static readonly Lazy<Func<T, T, T>> OpDiv =
        Operation.BinaryExpression<T>(Expression.Divide, false);

    private static readonly Lazy<Func<T, int, T>> OpDivInt =
        Operation.BinaryExpression<T, int, T>(Expression.Divide, true);

    private static readonly Lazy<Func<T, T, bool>> OpEq =
        Operation.BinaryExpression<T, bool>(Expression.Equal, false);

    private static readonly Lazy<Func<T, T, bool>> OpGt =
        Operation.BinaryExpression<T, bool>(Expression.GreaterThan, false);

    private static readonly Lazy<Func<T, T, bool>> OpGte =
        Operation.BinaryExpression<T, bool>(Expression.GreaterThanOrEqual, false);

    private static readonly Lazy<Func<T, T, bool>> OpLt =
        Operation.BinaryExpression<T, bool>(Expression.LessThan, false);

    private static readonly Lazy<Func<T, T, bool>> OpLte =
        Operation.BinaryExpression<T, bool>(Expression.LessThanOrEqual, false);

    private static readonly Lazy<Func<T, T>> OpAbs =
        Operation.UnaryExpression<T, T>(x =>
        {
            // Types reported as unsigned return the input unchanged, because their values are
            // never negative.
            if (Operation.IsUnsigned<T>()) return x;

            // Otherwise it looks up the Math.Abs overload whose only parameter is exactly T, and a
            // T with no such overload gets NotSupportedException. Math.Abs throws
            // OverflowException on a signed minimum such as int.MinValue.
            var abs = typeof(Math).GetMethod("Abs", [typeof(T)]);
            if (abs == null) throw new NotSupportedException();
            return Expression.Call(null, abs, [x]);
        });
}
