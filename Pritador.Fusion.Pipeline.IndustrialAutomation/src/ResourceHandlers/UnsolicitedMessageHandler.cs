using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Pipeline.IndustrialAutomation.PlcUnsolicitedMessages;
using Pritador.Fusion.Pipeline.IndustrialAutomation.Traits;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation.ResourceHandlers;

/// <summary>
/// Answers the getStatistics command of an unsolicited message listener resource: whether it is
/// listening, and on which port.
/// </summary>
public class UnsolicitedMessageHandler : BaseResourceHandler
{
    public UnsolicitedMessageHandler()
    {
        RegisterCommand<UnsolicitedMessageResourceStatistics>("getStatistics", GetStatisticsAsync);
    }

    private static async Task<UnsolicitedMessageResourceStatistics> GetStatisticsAsync(IResourceCommandContext context, CancellationToken cancellationToken)
    {
        return await context.GetResourceTrait<IPlcUnsolicitedMessageListener>().GetStatisticsAsync();
    }
}
