/*
 * Marks classes or methods with an attribute that carries a settable Admin flag.
 */
namespace Pritador.Fusion.Infrastructure.Attributes;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class AuthorizeAttribute : Attribute
{
    public bool Admin { get; set; }
}
