/*
 * Lets callers work with Apache Arrow array builders through the general IArrowArrayBuilder
 * interface: appending a null, finishing the array, and moving between a builder, its ArrowTypeId
 * and an IArrowType. Each operation matches the runtime builder against a fixed list of concrete
 * builder types, then forwards to that type's own method through Cast, and throws
 * NotImplementedException for any other type. AppendNull, Build and the builder overload of
 * ToArrowType each list the same 21 builder types, in different orders. The two ToArrowType
 * overloads can be chained to get an IArrowType for a builder. That round trip keeps only the ID,
 * so it yields default parameters and a millisecond UTC timestamp, and it throws for the List and
 * decimal IDs.
 */
using System;
using Apache.Arrow;
using Apache.Arrow.Arrays;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;

namespace Pritador.Arrow;

/// <summary>
/// <see cref="IArrowArrayBuilder"/> インスタンスに設定することができる、拡張メソッドのセットです。
/// </summary>
public static class ArrayBuilderExtensions
{
    /// <summary>
    /// Direct cast; a builder of a different type throws InvalidCastException.
    /// </summary>
    public static T Cast<T>(this IArrowArrayBuilder builder) where T : IArrowArrayBuilder
    {
        // When T is a reference type, a null builder passes through as null instead of throwing
        // here. The caller then gets a NullReferenceException on its next member call, not an
        // ArgumentNullException.
        return (T)builder;
    }

    /// <summary>
    /// <see cref="IArrowArrayBuilder"/> 拡張メソッド : 配列へ null 値を挿入します。
    /// </summary>
    public static TBuilder AppendNull<TBuilder>(this TBuilder builder)
        where TBuilder : class, IArrowArrayBuilder
    {
        // Each case casts to the concrete builder so its own AppendNull is called; a type missing
        // from this list throws NotImplementedException.
        switch (builder)
        {
            // The case pattern only tests the type. Cast then converts to the same type the case
            // has already matched, so the cast in each branch cannot fail with
            // InvalidCastException.
            case BooleanArray.Builder:
                builder.Cast<BooleanArray.Builder>().AppendNull();
                break;
            case UInt64Array.Builder:
                builder.Cast<UInt64Array.Builder>().AppendNull();
                break;
            case UInt32Array.Builder:
                builder.Cast<UInt32Array.Builder>().AppendNull();
                break;
            case UInt16Array.Builder:
                builder.Cast<UInt16Array.Builder>().AppendNull();
                break;
            case UInt8Array.Builder:
                builder.Cast<UInt8Array.Builder>().AppendNull();
                break;
            case Int64Array.Builder:
                builder.Cast<Int64Array.Builder>().AppendNull();
                break;
            case Int32Array.Builder:
                builder.Cast<Int32Array.Builder>().AppendNull();
                break;
            case Int16Array.Builder:
                builder.Cast<Int16Array.Builder>().AppendNull();
                break;
            case Int8Array.Builder:
                builder.Cast<Int8Array.Builder>().AppendNull();
                break;
            case FloatArray.Builder:
                builder.Cast<FloatArray.Builder>().AppendNull();
                break;
            case DoubleArray.Builder:
                builder.Cast<DoubleArray.Builder>().AppendNull();
                break;
            case StringArray.Builder:
                builder.Cast<StringArray.Builder>().AppendNull();
                break;
            case BinaryArray.Builder:
                builder.Cast<BinaryArray.Builder>().AppendNull();
                break;
            case TimestampArray.Builder:
                builder.Cast<TimestampArray.Builder>().AppendNull();
                break;
            case Date32Array.Builder:
                builder.Cast<Date32Array.Builder>().AppendNull();
                break;
            case Date64Array.Builder:
                builder.Cast<Date64Array.Builder>().AppendNull();
                break;
            // Decimal builders use the pattern variable rather than Cast, with the same effect.
            case Decimal128Array.Builder decimal128Builder:
                decimal128Builder.AppendNull();
                break;
            case Decimal256Array.Builder decimal256Builder:
                decimal256Builder.AppendNull();
                break;
            case ListArray.Builder:
                builder.Cast<ListArray.Builder>().AppendNull();
                break;
            case Time32Array.Builder:
                builder.Cast<Time32Array.Builder>().AppendNull();
                break;
            case Time64Array.Builder:
                builder.Cast<Time64Array.Builder>().AppendNull();
                break;
            // Builders not listed here end up in this branch.
            default:
                // A null builder also ends up here, because type patterns never match null.
                // AppendNull therefore reports null input as NotImplementedException, not
                // ArgumentNullException.
                throw new NotImplementedException();
        }

        // Returns the same builder with its original static type so calls can be chained.
        return builder;
    }

