using System;
using System.Collections.Generic;
using NormeTra.UaBase;

namespace NormeTra.UaClient;

/// <summary>
/// A model for the PubSubConfigurationType file.
/// </summary>
public class PubSubConfigurationModel : FileModel
{
    #region Public Constructors

    /// <summary>
    /// Initializes the model.
    /// </summary>
    /// <param name="application">The application from which information identifying the client is obtained.</param>
    public PubSubConfigurationModel(ApplicationInstanceBase application) :
        base(application)
    {
        // do nothing.
    }

    /// <summary>
    /// Initializes the model from an existing session.
    /// </summary>
    /// <param name="session">The session on which all of the calls are made.</param>
    public PubSubConfigurationModel(Session session) :
        base(session)
    {
        // do nothing.
    }
    #endregion

    #region Public Methods

    /// <returns>The result of the CloseAndUpdate operation.</returns>
    public PubSubConfigurationCloseAndUpdateResult CloseAndUpdate(
        uint fileHandle,
        bool requireCompleteUpdate,
        PubSubConfigurationRefDataType[] configurationReferences)
    {
        // A timeout of 0 falls back to DefaultRequestSettings.OperationTimeout in
        // BeginCloseAndUpdate, and the call blocks until the request completes or faults.
        var request = BeginCloseAndUpdate(fileHandle, requireCompleteUpdate, configurationReferences, 0, null, null);
        return EndCloseAndUpdate(request);
    }

    /// <param name="timeout">The number of milliseconds to wait for the operation to complete before it fails.  Use 0 for no timeout.</param>
    /// <returns>The result of the CloseAndUpdate operation.</returns>
    public PubSubConfigurationCloseAndUpdateResult CloseAndUpdate(
        uint fileHandle,
        bool requireCompleteUpdate,
        PubSubConfigurationRefDataType[] configurationReferences,
        int timeout)
    {
        var request = BeginCloseAndUpdate(fileHandle, requireCompleteUpdate, configurationReferences, timeout, null, null);
        return EndCloseAndUpdate(request);
    }

    /// <param name="timeout">The number of milliseconds to wait for the operation to complete before it fails.  Use 0 for no timeout.</param>
    /// <param name="callback">An AsyncCallback delegate which references the method to invoke when the operation is complete.</param>
    /// <param name="callbackData">User defined data which is saved with the request state.</param>
    /// <returns>An object which is used to identify the request.</returns>
    public IAsyncResult BeginCloseAndUpdate(
        uint fileHandle,
        bool requireCompleteUpdate,
        PubSubConfigurationRefDataType[] configurationReferences,
        int timeout,
        AsyncCallback? callback,
        object? callbackData)
    {
        // Any zero or negative timeout means the default. For example, -5 and 0 both become
        // DefaultRequestSettings.OperationTimeout.
        if (timeout <= 0) timeout = DefaultRequestSettings.OperationTimeout;

        // The deadline is fixed here, so connect time counts against the same budget. Each call
        // gets only the milliseconds left, worked out by GetRequestSettings.
        var state = new CloseAndUpdateAsyncState(callback, callbackData, timeout)
        {
            Session = Session,
              
            RequireCompleteUpdate = requireCompleteUpdate,
            ConfigurationReferences = configurationReferences,
              
            FileHandle = fileHandle,
            Deadline = DateTime.UtcNow.AddMilliseconds(timeout)
        };

        // check if an existing session needs to be activated.
        if (!IsConnected)
        {
            // The call is sent from OnCloseAndUpdateConnectComplete once the connection is ready.
            // Session is read again after BeginConnect so the callback can tell whether it was
            // replaced.
            BeginConnect(OnCloseAndUpdateConnectComplete, state);
            state.Session = Session;
            return state;
        }

