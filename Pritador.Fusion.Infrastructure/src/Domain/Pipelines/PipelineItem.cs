/*
 * Serializable summary of one pipeline: its id, name, optional description, and creation,
 * last-modification and last-execution timestamps.
 */
using System;

namespace Pritador.Fusion.Infrastructure.Domain.Pipelines;

[Orleans.GenerateSerializer]
public class PipelineItem
{
    [Orleans.Id(0)]
    public Guid Id { get; set; }
    
    [Orleans.Id(1)]
    public string Name { get; set; }
    
    [Orleans.Id(2)]
    public string? Description { get; set; }

    [Orleans.Id(3)]
    public DateTime DateCreated { get; set; }

    [Orleans.Id(4)]
    public DateTime DateLastModified { get; set; }
    
    /// <summary>
    /// Null means no execution time has been recorded for the pipeline.
    /// </summary>
    [Orleans.Id(5)]
    public DateTime? DateLastExecuted { get; set; }
}
