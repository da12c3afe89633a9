/*
 * Holds the data directory used for file persistence; it may be null.
 */
namespace Pritador.Fusion.Service.Options
{
    public class FilePersistenceOptions
    {
        public string? DataDirectory { get; set; }
    }
}
