/*
 * Builds S7 connections on the shared PlcConnection base. Create pairs an S7 device with an S7 net
 * channel and passes both, with the item pool, to the base. ConfigureItems fills item slots from
 * tags, putting a fresh S7 item into any slot that does not already hold one. TestConnectionAsync
 * goes straight to the device instead.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SI = AutomatedSolutions.ASCommStd.SI;
using S7Net = AutomatedSolutions.ASCommStd.SI.S7.Net;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation.Connections;

internal class SiemensConnection : PlcConnection
{
    private SiemensConnection(
        AutomatedSolutions.ASCommStd.Device device,
        AutomatedSolutions.ASCommStd.Channel channel,
        ArrayPool<AutomatedSolutions.ASCommStd.Item> itemPool)
        : base(device, channel, itemPool)
    {
    }

    public static SiemensConnection Create(
        string routePath,
        SI.S7.Model model,
        int timeoutConnect,
        int timeoutTransaction,
        ArrayPool<AutomatedSolutions.ASCommStd.Item> itemPool)
    {
        // The caller picks the S7 model, whereas the Logix connection fixes it; both timeouts go
        // to the device unchanged.
        var device = new SI.S7.Device(routePath, model, timeoutConnect, timeoutTransaction);
        var channel = new S7Net.Channel();
        return new SiemensConnection(device, channel, itemPool);
    }

    /// <summary>
    /// Reads one byte from MB0 directly, bypassing the item pool. The Result is never examined, so
    /// only an exception thrown by ReadAsync makes the test fail.
    /// </summary>
    public override async Task TestConnectionAsync(CancellationToken cancellationToken)
    {
        var item = new SI.S7.Item { HWTagName = "MB0", HWDataType = SI.S7.DataType.B, Elements = 1 };
        var result = new AutomatedSolutions.ASCommStd.Result();
        await Device.ReadAsync(item, result);
    }

    /// <summary>
    /// Slots are reused in the same way as the Logix connections.
    /// </summary>
    protected override void ConfigureItems(AutomatedSolutions.ASCommStd.Item[] items, IReadOnlyList<PlcTag> tags)
    {
        for (int i = 0; i < tags.Count; i++)
        {
            var tag = tags[i];
            items[i] ??= new SI.S7.Item();
            // A slot may hold an item of another type; replacing it keeps the cast below from
            // throwing.
            if (items[i] is not SI.S7.Item siemensItem)
            {
                items[i] = new SI.S7.Item();
            }

            siemensItem = (SI.S7.Item)items[i];
            siemensItem.Label = tag.Address;
            siemensItem.HWTagName = tag.Address;
            // Unlike Logix items, an S7 item needs an explicit hardware data type, which is
            // derived from the tag type.
            siemensItem.HWDataType = tag.Type.ToSiemens();
            siemensItem.Elements = tag.Length;
            siemensItem.Tag = tag.Id;
        }
    }
}
