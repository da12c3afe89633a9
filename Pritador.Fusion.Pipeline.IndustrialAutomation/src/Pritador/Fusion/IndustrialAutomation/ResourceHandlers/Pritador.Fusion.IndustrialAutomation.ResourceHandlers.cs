/*
 * Carries the connection and transaction timeouts for a tag database read request.
 */
namespace Pritador.Fusion.IndustrialAutomation.ResourceHandlers
{
    public class ReadTagDatabaseRequest
    {
        public int ConnectionTimeout { get; set; }
        public int TransactionTimeout { get; set; }
    }
}
