/*
 * A serializable snapshot of store-and-forward figures. For the memory cache and the persistent
 * cache it holds whether each is enabled, its used amount, record count and capacity. It also
 * holds forwarding counters for records and data sent, errors, dropped records and quarantined
 * records.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Traits.StoreForward;

[GenerateSerializer]
public class StoreForwardState
{
    [Id(0)]
    public bool MemoryCacheEnabled { get; set; }
    [Id(1)]
    public long MemoryCacheUsed { get; set; }
    [Id(2)]
    public long MemoryCacheRecordCount { get; set; }
    [Id(3)]
    public long MemoryCacheCapacity { get; set; }
    
    [Id(4)]
    public bool PersistentCacheEnabled { get; set; }
    [Id(5)]
    public long PersistentCacheUsed { get; set; }
    [Id(6)]
    public long PersistentCacheRecordCount { get; set; }
    [Id(7)]
    public long PersistentCacheCapacity { get; set; }

    [Id(8)]
    public long ForwardRecordsOut { get; set; }
    [Id(9)]
    public long ForwardDataOut { get; set; }
    [Id(10)]
    public long ForwardErrorCount { get; set; }

    [Id(11)]
    public long ForwardRecordsDropped { get; set; }
    [Id(12)]
    public long ForwardRecordsQuarantined { get; set; }
}
