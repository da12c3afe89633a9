/*
 * Reads one value from the pipeline job's shared memory by a configured key and emits it as a
 * batch with a Key and a Value column, with the value converted to a configured Arrow type.
 * InitializeAsync loads and checks the options once, and ExecuteAsync then runs for each incoming
 * batch using the options it stored. A missing value falls back to a configured default when that
 * is allowed. Otherwise, and on conversion failures, the untouched input batch goes to the Error
 * selector.
 */
using Apache.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Pipeline;
using static Pritador.Fusion.Pipeline.Standard.Memory.MemoryWriteOperator;
using Apache.Arrow.Types;
using Pritador.Arrow;

namespace Pritador.Fusion.Pipeline.Standard.Memory;

public class MemoryReadOperator : BasePipelineOperator
{
    public class Configuration
    {
        public string? Key { get; set; }
        public bool FallbackToDefaultValue { get; set; }
        public string? DefaultValue { get; set; }
        public ArrowTypeId TypeId { get; set; }
    }

    public enum Selector
    {
        /// <summary>
        /// Key and value are emitted to this selector if value is read without issue.
        /// </summary>
        Success = 0,
        /// <summary>
        /// Input data is emitted to this selector if an error occurs.
        /// </summary>
        Error
    }

    private Configuration Options { get; set; }

    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        string? value = null;
        var key = Options.Key;

        // The grain call runs through the context's scheduler. Because value is assigned inside
        // the callback and the call is awaited, it is set before the null test below.
        await context.ScheduleAsync(async grainFactory =>
        {
            var memoryGrain = grainFactory.GetGrain<IPipelineJobGrain>(context.JobId);
            value = await memoryGrain.ReadMemoryAsync(key);
        });

        if (value is null)
        {
            // The default is used only when fallback is enabled and a default is present; if
            // either is missing, the input goes to Error.
            if (Options.FallbackToDefaultValue && Options.DefaultValue is not null)
            {
                value = Options.DefaultValue ?? String.Empty;
            }
            else
            {
                context.Error("Key is missing or invalid, or no default fallback is configured.");
                await context.EmitAsync(data, Selector.Error);
                return;
            }
        }

        try
        {
            var arrowArray = value.ToArrowArray(Options.TypeId);

            // The input batch's contents are never read; on success it is replaced by this new
            // batch.
            RecordBatch result = new RecordBatch.Builder()
                .Append("Key", false, x => x.String(xs => xs.Append(key)))
                .Append("Value", false, arrowArray)
                .Build();

            await context.EmitAsync(result, Selector.Success);
        }
        catch (FormatException e)
        {
            context.Error(e, "Could not convert value to specified data type (invalid data)");
            await context.EmitAsync(data, Selector.Error);
        }
        catch (OverflowException e)
        {
            context.Error(e, "Could not convert value to specified data type (overflow)");
            await context.EmitAsync(data, Selector.Error);
        }
    }

    public override Task InitializeAsync(IPipelineOperatorContext context)
    {
        Options = context.Configuration<Configuration>();

        if (String.IsNullOrEmpty(Options.Key))
        {
            context.FatalError("Key is invalid or missing");
            return Task.CompletedTask;
        }

        return Task.CompletedTask;
    }
}
