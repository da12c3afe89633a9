/*
 * Attribute placed on a module class to carry its identity and descriptive metadata, which
 * ToModuleManifest turns into a ModuleManifest with a parsed semantic version.
 */
using System;

namespace Pritador.Fusion.Infrastructure.Domain.Modules;

/// <summary>
/// Allows the user to include module information in their module class.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public class ModuleAttribute : Attribute
{
    #region Properties
    public string Id { get; }
    public string Name { get; }
    public string Description { get; }
    public string Author { get; }
    public string Company { get; }
    public string Version { get; }
    #endregion

    #region Constructor
    /// <summary>
    /// Only id and name are required; omitted description, author and company become empty strings,
    /// and an omitted version becomes "0.0.1".
    /// </summary>
    public ModuleAttribute(string id, string name, string? description = null, string? author = null, string? company = null, string? version = null)
    {
        Id = id;
        Name = name;
        Description = description ?? string.Empty;
        Author = author ?? string.Empty;
        Company = company ?? string.Empty;
        Version = version ?? "0.0.1";
    }
    #endregion

    #region Members
    public ModuleManifest ToModuleManifest()
    {
        // Version is a string here and is parsed only at this point, so a malformed version string
        // surfaces when the manifest is built rather than when the attribute is constructed.
        var ver = SemanticVersion.Parse(Version);

        return new ModuleManifest(Id, Name, Description, Author, Company, ver);
    }
    #endregion
}
