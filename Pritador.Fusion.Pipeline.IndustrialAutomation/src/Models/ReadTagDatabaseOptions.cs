/*
 * Options for reading a tag database; it holds only a transaction timeout.
 */
namespace Pritador.Fusion.Pipeline.IndustrialAutomation.Models;

[GenerateSerializer]
public class ReadTagDatabaseOptions
{
    [Id(0)]
    public int TransactionTimeout { get; set; }
}
