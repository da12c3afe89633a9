namespace Pritador.StoreForward.Infrastructure;

/// <summary>
/// Defines a method for forwarding store forward requests.
/// </summary>
/// <typeparam name="TCommand"></typeparam>
public interface IStoreForwardResolver<TCommand>
{
    /// <summary>
    /// Forwards a batch of store forward requests .
    /// </summary>
    /// <param name="requestBatch">The batch of store forward requests.</param>
    /// <param name="cancellationToken">An optional cancellation token.</param>
    Task ForwardAsync(ArraySegment<StoreForwardRequest<TCommand>> requestBatch, CancellationToken cancellationToken);
}
