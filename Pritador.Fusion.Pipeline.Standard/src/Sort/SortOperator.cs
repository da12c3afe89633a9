/*
 * Pipeline operator that sorts an Arrow record batch by the configured columns and emits the
 * result under one of three selector outcomes. ExecuteAsync reads the options and passes them to
 * TestConfigurationAsync, which checks them against the batch schema. Only when that check returns
 * true does it call the sort. The validator emits its own output on every path that returns false,
 * so ExecuteAsync must return without emitting again.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Infrastructure;
using Pritador.Arrow.Algorithms;
using Apache.Arrow;
using System.Text;

namespace Pritador.Fusion.Pipeline.Standard.Sort;

public class SortOperator : BasePipelineOperator
{
    public class Options
    {
        public SortColumn[] Columns { get; set; }
    }

    public enum Selector
    {
        Success,
        ColumnNotFound,
        InvalidType
    }
    
    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        var options                 = context.Configuration<Options>();

        if (!await TestConfigurationAsync(context, options, data))
        {
            return;
        }
        
        try 
        {
            var result                = Pritador.Arrow.Algorithms.SortAlgorithm.Sort(data, options.Columns);

            await context.EmitAsync<Selector>(result, Selector.Success);
        }
        catch (NotImplementedException ex)
        {
            context.Error(ex.ToString());

            await context.EmitAsync<Selector>(null, Selector.InvalidType);
        }
    }

    static async Task<bool> TestConfigurationAsync(IPipelineOperatorContext context, Options options, RecordBatch data)
    {
        // A null or empty column list is not an error: the batch passes through unchanged under
        // Success. The method still returns false so the caller skips the sort.
        if (options.Columns == null || !options.Columns.Any())
        {
            context.Warning($"Configuration not set, data is unmodified.");            

            await context.EmitAsync<Selector>(data, Selector.Success);

            return false;
        }

        // This is a deferred query. It is evaluated only at the Any and Select calls below, after
        // the zero-column check.
        var missingColumns                  = options.Columns.Where(x => data.Schema.GetFieldByName(x.Name) == null);

        // A batch with no fields is rejected as ColumnNotFound with a warning, before any column
        // names are reported as missing.
        if (data.Schema.Fields.Count == 0)
        {
            context.Warning($"Received a dataset with no columns");

            await context.EmitAsync<Selector>(null, Selector.ColumnNotFound);

            return false;
        }

        // For example, configured columns a, b and c against a schema holding only b give the
        // error text "...missing the following columns [a,c]".
        if (missingColumns.Any())
        {
            var builder          = new StringBuilder();

            builder.Append("Incoming dataset is missing the following columns [");
            builder.AppendJoin(',', missingColumns.Select(x => x.Name));
            builder.Append("]");

            context.Error(builder.ToString());


            await context.EmitAsync<Selector>(null, Selector.ColumnNotFound);

            return false;
        }

        return true;
    }
}
