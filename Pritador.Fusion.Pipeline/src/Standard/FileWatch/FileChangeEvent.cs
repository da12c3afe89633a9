/*
 * Carries one file change; Size, Created and LastModified are nullable because the watcher leaves
 * them unset for deletions.
 */
using System;

namespace Pritador.Fusion.Pipeline.Standard.FileWatch;

public class FileChangeEvent
{
    public string FileName { get; set; } = default!;
    public long? Size { get; set; }
    public DateTime? Created { get; set; }
    public DateTime? LastModified { get; set; }
    public string ContentType { get; set; } = default!;
    public string Extension { get; set; } = default!;
    public FileChangeKind ChangeKind { get; set; }
}
