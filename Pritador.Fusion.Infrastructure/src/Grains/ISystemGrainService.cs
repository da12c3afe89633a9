using Orleans.Services;

namespace Pritador.Fusion.Infrastructure.Grains;

/// <summary>
/// The per-silo service that reports node telemetry to the system grain.
/// </summary>
public interface ISystemGrainService : IGrainService
{
}
