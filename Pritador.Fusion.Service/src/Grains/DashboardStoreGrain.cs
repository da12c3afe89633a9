/*
 * Stateless grain that lists the dashboard index from the repository and creates new dashboards.
 * Creation stamps both timestamps, stores the dashboard, then registers a license allocation for
 * its id with the license grain at Guid.Empty.
 */
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain.Dashboards;
using Pritador.Fusion.Infrastructure.Domain.Licensing;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Service.Persistence;

namespace Pritador.Fusion.Service.Grains;

public class DashboardStoreGrain : Orleans.Grain, IDashboardStoreGrain
{
    private readonly IDashboardRepository _dashboardRepository;
    private readonly IGrainFactory _grainFactory;
    
    public DashboardStoreGrain(IDashboardRepository dashboardRepository, IGrainFactory grainFactory)
    {
        _dashboardRepository = dashboardRepository;
        _grainFactory = grainFactory;
    }
    
    [Authorize]
    public async Task<DashboardIndex> GetAllAsync(CancellationToken cancellationToken)
    {
        return await _dashboardRepository.GetAllAsync(cancellationToken);
    }

    [Authorize(Admin = true)]
    public async Task CreateAsync(Dashboard dashboard, CancellationToken cancellationToken)
    {
        var licensingSupervisor = _grainFactory.GetGrain<ILicenseGrain>(Guid.Empty);
        // Reads DateTime.UtcNow directly, unlike DashboardGrain's injected TimeProvider, and gives
        // both timestamps the same instant.
        var utcNow = DateTime.UtcNow;
        dashboard.DateCreated = utcNow;
        dashboard.DateLastModified = utcNow;
        // The dashboard is stored before its allocation is added, so if the allocation call fails
        // the stored dashboard remains without one.
        await _dashboardRepository.AddAsync(dashboard, cancellationToken);
        await licensingSupervisor.AddAllocationAsync(new LicenseAllocation
        {
            EntityType = LicenseConstants.DashboardKind,
            EntityId = dashboard.Id
        }, cancellationToken);
    }
}
