// Stand-in for the part of the NormeTra.UaClient SDK assembly that NormeTra.UaClient does not hold
// (the SDK is not served here). Built into NormeTra.UaClient beside that project's own files. Only the members
// that NormeTra.UaClient and Pritador.Fusion.Pipeline.Opc call, written from those callers. A Session talks to the
// in-memory stand-in server (NormeTra.UaBase.StandInServer) of its endpoint URL; on this machine its
// first connect starts that server.
using NormeTra.UaBase;

namespace NormeTra.UaClient;

public enum SecuritySelection
{
    /// <summary>No signing or encryption: the only mode the stand-in server offers.</summary>
    None,
    SignAndEncrypt,
}

public enum RetryInitialConnect
{
    NoRetries,
}

public enum SubscriptionCleanupPolicy
{
    DeleteSubscriptions,
}

/// <summary>How a session signs in: anonymous, or with a user name and password.</summary>
public class UserIdentity
{
    public UserIdentity()
    {
    }

    public UserIdentity(string userName, string password)
    {
        UserName = userName;
        Password = password;
    }

    public string? UserName { get; }
    public string? Password { get; }
}

public class BrowseContext
{
    public BrowseDirection BrowseDirection { get; set; }
    public bool IncludeSubtypes { get; set; }
    public uint MaxReferencesToReturn { get; set; }
    public uint NodeClassMask { get; set; }
}

/// <summary>No caller creates subscriptions, so the stand-in offers none; the type is named by MonitoredItem.</summary>
public class Subscription
{
}

/// <summary>Named by ModelObjectChangedEventArgs; nothing creates one.</summary>
public class ModelHandle
{
}

/// <summary>
/// A client session. Each Begin call runs on the thread pool against the server and completes its
/// result; the End call waits for it and throws the request's StatusException, if any.
/// </summary>
public class Session
{
    private readonly List<Request> _inFlight = [];
    private volatile AddressSpace? _server;

    /// <summary>The stand-in server asks nothing of the client application.</summary>
    public Session(ApplicationInstanceBase application)
    {
    }

    public RequestSettings DefaultRequestSettings { get; set; } = new();

    /// <summary>Null signs in anonymously.</summary>
    public UserIdentity? UserIdentity { get; set; }

    public NodeCache Cache { get; } = new();

    internal bool IsConnected => _server != null;

    private AddressSpace Server => _server ?? throw new StatusException(StatusCodes.BadServerNotConnected);

    /// <summary>Cancels the requests in flight with that request id; they fail with BadRequestCancelledByClient.</summary>
    public void Cancel(uint requestId, RequestSettings requestSettings)
    {
        lock (_inFlight)
        {
            foreach (var request in _inFlight.Where(r => r.RequestId == requestId))
                request.Fault(StatusCodes.BadRequestCancelledByClient);
        }
    }

    public IAsyncResult BeginConnect(string endpointUrl, SecuritySelection securitySelection,
        IList<string>? preferredLocales, RetryInitialConnect retryInitialConnect, RequestSettings requestSettings,
        AsyncCallback? callback, object? callbackData) =>
        Begin(requestSettings, callback, callbackData, () =>
        {
            var server = StandInServer.Find(endpointUrl)
                         ?? throw new StatusException(StatusCodes.BadCommunicationError);
            if (securitySelection != SecuritySelection.None)
                throw new StatusException(StatusCodes.BadSecurityPolicyRejected);
            var status = server.ActivateSession(UserIdentity?.UserName, UserIdentity?.Password);
            if (status.IsBad())
                throw new StatusException(status);
            _server = server;
            return null;
        });

    public void EndConnect(IAsyncResult result) => End<object?>(result);

    public IAsyncResult BeginDisconnect(SubscriptionCleanupPolicy policy, RequestSettings requestSettings,
        AsyncCallback? callback, object? callbackData) =>
        Begin(requestSettings, callback, callbackData, () =>
        {
            _server = null;
            return null;
        });

    public void EndDisconnect(IAsyncResult result) => End<object?>(result);

    public IAsyncResult BeginBrowse(NodeId nodeToBrowse, BrowseContext context, RequestSettings requestSettings,
        AsyncCallback? callback, object? callbackData) =>
        Begin(requestSettings, callback, callbackData,
            () => Server.Browse(nodeToBrowse, context.NodeClassMask, context.MaxReferencesToReturn));

    /// <summary>The stand-in returns every reference at once, so the continuation point is always null.</summary>
    public List<ReferenceDescription> EndBrowse(IAsyncResult result, out byte[]? continuationPoint)
    {
        continuationPoint = null;
        return End<List<ReferenceDescription>>(result);
    }

    /// <summary>The stand-in always reads the current value, which meets any maxAge.</summary>
    public IAsyncResult BeginRead(IList<ReadValueId> nodesToRead, double maxAge, TimestampsToReturn timestampsToReturn,
        RequestSettings requestSettings, AsyncCallback? callback, object? callbackData)
    {
        var items = nodesToRead.ToList();
        return Begin(requestSettings, callback, callbackData,
            () =>
            {
                var server = Server;
                return items.Select(item => server.Read(item, timestampsToReturn)).ToList();
            });
    }

    public List<DataValue> EndRead(IAsyncResult result) => End<List<DataValue>>(result);

    public IAsyncResult BeginWrite(IList<WriteValue> nodesToWrite, RequestSettings requestSettings,
        AsyncCallback? callback, object? callbackData)
    {
        var items = nodesToWrite.ToList();
        return Begin(requestSettings, callback, callbackData,
            () =>
            {
                var server = Server;
                return items.Select(item => server.Write(item)).ToList();
            });
    }

    public List<StatusCode> EndWrite(IAsyncResult result) => End<List<StatusCode>>(result);

    public IAsyncResult BeginCall(NodeId objectId, NodeId methodId, List<Variant> inputArguments,
        RequestSettings requestSettings, AsyncCallback? callback, object? callbackData) =>
        Begin(requestSettings, callback, callbackData, () => (object)Server.Call(objectId, methodId));

    /// <summary>Returns the call's status; the stand-in's calls carry no argument results or outputs.</summary>
    public StatusCode EndCall(IAsyncResult result, out List<StatusCode> inputArgumentResults,
        out List<Variant> outputArguments)
    {
        inputArgumentResults = [];
        outputArguments = [];
        return End<StatusCode>(result);
    }

    private IAsyncResult Begin(RequestSettings? requestSettings, AsyncCallback? callback, object? callbackData,
        Func<object?> work)
    {
        var settings = requestSettings ?? DefaultRequestSettings;
        var request = new Request(callback, callbackData, settings.OperationTimeout, settings.RequestId);
        lock (_inFlight)
            _inFlight.Add(request);

        Task.Run(() =>
        {
            try
            {
                request.Result = work();
                request.OperationCompleted();
            }
            catch (Exception e)
            {
                request.Fault(e);
            }
            finally
            {
                lock (_inFlight)
                    _inFlight.Remove(request);
            }
        });
        return request;
    }

    private static T End<T>(IAsyncResult result)
    {
        if (result is not Request request)
            throw new ArgumentException("The result was not made by this session.", nameof(result));
        AsyncResultBase.WaitForComplete(request);
        return (T)request.Result!;
    }

    private sealed class Request(AsyncCallback? callback, object? callbackData, int timeout, uint requestId)
        : AsyncResultBase(callback, callbackData, timeout)
    {
        public uint RequestId { get; } = requestId;
        public object? Result { get; set; }
    }
}
