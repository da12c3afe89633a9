using System;
using System.Collections.Generic;
using NormeTra.UaBase;

namespace NormeTra.UaClient;

/// <summary>
/// Arguments passed with the ValueChanged event.
/// </summary>
public class ModelObjectChangedEventArgs : EventArgs
{
    /// <summary>
    /// Initializes the object with its default values.
    /// </summary>
    /// <param name="handle">The model handle of the objects which values have changed.</param>
    /// <param name="monitoredItems">The monitored items whose values have changed.</param>
    public ModelObjectChangedEventArgs(ModelHandle handle, IList<MonitoredItem> monitoredItems)
    {
        // The list is stored as given, not copied, so later changes by the caller show through
        // this property.
        ModelHandle = handle;
        MonitoredItems = monitoredItems;
    }

    /// <summary>
    /// The model handle of the object which value has changed.
    /// </summary>
    public ModelHandle ModelHandle { get; private set; }
    
    /// <summary>
    /// The monitored items whose values have changed.
    /// </summary>
    public IList<MonitoredItem> MonitoredItems { get; private set; }
}
