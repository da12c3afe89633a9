/*
 * A stack-based interpreter for a compiled ExpressionUnit. Reset(unit) loads a unit and clears the
 * stack; Execute or ExecuteAsync then runs Cycle until the instruction pointer passes the last
 * instruction, and pops the top of the stack as the result. Each Cycle dispatches one opcode, and
 * string operands index the unit's string constant table. Call pops the receiver, resolves a
 * method by the receiver's runtime type id and name through the environment, and pushes the
 * method's result.
 */
using Pritador.ExpressionEngine.Compiler;
using Pritador.ExpressionEngine.Runtime.Values;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Pritador.ExpressionEngine.Runtime;

public class ExpressionVirtualMachine
{
    ExpressionUnit Unit { get; set; }
    public ExpressionEnvironment Environment { get; }
    int InstructionPointer { get; set; }
    Stack<Value> Memory { get; set; }

    public ExpressionVirtualMachine(ExpressionEnvironment env)
    {
        Environment = env ?? throw new ArgumentNullException(nameof(env));
        // An initial capacity of 64; the stack grows beyond this as needed.
        Memory = new Stack<Value>(64);

        // Unit stays null until Reset(unit) is called.
        Reset();
    }

    BytecodeInstruction CurrentInstruction => Unit.Instructions[InstructionPointer];

    internal Value Pop()
    {
        return Memory.Pop();
    }

    internal void Push(Value value)
    {
        Memory.Push(value);
    }

    public void Reset(ExpressionUnit unit)
    {
        Unit = unit;
        Reset();
    }

    public void Reset()
    {
        Memory.Clear();
        InstructionPointer = 0;
    }

    /// <summary>
    /// Runs synchronously, checking the token between cycles, and returns an already-completed
    /// ValueTask.
    /// </summary>
    public ValueTask<Value> ExecuteAsync(CancellationToken cancellationToken)
    {
        while (!IsHalted)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Cycle();
        }

        cancellationToken.ThrowIfCancellationRequested();

        return new ValueTask<Value>(Pop());
    }

    public Value Execute()
    {
        while (!IsHalted)
        {
            Cycle();
        }

        return Pop();
    }

    /// <summary>
    /// With no unit loaded the machine does not count as halted.
    /// </summary>
    public bool IsHalted => Unit != null && InstructionPointer >= Unit.Instructions.Count;

    public void Cycle()
    {
        if (IsHalted) return;

        var o = CurrentInstruction.Opcode;

        switch (o)
        {
            case Bytecode.LoadInt64: LoadInt64(); break;
            case Bytecode.LoadData: LoadData(Unit.StringConstants[(int)CurrentInstruction.Operand1]); break;
            case Bytecode.LoadDouble: LoadDouble(); break;
            case Bytecode.LoadString: LoadString(Unit.StringConstants[(int)CurrentInstruction.Operand1]); break;
            case Bytecode.Call: Call(); break;
            case Bytecode.Add: Add(); break;
            case Bytecode.Sub: Sub(); break;
            case Bytecode.Mul: Mul(); break;
            case Bytecode.Div: Div(); break;
            case Bytecode.Mod: Mod(); break;
            case Bytecode.Pow: Pow(); break;
            case Bytecode.Negate: Negate(); break;
            // Unrecognised opcodes are skipped without effect.
            default: Nop(); break;
        }

        // Advanced after every opcode. No jump changes the pointer, so execution is strictly
        // linear.
        InstructionPointer++;
    }

    void LoadString(string value)
    {
        Push(new StringValue(value));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void Binary(Func<double, double, double> binaryOp)
    {
        // Right is popped first because it was pushed last. For example, 7 - 2 as push 7, push 2,
        // Sub pops 2 as right and 7 as left and pushes 5.
        var right = Pop().Expect<NumberValue>();
        var left = Pop().Expect<NumberValue>();
        Push(new NumberValue(binaryOp(left.Value, right.Value)));
    }

    void Add()
    {
        Binary((a, b) => a + b);
    }

    void Sub()
    {
        Binary((a, b) => a - b);
    }

    void Mul()
    {
        Binary((a, b) => a * b);
    }

    void Div()
    {
        // This is IEEE double division, so dividing by zero yields infinity or NaN rather than
        // throwing.
        Binary((a, b) => a / b);
    }

    void Mod()
    {
        Binary((a, b) => a % b);
    }

    void Pow()
    {
        Binary((a, b) => Math.Pow(a, b));
    }

    void Call()
    {
        // The operand is narrowed to int to index the string constant table.
        var operand1 = (int)CurrentInstruction.Operand1;
        var name = Unit.StringConstants[operand1];
        // The receiver sits on top of the stack, above its arguments, which the method then pops
        // through the context.
        var self = Pop();
        var selfType = self.GetTypeId();

        var method = Environment.FindMethodByName(selfType, name);

        var context = new ExpressionRuntimeContext(this, method);

        // A null return becomes NullValue, so every Call leaves exactly one value from its result
        // on the stack.
        var result = method.Invoke(context, self) ?? NullValue.Default;
        Push(result);
    }

    void LoadDouble()
    {
        // This reverses the double constructor of BytecodeInstruction, rebuilding the double from
        // its stored bits.
        var result = new NumberValue(BitConverter.Int64BitsToDouble(CurrentInstruction.Operand1));
        Push(result);
    }

    void LoadInt64()
    {
        // The long is converted to double, which is exact only up to 2^53.
        var result = new NumberValue(CurrentInstruction.Operand1);
        Push(result);
    }

    void LoadData(string value)
    {
        var result = Environment.Get(value);
        Push(result);
    }

    void Negate()
    {
        var result = new NumberValue(-Pop().Expect<NumberValue>().Value);
        Push(result);
    }

    void Nop()
    {
    }

    delegate void BytecodeInstructionPtr();
}
