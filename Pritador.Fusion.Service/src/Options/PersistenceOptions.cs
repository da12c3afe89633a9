/*
 * Chooses how state is persisted: in files, in a database, or automatically.
 */
namespace Pritador.Fusion.Service.Options
{
    public enum PersistenceProviderKind
    {
        File,
        Database,
        Auto
    }

    public class PersistenceOptions 
    {
        public PersistenceProviderKind Provider { get; set; }
    }
}
