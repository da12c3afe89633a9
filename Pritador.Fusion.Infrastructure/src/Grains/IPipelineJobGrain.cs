/*
 * Orleans contract for a single pipeline job, keyed by a Guid. It starts or resumes execution,
 * cancels the job, and reads its state and alerts. It also reads and writes a string-keyed memory
 * and takes debugger commands. ResumeAsync, ExecuteAsync and DeleteAsync do not interleave, while
 * cancellation, memory access and debug commands always do.
 */
using System.Collections.Generic;

using Orleans;
using Orleans.Concurrency;

using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Pipelines;

namespace Pritador.Fusion.Infrastructure.Grains;

public interface IPipelineJobGrain : IGrainWithGuidKey
{
    [AlwaysInterleave, ReadOnly]
    Task<PipelineJob> GetAsync(CancellationToken cancellationToken = default);

    Task ResumeAsync(CancellationToken cancellationToken = default);

    Task ExecuteAsync(PipelineExecutionOptions options, CancellationToken cancellationToken = default);

    /// <summary>
    /// Because this interleaves, a cancel can reach the grain while ExecuteAsync on the same
    /// activation is still awaiting.
    /// </summary>
    [AlwaysInterleave]
    Task<PipelineJob> CancelAsync();

    [AlwaysInterleave, ReadOnly]
    Task<ICollection<PipelineAlert>> GetAlertsAsync(CancellationToken cancellationToken = default);

    Task DeleteAsync();

    /// <summary>
    /// Immutable marks the snapshot so Orleans passes it without copying, and callers must not
    /// change it.
    /// </summary>
    [AlwaysInterleave, ReadOnly]
    Task<Immutable<IReadOnlyDictionary<string, string>>> GetMemorySnapshotAsync();

    [AlwaysInterleave, ReadOnly]
    Task<string?> ReadMemoryAsync(string key);
    
    [AlwaysInterleave]
    Task WriteMemoryAsync(string key, string? value);

    [AlwaysInterleave]
    Task DebugCommandAsync(PipelineDebugCommand command);
}
