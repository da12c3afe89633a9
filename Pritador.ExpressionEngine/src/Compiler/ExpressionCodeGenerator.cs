/*
 * Builds an ExpressionUnit by appending bytecode instructions through chained calls. Each call
 * returns the same generator, so instructions are stored in the order the calls are made. Numeric
 * operands go directly into the instruction. Strings (data addresses, function names, literals)
 * are interned into a literal pool and referenced by their index. Generate then passes the pool
 * and the instruction list to a new ExpressionUnit.
 */
namespace Pritador.ExpressionEngine.Compiler;

using System;
using System.Collections.Generic;
using Pritador.ExpressionEngine.Runtime;
using Pritador.ExpressionEngine.Runtime.Values;

public class ExpressionCodeGenerator
{
    /// <summary>
    /// Instructions in emission order. Because this property is named Bytecode, the opcode enum has
    /// to be written as Runtime.Bytecode throughout the class.
    /// </summary>
    private List<BytecodeInstruction> Bytecode { get; }
    private List<string> StringLiterals { get; }

    public ExpressionCodeGenerator()
    {
        this.Bytecode = new();
        this.StringLiterals = new();
    }

    public ExpressionCodeGenerator LoadData(long address)
    {
        this.Bytecode.Add(new(Runtime.Bytecode.LoadData, address));
        return this;
    }

    public ExpressionCodeGenerator LoadData(string address)
    {
        this.Bytecode.Add(new(Runtime.Bytecode.LoadData, this.StringIndex(address)));
        return this;
    }

    public ExpressionCodeGenerator LoadMetadata()
    {
        this.Bytecode.Add(new (Runtime.Bytecode.LoadData));
        return this;
    }

    public ExpressionCodeGenerator Nop()
    {
        this.Bytecode.Add(new(Runtime.Bytecode.Nop));
        return this;
    }

    public ExpressionCodeGenerator Load(long value)
    {
        this.Bytecode.Add(new(Runtime.Bytecode.LoadInt64, value));
        return this;
    }

    public ExpressionCodeGenerator Load(double value)
    {
        // The double is carried as its raw IEEE 754 bit pattern in the long operand, so 1.0
        // becomes 0x3FF0000000000000 and one long operand slot serves both Load overloads.
        this.Bytecode.Add(new(Runtime.Bytecode.LoadDouble, BitConverter.DoubleToInt64Bits(value)));
        return this;
    }

    public ExpressionCodeGenerator Call(string functionName)
    {
        this.Bytecode.Add(new(Runtime.Bytecode.Call, this.StringIndex(functionName)));
        return this;
    }

    public ExpressionCodeGenerator Add()
    {
        this.Bytecode.Add(new(Runtime.Bytecode.Add));
        return this;
    }

    public ExpressionCodeGenerator Sub()
    {
        this.Bytecode.Add(new(Runtime.Bytecode.Sub));
        return this;
    }

    public ExpressionCodeGenerator Mul()
    {
        this.Bytecode.Add(new(Runtime.Bytecode.Mul));
        return this;
    }

    public ExpressionCodeGenerator Div()
    {
        this.Bytecode.Add(new(Runtime.Bytecode.Div));
        return this;
    }

    public ExpressionCodeGenerator LoadString(string value)
    {
        return this.LoadString(this.StringIndex(value));
    }

    /// <summary>
    /// Unlike the string overload, this one neither registers nor checks the index, so the caller
    /// must pass a position that already exists in the literal pool.
    /// </summary>
    public ExpressionCodeGenerator LoadString(int address)
    {
        this.Bytecode.Add(new(Runtime.Bytecode.LoadString, address));
        return this;
    }

    public ExpressionCodeGenerator Mod()
    {
        this.Bytecode.Add(new(Runtime.Bytecode.Mod));
        return this;
    }

    public ExpressionCodeGenerator Pow()
    {
        this.Bytecode.Add(new(Runtime.Bytecode.Pow));
        return this;
    }

    public ExpressionCodeGenerator Negate()
    {
        this.Bytecode.Add(new(Runtime.Bytecode.Negate));
        return this;
    }

    /// <summary>
    /// Both the literal pool and the instruction list go to the unit, so string indexes in operands
    /// refer to positions in that pool.
    /// </summary>
    public ExpressionUnit Generate()
    {
        return new ExpressionUnit(this.StringLiterals, this.Bytecode);
    }

    /// <summary>
    /// Interns a string: a new value is appended and gets the next index, and a repeated value gets
    /// its first index, so "a", "b", "a" yield 0, 1, 0. Contains and IndexOf both scan the list, so
    /// each lookup is linear in the pool size.
    /// </summary>
    private int StringIndex(string value)
    {
        if (!this.StringLiterals.Contains(value))
        {
            this.StringLiterals.Add(value);
            return this.StringLiterals.Count - 1;
        }
        return this.StringLiterals.IndexOf(value);
    }
}
