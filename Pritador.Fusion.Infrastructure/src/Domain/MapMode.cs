namespace Pritador.Fusion.Infrastructure.Domain;

/// <summary>
/// Values start at 1 so an uninitialised zero matches neither mode.
/// </summary>
public enum MapMode
{
    Index = 1,
    Alias = 2,
    // Names the operators use: by position (Id, Name, ByIndex) or by column name (Auto, ByName).
    Id = Index,
    Name = Index,
    ByIndex = Index,
    Auto = Alias,
    ByName = Alias
}
