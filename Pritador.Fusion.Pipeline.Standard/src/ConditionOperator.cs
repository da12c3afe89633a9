/*
 * Sends each incoming record batch unchanged to the Pass or Fail selector, depending on whether
 * its column conditions hold when combined with And or Or. InitializeAsync stores the options and
 * requires at least one condition, each with a non-blank column name. ExecuteAsync runs a
 * ConditionVisitor over the whole column for each condition and combines the boolean outcomes.
 */
using Apache.Arrow;
using Apache.Arrow.Arrays;
using Apache.Arrow.Ipc;
using Apache.Arrow.Types;
using Pritador.Fusion.Pipeline.Standard.Visitors;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Standard
{
    public class ConditionOperator : BasePipelineOperator
    {
        private Options _options;

        public enum Selector
        {
            Pass,
            Fail
        }

        public override Task InitializeAsync(IPipelineOperatorContext context)
        {
            _options = context.Configuration<Options>();

            // Missing or empty Sets returns early; blank column names are reported too, but the
            // method completes normally in both cases.
            if (_options.Sets == null || _options.Sets.Any() == false)
            {
                context.FatalError("Conditions are required.");
                return Task.CompletedTask;
            }

            if (_options.Sets.Any(x => string.IsNullOrWhiteSpace(x.Column)))
            {                
                context.FatalError("One or more conditions have an invalid column name.");
            }

            return Task.CompletedTask;
        }

        public override Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
        {
            // Starts from the identity of the combining operator: true for And, false for Or. For
            // example, And over [true, false] goes true, then true, then false, and emits Fail.
            bool result = _options.LogicalOperator == LogicalOperator.And;

            var missingColumns = _options.Sets.Where(set => !data.Schema.Fields.ContainsKey(set.Column));
            // If any configured column is absent, the batch is not emitted on either selector.
            if (missingColumns.Any())
            {
                context.Error($"Column/s [{string.Join(',', missingColumns.Select(set => set.Column))}] not found in input dataset.");
                return Task.CompletedTask;
            }

            foreach (var set in _options.Sets)
            {
                var column = data.Column(set.Column);

                if (column == null) continue;

                // A condition that throws PipelineException is logged and leaves result unchanged,
                // so under And it acts as true and under Or as false.
                try
                {
                    var subResult = EvaluateCondition(column, set.Operator, set.Value);

                    switch (_options.LogicalOperator)
                    {
                        case LogicalOperator.And:
                            result &= subResult;
                            break;

                        // Or short-circuits: the first true condition emits Pass and skips the
                        // remaining sets, so with [false, true, x] the condition x is never
                        // evaluated.
                        case LogicalOperator.Or:
                            result |= subResult;
                            if (result)
                            {
                                return context.EmitAsync(data, Selector.Pass);
                            }
                            break;
                    }                   
                }
                catch(PipelineException pex)
                {
                   context.Error(pex, pex.Message );
                }
            }

            return context.EmitAsync(data, result ? Selector.Pass : Selector.Fail);
        }

        private bool EvaluateCondition(IArrowArray array, ValueOperator op, string value)
        {
            // Accept dispatches the column to the visitor's method for its array type, and Result
            // is read afterwards as the condition's outcome.
            var visitor = new ConditionVisitor(op, value);
            array.Accept(visitor);


            return visitor.Result;
        }


        public class Options
        {
            public List<OptionSet> Sets { get; set; }
            public LogicalOperator LogicalOperator { get; set; }
        }

        public class OptionSet
        {
            public string Column { get; set; }
            public ValueOperator Operator { get; set; }
            public string Value { get; set; }
        }
    }
}
