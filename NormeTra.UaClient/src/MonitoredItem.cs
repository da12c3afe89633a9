using NormeTra.UaBase;

namespace NormeTra.UaClient;

/// <summary>
/// Base class for monitored items.
/// </summary>
public class MonitoredItem
{
    #region Protected Constructors

    /// <summary>
    /// Initializes the object with its default values.
    /// </summary>
    protected MonitoredItem()
    {
        // A negative interval is sent as the request value, and the server chooses the actual
        // rate; compare CurrentSamplingInterval after creation.
        SamplingInterval = -1;
        // A queue of one holds only the latest value; with DiscardOldest true, each new sample
        // replaces the queued one.
        QueueSize = 1;
        DiscardOldest = true;
        MonitoringMode = MonitoringMode.Reporting;
        TimestampsToReturn = TimestampsToReturn.Neither;
    }

    /// <summary>
    /// Initializes the object with the specified template values.
    /// </summary>
    /// <param name="template">The template used to initialize the monitored item.</param>
    protected MonitoredItem(MonitoredItem template)
    {
        // Only the requested settings are copied; server handle, current values, errors and
        // TimestampsToReturn keep their defaults, so the copy must be created on the server again.
        NodeId = template.NodeId;
        AttributeId = template.AttributeId;
        UserData = template.UserData;
        ClientHandle = template.ClientHandle;
        SamplingInterval = template.SamplingInterval;
        QueueSize = template.QueueSize;
        DiscardOldest = template.DiscardOldest;
        MonitoringMode = template.MonitoringMode;
    }
    #endregion

    #region Public Properties

    /// <summary>
    /// The node monitored.
    /// </summary>
    public NodeId NodeId { get; internal set; } = null!;

    /// <summary>
    /// The attribute to monitor.
    /// </summary>
    public uint AttributeId { get; protected set; }

    /// <summary>
    /// The object to which the monitored item belongs.
    /// </summary>
    public Subscription Subscription { get; internal set; } = null!;

    /// <summary>
    /// The user data attached to the monitored item.
    /// </summary>
    public object? UserData { get; set; }

    /// <summary>
    /// The server side assigned identifier for the monitored item.
    /// </summary>
    public uint ServerHandle { get; internal set; }

    /// <summary>
    /// The client side assigned identifier for the monitored item.
    /// </summary>
    /// <remarks>
    /// Each monitored item gets a unique client handle.
    /// </remarks>
    public uint ClientHandle { get; internal set; }

    /// <summary>
    /// The requested sampling interval.
    /// </summary>
    public double SamplingInterval { get; set; }

    /// <summary>
    /// The current sampling interval.
    /// </summary>
    public double CurrentSamplingInterval { get; internal set; }

    /// <summary>
    /// The requested queue size.
    /// </summary>
    public uint QueueSize { get; set; }

    /// <summary>
    /// The current queue size.
    /// </summary>
    public uint CurrentQueueSize { get; internal set; }

    /// <summary>
    /// Whether to discard oldest values to make room in the queue for new values.
    /// </summary>
    public bool DiscardOldest { get; set; }

    /// <summary>
    /// The current discard mode.
    /// </summary>
    public bool CurrentDiscardOldest { get; internal set; }

    /// <summary>
    /// The monitoring mode.
    /// </summary>
    public MonitoringMode MonitoringMode { get; set; }

    /// <summary>
    /// The current monitoring mode.
    /// </summary>
    public MonitoringMode CurrentMonitoringMode { get; internal set; }

    /// <summary>
    /// The immediate error encountered when creating or modifiying the monitored item.
    /// </summary>
    public StatusCode LastError { get; internal set; }

    /// <summary>
    /// The error encountered interpreting a monitoring filter when creating or modifiying the monitored item.
    /// </summary>
    public MonitoringFilterResult LastFilterError { get; internal set; } = null!;

    /// <summary>
    /// The server support for time stamps returned.
    /// </summary>
    internal TimestampsToReturn TimestampsToReturn { get; set; }

