/*
 * Abstract Orleans-serializable base type that license event classes derive from.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.System;

[GenerateSerializer]
public abstract class LicenseEvent
{
}
