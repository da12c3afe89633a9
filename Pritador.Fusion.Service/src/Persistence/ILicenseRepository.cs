using Pritador.Fusion.Service.Persistence.Sqlite;

namespace Pritador.Fusion.Service.Persistence
{
    /// <summary>
    /// Persists which entity identifiers are licensed for the running instance.
    /// </summary>
    public interface ILicenseRepository
    {
        /// <summary>
        /// Gets the licensed entities for the current running instance of Qbit Service.
        /// </summary>
        Task<LicenseAllocations> GetAllocationsAsync(CancellationToken cancellationToken);

        Task SetAllocationsAsync(IReadOnlyList<Guid> entityIds, CancellationToken cancellationToken);
    }
}
