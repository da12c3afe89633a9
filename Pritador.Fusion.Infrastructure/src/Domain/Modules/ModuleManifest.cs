/*
 * Immutable description of a module: id, display name, description, author, company and semantic
 * version, all set once through the constructor.
 */
namespace Pritador.Fusion.Infrastructure.Domain.Modules;

public sealed class ModuleManifest
{
    public string Id { get; }

    public string DisplayName { get; }

    public string Description { get; }

    public string Author { get; }

    public string Company { get; }

    public SemanticVersion Version { get; }

    public ModuleManifest(string id, string name, string description, string author, string company,
        SemanticVersion version)
    {
        Id = id;
        // The constructor's name parameter becomes DisplayName.
        DisplayName = name;
        Description = description;
        Author = author;
        Company = company;
        Version = version;
    }
}
