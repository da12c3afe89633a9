namespace Pritador.Fusion.Infrastructure.Domain;

/// <summary>
/// Values start at 1 so an uninitialised zero matches neither mode.
/// </summary>
public enum MapMode
{
    Index = 1,
    Alias = 2
}
