using System;
using System.Linq.Expressions;
using System.Diagnostics.CodeAnalysis;

namespace Pritador.Fusion.Infrastructure;

[SuppressMessage("ReSharper", "InconsistentNaming")]
public static class Operation
{
    public static T Zero<T>()
    {
        return Operation<T>.Zero();
    }

    public static TTo Cast<TFrom, TTo>(TFrom value)
    {
        return Operation<TFrom, TTo>.Cast(value);
    }

    public static T Add<T>(T lhs, T rhs)
    {
        return Operation<T>.Add(lhs, rhs);
    }

    public static T Subtract<T>(T lhs, T rhs)
    {
        return Operation<T>.Subtract(lhs, rhs);
    }

    public static T Multiply<T>(T lhs, T rhs)
    {
        return Operation<T>.Multiply(lhs, rhs);
    }

    public static T Divide<T>(T lhs, T rhs)
    {
        return Operation<T>.Divide(lhs, rhs);
    }

    /// <summary>
    /// Divides by an int divisor, letting callers average over a count without first converting it
    /// to T.
    /// </summary>
    public static T Divide<T>(T lhs, int rhs)
    {
        return Operation<T>.Divide(lhs, rhs);
    }

    public static bool NotEqual<T>(T lhs, T rhs)
    {
        return !Operation<T>.Equal(lhs, rhs);
    }

    public static bool LessThan<T>(T lhs, T rhs)
    {
        return Operation<T>.LessThan(lhs, rhs);
    }

    public static bool LessThanEqualTo<T>(T lhs, T rhs)
    {
        return Operation<T>.LessThanEqualTo(lhs, rhs);
    }

    public static bool GreaterThan<T>(T lhs, T rhs)
    {
        return Operation<T>.GreaterThan(lhs, rhs);
    }

    public static bool GreaterThanEqualTo<T>(T lhs, T rhs)
    {
        return Operation<T>.GreaterThanEqualTo(lhs, rhs);
    }

    public static T Abs<T>(T value)
    {
        return Operation<T>.Abs(value);
    }

    /// <summary>
    /// Only byte and sbyte are widened to int; every other type, including char, is returned
    /// unchanged.
    /// </summary>
    internal static Expression Upcast<T>(Expression expr)
    {
        // sbyte/byte cannot exactly be represented by any other IL stack type.
        // And while we allow direct conversions via op_Explicit, it may still be
        // desired to perform arithmetic operations as if they were of type 'int'.
        //
        if(typeof(T) == typeof(byte) || typeof(T) == typeof(sbyte))
            return Expression.Convert(expr, typeof(int));

        return expr;
    }

    /// <summary>
    /// char counts as unsigned here, but sbyte, short, int and long do not.
    /// </summary>
    internal static bool IsUnsigned<T>()
    {
        return typeof(T) == typeof(char)
            || typeof(T) == typeof(byte)
            || typeof(T) == typeof(uint)
            || typeof(T) == typeof(ushort)
            || typeof(T) == typeof(ulong);
    }

    internal static Lazy<Func<T, T, T>> BinaryExpression<T>(Func<Expression, Expression, BinaryExpression> combinator, bool coerce = false)
    {
        return BinaryExpression<T, T, T>(combinator, coerce);
    }

    internal static Lazy<Func<T, T, TResult>> BinaryExpression<T, TResult>(Func<Expression, Expression, BinaryExpression> combinator, bool coerce = false)
    {
        return BinaryExpression<T, T, TResult>(combinator, coerce);
    }

    internal static Lazy<Func<T, TResult>> UnaryExpression<T,TResult>(Func<Expression, Expression> expr)
    {
        var lhs = Expression.Parameter(typeof(T), "lhs");

        // The body is built on first use, so an operation the type does not support throws then
        // rather than here.
        return new Lazy<Func<T, TResult>>(() => {
            var body = expr(lhs);
            var lambda = Expression.Lambda<Func<T, TResult>>(body, lhs);

            return lambda.Compile();
        });
    }

    internal static Lazy<Func<TLeft, TRight, TResult>> BinaryExpression<TLeft, TRight, TResult>(Func<Expression, Expression, BinaryExpression> expr, bool coerce = false)
    {
        var lhs = Expression.Parameter(typeof(TLeft), "lhs");
        var rhs = Expression.Parameter(typeof(TRight), "rhs");

        var left = Upcast<TLeft>(lhs);
        var right = Upcast<TRight>(rhs);

        // Useful when the type on the right needs to be coerced to the left type,
        // such as char or byte.
        //
        if(coerce)
        {
            // With coerce set, both operands are converted to TResult (or to int when TResult is
            // byte or sbyte) before the combinator runs; a
            // conversion that does not exist throws when this method runs, not on first call.
            var target = Upcast<TResult>(Expression.Default(typeof(TResult))).Type;
            left = (left.Type == target) ? left : Expression.Convert(left, target);
            right = (right.Type == target) ? right : Expression.Convert(right, target);
        }

        // Compilation is deferred until Value is first read, so building the delegate is paid only
        // once, and never for operations that are not used.
        return new Lazy<Func<TLeft, TRight, TResult>>(() => {
            var lambda = Expression.Lambda<Func<TLeft, TRight, TResult>>(
                Expression.Convert(expr(left, right), typeof(TResult)),
            lhs, rhs);

            return lambda.Compile();
        });
    }
}
