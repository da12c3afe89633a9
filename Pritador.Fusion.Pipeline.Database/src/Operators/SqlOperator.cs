/*
 * Shared base for the SQL operators; SqlOptions holds the resource id and store-forward bypass
 * flag.
 */
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Database.Operators;

public abstract class SqlOperator: BasePipelineOperator
{
    public class SqlOptions
    {
        public Guid Resource { get; set; }
        public bool BypassStoreForward { get; set; }
    }
}
