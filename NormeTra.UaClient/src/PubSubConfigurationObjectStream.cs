using NormeTra.UaBase;

namespace NormeTra.UaClient;

/// <summary>
/// A class which implements an ObjectStream from a PubSubConfigurationType object.
/// </summary>
public class PubSubConfigurationObjectStream : FileObjectStream
{
    #region Constructors

    /// <summary>
    /// Initializes the object from an existing file model.
    /// </summary>
    /// <param name="model">The model representing the remote file.</param>
    public PubSubConfigurationObjectStream(PubSubConfigurationModel model) : base(model)
    {
        // do nothing.
    }

    /// <summary>
    /// Initializes the object from an existing file model.
    /// </summary>
    /// <param name="model">The model representing the remote file.</param>
    /// <param name="accessMode">The the access mode for the file</param>        
    public PubSubConfigurationObjectStream(PubSubConfigurationModel model, FileAccessModes accessMode) : base(model, accessMode)
    {
        // do nothing.
    }
    
    /// <summary>
    /// Initializes the object without a session.
    /// </summary>
    /// <param name="application">The application</param>
    /// <param name="endpointUrl">The URL of the server endpoint.</param>
    /// <param name="fileId">The identifier for the file object on the server.</param>
    public PubSubConfigurationObjectStream(ApplicationInstanceBase application, string endpointUrl, NodeId fileId) :
        this(application, endpointUrl, fileId, FileAccessModes.Read)
    {
        // do nothing.
    }

    /// <summary>
    /// Initializes the object.
    /// </summary>
    /// <param name="application">The application</param>
    /// <param name="endpointUrl">The URL of the server endpoint.</param>
    /// <param name="fileId">The identifier for the file object on the server.</param>
    /// <param name="accessMode">The access mode for the file.</param>
    /// <remarks>
    /// An ArgumentNullException is thrown if any parameters are null.
    /// A ArgumentExceptionargument is thrown an invalid access mode is specified.
    /// A ServiceResultException is thrown if the file cannot be opened.
    /// </remarks>
    public PubSubConfigurationObjectStream(
        ApplicationInstanceBase application,
        string endpointUrl,
        NodeId fileId,
        FileAccessModes accessMode) :
        this(
            new PubSubConfigurationModel(application)
                {
                    EndpointUrl = endpointUrl,
                    FileNodeId = fileId
                },
            accessMode)
    {
        // do nothing.
    }

    /// <summary>
    /// Initializes the object with an existing session.
    /// </summary>
    /// <param name="session">The session to use.</param>
    /// <param name="fileId">The identifier for the file object on the server.</param>
    public PubSubConfigurationObjectStream(Session session, NodeId fileId) :
        this(session, fileId, FileAccessModes.Read)
    {
        // do nothing.
    }

    /// <summary>
    /// Initializes the object.
    /// </summary>
    /// <param name="session">The session to use.</param>
    /// <param name="fileId">The identifier for the file object on the server.</param>
    /// <param name="accessMode">The access mode for the file.</param>
    /// <remarks>
    /// An ArgumentNullException is thrown if any parameters are null.
    /// A ArgumentExceptionargument is thrown an invalid access mode is specified.
    /// A ServiceResultException is thrown if the file cannot be opened.
    /// </remarks>
    public PubSubConfigurationObjectStream(
        Session session,
        NodeId fileId,
        FileAccessModes accessMode) :
        this(
            new PubSubConfigurationModel(session)
                {
                    FileNodeId = fileId
                },
            accessMode)
    {
        // do nothing.
    }
    #endregion Constructors

    #region Public Methods

    /// <summary>
    /// Closes the file even when no update was sent.
    /// </summary>
    public PubSubConfigurationCloseAndUpdateResult CloseAndUpdate(bool requireCompleteUpdate, PubSubConfigurationRefDataType[] configurationReferences)
    {
        PubSubConfigurationCloseAndUpdateResult? result = null;

        // A null File means the stream has already been disposed.
        if (File == null) throw new ObjectDisposedException(nameof(FileObjectStream));

        var model = (PubSubConfigurationModel)File;

        // With a zero handle no update is sent and null is returned.
        if (FileHandle != 0)
        {
            result = model.CloseAndUpdate(FileHandle, requireCompleteUpdate, configurationReferences);
        }

        // close the file.
        Dispose(true);

        return result!;
    }
    #endregion
}
