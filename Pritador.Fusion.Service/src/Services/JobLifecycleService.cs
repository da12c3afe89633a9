/*
 * Keeps a list of job status handlers and fans each notification out to all of them concurrently.
 * One semaphore guards the list, and NotifyAsync holds it until every handler finishes, so
 * Subscribe and Unsubscribe block meanwhile.
 */
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Infrastructure.Security;

namespace Pritador.Fusion.Service.Services;

public class JobLifecycleService : IJobLifecycleService
{
    private List<JobLifecycleHandler> Callbacks { get; }
    private SemaphoreSlim Lock { get; }

    public JobLifecycleService()
    {
        Callbacks = new List<JobLifecycleHandler>();
        Lock = new SemaphoreSlim(1, 1);
    }

    public async ValueTask NotifyAsync(Guid jobId, PipelineJobStatus jobStatus)
    {
        await Lock.WaitAsync();
        try
        {
            await Task.WhenAll(Callbacks.Select(cb => cb(jobId, jobStatus)));
        }
        finally
        {            
            Lock.Release();
        }
    }

    public void Subscribe(JobLifecycleHandler callback)
    {
        Lock.Wait();
        try
        {
            // Duplicates are allowed; a handler added twice is invoked twice per notification.
            Callbacks.Add(callback);
        }
        finally
        {            
            Lock.Release();
        }
    }

    public void Unsubscribe(JobLifecycleHandler callback)
    {
        Lock.Wait();
        try
        {
            // Removes only the first matching entry.
            Callbacks.Remove(callback);
        }
        finally
        {            
            Lock.Release();
        }
    }
}
