/*
 * Extends the backup context with an Orleans cluster client, so restore code can reach the cluster
 * alongside the schema assembly held by the base.
 */
using Pritador.Schema;
using Orleans;

namespace Pritador.Fusion.Service.Services.Backup;

public sealed class BackupRestoreContext : BackupContext
{
    private readonly IClusterClient _clusterClient;
    
    public BackupRestoreContext(SchemaAssembly schemaAssembly, IClusterClient clusterClient) : base(schemaAssembly)
    {
        _clusterClient = clusterClient;
    }

    public IClusterClient ClusterClient => _clusterClient;
}
