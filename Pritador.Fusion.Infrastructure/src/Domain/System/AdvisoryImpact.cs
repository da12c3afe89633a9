/*
 * Advisory impact levels, from Critical at 0 down to Informational at 4.
 */
using Pritador.Fusion.Infrastructure.Domain.User;

namespace Pritador.Fusion.Infrastructure.Domain.System;

public enum AdvisoryImpact
{
    Critical,
    High,
    Medium,
    Low,
    Informational
}
