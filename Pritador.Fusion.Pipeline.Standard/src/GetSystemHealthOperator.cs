/*
 * Ignores its input and emits a batch with one row per cluster node: name, CPU usage, total memory
 * and available memory. The query runs inside ScheduleAsync with a grain factory. The batch is
 * built there and captured in a local, which is emitted on selector 0 after ScheduleAsync returns.
 */
using Apache.Arrow;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Standard;

public class GetSystemHealthOperator : BasePipelineOperator
{
    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        // Set by the scheduled callback below and read after ScheduleAsync returns.
        RecordBatch result = null;

        await context.ScheduleAsync(async grainFactory =>
        {
            // A single system grain, keyed by Guid.Empty, supplies the node list.
            var information = await grainFactory.GetGrain<ISystemGrain>(Guid.Empty).GetSystemInformationAsync();

            // A null node list yields a batch with four columns and zero rows.
            var nodes = information.Nodes ?? System.Array.Empty<Infrastructure.Domain.System.SystemInformation.Node>();

            var names = nodes.Select(x => x.Name);
            // Missing numbers become 0, so the columns hold no nulls, matching the non-nullable
            // fields appended below.
            var cpuUsage = nodes.Select(x => x.Cpu ?? 0);
            var memoryTotal = nodes.Select(x => x.MemoryTotal ?? 0);
            var memoryAvailable = nodes.Select(x => x.MemoryAvailable ?? 0);

            result = new RecordBatch.Builder()
                .Append("Name", false, array => array.String(x => { x.AppendRange(names); }))
                .Append("Cpu", false, array => array.Double(x => { x.AppendRange(cpuUsage); }))
                .Append("MemoryTotal", false, array => array.Double(x => { x.AppendRange(memoryTotal); }))
                .Append("MemoryAvailable", false, array => array.Double(x => { x.AppendRange(memoryAvailable); })).Build();
        });

        await context.EmitAsync(result, 0);
    }
}
