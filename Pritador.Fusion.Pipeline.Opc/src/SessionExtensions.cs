/*
 * Wraps the UA client session's Begin/End asynchronous calls for browse, connect, disconnect, read
 * and write as awaitable tasks via Task.Factory.FromAsync. Each wrapper first registers the
 * caller's CancellationToken, so that cancelling asks the session to cancel the request identified
 * by requestSettings.RequestId. The registration lives until the awaited call completes.
 * WriteAsync also builds the write list from tags and values and turns the returned status codes
 * into result items.
 */
using NormeTra.UaBase;
using NormeTra.UaClient;

namespace Pritador.Fusion.Pipeline.Opc;

public static class SessionExtensions
{
    /// <summary>
    /// Throws at once if the token is already cancelled, so no request is started; otherwise the
    /// caller must dispose the returned registration to stop later cancellations from reaching the
    /// session.
    /// </summary>
    private static CancellationTokenRegistration HandleCancellationToken(this Session session,
        RequestSettings requestSettings, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return cancellationToken.Register(() => session.Cancel(requestSettings.RequestId, session.DefaultRequestSettings));
    }

    public static async Task<IReadOnlyList<ReferenceDescription>> BrowseAsync(this Session session,
        RequestSettings requestSettings,
        NodeId node,
        BrowseContext browseContext,
        CancellationToken token)
    {
        // A null context is replaced by a forward browse that includes subtypes and returns only
        // Object and Variable nodes.
        browseContext ??= new BrowseContext
        {
            BrowseDirection = BrowseDirection.Forward,
            IncludeSubtypes = true,
            MaxReferencesToReturn = 0,
            NodeClassMask = (uint)NodeClass.Object | (uint)NodeClass.Variable
        };

        // With no start node given, browsing begins from a fixed node in namespace 0.
        var nodeId = node ?? new NodeId(84, 0);

        // The registration is disposed when the awaited call completes.
        using var registration = session.HandleCancellationToken(requestSettings, token);
        var asyncResult = session.BeginBrowse(nodeId, browseContext, requestSettings, null, null);
        // Static local factory that builds the End delegate for the given session; the second
        // output of EndBrowse is discarded.
        static Func<IAsyncResult, IReadOnlyList<ReferenceDescription>> func(Session session) => 
            f => session.EndBrowse(f, out _);
        return await Task.Factory.FromAsync(asyncResult, func(session));
    }

    public static async Task ConnectAsync(this Session session, SecuritySelection securitySelection,
        RequestSettings requestSettings, Uri uri, CancellationToken token)
    {
        using var registration = session.HandleCancellationToken(requestSettings, token);
        // Connects with no retry of the initial connect and passes the session as the async state.
        var beginConnect = session.BeginConnect(uri.ToString(), securitySelection, null,
            RetryInitialConnect.NoRetries, requestSettings, null, session);

        await Task.Factory.FromAsync(beginConnect, session.EndConnect);
    }

    public static async Task DisconnectAsync(this Session session, RequestSettings requestSettings, 
        CancellationToken token)
    {
        using var registration = session.HandleCancellationToken(requestSettings, token);
        // Disconnecting also deletes the session's subscriptions.
        var beginDisconnect = session.BeginDisconnect(SubscriptionCleanupPolicy.DeleteSubscriptions, requestSettings, 
            null, null);

        await Task.Factory.FromAsync(beginDisconnect, session.EndDisconnect);
    }

    public static async Task<IReadOnlyList<DataValue>> ReadAsync(this Session session, RequestSettings requestSettings, 
        IList<ReadValueId> nodes, CancellationToken token)
    {
        using var registration = session.HandleCancellationToken(requestSettings, token);
        // Requests both source and server timestamps for each node read.
        var asyncResult = session.BeginRead(nodes, 0, TimestampsToReturn.Both, requestSettings, null, session);

        var reader = new Func<IAsyncResult, IReadOnlyList<DataValue>>(res => session.EndRead(res));
        return await Task.Factory.FromAsync(asyncResult, reader);
    }

    public static async Task<IEnumerable<Models.OpcWriteResultItem>> WriteAsync(this Session session,
        RequestSettings requestSettings,
        IReadOnlyList<OpcResourceOptions.Tag> tags,
        IReadOnlyList<Variant> values,
        IList<WriteValue> writeValues,
        CancellationToken token)
    {
        // tags, values and writeValues are matched by index, so values and writeValues need at
        // least tags.Count entries; existing WriteValue objects are reused and null slots filled,
        // so the caller's list is changed in place.
        for (int i = 0; i < tags.Count; i++)
        {
            writeValues[i] ??= new WriteValue();
            var writeValue = writeValues[i];
            // Path must hold a parseable NodeId string, and only the Value attribute is written.
            writeValue.NodeId = NodeId.Parse(tags[i].Path);
            writeValue.AttributeId = Attributes.Value;
            writeValue.Value = new DataValue
            {
                WrappedValue = values[i]
            };
        }

        // Registration happens after the list is built, so the token is first checked just before
        // the write is sent.
        using var registration = session.HandleCancellationToken(requestSettings, token);
        var asyncResult = session.BeginWrite(writeValues, requestSettings, null, session);
        var endWrite = new Func<IAsyncResult, List<StatusCode>>(res => session.EndWrite(res));
        var writeResult = await Task.Factory.FromAsync(asyncResult, endWrite);
        var items = new Models.OpcWriteResultItem[writeResult.Count];
        // Each status code is paired with the tag at the same index; the message is null for good
        // codes.
        for (int i = 0; i < items.Length; i++)
        {
            items[i] = new Models.OpcWriteResultItem
            {
                Id = tags[i].Id,
                Name = tags[i].GetAlias(),
                ResultCode = writeResult[i].Code,
                Success = writeResult[i].IsGood(),
                Message = writeResult[i].GetErrorMessage()
            };
        }

        return items;
    }

    public struct BrowseResult
    {
        public BrowseResultCollection results;
    }
}