        // Errors here, including a TimeoutException from GetRequestSettings, are kept on the state
        // and rethrown only when the caller waits in EndCloseAndUpdate.
        try
        {
            // send the request.
            List<Variant> inputArguments = [
                state.FileHandle,
                state.RequireCompleteUpdate,
		        new Variant(state.ConfigurationReferences)
            ];

            state.Session!.BeginCall(
                FileNodeId,
                MethodIds.PubSubConfigurationType_CloseAndUpdate,
                inputArguments,
                GetRequestSettings(state.Deadline),
                OnCloseAndUpdateCallComplete,
                state);
        }
        catch (Exception e)
        {
            state.Fault(e);
        }

        return state;

    }

    /// <summary>
    /// Waits for the async operation to complete.
    /// </summary>
    /// <param name="result">The result.</param>
    /// <returns>The result of the CloseAndUpdate operation.</returns>
    public PubSubConfigurationCloseAndUpdateResult EndCloseAndUpdate(IAsyncResult result)
    {
        // Any result not made by BeginCloseAndUpdate, null included, gets an
        // ArgumentNullException.
        if (result is not CloseAndUpdateAsyncState state) throw new ArgumentNullException(nameof(result));
        AsyncResultBase.WaitForComplete(state);
        return state.Result!;

    }

    private void OnCloseAndUpdateConnectComplete(IAsyncResult result)
    {
        var state = (CloseAndUpdateAsyncState)result.AsyncState!;

        try
        {
            state.Session!.EndConnect(result);

            // If the model's session changed while connecting, the request is dropped rather than
            // sent on a session the caller did not start with.
            if (state.Session != Session)
            {
                state.Fault(StatusCodes.BadOperationAbandoned);
                return;
            }

            // send the request.
            List<Variant> inputArguments = [
                state.FileHandle,
                state.RequireCompleteUpdate,
		        new Variant(state.ConfigurationReferences)
            ];

            state.Session.BeginCall(
                FileNodeId,
                MethodIds.PubSubConfigurationType_CloseAndUpdate,
                inputArguments,
                GetRequestSettings(state.Deadline),
                OnCloseAndUpdateCallComplete,
                state);
        }
        catch (Exception e)
        {
            state.Fault(e);
        }
    }

    private void OnCloseAndUpdateCallComplete(IAsyncResult result)
    {
        var state = (CloseAndUpdateAsyncState)result.AsyncState!;
        try
        {
            List<StatusCode>? inputArgumentResults;
            List<Variant>? outputArguments;

            var itemResult = state.Session!.EndCall(result, out inputArgumentResults, out outputArguments);

            // The session is checked after EndCall, so a reply from a replaced session is thrown
            // away even when it succeeded.
            if (state.Session != Session)
            {
                state.Fault(StatusCodes.BadOperationAbandoned);
                return;
            }

            if (itemResult.IsBad())
            {
                state.Fault(itemResult);
                return;
            }

            // The session is closed before the output is checked, so a malformed reply still
            // leaves the session closed.
            if (MustCloseSession) Disconnect();

            // The method must return four outputs: changes applied, reference results,
            // configuration values and configuration objects. Fewer outputs means failure.
            if (outputArguments == null || outputArguments.Count < 4)
            {
                state.Fault(StatusCodes.BadUnexpectedError);
                return;
            }

            // Outputs that have the wrong type become false or null, not exceptions, so the result
            // arrays can be null.
            state.Result = new PubSubConfigurationCloseAndUpdateResult(
                outputArguments[0].GetValue(false),
                outputArguments[1].GetValue((StatusCode[]?)null),
                outputArguments[2].GetValue((PubSubConfigurationValueDataType[]?)null),
                outputArguments[3].GetValue((NodeId[]?)null));

            state.OperationCompleted();
        }
        catch (Exception e)
        {
            state.Fault(e);
        }

    }

