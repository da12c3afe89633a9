/*
 * Holds the connection settings for a PLC resource: route path, model, connect and transaction
 * timeouts in milliseconds, and a connection limit.
 */
namespace Pritador.Fusion.Pipeline.IndustrialAutomation;

public class PlcConnectionOptions
{
    public string RoutePath { get; set; }
    public string Model { get; set; }
    public int TimeoutConnectMilliseconds { get; set; }
    public int TimeoutTransactionMilliseconds { get; set; }
    public int MaxConnections { get; set; }
}
