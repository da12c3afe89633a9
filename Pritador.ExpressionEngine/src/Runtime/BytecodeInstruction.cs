/*
 * A fixed-size bytecode instruction: one opcode plus two 64-bit operands, which the virtual
 * machine reads by instruction pointer. A double operand is stored as its raw bit pattern in
 * Operand1, so the reader must convert it back with BitConverter.Int64BitsToDouble.
 */
using System;

namespace Pritador.ExpressionEngine.Runtime;

public readonly struct BytecodeInstruction : IEquatable<BytecodeInstruction>
{
    public Bytecode Opcode { get; }
    public long Operand1 { get; }
    public long Operand2 { get; }

    public BytecodeInstruction(Bytecode op)
    {
        Opcode = op;
        Operand1 = 0;
        Operand2 = 0;
    }

    public BytecodeInstruction(Bytecode op, long op1)
    {
        Opcode = op;
        Operand1 = op1;
        Operand2 = 0;
    }

    public BytecodeInstruction(Bytecode op, long op1, long op2)
    {
        Opcode = op;
        Operand1 = op1;
        Operand2 = op2;
    }

    public BytecodeInstruction(Bytecode op, double op1)
    {
        Opcode = op;
        // The double's IEEE bits are copied unchanged, e.g. 1.0 is stored as its bit pattern, not
        // as the integer 1.
        Operand1 = BitConverter.DoubleToInt64Bits(op1);
        Operand2 = 0;
    }

    /// <summary>
    /// Equality compares raw bits, so doubles held in operands compare bitwise: 0.0 and -0.0
    /// differ, while identical NaN bit patterns are equal.
    /// </summary>
    public bool Equals(BytecodeInstruction other)
    {
        return Opcode == other.Opcode && Operand1 == other.Operand1 && Operand2 == other.Operand2;
    }
}
