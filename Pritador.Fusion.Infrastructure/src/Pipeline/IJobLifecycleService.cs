/*
 * Contract for registering JobLifecycleHandler callbacks, each taking a job id and a status, and
 * for notifying with that same pair. NotifyAsync returns a ValueTask, which must be awaited at
 * most once.
 */
using System;
using Pritador.Fusion.Infrastructure.Domain;
using System.Threading.Tasks;

namespace Pritador.Fusion.Infrastructure.Pipeline;

public delegate Task JobLifecycleHandler(Guid id, PipelineJobStatus status);

public interface IJobLifecycleService
{
    void Subscribe(JobLifecycleHandler callback);

    void Unsubscribe(JobLifecycleHandler callback);

    ValueTask NotifyAsync(Guid jobId, PipelineJobStatus jobStatus);
}