    /// <summary>
    /// <see cref="IArrowArrayBuilder"/> 拡張メソッド : 構築モデルから配列を生成します。
    /// </summary>
    public static IArrowArray Build(this IArrowArrayBuilder builder)
    {
        // Rejecting null up front gives a clear ArgumentNullException. Without this check, null
        // would match none of the type cases and fall through to the NotImplementedException in
        // the default branch.
        if (builder is null) throw new ArgumentNullException(nameof(builder));
        // Every case assigns data and the default branch throws, so data is definitely assigned
        // when the method returns.
        IArrowArray data;
        // The concrete Build must be called through a cast, since the interface exposes no common
        // non-generic Build.
        switch (builder)
        {
            // For example, an Int32Array.Builder that received three values and one AppendNull
            // call matches this case and comes back typed as IArrowArray, with an Int32Array at
            // run time, length 4 and a null count of 1.
            case Int64Array.Builder:
                // The null-forgiving operator only affects the compiler's nullable analysis; it
                // adds no check at run time.
                data = builder.Cast<Int64Array.Builder>().Build()!;
                break;
            case Int32Array.Builder:
                data = builder.Cast<Int32Array.Builder>().Build()!;
                break;
            case Int16Array.Builder:
                data = builder.Cast<Int16Array.Builder>().Build()!;
                break;
            case Int8Array.Builder:
                data = builder.Cast<Int8Array.Builder>().Build()!;
                break;
            case UInt64Array.Builder:
                data = builder.Cast<UInt64Array.Builder>().Build()!;
                break;
            case UInt32Array.Builder:
                data = builder.Cast<UInt32Array.Builder>().Build()!;
                break;
            case UInt16Array.Builder:
                data = builder.Cast<UInt16Array.Builder>().Build()!;
                break;
            case UInt8Array.Builder:
                data = builder.Cast<UInt8Array.Builder>().Build()!;
                break;
            case FloatArray.Builder:
                data = builder.Cast<FloatArray.Builder>().Build()!;
                break;
            case DoubleArray.Builder:
                data = builder.Cast<DoubleArray.Builder>().Build()!;
                break;
            case StringArray.Builder:
                data = builder.Cast<StringArray.Builder>().Build()!;
                break;
            case BinaryArray.Builder:
                data = builder.Cast<BinaryArray.Builder>().Build()!;
                break;
            case BooleanArray.Builder:
                data = builder.Cast<BooleanArray.Builder>().Build()!;
                break;
            case TimestampArray.Builder:
                data = builder.Cast<TimestampArray.Builder>().Build()!;
                break;
            case Date32Array.Builder:
                data = builder.Cast<Date32Array.Builder>().Build()!;
                break;
            case Date64Array.Builder:
                data = builder.Cast<Date64Array.Builder>().Build()!;
                break;
            case Time32Array.Builder:
                data = builder.Cast<Time32Array.Builder>().Build()!;
                break;
            case Time64Array.Builder:
                data = builder.Cast<Time64Array.Builder>().Build()!;
                break;
            case ListArray.Builder:
                data = builder.Cast<ListArray.Builder>().Build()!;
                break;
            case Decimal128Array.Builder:
                // These two decimal branches omit the null-forgiving operator. That changes only
                // compile-time nullable analysis, not what the branch does at run time.
                data = builder.Cast<Decimal128Array.Builder>().Build();
                break;
            case Decimal256Array.Builder:
                data = builder.Cast<Decimal256Array.Builder>().Build();
                break;
            // Any builder type not listed, including one the library adds later, throws
            // NotImplementedException.
            default:
                throw new NotImplementedException();
        }

        // The result keeps only the IArrowArray static type. Callers that need Int32Array or
        // another concrete array must cast it themselves, to the type matching the builder they
        // passed.
        return data;
    }

