/*
 * Gives a native method, during one Call, access to the VM stack for its arguments and its result.
 * Arguments are popped in reverse: the index starts at the last declared parameter and drops with
 * each Pop, so the first Pop<T> checks the last parameter, which was pushed last. Type mismatches
 * and an empty stack are rethrown as ExpressionParameterException naming the parameter.
 */
using Pritador.ExpressionEngine.Runtime.Values;
using System;
using System.Linq;

namespace Pritador.ExpressionEngine.Runtime;

public class ExpressionRuntimeContext
{
    protected ExpressionVirtualMachine VirtualMachine { get; }
    public MethodDefinition Method { get; }
    /// <summary>
    /// The index of the parameter that the next Pop is checked against.
    /// </summary>
    int ParameterIndex { get; set; }

    public Parameter LastParameter { get; private set; }

    public ExpressionRuntimeContext(ExpressionVirtualMachine vm, MethodDefinition methodDefinition)
    {
        VirtualMachine = vm;
        Method = methodDefinition;
        // For a two-parameter method this starts at 1, so the first pop is matched to parameter
        // index 1.
        ParameterIndex = Method.Parameters.Length - 1;
    }

    public ObjectDefinition FindTypeDefinition(KnownTypeId typeId)
    {
        return VirtualMachine.Environment.FindTypeById(typeId);
    }

    public T Pop<T>() where T : Value
    {
        var pIndex = ParameterIndex;

        // Read before popping, because Pop decrements ParameterIndex.
        var p = Method.Parameters[pIndex];

        try
        {
            var r = Pop();
            var typeId = r.GetTypeId();
            // The runtime type id must match the declared one exactly, with no conversions.
            if (p.ValueType != typeId)
                throw new ExpressionInvalidTypeException(p.ValueType, typeId);

            return r.Expect<T>();
        }
        catch (ExpressionInvalidTypeException ex)
        {
            throw new ExpressionParameterException(
                Method.Name,
                p.Name,
                pIndex,
                $"Function <{Method.Name}> expects parameter <{p.Name}>:{pIndex} " +
                $"to be type <{ex.ExpectedType}> but instead got <{ex.ActualType}>",
                ex);
        }
        catch (InvalidOperationException ex)
        {
            throw new ExpressionParameterException(
                Method.Name,
                p.Name,
                pIndex,
                $"Function <{Method.Name}> expects {Method.Parameters.Length} parameter/s " +
                $"[{string.Join(',', Method.Parameters.Select(x => x.Name))}], but got {pIndex}",
                ex);
        }
    }

    public Value Pop()
    {
        try
        {
            return VirtualMachine.Pop();
        }
        finally
        {
            // The index advances in finally, so it moves on even when the pop throws.
            ParameterIndex--;
        }
    }

    public void Return(Value value)
    {
        VirtualMachine.Push(value);
    }
}
