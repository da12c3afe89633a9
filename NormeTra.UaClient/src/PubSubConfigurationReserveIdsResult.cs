using NormeTra.UaBase;

namespace NormeTra.UaClient;

/// <summary>
/// A class that holds the result to a PubSubConfigurationType.ReserveIds call.
/// </summary>
public class PubSubConfigurationReserveIdsResult
{
    /// <summary>
    /// A default PublisherId value reserved for the client.
    /// </summary>
    /// <remarks>
    /// This value will be a null Variant if numReqWriterGroupIds is 0.
    /// </remarks>
    public Variant DefaultPublisherId { get; }
    /// <summary>
    /// The unique WriterGroupIds reserved for the client.
    /// </summary>
    /// <remarks>
    /// This array is the same size as the numReqWriterGroupIds argument.
    /// </remarks>
    public ushort[] WriterGroupIds { get; }
    /// <summary>
    /// The unique DataSetWriterIds reserved for the client.
    /// </summary>
    /// <remarks>
    /// This array is the same size as the numReqDataSetWriterIds argument.
    /// </remarks>
    public ushort[] DataSetWriterIds { get; }
    /// <summary>
    /// Initializes the object.
    /// </summary>
    public PubSubConfigurationReserveIdsResult(Variant defaultPublisherId, ushort[] writerGroupIds, ushort[] dataSetWriterIds)
    {
        // The arrays are stored as given and can be null. Their length is not checked against the
        // requested counts.
        DefaultPublisherId = defaultPublisherId;
        WriterGroupIds = writerGroupIds;
        DataSetWriterIds = dataSetWriterIds;
    }
}
