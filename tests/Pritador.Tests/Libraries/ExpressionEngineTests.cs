/*
 * Compiles and runs expressions and text templates against a three-row record batch bound as
 * input. Evaluate builds an environment with the value type definitions registered and a child
 * environment holding the data. It then resets a virtual machine with the compiled program and
 * executes it. The template tests use DefaultExpressionEvaluatorFactory instead. They check text
 * output, query parameters, and where parse and runtime errors surface.
 */
using Apache.Arrow;
using Pritador.ExpressionEngine;
using Pritador.ExpressionEngine.Compiler;
using Pritador.ExpressionEngine.Runtime;
using Pritador.ExpressionEngine.Runtime.TypeDefinitions;

namespace Pritador.Tests.Libraries;

public class ExpressionEngineTests
{
    private static RecordBatch Data() => new RecordBatch.Builder()
        .Append("id", false, c => c.Int32(b => b.AppendRange(new[] { 4, 5, 6 })))
        .Append("price", false, c => c.Double(b => b.AppendRange(new[] { 1.5, 2.5, 3.5 })))
        .Append("name", false, c => c.String(b => b.AppendRange(new[] { " alpha ", "beta", "gamma,delta" })))
        .Build();

    private class AtResolver : IExpressionParameterResolver
    {
        public string GetParameterName(int index) => "@p" + index;
        public string GetParameterKey(int index) => "p" + index;
    }

    private static Value Evaluate(string expression, RecordBatch data)
    {
        // The environment chain the program's evaluators use: registered types, then the bound data.
        var types = new ExpressionEnvironment(null)
            .RegisterType(ArrayValue.TypeId, ArrayTypeDefinitions.TypeDefinition.Value)
            .RegisterType(RecordBatchValue.TypeId, RecordBatchTypeDefinitions.TypeDefinition.Value)
            .RegisterType(StringValue.TypeId, StringTypeDefinitions.TypeDefinition.Value)
            .RegisterType(NumberValue.TypeId, NumberTypeDefinitions.TypeDefinition.Value);
        // The data environment is created over the type environment and holds the batch as input.
        var env = new ExpressionEnvironment(types).SetInput(data);
        var vm = new ExpressionVirtualMachine(env);
        // Reset loads the compiled program, and Execute then returns its resulting value.
        vm.Reset(new ExpressionCompiler().Compile(expression));
        return vm.Execute();
    }

    /// <summary>
    /// First case: 2.5 * 2 + 4 ** 2 % 7 = 5 + 16 % 7 = 5 + 2 = 7. Second case: -(3 rows + 3
    /// columns) / 4 = -1.5. Third case: input[1] is the price column, whose last value 3.5 minus
    /// the first of slice(1, 1), 2.5, gives 1. Last case: setting bit 0 of 4 gives 5.
    /// </summary>
    [Theory]
    [InlineData("input[\"price\"][1] * 2 + input[\"id\"][0] ** 2 % 7", 7.0)]
    [InlineData("-(input.length + input.columnCount) / 4", -1.5)]
    [InlineData("input[1]:last() - input[\"price\"]:slice(1, 1):first()", 1.0)]
    [InlineData("input[\"name\"][2]:split(\",\")[0].length", 2.0)]
    [InlineData("input[\"id\"][0]:setBit(0, 1)", 5.0)]
    public void Expression_over_record_batch_gives_number(string expression, double expected)
    {
        var value = Assert.IsType<NumberValue>(Evaluate(expression, Data()));
        // Compared to six decimal places.
        Assert.Equal(expected, value.Value, 6);
    }

    [Fact]
    public void Expression_runtime_errors_are_expression_exceptions()
    {
        // An unknown name and an unknown method both fail at evaluation with an
        // ExpressionException.
        Assert.ThrowsAny<ExpressionException>(() => Evaluate("missing + 1", Data()));
        Assert.ThrowsAny<ExpressionException>(() => Evaluate("input:nothing()", Data()));
    }

    [Fact]
    public async Task Template_over_record_batch_writes_text_and_parameters()
    {
        var factory = new DefaultExpressionEvaluatorFactory();

        // Without a parameter resolver, both the plain and the # placeholder are written as text:
        // trim gives "alpha" and price row 2 is 3.5.
        var text = await factory.CreateTemplateEvaluator("Item {{ input[\"name\"][0]:trim() }} costs {{#input[\"price\"][2]}}.")
            .EvaluateWithDataAsync(Data());
        Assert.Equal("Item alpha costs 3.5.", text.Content);

        // With a resolver, the @ placeholder and the plain placeholder become @p0 and @p1 in
        // order, while the # placeholder is still inlined as the row count 3.
        var sql = await factory.CreateTemplateEvaluator("select * from t where id = {{@input[\"id\"][1]}} and name = {{ input[\"name\"][1] }} -- {{#input.length}}",
                new ExpressionTemplateEvalOptions { Optimize = true, ParameterResolver = new AtResolver() })
            .EvaluateWithDataAsync(Data(), CancellationToken.None);
        Assert.Equal("select * from t where id = @p0 and name = @p1 -- 3", sql.Content);
        // p0 holds id row 1 (5) and p1 holds name row 1 ("beta") as values.
        Assert.Equal(5.0, Assert.IsType<NumberValue>(sql.GetExpressionByKey("p0").Value).Value);
        Assert.Equal("beta", Assert.IsType<StringValue>(sql.GetExpressionByKey("p1").Value).Value);
    }

    [Fact]
    public async Task Template_errors_are_expression_exceptions()
    {
        var factory = new DefaultExpressionEvaluatorFactory();

        // The unclosed bracket already fails when the evaluator is created, with the parse
        // FormatException as the inner exception.
        var parse = Assert.ThrowsAny<ExpressionException>(() => factory.CreateTemplateEvaluator("value {{ input[\"id\" }}"));
        Assert.IsType<FormatException>(parse.InnerException);

        // This template parses, but row 7 does not exist among three rows, so the failure comes at
        // evaluation.
        var evaluator = factory.CreateTemplateEvaluator("{{ input[\"id\"][7] }}");
        await Assert.ThrowsAnyAsync<ExpressionException>(async () => await evaluator.EvaluateWithDataAsync(Data()));
    }
}
