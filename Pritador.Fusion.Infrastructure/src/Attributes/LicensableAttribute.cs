/*
 * Empty marker attribute that can be applied to methods only.
 */
namespace Pritador.Fusion.Infrastructure.Attributes;

[AttributeUsage(AttributeTargets.Method)]
public class LicensableAttribute : Attribute
{
}
