/*
 * Two ways to resolve a target: by id or by alias.
 */
namespace Pritador.Fusion.Pipeline.IndustrialAutomation.Models;

public enum ResolutionStrategy
{
    LookupById,
    LookupByAlias
}
