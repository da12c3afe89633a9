/*
 * Compiles each {{...}} placeholder of a template once, then on every apply runs the compiled
 * units in template order and rebuilds the text. Literal text between placeholders is copied
 * unchanged. Each placeholder is replaced either by its encoded value or by a parameter name
 * generated by the resolver, and its value is collected in the result. One virtual machine is
 * shared by all placeholders, and Reset loads each unit before it runs, so placeholders are
 * evaluated strictly one after another.
 */
using Pritador.ExpressionEngine.Compiler;
using Pritador.ExpressionEngine.Runtime;
using System.Text.RegularExpressions;
using System.Text;

namespace Pritador.ExpressionEngine;

public partial class ExpressionTemplate
{
    /// <summary>
    /// Group 1 is an optional @ or # mode marker and group 2 the expression text up to the first
    /// closing braces (lazy match), with leading whitespace skipped and trailing whitespace kept;
    /// for example {{@ a.b}} gives mode @ and expression a.b. Since the dot does not match a
    /// newline, a placeholder cannot span lines.
    /// </summary>
    [GeneratedRegex(@"{{([@#])?\s*(.*?)}}")]
    private static partial Regex ParamRegex();

    private ExpressionVirtualMachine VirtualMachine { get; }
    private string Template { get; }
    private ExpressionParameter[] Parameters { get; }
    private IExpressionParameterResolver ParameterResolver { get; }
    private Func<Value, string> Encoder { get; set; }

    private static string DefaultValueEncoder(Value value)
    {
        return value.ToString();
    }

    private ExpressionTemplate(
        string template,
        IEnumerable<ExpressionParameter> parameters,
        ExpressionEnvironment environment,
        IExpressionParameterResolver parameterResolver,
        Func<Value, string> encoder = null)
    {
        // Parameters arrive in match order, left to right and non-overlapping, which ApplyAsync
        // relies on to copy the gaps between them.
        Parameters = parameters.ToArray();
        ParameterResolver = parameterResolver;
        Template = template;
        VirtualMachine = new ExpressionVirtualMachine(environment);
        Encoder = encoder ?? DefaultValueEncoder;
    }

    private ValueTask<Value> EvaluateAsync(ExpressionParameter parameter, CancellationToken cancellationToken)
    {
        VirtualMachine.Reset(parameter.Unit);
        return VirtualMachine.ExecuteAsync(cancellationToken);
    }

    public async ValueTask<ExpressionTemplateResult> ApplyAsync(CancellationToken cancellationToken = default)
    {
        var expressions = new List<ExpressionTemplateResult.Expression>();

        // A template with no placeholders is returned unchanged, and the result turns the null
        // into an empty expression list.
        if (Parameters.Length == 0)
            return new ExpressionTemplateResult(Template, null);

        var builder = new StringBuilder();
        var paramIndex = 0;

        for (var i = 0; i < Parameters.Length; i++)
        {
            var previous = i - 1 < 0 ? null : Parameters[i - 1];
            var current = Parameters[i];
            // The gap starts where the previous match ended, or at 0. For example, with 'a {{x}} b
            // {{y}}' the first placeholder starts at 2, so 'a ' is copied; the second copy runs
            // from 7 for 3 characters, giving ' b '.
            var valueStart = previous == null ? 0 : previous.StartIndex + previous.Length;
            builder.Append(Template, valueStart, current.StartIndex - valueStart);
            // Without a resolver every placeholder is handled as Text whatever its marker, because
            // the parameter branch needs the resolver for keys and names.
            var parameterMode = ParameterResolver == null ? ExpressionParameterMode.Text : current.Mode;
            var value = await EvaluateAsync(current, cancellationToken);

            switch (parameterMode)
            {
                // Text mode writes the encoded value into the output and records the value without
                // a key, so its IsParameter is false.
                case ExpressionParameterMode.Text:
                    var evalExpression = new ExpressionTemplateResult.Expression(value);
                    var evalValueText = Encoder(evalExpression.Value);

                    builder.Append(evalValueText); 
                    expressions.Add(evalExpression);
                    break;

                // Placeholders with no marker land here too, so when a resolver is set they become
                // parameters just like @ ones.
                case ExpressionParameterMode.Default:
                case ExpressionParameterMode.Parameter:
                    
                    // paramIndex counts only placeholders handled as parameters: with {{#a}}
                    // {{@b}} {{c}}, the resolver is asked for indexes 0 and 1.
                    var expressionValueKey = ParameterResolver.GetParameterKey(paramIndex);
                    var generatedValueKey = ParameterResolver.GetParameterName(paramIndex);
                    var parameterExpression = new ExpressionTemplateResult.Expression(value, expressionValueKey);

                    builder.Append(generatedValueKey);
                    expressions.Add(parameterExpression);
                    paramIndex++;
                    break;

                default:
                    break;
            }
        }

        // Trailing text after the last placeholder is appended only if any remains.
        var lastParameter = Parameters.Last();
        var endIndex = lastParameter.StartIndex + lastParameter.Length;

        if (endIndex < Template.Length)
            builder.Append(Template, endIndex, Template.Length - endIndex);

        return new ExpressionTemplateResult(builder.ToString(), expressions);
    }

    public static ExpressionTemplate Create(string template, ExpressionEnvironment env, 
        ExpressionTemplateEvalOptions evalOptions)
    {
        // A null options object falls back to the shared Default, which enables optimization and
        // sets no resolver or encoder.
        var options = evalOptions ?? ExpressionTemplateEvalOptions.Default;
        var parameters = new List<ExpressionParameter>();
        var compiler = new ExpressionCompiler(new ExpressionCompilerOptions() { Optimize = options.Optimize });

        foreach (Match match in ParamRegex().Matches(template))
        {
            var parameterMode = match.Groups[1].Value switch
            {
                "@" => ExpressionParameterMode.Parameter,
                "#" => ExpressionParameterMode.Text,
                _ => ExpressionParameterMode.Default
            };

            var expression = match.Groups[2].Value;
            ExpressionUnit unit;
            // A FormatException from the compiler is rethrown as ExpressionException naming the
            // expression text, and other exceptions pass through unchanged; the first bad
            // placeholder stops creation.
            try { unit = compiler.Compile(expression); }
            catch (FormatException ex) { throw new ExpressionException($"Invalid expression <{expression}>: {ex.Message}", ex); }
            var param = new ExpressionParameter(parameterMode, match, unit);

            parameters.Add(param);
        }

        return new ExpressionTemplate(template, 
            parameters, env, options.ParameterResolver, options.ValueEncoder);
    }
}
