using NormeTra.UaBase;

namespace NormeTra.UaClient;

/// <summary>
/// A class that holds the result to a PubSubConfigurationType.CloseAndUpdate call.
/// </summary>
public class PubSubConfigurationCloseAndUpdateResult
{
    /// <summary>
    /// If any changes have been actually applied by the server.
    /// </summary>
    public bool ChangesApplied { get; }
    /// <summary>
    /// Contains the result of each object reference.
    /// </summary>
    public StatusCode[] ReferencesResults { get; }
    /// <summary>
    /// Contains the value of each PubSub configuration value object.
    /// </summary>
    public PubSubConfigurationValueDataType[] ConfigurationValues { get; }
    /// <summary>
    /// Contains the node IDs of the PubSub objects that have been updated.
    /// </summary>
    public NodeId[] ConfigurationObjects { get; }
    /// <summary>
    /// Initializes the object.
    /// </summary>
    /// <param name="changesApplied">Whether any changes have been applied.</param>
    /// <param name="referencesResults">The results of probably changed references.</param>
    /// <param name="configurationValues">The the changes values.</param>
    /// <param name="configurationObjects">The node ids of the changed nodes.</param>
    public PubSubConfigurationCloseAndUpdateResult(bool changesApplied, StatusCode[] referencesResults, PubSubConfigurationValueDataType[] configurationValues, NodeId[] configurationObjects
        )
    {
        // The arrays are stored as given and can be null when the server's outputs had the wrong
        // type.
        ChangesApplied = changesApplied;
        ReferencesResults = referencesResults;
        ConfigurationValues = configurationValues;
        ConfigurationObjects = configurationObjects;
    }
}
