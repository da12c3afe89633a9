using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Standard;

/// <summary>
/// Sends each batch to the configured dashboard in scheduled work and forwards the batch unchanged.
/// </summary>
public class DashboardOutputOperator : BasePipelineOperator
{
    private TimeProvider _timeProvider;
    private Options _options;

    public class Options
    {
        public string Name { get; set; }
        public Guid DashboardId { get; set; }
    }

    public DashboardOutputOperator(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
    }

    public override Task InitializeAsync(IPipelineOperatorContext context)
    {
        _options = context.Configuration<Options>();

        // Both options are checked once at start, so a bad name or dashboard id stops the operator
        // before any data arrives.
        if (string.IsNullOrWhiteSpace(_options.Name))
        {
            context.FatalError("Dashboard data source name is invalid or missing");
        }

        if (_options.DashboardId == Guid.Empty)
        {
            context.FatalError("Dashboard output selection is invalid or missing");
        }

        return Task.CompletedTask;
    }

    public override async Task ExecuteAsync(IPipelineOperatorContext context, Apache.Arrow.RecordBatch data, CancellationToken cancellationToken)
    {
        await context.ScheduleAsync(async scheduleContext =>
        {
            var dashboardGrain = scheduleContext.GetGrain<IDashboardGrain>(_options.DashboardId);
            
            // A batch with no columns is reported as empty and not sent; rows are not counted, so
            // a batch with columns but zero rows is still sent.
            if (data.ColumnCount <= 0)
            {
                context.Warning($"Attempt to send data to dashboard, but {PipelineConstants.EmptyDatasetMessage.ToLowerInvariant()}");
                return;
            }
            
            var result = await dashboardGrain.UpdateAsync(new DashboardDataSource(data, _options.Name, context.TopologyId, context.JobId, _timeProvider.GetUtcNow().UtcDateTime), cancellationToken);

            if (result == DashboardUpdateStatus.Unlicensed)
            {
                // An unlicensed dashboard is reported as an error but does not stop forwarding.
                context.Error("The selected dashboard is unlicensed");
            }
        });

        // Forwarding is awaited after scheduling, so downstream steps receive the batch whatever
        // the dashboard update returns.
        await context.ForwardAsync(data);
    }
}
