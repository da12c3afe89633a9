namespace Pritador.Fusion.Pipeline.Opc;

/// <summary>
/// How the tags of a write are found: by the configured tag id, or directly by the alias the
/// request's schema gives for each token.
/// </summary>
public enum ResolutionStrategy
{
    LookupById,
    Direct,
}
