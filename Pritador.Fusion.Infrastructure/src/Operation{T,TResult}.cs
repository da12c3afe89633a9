/*
 * Generic arithmetic between a TResult left operand and a T right operand, and conversion from T
 * to TResult, for types chosen by the caller. Each public method forwards to a delegate cached in
 * a static Lazy field, so it is created once per closed type pair by Operation's builder helpers.
 */
using System.Linq.Expressions;

namespace Pritador.Fusion.Infrastructure;

internal static class Operation<T, TResult>
{
    public static TResult Add(TResult lhs, T rhs)
    {
        return OpAdd.Value(lhs, rhs);
    }

    public static TResult Subtract(TResult lhs, T rhs)
    {
        return OpSub.Value(lhs, rhs);
    }

    public static TResult Multiply(TResult lhs, T rhs)
    {
        return OpMul.Value(lhs, rhs);
    }

    public static TResult Divide(TResult lhs, T rhs)
    {
        return OpDiv.Value(lhs, rhs);
    }

    public static TResult Cast(T value)
    {
        return OpCast.Value(value);
    }

    /// <summary>
    /// Each delegate takes TResult first and T second, which matches the parameter order of the
    /// public methods above.
    /// </summary>
    private static readonly Lazy<Func<TResult, T, TResult>> OpAdd =
        Operation.BinaryExpression<TResult, T, TResult>(Expression.Add, true);

    private static readonly Lazy<Func<TResult, T, TResult>> OpSub =
        Operation.BinaryExpression<TResult, T, TResult>(Expression.Subtract, true);

    private static readonly Lazy<Func<TResult, T, TResult>> OpMul =
        Operation.BinaryExpression<TResult, T, TResult>(Expression.Multiply, true);

    private static readonly Lazy<Func<TResult, T, TResult>> OpDiv =
        Operation.BinaryExpression<TResult, T, TResult>(Expression.Divide, true);

    /// <summary>
    /// Cast uses Expression.Convert, which follows the explicit conversion rules; for example, a
    /// double 2.7 converted to int gives 2.
    /// </summary>
    private static readonly Lazy<Func<T, TResult>> OpCast =
        Operation.UnaryExpression<T, TResult>(x => Expression.Convert(x, typeof(TResult)));
}
