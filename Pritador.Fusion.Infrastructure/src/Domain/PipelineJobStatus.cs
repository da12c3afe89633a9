namespace Pritador.Fusion.Infrastructure.Domain;

/// <summary>
/// Faulting and Cancelling are transitional; Faulted, Completed and Cancelled are final.
/// </summary>
public enum PipelineJobStatus
{
    Initializing,
    Faulting,
    Faulted,
    Suspended,
    Running,
    Completed,
    Cancelling,
    Cancelled,
    // A new job is created Pending and runs only when Queued: both are the Initializing state.
    Pending = Initializing,
    Queued = Initializing,
    Failed = Faulted
}
