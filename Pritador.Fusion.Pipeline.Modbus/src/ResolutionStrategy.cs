/*
 * Tells a write how to find its targets: by item Id or by alias.
 */
namespace Pritador.Fusion.Pipeline.Modbus;

public enum ResolutionStrategy
{
    LookupById,
    LookupByAlias,
}
