/*
 * Holds a string-keyed map of dashboard data sources that Orleans can serialize, starting empty.
 */
using Orleans;
using Pritador.Fusion.Infrastructure.Domain;

namespace Pritador.Fusion.Service.Grains;

[GenerateSerializer]
public class DashboardState
{
    /// <summary>
    /// Orleans matches this field by Id 0, so changing it breaks reading previously serialized
    /// data.
    /// </summary>
    [Id(0)]
    public Dictionary<string, DashboardDataSource> LastDataSources { get; set; } = new Dictionary<string, DashboardDataSource>();
}
