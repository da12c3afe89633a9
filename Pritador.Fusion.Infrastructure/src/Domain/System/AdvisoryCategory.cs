/*
 * Four advisory categories: Information, Security, Performance and Configuration.
 */
namespace Pritador.Fusion.Infrastructure.Domain.System;

public enum AdvisoryCategory
{
    Information,
    Security,
    Performance,
    Configuration
}
