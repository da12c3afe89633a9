/*
 * Converts selected columns of each incoming Arrow record batch to configured Arrow type ids and
 * emits the rebuilt batch on the Success selector. ExecuteAsync reads the column list from
 * configuration on every batch. It then rebuilds the batch column by column in input schema order,
 * handing configured columns to a CastVisitor and passing the rest through as they are.
 */
using Apache.Arrow;
using Apache.Arrow.Types;
using Pritador.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Extensions;
using Pritador.Fusion.Infrastructure.Pipeline;
using System.Threading.Tasks;

namespace Pritador.Fusion.Pipeline.Standard
{
    public class CastOperator : BasePipelineOperator
    {
        public enum Selector
        {
            Success
        }

        public override Task InitializeAsync(IPipelineOperatorContext context)
        {
            return Task.CompletedTask;
        }

        public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
        {
            // A missing configuration stops the operator through FatalError, and nothing is
            // emitted for this batch.
            var options = context.Configuration<Options>();

            if(options == null)
            {
               context.FatalError("Not configured.");
               return;
            }

            // Maps each column name to its target type; ToDictionary throws if two configured
            // columns share a name.
            var optionsDict = options.Columns.ToDictionary(key => key.Name, value => value.TargetDataType);

            var castColumns = options.Columns.Select(x => x.Name);
            // Configured columns absent from the input only produce a warning; the loop below
            // walks the input schema, so they are simply skipped.
            if(data.IsMissingColumns(castColumns, out var message))
            {
                context.Warning(message);
            }


            var builder = new RecordBatch.Builder();

            foreach (var field in data.Schema.Fields)
            {
                var column = data.Column(field.Key);

                if (optionsDict.TryGetValue(field.Key, out var targetDataType))
                {
                    // Each matched column gets a fresh CastVisitor, which appends the converted
                    // column to the builder under the field's name.
                    var v = new CastVisitor();
                    v.CastAndAppend(field.Value.Name, builder, column, targetDataType);
                    continue;
                }

                // Columns not in the configuration keep their array, nullability and position from
                // the input.
                builder.Append(field.Key, field.Value.IsNullable, column);
            }

            await context.EmitAsync(builder.Build(), Selector.Success);

        }

        public class Options
        {
            public IEnumerable<Column> Columns { get; set; }
        }

        public class Column
        {
            public string Name { get; set; }

            public ArrowTypeId TargetDataType { get; set; }
        }
    }
}