    /// <summary>
    /// <see cref="ArrowTypeId"/> 拡張メソッド : 値を適切な <see cref="IArrowType"/> 値に変換します。
    /// </summary>
    /// <param name="ty">変換する型情報。</param>
    /// <returns>変換された型情報。</returns>
    public static IArrowType ToArrowType(this ArrowTypeId ty)
    {
        // A type ID maps to a type with default parameters. List, Decimal128 and Decimal256 need
        // extra parameters, so they are not mapped and throw NotImplementedException.
        return ty switch
        {
            ArrowTypeId.Boolean => BooleanType.Default,
            ArrowTypeId.Int8 => Int8Type.Default,
            ArrowTypeId.Int16 => Int16Type.Default,
            ArrowTypeId.Int32 => Int32Type.Default,
            ArrowTypeId.Int64 => Int64Type.Default,
            ArrowTypeId.UInt8 => UInt8Type.Default,
            ArrowTypeId.UInt16 => UInt16Type.Default,
            ArrowTypeId.UInt32 => UInt32Type.Default,
            ArrowTypeId.UInt64 => UInt64Type.Default,
            ArrowTypeId.Float => FloatType.Default,
            ArrowTypeId.Double => DoubleType.Default,
            ArrowTypeId.String => StringType.Default,
            ArrowTypeId.Binary => BinaryType.Default,
            ArrowTypeId.Timestamp => new TimestampType(TimeUnit.Millisecond, TimeZoneInfo.Utc),
            ArrowTypeId.Date32 => Date32Type.Default,
            ArrowTypeId.Date64 => Date64Type.Default,
            ArrowTypeId.Time32 => Time32Type.Default,
            ArrowTypeId.Time64 => Time64Type.Default,
            _ => throw new NotImplementedException()
        };
    }

    /// <summary>
    /// <see cref="IArrowArrayBuilder"/> 拡張メソッド : 構築モデルが扱う型 ID を取得する。
    /// </summary>
    /// <param name="builder">対象の構築モデル。</param>
    public static ArrowTypeId ToArrowType(this IArrowArrayBuilder builder)
    {
        // This check is needed because the switch below ends in a discard pattern, which also
        // matches null. Without it, a null builder would throw NotImplementedException rather than
        // ArgumentNullException.
        if (builder is null) throw new ArgumentNullException(nameof(builder));
        // Unlike the ToArrowType overload for ArrowTypeId, this one also covers List and the
        // decimal builders. Mapping such an ID back to a type throws NotImplementedException.
        return builder switch
        {
            Int8Array.Builder => ArrowTypeId.Int8,
            Int16Array.Builder => ArrowTypeId.Int16,
            Int32Array.Builder => ArrowTypeId.Int32,
            Int64Array.Builder => ArrowTypeId.Int64,
            UInt8Array.Builder => ArrowTypeId.UInt8,
            UInt16Array.Builder => ArrowTypeId.UInt16,
            UInt32Array.Builder => ArrowTypeId.UInt32,
            UInt64Array.Builder => ArrowTypeId.UInt64,
            FloatArray.Builder => ArrowTypeId.Float,
            DoubleArray.Builder => ArrowTypeId.Double,
            StringArray.Builder => ArrowTypeId.String,
            BinaryArray.Builder => ArrowTypeId.Binary,
            BooleanArray.Builder => ArrowTypeId.Boolean,
            TimestampArray.Builder => ArrowTypeId.Timestamp,
            Date32Array.Builder => ArrowTypeId.Date32,
            Date64Array.Builder => ArrowTypeId.Date64,
            Time32Array.Builder => ArrowTypeId.Time32,
            Time64Array.Builder => ArrowTypeId.Time64,
            ListArray.Builder => ArrowTypeId.List,
            Decimal128Array.Builder => ArrowTypeId.Decimal128,
            Decimal256Array.Builder => ArrowTypeId.Decimal256,
            _ => throw new NotImplementedException()
        };
    }
}
