/*
 * Evaluates a user expression against an incoming Arrow record batch in one of three modes and
 * emits the result. ExecuteAsync reads the options, fills in a default column name and dispatches
 * on Mode. Expression mode builds one column from a single value, Template mode renders text
 * through the injected factory's evaluator, and Map mode rewrites matching columns. Any failure is
 * logged with a message chosen by exception type, and the untouched input is emitted on Error so
 * downstream steps still see the data.
 */
using Apache.Arrow;
using Pritador.ExpressionEngine;
using Pritador.ExpressionEngine.Runtime;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Expressions;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Standard.Expression;

public class ExpressionOperator : BasePipelineOperator
{
	private IExpressionEvaluatorFactory _expressionEvaluatorFactory;

	public ExpressionOperator(IExpressionEvaluatorFactory expressionEvaluatorFactory)
	{
		_expressionEvaluatorFactory = expressionEvaluatorFactory;
	}

	public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
	{
		// A null or whitespace ColumnName is replaced with "Value" here, so the evaluation methods
		// always receive a usable name.
		var options = context.Configuration<Options>() ?? new Options();
		if (string.IsNullOrWhiteSpace(options.ColumnName))
			options.ColumnName = Options.DefaultColumnName;

		try
		{
			// An unknown Mode throws NotSupportedException, which is reported below with the same
			// message as an unsupported evaluated value.
			var result = options.Mode switch
			{
				ExpressionMode.Expression => await EvaluateExpressionAsync(context, data, options, cancellationToken),
				ExpressionMode.Template => await EvaluateTemplateAsync(context, data, options, cancellationToken),
				ExpressionMode.Map => await EvaluateMapAsync(context, data, options, cancellationToken),
				_ => throw new NotSupportedException()
			};
			await context.EmitAsync(result, Selector.Success);
		}
		catch (ExpressionException ex)
		{
			context.Error(ex, ex.GetDisplayableMessage());
			// Pass original data through to permit error handling / visibility downstream
			await context.EmitAsync(data, Selector.Error);
		}
		catch (Exception ex) when (ex is NotSupportedException or NotImplementedException)
		{
			// This handler catches the NotSupportedException that EvaluateExpressionAsync throws
			// for value kinds it cannot turn into a column.
			context.Error($"Expression evaluated a value that is not currently supported.\n" +
				$"This usually means an expression is returning a dataset or other complex value, and\n" +
				$"the expression should be adjusted to reach further into the evaluated data.");
			await context.EmitAsync(data, Selector.Error);
		}
		catch (FormatException ex)
		{
			context.Error(ex, "Expression has invalid / incomplete syntax");
			await context.EmitAsync(data, Selector.Error);
		}
		catch (Exception ex)
		{
			context.Error(ex, $"Unhandled error: {ex.Message}");
			await context.EmitAsync(data, Selector.Error);
		}
	}

	/// <summary>
	/// Renders the template over the whole input and returns one row in a non-nullable string
	/// column. An empty template yields a batch with no columns.
	/// </summary>
	private async ValueTask<RecordBatch> EvaluateTemplateAsync(IPipelineOperatorContext context, RecordBatch input, Options options, CancellationToken cancellationToken = default)
	{
		var outputBuilder = new RecordBatch.Builder();
		if (string.IsNullOrWhiteSpace(options.Expression))
		{
			context.Warning("Expression is empty.");
			return outputBuilder.Build();
		}

		var templateOptions = new ExpressionTemplateEvalOptions()
		{
			// Enable optimizations for template expressions, so we can spare the runtime some work
			Optimize = true
		};
		var evaluator = _expressionEvaluatorFactory.CreateTemplateEvaluator(options.Expression, templateOptions);
		var result = await evaluator.EvaluateWithDataAsync(input, cancellationToken);

		outputBuilder.Append(options.ColumnName ?? "Content", false, b => b.String(x => x.Append(result.Content)));
		return outputBuilder.Build();
	}

	/// <summary>
	/// Evaluates once with the input batch as environment input. A number becomes a one-row
	/// non-nullable double column and a string a one-row nullable string column. An array is
	/// appended whole and marked nullable only if it holds nulls. A null result or empty expression
	/// gives a batch with no columns.
	/// </summary>
	private async ValueTask<RecordBatch> EvaluateExpressionAsync(IPipelineOperatorContext context, RecordBatch input, Options options, CancellationToken cancellationToken = default)
	{
		var evaluator = ExpressionEvaluator.Create(options.Expression ?? string.Empty);

		var outputBuilder = new RecordBatch.Builder();
		if (string.IsNullOrWhiteSpace(options.Expression))
		{
			context.Warning("Expression is empty.");
			return outputBuilder.Build();
		}

		evaluator.Environment.SetInput(input);
		var value = await evaluator.EvaluateAsync(cancellationToken);

		if (value.IsNull)
		{
			return outputBuilder.Build();
		}
		else if (value is NumberValue number)
		{
			outputBuilder.Append(options.ColumnName, false, x => x.Double(v => v.Append(number.Value)));
		}
		else if (value is StringValue str)
		{
			outputBuilder.Append(options.ColumnName, true, x => x.String(v => v.Append(str.Value)));
		}
		else if (value is ArrayValue array)
		{
			outputBuilder.Append(options.ColumnName, array.Value.NullCount > 0, array.Value);
		}
		else
		{
			// Any other value kind, such as a dataset, ends in the NotSupportedException handler
			// in ExecuteAsync.
			throw new System.NotSupportedException();
		}

		return outputBuilder.Build();
	}

	/// <summary>
	/// Copies input columns in order, replacing each one whose field name matches a mapping's
	/// Column case-insensitively. When several mappings match, List.Find takes the first. Unmapped
	/// columns, or all columns when Mappings is null, pass through with their original nullability.
	/// </summary>
	private async ValueTask<RecordBatch> EvaluateMapAsync(IPipelineOperatorContext context, RecordBatch input, Options options, CancellationToken cancellationToken = default)
	{
		var outputBuilder = new RecordBatch.Builder();
		for (int i = 0; i < input.ColumnCount; i++)
		{
			var field = input.Schema.GetFieldByIndex(i);
			var column = input.Column(i);

			var expr = options.Mappings?.Find(x => x.Column?.Equals(field.Name, StringComparison.InvariantCultureIgnoreCase) ?? false);
			if (expr == null)
			{
				// No mapping found, just append the column as is
				outputBuilder.Append(field.Name, field.IsNullable, column);
				continue;
			}

			// Time for Inception
			var evaluator = ExpressionEvaluator.Create(expr.Expression ?? string.Empty);
			// The evaluator sees the whole batch, not just this column, and a new evaluator is
			// built for every mapped column.
			evaluator.Environment.SetInput(input);
			var mapped = Pritador.Fusion.Infrastructure.ArrowArrayExtensions.MapExpression(column, evaluator, cancellationToken);
			// The replaced column is nullable only if at least one mapped value is null.
			outputBuilder.Append(field.Name, mapped.NullCount > 0, mapped);
		}

		return outputBuilder.Build();
	}

	public class ExpressionMapping
	{
		public Guid Id { get; set; }
		public string? Column { get; set; }
		public string? Expression { get; set; }
	}

	public class Options
	{
		public const string DefaultColumnName = "Value";

		public ExpressionMode Mode { get; set; }
		public List<ExpressionMapping>? Mappings { get; set; }
		public string? Expression { get; set; }
		public string? ColumnName { get; set; } = DefaultColumnName;
	}

	public enum ExpressionMode
	{
		Expression,
		Template,
		Map
	}

	public enum Selector
	{
		Success,
		Error
	}
}
