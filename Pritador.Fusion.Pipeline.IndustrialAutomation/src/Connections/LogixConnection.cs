using System.Buffers;
using System.Collections.Generic;
using Pritador.Fusion.Infrastructure;
using AB = AutomatedSolutions.ASCommStd.AB;
using ASCommStd = AutomatedSolutions.ASCommStd;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation.Connections;

/// <summary>
/// Connects through the legacy Allen-Bradley driver, with the model fixed to ControlLogix and a
/// socket channel.
/// </summary>
internal class LogixConnection : PlcConnection
{
    /// <summary>
    /// Probe tag read by the connection test, as in ControlLogixConnection: a tag the controller
    /// does not have is tolerated, so only an unreachable controller fails the test.
    /// </summary>
    private static readonly PlcTag[] TestConnectionTag =
    [
        new() { Address = "$__Fusion_DD50AF125", Type = PlcTagType.Auto, Length = 1 }
    ];

    private LogixConnection(
        ASCommStd.AB.Legacy.Device device,
        ASCommStd.AB.Legacy.Net.Channel channel,
        ArrayPool<ASCommStd.Item> itemPool) : base(device, channel, itemPool)
    {
    }

    public static LogixConnection Create(string routePath, int timeoutConnect, int timeoutTransaction, ArrayPool<ASCommStd.Item> itemPool)
    {
        var device = new ASCommStd.AB.Legacy.Device(routePath, ASCommStd.AB.Legacy.Model.ControlLogix, timeoutConnect,
            timeoutTransaction);
        var channel = new ASCommStd.AB.Legacy.Net.Channel(ASCommStd.AB.Legacy.Net.Driver.Socket);
        return new LogixConnection(device, channel, itemPool);
    }

    public override async Task TestConnectionAsync(CancellationToken cancellationToken)
    {
        await ReadAsync(TestConnectionTag, cancellationToken);
    }

    /// <summary>
    /// Only the name, label, element count and id are set.
    /// </summary>
    protected override void ConfigureItems(ASCommStd.Item[] items, IReadOnlyList<PlcTag> tags)
    {
        for (int i = 0; i < tags.Count; i++)
        {
            var tag = tags[i];
            items[i] ??= new AB.Legacy.Item();
            if (items[i] is not AB.Legacy.Item logixItem)
            {
                items[i] = new AB.Legacy.Item();
            }

            logixItem = (AB.Legacy.Item)items[i];
            logixItem.Label = tag.Address;
            logixItem.HWTagName = tag.Address;
            logixItem.Elements = tag.Length;
            logixItem.Tag = tag.Id;
        }
    }
}
