// Stand-in for the file-object bases of the NormeTra.UaClient SDK assembly, which NormeTra.UaClient's
// PubSubConfiguration* files derive from (the SDK is not served here). Built into NormeTra.UaClient.
// Only the members those files call, written from them. Files are opened and closed with the
// standard FileType Open/Close methods; the stand-in server serves no methods, so opening fails there.
using NormeTra.UaBase;

namespace NormeTra.UaClient;

/// <summary>
/// A file object on a server, reached through a session: one it opens itself (and closes again when
/// done, see <see cref="MustCloseSession"/>) or one the caller hands in.
/// </summary>
public class FileModel
{
    public FileModel(ApplicationInstanceBase application)
    {
        Session = new Session(application);
        MustCloseSession = true;
    }

    public FileModel(Session session)
    {
        Session = session;
    }

    public Session Session { get; }

    public bool IsConnected => Session.IsConnected;

    public NodeId FileNodeId { get; set; } = null!;

    public string EndpointUrl { get; set; } = null!;

    public RequestSettings DefaultRequestSettings => Session.DefaultRequestSettings;

    /// <summary>True when the model opened the session itself.</summary>
    public bool MustCloseSession { get; }

    public IAsyncResult BeginConnect(AsyncCallback? callback, object? callbackData) =>
        Session.BeginConnect(EndpointUrl, SecuritySelection.None, null, RetryInitialConnect.NoRetries,
            DefaultRequestSettings, callback, callbackData);

    public void Disconnect() =>
        Session.EndDisconnect(Session.BeginDisconnect(SubscriptionCleanupPolicy.DeleteSubscriptions,
            DefaultRequestSettings, null, null));

    internal StatusCode Call(NodeId methodId, List<Variant> inputArguments, out List<Variant> outputArguments) =>
        Session.EndCall(Session.BeginCall(FileNodeId, methodId, inputArguments, DefaultRequestSettings, null, null),
            out _, out outputArguments);
}

/// <summary>
/// An open file of a <see cref="FileModel"/>. The constructor opens it (connecting first when needed)
/// and throws a StatusException when the server refuses; disposing closes it.
/// </summary>
public class FileObjectStream : IDisposable
{
    public FileObjectStream(FileModel model)
        : this(model, FileAccessModes.Read)
    {
    }

    public FileObjectStream(FileModel model, FileAccessModes accessMode)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!model.IsConnected)
            model.Session.EndConnect(model.BeginConnect(null, null));

        var status = model.Call(MethodIds.FileType_Open, [new Variant((byte)accessMode)], out var outputs);
        if (status.IsBad())
        {
            if (model.MustCloseSession)
                model.Disconnect();
            throw new StatusException(status);
        }

        File = model;
        FileHandle = outputs.Count > 0 ? outputs[0].GetValue(0u) : 0;
    }

    /// <summary>Null once disposed.</summary>
    public FileModel? File { get; private set; }

    public uint FileHandle { get; private set; }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposing || File == null)
            return;

        if (FileHandle != 0 && File.IsConnected)
            File.Call(MethodIds.FileType_Close, [FileHandle], out _);
        if (File.MustCloseSession && File.IsConnected)
            File.Disconnect();

        FileHandle = 0;
        File = null;
    }
}