    /// <summary>
    /// Holds the inputs and the deadline between Begin, the connect callback and the call callback,
    /// and carries the final result to EndCloseAndUpdate.
    /// </summary>
    private class CloseAndUpdateAsyncState : AsyncResultBase
    {
        public CloseAndUpdateAsyncState(AsyncCallback? callback, object? callbackData, int timeout) : base(callback, callbackData, timeout)
        {
            // intentionally blank
        }

        public Session? Session;
        public DateTime Deadline;
        public uint FileHandle;
        public bool RequireCompleteUpdate;
        public PubSubConfigurationRefDataType[]? ConfigurationReferences;
        public PubSubConfigurationCloseAndUpdateResult? Result;
    }

    /// <returns>The result of the ReserveIds operation.</returns>
    public PubSubConfigurationReserveIdsResult ReserveIds(string transportProfileUri, ushort numReqWriterGroupIds, ushort numReqDataSetWriterIds)
    {
        var request = BeginReserveIds(transportProfileUri, numReqWriterGroupIds, numReqDataSetWriterIds, 0, null, null);
        return EndReserveIds(request);
    }

    /// <param name="timeout">The number of milliseconds to wait for the operation to complete before it fails.  Use 0 for no timeout.</param>
    /// <returns>The result of the ReserveIds operation.</returns>
    public PubSubConfigurationReserveIdsResult ReserveIds(string transportProfileUri, ushort numReqWriterGroupIds, ushort numReqDataSetWriterIds, int timeout)
    {
        var request = BeginReserveIds(transportProfileUri, numReqWriterGroupIds, numReqDataSetWriterIds, timeout, null, null);
        return EndReserveIds(request);
    }

    /// <param name="timeout">The number of milliseconds to wait for the operation to complete before it fails.  Use 0 for no timeout.</param>
    /// <param name="callback">An AsyncCallback delegate which references the method to invoke when the operation is complete.</param>
    /// <param name="callbackData">User defined data which is saved with the request state.</param>
    /// <returns>An object which is used to identify the request.</returns>
    public IAsyncResult BeginReserveIds(string transportProfileUri, ushort numReqWriterGroupIds, ushort numReqDataSetWriterIds, int timeout, AsyncCallback? callback, object? callbackData)
    {
        // Any zero or negative timeout means DefaultRequestSettings.OperationTimeout.
        if (timeout <= 0) timeout = DefaultRequestSettings.OperationTimeout;

        var state = new ReserveIdsAsyncState(callback, callbackData, timeout)
        {
            Session = Session,

            TransportProfileUri = transportProfileUri,
            NumReqWriterGroupIds = numReqWriterGroupIds,
            NumReqDataSetWriterIds = numReqDataSetWriterIds,

            Deadline = DateTime.UtcNow.AddMilliseconds(timeout)
        };

        // check if an existing session needs to be activated.
        if (!IsConnected)
        {
            // The request is sent from OnReserveIdsConnectComplete after the connection is made.
            BeginConnect(OnReserveIdsConnectComplete, state);
            state.Session = Session;
            return state;
        }

        try
        {
            // send the request.
            List<Variant> inputArguments = [
                state.TransportProfileUri,
                new Variant(state.NumReqWriterGroupIds),
		        new Variant(state.NumReqDataSetWriterIds)
            ];

            state.Session!.BeginCall(
                FileNodeId,
                MethodIds.PubSubConfigurationType_ReserveIds,
                inputArguments,
                GetRequestSettings(state.Deadline),
                OnReserveIdsCallComplete,
                state);
        }
        catch (Exception e)
        {
            state.Fault(e);
        }

        return state;

    }

    /// <summary>
    /// Waits for the async operation to complete.
    /// </summary>
    /// <param name="result">The result.</param>
    /// <returns>The result of the ReserveIds operation.</returns>
    public PubSubConfigurationReserveIdsResult EndReserveIds(IAsyncResult result)
    {
        // Any result not made by BeginReserveIds, null included, gets an ArgumentNullException.
        if (result is not ReserveIdsAsyncState state) throw new ArgumentNullException(nameof(result));
        AsyncResultBase.WaitForComplete(state);
        return state.Result!;

    }

