// Stand-in for the NormeTra.UaBase OPC UA SDK, which is not served here: the Begin/End request state.
// Only the members that NormeTra.UaClient calls, written from those callers.
using System.Runtime.ExceptionServices;

namespace NormeTra.UaBase;

/// <summary>
/// The state of one asynchronous operation. It completes once, either with <see cref="OperationCompleted"/>
/// or with a fault; later completions are ignored. The callback runs when it completes.
/// </summary>
public class AsyncResultBase : IAsyncResult
{
    private readonly AsyncCallback? _callback;
    private readonly ManualResetEvent _completed = new(false);
    private readonly int _timeout;
    private Exception? _error;
    private bool _isCompleted;

    public AsyncResultBase(AsyncCallback? callback, object? callbackData, int timeout)
    {
        _callback = callback;
        AsyncState = callbackData;
        _timeout = timeout;
    }

    public object? AsyncState { get; }

    public WaitHandle AsyncWaitHandle => _completed;

    public bool CompletedSynchronously => false;

    public bool IsCompleted
    {
        get { lock (_completed) return _isCompleted; }
    }

    public void OperationCompleted() => Complete(null);

    public void Fault(Exception error) => Complete(error);

    public void Fault(StatusCode statusCode) => Complete(new StatusException(statusCode));

    /// <summary>
    /// Waits until the operation completes (at most its timeout, when that is above 0) and rethrows its
    /// fault. A wait that runs out throws a StatusException with BadTimeout.
    /// </summary>
    public static void WaitForComplete(IAsyncResult result)
    {
        if (result is not AsyncResultBase state)
            throw new ArgumentException("The result was not made by this library.", nameof(result));

        if (!state._completed.WaitOne(state._timeout > 0 ? state._timeout : Timeout.Infinite))
            throw new StatusException(StatusCodes.BadTimeout);

        if (state._error != null)
            ExceptionDispatchInfo.Capture(state._error).Throw();
    }

    private void Complete(Exception? error)
    {
        lock (_completed)
        {
            if (_isCompleted)
                return;
            _isCompleted = true;
            _error = error;
            _completed.Set();
        }

        _callback?.Invoke(this);
    }
}
