/*
 * Translates the pipeline's ParameterDirection into System.Data.ParameterDirection, with InOut
 * becoming InputOutput. Any other value throws ArgumentException, including the zero default,
 * because Input starts at 1.
 */
using Pritador.Fusion.Pipeline.Database.Infrastructure;

namespace Pritador.Fusion.Pipeline.Database.Extensions;

public static class ParameterDirectionExtensions
{
    public static System.Data.ParameterDirection ToDataDirection(this ParameterDirection direction)
    {
        return direction switch
        {
            ParameterDirection.Input => System.Data.ParameterDirection.Input,
            ParameterDirection.Output => System.Data.ParameterDirection.Output,
            ParameterDirection.InOut => System.Data.ParameterDirection.InputOutput,
            _ => throw new ArgumentException(nameof(direction))
        };
    }
}
