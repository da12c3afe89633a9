/*
 * Builds template evaluators on one global environment, into which the constructor registers the
 * array, record batch, string and number type definitions. Each call creates a fresh environment
 * with that global one as its parent, and hands the same environment both to template compilation
 * and to the returned evaluator.
 */
using Pritador.ExpressionEngine.Evaluators;
using Pritador.ExpressionEngine.Runtime;
using Pritador.ExpressionEngine.Runtime.TypeDefinitions;
using Pritador.ExpressionEngine;

namespace Pritador.ExpressionEngine;
public class DefaultExpressionEvaluatorFactory : IExpressionEvaluatorFactory
{
    public static DefaultExpressionEvaluatorFactory Instance { get; } 
        = new DefaultExpressionEvaluatorFactory();

    internal ExpressionEnvironment GlobalEnvironment { get; }

    public DefaultExpressionEvaluatorFactory()
    {
        // The global environment has no parent and is filled before any evaluator can be created
        // from this instance.
        GlobalEnvironment = new ExpressionEnvironment(null);
        RegisterDefaultRuntime(GlobalEnvironment);
    }

    public IExpressionTemplateEvaluator CreateTemplateEvaluator(string template, ExpressionTemplateEvalOptions options = null)
    {
        // A new environment per template, so templates built by this factory never share this
        // environment object.
        var environment = new ExpressionEnvironment(GlobalEnvironment);

        return new ExpressionTemplateEvaluator(
            ExpressionTemplate.Create(template, environment, options), environment);
    }

    private void RegisterDefaultRuntime(ExpressionEnvironment env)
    {
        env.RegisterType(ArrayValue.TypeId, ArrayTypeDefinitions.TypeDefinition.Value);
        env.RegisterType(RecordBatchValue.TypeId, RecordBatchTypeDefinitions.TypeDefinition.Value);
        env.RegisterType(StringValue.TypeId, StringTypeDefinitions.TypeDefinition.Value);
        env.RegisterType(NumberValue.TypeId, NumberTypeDefinitions.TypeDefinition.Value);
    }
}
