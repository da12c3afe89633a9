/*
 * Declares license operations: reading the current License, testing it with a predicate, updating
 * allocations, and scheduling the next check. It also covers reset and refresh, trial activation,
 * online and offline activation and deactivation, and building offline request data.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Pritador.Licensing;
using Pritador.Fusion.Infrastructure.Domain.Licensing;
using License = Pritador.Fusion.Infrastructure.Domain.Licensing.License;

namespace Pritador.Fusion.Service.Services
{
    public interface ILicenseService
    {
        ValueTask<License> GetLicenseAsync();

        ValueTask<bool> QueryAsync(Predicate<License> query);

        ValueTask UpdateLicenseAsync(IReadOnlyCollection<LicenseAllocation> allocations);

        ValueTask SetNextLicenseCheckAsync();

        Task ResetAsync();

        Task RefreshAsync();

        Task<bool> ActivateTrialAsync();

        Task<bool> ActivateOfflineAsync(LicenseActivation activation);

        Task<bool> ActivateOnlineAsync(LicenseActivation activation);

        Task DeactivateOnlineAsync();

        Task DeactivateOfflineAsync();

        /// <summary>
        /// Takes the same LicenseActivation as the Activate methods and returns the request data as
        /// a string.
        /// </summary>
        Task<string> GetOfflineActivationRequestDataAsync(LicenseActivation activation);
    }
}
