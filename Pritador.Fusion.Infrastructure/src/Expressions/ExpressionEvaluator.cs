/*
 * Compiles an expression string once and lets it be run many times against one environment. Create
 * builds a type environment registering array, record batch, string and number types, wraps it in
 * a second environment used at run time, compiles the text and pairs the result with a virtual
 * machine. Each Evaluate or EvaluateAsync call resets that one virtual machine to the compiled
 * unit before running it, so every run starts from the unit's beginning.
 */
using Pritador.ExpressionEngine.Compiler;
using Pritador.ExpressionEngine.Runtime;
using Pritador.ExpressionEngine.Runtime.TypeDefinitions;

namespace Pritador.Fusion.Infrastructure.Expressions;

public class ExpressionEvaluator
{
    /// <summary>
    /// The run-time environment the virtual machine executes against, exposed to callers.
    /// </summary>
    public ExpressionEnvironment Environment { get; }

    private ExpressionUnit Unit { get; set; }
    private ExpressionVirtualMachine VirtualMachine { get; set; }

    private ExpressionEvaluator(ExpressionUnit unit, ExpressionEnvironment env)
    {
        Unit = unit;
        Environment = env;
        VirtualMachine = new ExpressionVirtualMachine(env);
    }

    public Value Evaluate()
    {
        VirtualMachine.Reset(Unit);
        return VirtualMachine.Execute();
    }

    public ValueTask<Value> EvaluateAsync(CancellationToken cancellationToken)
    {
        VirtualMachine.Reset(Unit);
        return VirtualMachine.ExecuteAsync(cancellationToken);
    }

    public static ExpressionEvaluator Create(string expression, ExpressionCompilerOptions? options = null)
    {
        // The type environment has no parent; the run-time environment below takes it as its
        // parent.
        var typeEnv = new ExpressionEnvironment(null);
        typeEnv.RegisterType(ArrayValue.TypeId, ArrayTypeDefinitions.TypeDefinition.Value);
        typeEnv.RegisterType(RecordBatchValue.TypeId, RecordBatchTypeDefinitions.TypeDefinition.Value);
        typeEnv.RegisterType(StringValue.TypeId, StringTypeDefinitions.TypeDefinition.Value);
        typeEnv.RegisterType(NumberValue.TypeId, NumberTypeDefinitions.TypeDefinition.Value);

        var env = new ExpressionEnvironment(typeEnv);

        // With no options given, compilation runs with optimization switched on.
        options ??= new ExpressionCompilerOptions { Optimize = true };

        var compiler = new ExpressionCompiler(options);
        var unit = compiler.Compile(expression);
        var ee = new ExpressionEvaluator(unit, env);

        return ee;
    }
}
