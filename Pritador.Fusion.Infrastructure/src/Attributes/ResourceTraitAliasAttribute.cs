namespace Pritador.Fusion.Infrastructure.Attributes;

/// <summary>
/// Other names a resource trait is known by.
/// </summary>
[AttributeUsage(AttributeTargets.Interface)]
public class ResourceTraitAliasAttribute : Attribute
{
    public string[] Aliases { get; }

    public ResourceTraitAliasAttribute(params string[] aliases)
    {
        Aliases = aliases;
    }
}