    private void OnReserveIdsConnectComplete(IAsyncResult result)
    {
        var state = (ReserveIdsAsyncState)result.AsyncState!;

        try
        {
            state.Session!.EndConnect(result);

            if (state.Session != Session)
            {
                state.Fault(StatusCodes.BadOperationAbandoned);
                return;
            }

            // send the request.
            List<Variant> inputArguments = [
                state.TransportProfileUri,
                new Variant(state.NumReqWriterGroupIds),
		        new Variant(state.NumReqDataSetWriterIds)
            ];

            state.Session.BeginCall(
                FileNodeId,
                MethodIds.PubSubConfigurationType_ReserveIds,
                inputArguments,
                GetRequestSettings(state.Deadline),
                OnReserveIdsCallComplete,
                state);
        }
        catch (Exception e)
        {
            state.Fault(e);
        }
    }

    private void OnReserveIdsCallComplete(IAsyncResult result)
    {
        var state = (ReserveIdsAsyncState)result.AsyncState!;
        try
        {
            List<StatusCode>? inputArgumentResults;
            List<Variant>? outputArguments;

            var itemResult = state.Session!.EndCall(result, out inputArgumentResults, out outputArguments);

            // Drops the reply if the model's session was replaced while the call was running.
            if (state.Session != Session)
            {
                state.Fault(StatusCodes.BadOperationAbandoned);
                return;
            }

            if (itemResult.IsBad())
            {
                state.Fault(itemResult);
                return;
            }

            if (MustCloseSession) Disconnect();

            // Three outputs are expected: the default publisher id, writer group ids and dataset
            // writer ids.
            if (outputArguments == null || outputArguments.Count < 3)
            {
                state.Fault(StatusCodes.BadUnexpectedError);
                return;
            }

            // If the first output has the wrong type it becomes an empty Variant, and the id
            // arrays can be null.
            state.Result = new PubSubConfigurationReserveIdsResult(
                outputArguments[0].GetValue(new Variant()),
                outputArguments[1].GetValue((ushort[]?)null),
                outputArguments[2].GetValue((ushort[]?)null));

            state.OperationCompleted();
        }
        catch (Exception e)
        {
            state.Fault(e);
        }

    }

    private class ReserveIdsAsyncState : AsyncResultBase
    {
        public ReserveIdsAsyncState(AsyncCallback? callback, object? callbackData, int timeout) : base(callback, callbackData, timeout)
        {
            // intentionally blank
        }

        public Session? Session;
        public DateTime Deadline;
        public string? TransportProfileUri;
        /// <summary>
        /// The counts are stored as ushort, and that is the type they are sent with.
        /// </summary>
        public ushort NumReqWriterGroupIds;
        public ushort NumReqDataSetWriterIds;
        public PubSubConfigurationReserveIdsResult? Result;
    }

    /// <summary>
    /// Gives each call only the time left before the shared deadline. For example, a 30000 ms
    /// deadline with 12500 ms already used leaves OperationTimeout 17500.
    /// </summary>
    private RequestSettings GetRequestSettings(DateTime deadline)
    {
        var millisecondsLeft = (deadline - DateTime.UtcNow).TotalMilliseconds;

        // Throws when the deadline has passed, before any request goes out.
        if (millisecondsLeft <= 0)
        {
            throw new TimeoutException();
        }

        // Only the timeout changes; the diagnostics masks and operation limit come from
        // DefaultRequestSettings, and RequestId keeps its default.
        var settings = new RequestSettings
        {
            OperationTimeout = (int)millisecondsLeft,
            DiagnosticsMasks = DefaultRequestSettings.DiagnosticsMasks,
            MaxOperationsPerRequest = DefaultRequestSettings.MaxOperationsPerRequest
        };

        return settings;
    }
    #endregion
}
