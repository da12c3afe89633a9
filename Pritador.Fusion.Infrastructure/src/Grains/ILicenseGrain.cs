/*
 * Orleans grain contract, keyed by a Guid, for reading one license, changing its activation state
 * and managing its allocations. The update methods have no interleaving attribute, so Orleans runs
 * each one to completion, awaits included, before it starts another non-interleaving call on the
 * same grain. InitializeAsync is handled the same way. The fetch and allocation methods always
 * interleave, so they can run while an update is still awaiting.
 */
using System.Collections.Immutable;

using Orleans;
using Orleans.Concurrency;

using Pritador.Fusion.Infrastructure.Domain.Licensing;

namespace Pritador.Fusion.Infrastructure.Grains;

public interface ILicenseGrain : IGrainWithGuidKey
{
    #region Fetch 

    /// <summary>
    /// Read-only and always interleaving, so a fetch never waits behind a pending activation, reset
    /// or refresh.
    /// </summary>
    [AlwaysInterleave, ReadOnly]
    Task<License> GetLicenseAsync();

    #endregion Fetch

    #region Update Methods

    Task<bool> ActivateTrialAsync();

    Task ResetAsync();

    Task RefreshAsync();

    Task<LicenseActivationResponse> ActivateOnlineAsync(LicenseActivationRequest licenseActivationRequest);

    Task<LicenseActivationResponse> ActivateOfflineAsync(LicenseActivationRequest licenseActivationRequest);

    Task<string> GetOfflineActivationRequestDataAsync(LicenseActivationRequest licenseActivationRequest);

    Task DeactivateOnlineAsync();

    Task DeactivateOfflineAsync();
    #endregion Update Methods

    #region Allocations

    /// <summary>
    /// All five allocation members interleave with every other call, so an implementation must
    /// tolerate adds, removals and sets that overlap each other.
    /// </summary>
    [AlwaysInterleave]
    Task<SetLicenseAllocationsResponse> SetAllocationsAsync(SetLicenseAllocationsRequest allocationsRequest, CancellationToken cancellationToken = default);

    [AlwaysInterleave]
    Task<GetLicenseAllocationsResponse> GetAllocationsAsync(CancellationToken cancellationToken = default);

    [AlwaysInterleave]
    Task<SetLicenseAllocationsResponse> RemoveAllocationAsync(Guid entityId, CancellationToken cancellationToken = default);

    [AlwaysInterleave]
    Task<SetLicenseAllocationsResponse> AddAllocationAsync(LicenseAllocation allocate, CancellationToken cancellationToken = default);

    [AlwaysInterleave]
    Task RefreshAllocationsAsync(CancellationToken cancellationToken = default);

    #endregion Allocations

    Task InitializeAsync(CancellationToken cancellationToken);
}