    #endregion

    #region Public Methods

    /// <summary>
    /// Saves the current the current state.
    /// </summary>
    /// <param name="encoder">The encoder to use.</param>
    public virtual void Save(IEncoder encoder)
    {
        // Every field name is written under this namespace, and Load pushes the same one, so both
        // must change together or saved state will not read back.
        encoder.PushNamespace("http://opcfoundation.org/UA/");
        encoder.WriteNodeId("NodeId", NodeId);
        encoder.WriteUInt32("AttributeId", AttributeId);
        encoder.WriteDouble("SamplingInterval", SamplingInterval);
        encoder.WriteUInt32("QueueSize", QueueSize);
        encoder.WriteBoolean("DiscardOldest", DiscardOldest);
        // The mode is stored as its integer value and cast back in Load, so reordering the enum
        // values breaks existing saved data.
        encoder.WriteInt32("MonitoringMode", (int)MonitoringMode);
        encoder.PopNamespace();
    }

    /// <summary>
    /// Saves all of the state (including internal state).
    /// </summary>
    /// <param name="encoder">The encoder to use.</param>
    public virtual void SaveAll(IEncoder encoder)
    {
        // The requested settings come first and the server state second; LoadAll reads in the same
        // order, which matters for encoders that read fields in sequence.
        Save(encoder);
        encoder.PushNamespace("http://opcfoundation.org/UA/");
        encoder.WriteUInt32("ServerHandle", ServerHandle);
        encoder.WriteUInt32("ClientHandle", ClientHandle);
        encoder.WriteDouble("CurrentSamplingInterval", CurrentSamplingInterval);
        encoder.WriteUInt32("CurrentQueueSize", CurrentQueueSize);
        encoder.WriteBoolean("CurrentDiscardOldest", CurrentDiscardOldest);
        encoder.WriteInt32("CurrentMonitoringMode", (int)CurrentMonitoringMode);
        // LastFilterError and TimestampsToReturn are not written, so a reload leaves them at their
        // current values.
        encoder.WriteStatusCode("LastError", LastError);
        encoder.PopNamespace();
    }

    /// <summary>
    /// Loads the current state.
    /// </summary>
    /// <param name="decoder">The decoder to use.</param>
    public virtual void Load(IDecoder decoder)
    {
        decoder.PushNamespace("http://opcfoundation.org/UA/");
        // Load assigns the requested settings only; the Current values keep whatever the object
        // already held until LoadAll or a server response updates them.
        NodeId = decoder.ReadNodeId("NodeId");
        AttributeId = decoder.ReadUInt32("AttributeId");
        SamplingInterval = decoder.ReadDouble("SamplingInterval");
        QueueSize = decoder.ReadUInt32("QueueSize");
        DiscardOldest = decoder.ReadBoolean("DiscardOldest");
        MonitoringMode = (MonitoringMode)decoder.ReadInt32("MonitoringMode");
        decoder.PopNamespace();
    }

    /// <summary>
    /// Loads all of the state (including internal state).
    /// </summary>
    /// <param name="decoder">The decoder to use.</param>
    public virtual void LoadAll(IDecoder decoder)
    {
        // Must mirror SaveAll field for field and in the same order.
        Load(decoder);
        decoder.PushNamespace("http://opcfoundation.org/UA/");
        ServerHandle = decoder.ReadUInt32("ServerHandle");
        ClientHandle = decoder.ReadUInt32("ClientHandle");
        CurrentSamplingInterval = decoder.ReadDouble("CurrentSamplingInterval");
        CurrentQueueSize = decoder.ReadUInt32("CurrentQueueSize");
        CurrentDiscardOldest = decoder.ReadBoolean("CurrentDiscardOldest");
        CurrentMonitoringMode = (MonitoringMode)decoder.ReadInt32("CurrentMonitoringMode");
        LastError = decoder.ReadStatusCode("LastError");
        decoder.PopNamespace();
    }
    #endregion
}
