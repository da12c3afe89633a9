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
    Cancelled
}
