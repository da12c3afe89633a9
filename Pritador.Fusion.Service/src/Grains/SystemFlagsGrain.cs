/*
 * Gives admin callers read and write access to system flags, forwarding each call directly to the
 * flags repository.
 */
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Service.Persistence;
using Microsoft.Extensions.Logging;
using Orleans.Concurrency;
using Orleans.Runtime;

namespace Pritador.Fusion.Service.Grains;

public class SystemFlagsGrain(ISystemFlagsRepository systemFlagsRepository, ILogger<SystemFlagsGrain> logger) : Orleans.Grain, ISystemFlagsGrain
{
    private ISystemFlagsRepository SystemFlagsRepository { get; } = systemFlagsRepository;

    private ILogger<SystemFlagsGrain> Logger { get; } = logger;

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async Task SetAsync(Immutable<SystemFlag> flag, CancellationToken cancellationToken)
    {
        await SystemFlagsRepository.SetAsync(flag.Value, cancellationToken);
        // Logged only after the repository write has completed without throwing.
        Logger.LogTrace($"Set system flag <{flag.Value.Key}> with value <{flag.Value.Value}>");
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async Task<Immutable<SystemFlags>> FetchAsync(CancellationToken cancellationToken)
    {
        // Wrapping the result in Immutable tells Orleans it can pass the flags without making a
        // deep copy.
        return (await SystemFlagsRepository.FetchAllAsync(cancellationToken)).AsImmutable();
    }
}
