using Pritador.Fusion.Infrastructure.Domain.Dashboards;

namespace Pritador.Fusion.Service.Persistence.Sqlite
{
    public partial class SqliteDbTagRepository : ITagRepository
    {
    }
}
