/*
 * Checks whether every value in an Arrow array satisfies one comparison against a constant
 * supplied as text. The caller hands the array to the matching Visit overload. Each overload gives
 * EvaluateArray a type-specific parser, element reader and comparer. EvaluateArray parses the
 * constant, walks the elements and stores the combined outcome in Result. Signed integers widen to
 * long, unsigned integers to ulong and float to double, so one evaluator serves each numeric
 * family. Strings and booleans allow only equality and inequality. Result is overwritten by every
 * visit, so read it right after the Visit call.
 */
using System;
using Pritador.Fusion.Infrastructure.Pipeline;
using Apache.Arrow;
using Pritador.Arrow;

namespace Pritador.Fusion.Pipeline.Standard.Visitors;

public class ConditionVisitor : 
    IArrowArrayVisitor<Int8Array>,
    IArrowArrayVisitor<Int16Array>,
    IArrowArrayVisitor<Int32Array>,
    IArrowArrayVisitor<Int64Array>,
    IArrowArrayVisitor<UInt8Array>,
    IArrowArrayVisitor<UInt16Array>,
    IArrowArrayVisitor<UInt32Array>,
    IArrowArrayVisitor<UInt64Array>,   
    IArrowArrayVisitor<FloatArray>,
    IArrowArrayVisitor<DoubleArray>,
    IArrowArrayVisitor<StringArray>,
    IArrowArrayVisitor<BooleanArray>
{
    /// <summary>
    /// Delegate function for parsing a value, returns a parsed value
    /// that can be used for operations or comparisons.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    private delegate bool Parser<T>(string input, out T value);

    /// <summary>
    /// The array element is always the left operand and the parsed constant the right one.
    /// </summary>
    private readonly ValueOperator _op;

    /// <summary>
    /// The constant is kept as raw text and parsed again on each Visit, so one instance can check
    /// arrays of different types.
    /// </summary>
    private readonly string _value;

    public ConditionVisitor(ValueOperator op, string value)
    {
        _op = op;
        _value = value;
    }

    /// <summary>
    /// True when all elements met the condition, and also true for an empty array because the loop
    /// never runs. It is set to false before a parse failure is thrown.
    /// </summary>
    public bool Result { get; private set; }

    /// <summary>
    /// Serves sbyte through long by implicit widening. An operator outside the six comparisons
    /// throws InvalidOperationException, which EvaluateArray turns into a PipelineException.
    /// </summary>
    private bool EvaluateInt64(long lhs, long rhs)
    {
        return _op switch
        {
            ValueOperator.GreaterThan                                                        => lhs > rhs,
            ValueOperator.GreaterThanOrEqualTo                                        => lhs >= rhs, 
            ValueOperator.LessThan                                                           => lhs < rhs,
            ValueOperator.LessThanOrEqualTo                                           => lhs <= rhs,
            ValueOperator.EqualTo                                                             => lhs == rhs,
            ValueOperator.NotEqualTo                                                       => lhs != rhs,
            _                                                                                           => throw new InvalidOperationException()
        };
    }

    /// <summary>
    /// The unsigned counterpart of EvaluateInt64, serving byte through ulong.
    /// </summary>
    private bool EvaluateUInt64(ulong lhs, ulong rhs)
    {
        return _op switch
        {
            ValueOperator.GreaterThan                                                        => lhs > rhs,
            ValueOperator.GreaterThanOrEqualTo                                        => lhs >= rhs, 
            ValueOperator.LessThan                                                           => lhs < rhs,
            ValueOperator.LessThanOrEqualTo                                           => lhs <= rhs,
            ValueOperator.EqualTo                                                             => lhs == rhs,
            ValueOperator.NotEqualTo                                                       => lhs != rhs,
            _                                                                                           => throw new InvalidOperationException()
        };
    }

    /// <summary>
    /// Equality goes through AboutEqual, but strict greater and less stay exact. So 1.0000005
    /// against 1.0 is both EqualTo and GreaterThan, and NotEqualTo is false.
    /// </summary>
    private bool EvaluateDouble(double lhs, double rhs)
    {
        return _op switch
        {
            ValueOperator.GreaterThan                                                        => lhs > rhs,                        
            ValueOperator.GreaterThanOrEqualTo                                        => AboutEqual(lhs, rhs) || lhs > rhs,
            ValueOperator.LessThan                                                           => lhs < rhs,                        
            ValueOperator.LessThanOrEqualTo                                           => AboutEqual(lhs, rhs) || lhs < rhs,
            ValueOperator.EqualTo                                                             => AboutEqual(lhs, rhs),
            ValueOperator.NotEqualTo                                                       => !AboutEqual(lhs, rhs),
            _                                                                                           => throw new InvalidOperationException()
        };
    }

    /// <summary>
    /// Uses ordinal, case-sensitive string equality. Ordering operators throw
    /// InvalidOperationException.
    /// </summary>
    private bool EvaluateString(string lhs, string rhs)
    {
        return _op switch
        {
            ValueOperator.EqualTo                                                             => lhs == rhs,
            ValueOperator.NotEqualTo                                                       => lhs != rhs,
            _                                                                                           => throw new InvalidOperationException()
        };
    }

    private bool EvaluateBoolean(bool lhs, bool rhs)
    {
        return _op switch
        {
            ValueOperator.EqualTo                                                             => lhs == rhs,
            ValueOperator.NotEqualTo                                                       => lhs != rhs,
            _                                                                                           => throw new InvalidOperationException()
        };
    }

    /// <summary>
    /// The gap may be at most one millionth of the larger magnitude. For 1000 and 1000.0009 the
    /// bound is about 0.001, so they count as equal. Near zero the bound shrinks to nothing, so 0
    /// equals only exact 0. NaN never equals anything.
    /// </summary>
    private static bool AboutEqual(double x, double y)
    {
        const double epsilon             = 1e-06; // 6 digits accuracy

        var epsilon_rel         = Math.Max(Math.Abs(x * epsilon), Math.Abs(y * epsilon));


        return Math.Abs(x - y) <= epsilon_rel;
    }

    public void Visit(BooleanArray array)
    {
        // Null slots read as false through GetValueOrDefault. bool.TryParse accepts "true" and
        // "false" in any letter case.
        EvaluateArray<BooleanArray, bool>(
            array                                        : array, 
            parser                                    : bool.TryParse, 
            valueFn                                    : (arr, idx) => arr.GetValue(idx).GetValueOrDefault(), 
            evaluateFn                                : (lhs, rhs) => EvaluateBoolean(lhs, rhs)
        );                        
    }

    public void Visit(Int8Array array)
    {   
        // Values[idx] reads the raw buffer slot, so null entries are not skipped; their stored
        // value is compared. A constant outside the sbyte range, such as "200", fails to parse.
        EvaluateArray<Int8Array, sbyte>(
            array                                   : array, 
            parser                                   : sbyte.TryParse, 
            valueFn                             : (arr, idx) => arr.Values[idx], 
            evaluateFn                        : (lhs, rhs) => EvaluateInt64(lhs, rhs)
        );
    }

    public void Visit(Int16Array array)
    {   
        EvaluateArray<Int16Array, Int16>(
            array                                   : array, 
            parser                                   : Int16.TryParse, 
            valueFn                             : (arr, idx) => arr.Values[idx], 
            evaluateFn                        : (lhs, rhs) => EvaluateInt64(lhs, rhs)
        );    
        
    }

    public void Visit(Int32Array array)
    {   
        EvaluateArray<Int32Array, Int32>(
            array                                   : array, 
            parser                                   : Int32.TryParse, 
            valueFn                             : (arr, idx) => arr.Values[idx], 
            evaluateFn                        : (lhs, rhs) => EvaluateInt64(lhs, rhs)
        );   
    }

    /// <summary>
    /// The element type already matches the evaluator's parameters, so the method group is passed
    /// directly.
    /// </summary>
    public void Visit(Int64Array array)
    {
        EvaluateArray<Int64Array, Int64>(
            array                                   : array, 
            parser                                   : Int64.TryParse, 
            valueFn                             : (arr, idx) => arr.Values[idx], 
            evaluateFn                        : EvaluateInt64
        );
    }

    public void Visit(UInt8Array array)
    {   
        EvaluateArray<UInt8Array, byte>(
            array                                   : array, 
            parser                                   : byte.TryParse, 
            valueFn                             : (arr, idx) => arr.Values[idx], 
            evaluateFn                        : (lhs, rhs) => EvaluateUInt64(lhs, rhs)
        );
    }

    public void Visit(UInt16Array array)
    {   
        EvaluateArray<UInt16Array, UInt16>(
            array                                   : array, 
            parser                                   : UInt16.TryParse, 
            valueFn                             : (arr, idx) => arr.Values[idx], 
            evaluateFn                        : (lhs, rhs) => EvaluateUInt64(lhs, rhs)
        );         
    }

    public void Visit(UInt32Array array)
    {   
        EvaluateArray<UInt32Array, UInt32>(
            array                                   : array, 
            parser                                   : UInt32.TryParse, 
            valueFn                             : (arr, idx) => arr.Values[idx], 
            evaluateFn                        : (lhs, rhs) => EvaluateUInt64(lhs, rhs)
        );         
    }

    public void Visit(UInt64Array array)
    {
        EvaluateArray<UInt64Array, UInt64>(
            array                                   : array, 
            parser                                   : UInt64.TryParse, 
            valueFn                             : (arr, idx) => arr.Values[idx], 
            evaluateFn                        : EvaluateUInt64
        );         
    }

    /// <summary>
    /// Elements and constant are both single precision and are widened to double only for the
    /// comparison. The constant is parsed with the current culture, so the decimal separator
    /// depends on it.
    /// </summary>
    public void Visit(FloatArray array)
    {   
        EvaluateArray<FloatArray, float>(
            array                                   : array, 
            parser                                   : float.TryParse, 
            valueFn                             : (arr, idx) => arr.Values[idx], 
            evaluateFn                        : (lhs, rhs) => EvaluateDouble(lhs, rhs)
        );         
    }

    public void Visit(DoubleArray array)
    {   
        EvaluateArray<DoubleArray, double>(
            array                                   : array, 
            parser                                   : double.TryParse, 
            valueFn                             : (arr, idx) => arr.Values[idx], 
            evaluateFn                        : EvaluateDouble
        );         
    }

    public void Visit(StringArray array)
    {   
        // TryParseString never fails, so any constant text is accepted. Elements are read through
        // GetStringSafe.
        EvaluateArray<StringArray, string>(
            array                                   : array, 
            parser                                   : TryParseString, 
            valueFn                             : (arr, idx) => arr.GetStringSafe(idx), 
            evaluateFn                        : EvaluateString
        );     
    }

    /// <summary>
    /// An identity parser that always succeeds, giving strings the same Parser shape as the numeric
    /// types.
    /// </summary>
    private static bool TryParseString(string input, out string output)
    {
        output                 = input;
        
        return                 true;
    }

    /// <summary>
    /// A fallback for array types without a dedicated overload. Its NotImplementedException is
    /// raised outside EvaluateArray, so it reaches the caller unconverted.
    /// </summary>
    public void Visit(IArrowArray array)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// The constant is parsed before any element is read, so a bad constant fails even on an empty
    /// array. Each comparison is ANDed into Result, and the loop stops at the first false. For
    /// example, GreaterThan "5" over [7, 3, 9] ends at 3 without reading 9.
    /// </summary>
    private void EvaluateArray<TArray,T>(TArray array, Parser<T> parser, Func<TArray,int,T> valueFn, Func<T, T, bool> evaluateFn) where TArray : IArrowArray
    {
        Result                                         = true;

        if (!parser(_value, out var val))
        {
            Result                                    = false;

            // This throw sits outside the try below, so it reaches the caller as is.
            throw new PipelineException($"Failed to parse value:<{_value}> as type:<{array.GetReadableArrayType()}>");
        }

        try
        {
            for(var idx = 0; idx < array.Length; idx ++)
            {
                var value                        = valueFn(array, idx);

                Result                            &= evaluateFn(value, val);

                if (!Result)
                {
                    break;
                }
            }
        }
        catch (NotImplementedException)
        {
            throw new PipelineException($"Operation <{_op}> is not supported for the specified column data");
        }
        catch (InvalidOperationException)
        {
            // Raised by an evaluator's default arm, for example LessThan on a string or boolean
            // column.
            throw new PipelineException($"Invalid operation. Cannot compare value of type <{array.GetReadableArrayType()}> using <{_op}>");
        }
    }
}
