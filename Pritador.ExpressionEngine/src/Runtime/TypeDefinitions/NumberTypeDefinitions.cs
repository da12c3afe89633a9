/*
 * Adds bit access to number values: getBit reads one bit, and setBit returns a new number with one
 * bit set or cleared. Both convert the receiver to ulong and use GetBitValue to pop and check the
 * bit position.
 */
using Pritador.ExpressionEngine.Runtime.Values;

namespace Pritador.ExpressionEngine.Runtime.TypeDefinitions;

public class NumberTypeDefinitions
{
    public static readonly Lazy<ObjectDefinition> TypeDefinition = new(GetDefinition);

    private static ObjectDefinition GetDefinition() =>
            new ObjectDefinition.Builder()
                .Method(b => b.Name("getBit")
                    .Parameter("bit", KnownTypeId.Number)
                    .Invoke(GetBit))
                .Method(b => b
                    .Name("setBit")
                    .Parameter("bit", KnownTypeId.Number)
                    .Parameter("setValue", KnownTypeId.Number)
                    .Invoke(SetBit))
                .Build();

    /// <summary>
    /// Pops the bit position, rejects negative values and reduces the rest modulo 64, so bit 65
    /// addresses bit 1. The error names parameter 0, which is "bit" in both methods.
    /// </summary>
    private static byte GetBitValue(ExpressionRuntimeContext ctx)
    {
        var bit = (long)ctx.Pop<NumberValue>().Value;

        if (bit < 0)
        {
            throw new ExpressionRuntimeException($"Function {ctx.Method.Name}, parameter '{ctx.Method.Parameters[0].Name}':{0} expects a non negative value, but received {bit}");
        }

        return (byte)(bit % 64); // Limit to 64 bits
    }

    private static Value GetBit(ExpressionRuntimeContext ctx, Value value)
    {
        var number = (ulong)value.Expect<NumberValue>().Value;

        var bit = GetBitValue(ctx);
        var bitValue = 1UL << bit;

        // Masking and then shifting leaves 0 or 1. For 10 (binary 1010), bit 1 gives (10 & 2) >> 1
        // = 1, and bit 2 gives 0.
        return new NumberValue(((number & bitValue) >> bit));
    }

    private static Value SetBit(ExpressionRuntimeContext ctx, Value value)
    {
        var number = (ulong)value.Expect<NumberValue>().Value;
        // setValue is the last parameter, so it is on top of the stack and must be popped before
        // GetBitValue pops the bit position.
        var setValue = ctx.Pop<NumberValue>().Value;

        var bit = GetBitValue(ctx);
        var bitValue = 1UL << bit;

        // Zero clears the bit and any other value sets it. With 10, setBit(1, 0) gives 8 and
        // setBit(0, 5) gives 11.
        if(setValue == 0)
        {
            return new NumberValue(number & ~bitValue);
        }
        
        return new NumberValue(number | bitValue);
    }
}
