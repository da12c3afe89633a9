/*
 * Cluster settings for the Orleans host. The constructor sets local defaults: a loopback
 * advertised address, a local oracle URL, silo port 11111, gateway port 30000, and non-standalone
 * mode.
 */
using Pritador.Fusion.Infrastructure;

namespace Pritador.Fusion.Service.Options
{
    public partial class ClusterOptions
    {
        public string Id { get; set; }
        public string AdvertisedAddress { get; set; }
        public string OracleAddress { get; set; }
        public string Provider { get; set; }
        public int SiloPort { get; set; }
        public int GatewayPort { get; set; }
        public bool Standalone { get; set; }        
    }

    public partial class ClusterOptions
    {
        public ClusterOptions() 
        {
            // Id and Provider take shared constants, not literals.
            Id = Constants.ServiceId;
            AdvertisedAddress = "127.0.0.1";
            OracleAddress = "http://localhost:8500";
            Provider = Constants.SingleClusterProvider;
            SiloPort = 11111;
            GatewayPort = 30000;
            Standalone = false;
        }
    }
}
