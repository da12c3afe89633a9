/*
 * Provider-specific hooks that append an escaped identifier or string literal to a StringBuilder.
 */
using System.Text;

namespace Pritador.Fusion.Pipeline.Database.Infrastructure;

public abstract class SqlDialect
{
    public abstract void EscapeIdentifier(StringBuilder builder, string value);

    public abstract void EscapeString(StringBuilder builder, string value);
}
