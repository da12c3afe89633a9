/*
 * Averages each configured column and emits a batch holding one averaged array per column, in
 * configured order. Missing configuration or unknown column names route to InvalidConfiguration.
 * Batches with no rows or no fields are passed through unchanged on EmptyDataSet.
 */
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Infrastructure.Pipeline.Annotations;
using Apache.Arrow;

namespace Pritador.Fusion.Pipeline.Standard;

[PipelineOperator("average")]
public class AverageOperator : BasePipelineOperator
{
  public enum Selector
  {
    Success,
    InvalidConfiguration,
    EmptyDataSet
  }

  public class Options
  {
    public IEnumerable<string>? Columns { get; set; }
  }

  private Options _options = null!;


  public override Task InitializeAsync(IPipelineOperatorContext context)
  {
    _options = context.Configuration<Options>();

    if (_options.Columns == null || !_options.Columns.Any())
    {
      context.FatalError("No columns in configuration");
    }

    return Task.CompletedTask;
  }

  public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
  {
    // Checked per batch against its schema: configuring 'temp' when the batch only has 'time'
    // sends null on InvalidConfiguration.
    if (_options?.Columns == null || !_options.Columns.Any() || _options.Columns.Any(x => !data.Schema.Fields.Keys.Contains(x)))
    {
      await context.EmitAsync(null, Selector.InvalidConfiguration);
      return;
    }

    if (data.Length == 0 || data.Schema.Fields.Count == 0)
    {
      await context.EmitAsync(data, Selector.EmptyDataSet);
      return;
    }

    var builder = new RecordBatch.Builder();
    foreach (var columnName in _options.Columns)
    {
      // A fresh visitor per column keeps results from carrying over, and the appended column is
      // declared non-nullable.
      var visitor = new AverageVisitor();
      data.Column(columnName).Accept(visitor);
      builder.Append(columnName, false, visitor.Result);
    }

    await context.EmitAsync(builder.Build(), Selector.Success);
  }
}
