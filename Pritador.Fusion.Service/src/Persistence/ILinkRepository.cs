using Pritador.Fusion.Infrastructure.Domain;

namespace Pritador.Fusion.Service.Persistence
{
    /// <summary>
    /// Defines persistence services for <see cref="Link">links</see>.
    /// </summary>
    public interface ILinkRepository
    {
        /// <summary>
        /// Adds a new link to persistent storage.
        /// </summary>
        /// <param name="link">The link to add.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
        Task AddLinkAsync(Link link, CancellationToken cancellationToken);

        /// <summary>
        /// Gets a link by id from persistent storage.
        /// </summary>
        /// <param name="id">The unique identifier of the link.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A task whose result holds the <see cref="Link"/> instance that matches the given <paramref name="id"/> if found, otherwise default.</returns>
        Task<Link?> GetLinkByIdAsync(string id, CancellationToken cancellationToken);

        /// <summary>
        /// Gets a link by reference from persistent storage.
        /// </summary>
        /// <param name="refId">The link reference id.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        /// <returns>A task whose result holds the <see cref="Link"/> instance whose reference identifier matches the given <paramref name="refId"/> if found, otherwise default.</returns>
        Task<Link?> GetLinkByRefAsync(string refId, CancellationToken cancellationToken);
    
    }
}
