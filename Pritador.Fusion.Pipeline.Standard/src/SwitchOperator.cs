using Apache.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Pipeline.Standard.Visitors;

namespace Pritador.Fusion.Pipeline.Standard;

/// <summary>
/// Sends the whole batch to the output of the first case whose condition holds for every value of
/// its column (as the condition operator tests them): case n emits on selector n, and a batch no
/// case takes goes to the default output, the selector after the last case.
/// </summary>
public class SwitchOperator : BasePipelineOperator
{
    public class Options
    {
        public List<Case>? Cases { get; set; }
    }

    public class Case
    {
        public string? Column { get; set; }
        public ValueOperator Operator { get; set; }
        public string? Value { get; set; }
    }

    private List<Case> _cases = [];

    public override Task InitializeAsync(IPipelineOperatorContext context)
    {
        var options = context.Configuration<Options>();

        if (options?.Cases is not { Count: > 0 })
        {
            context.FatalError("At least one case is required.");
            return Task.CompletedTask;
        }

        if (options.Cases.Any(x => string.IsNullOrWhiteSpace(x.Column)))
        {
            context.FatalError("One or more cases have an invalid column name.");
            return Task.CompletedTask;
        }

        _cases = options.Cases;

        return Task.CompletedTask;
    }

    public override Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        var missingColumns = _cases.Select(x => x.Column!).Where(x => !data.Schema.FieldsLookup.Contains(x)).Distinct().ToArray();
        if (missingColumns.Length > 0)
        {
            context.Error($"Column/s [{string.Join(',', missingColumns)}] not found in input dataset.");
            return Task.CompletedTask;
        }

        for (var i = 0; i < _cases.Count; i++)
        {
            var @case = _cases[i];
            var visitor = new ConditionVisitor(@case.Operator, @case.Value ?? string.Empty);

            try
            {
                data.Column(@case.Column).Accept(visitor);
            }
            catch (PipelineException ex)
            {
                // A case that cannot be tested is reported and skipped.
                context.Error(ex, ex.Message);
                continue;
            }

            if (visitor.Result)
            {
                return context.EmitAsync(data, i);
            }
        }

        return context.EmitAsync(data, _cases.Count);
    }
}
