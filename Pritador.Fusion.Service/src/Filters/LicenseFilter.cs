using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Service.Persistence;
using Pritador.Fusion.Service.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Orleans.Runtime;
using System.Reflection;
using System.Threading.Channels;

namespace Pritador.Fusion.Service.Filters
{
    /// <summary>
    /// Predicates requests for licensing tokens, and performs licensing constraint validation 
    /// on grain calls made with an licensing token attached.
    /// </summary>
    internal class LicenseFilter : IIncomingGrainCallFilter
    {
        private ILicenseService _licenseService;

        public LicenseFilter(ILicenseService licenseService)
        {
            _licenseService = licenseService;
        }

        public async Task Invoke(IIncomingGrainCallContext context)
        {
            // Does the current context target method have the LicensableAttribute
            if (IsLicensable(context.ImplementationMethod))
            {
                // Reject the call if the target grain is not a licensed entity
                if(await _licenseService.QueryAsync(license => license.LicensedEntities.Contains(context.TargetId.GetGuidKey())) == false)
                {
                    throw ApiExceptionFactory.CreateNew(x =>
                    {
                        x.Code("00120")
                        .Message("Unlicensed");
                    });
                }
            }

            await context.Invoke();
        }

        private static bool IsLicensable(System.Reflection.MethodInfo methodInfo)
        {
            return methodInfo.GetCustomAttribute<LicensableAttribute>() is not null;
        }
    }
}
