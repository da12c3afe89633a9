/*
 * IsWarningEnabled checks the Warning level; SubsetOutOfRange logs at that level a message that
 * SubsetOperator.CreateOutOfRangeMessage builds from skip, take and length.
 */
using Microsoft.Extensions.Logging;
using Pritador.Arrow.Algorithms;

namespace Pritador.Fusion.Pipeline.Standard;

/// <summary>
/// Log messages of the slice operator.
/// </summary>
internal static class SubsetLoggerExtensions
{
    public static bool IsWarningEnabled(this ILogger logger) => logger.IsEnabled(LogLevel.Warning);

    public static void SubsetOutOfRange(this ILogger logger, int length, Subset skip, Subset take)
        => logger.LogWarning(SubsetOperator.CreateOutOfRangeMessage(skip, take, length));
}
