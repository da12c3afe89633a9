using System.Collections.Generic;
using NormeTra.UaBase;

namespace NormeTra.UaClient;

/// <summary>
/// Represents model defined subscriptions.
/// </summary>
public class ModelSubscription
{
    /// <summary>
    /// Both fields are public and unset by default, so either can be null until a caller fills them
    /// in.
    /// </summary>
    public ModelHandle ModelHandle;
    public List<MonitoredItem> MonitoredItems;
}
