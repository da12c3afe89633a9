using Pritador.Fusion.Pipeline.Database.Extensions;

namespace Pritador.Fusion.Pipeline.Database.Infrastructure;

/// <summary>
/// Starts at 1, so a default value of 0 matches no member and ToDataDirection throws for it.
/// </summary>
public enum ParameterDirection : int
{
    /// <summary>
    /// The parameter is input only.
    /// </summary>
    Input = 1,
    /// <summary>
    /// The parameter is output only.
    /// </summary>
    Output = 2,
    /// <summary>
    /// The parameter is used for both input and output.
    /// </summary>
    InOut = 3
}
