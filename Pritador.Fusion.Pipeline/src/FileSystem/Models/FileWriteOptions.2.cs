using Pritador.Fusion.Pipeline.FileSystem.Enums;
using Orleans;

namespace Pritador.Fusion.Pipeline.FileSystem.Models;

/// <summary>
/// Local File System Options
/// Note: Since there are multiple ways to access a file system (and other serializable requirements)
/// this class is in the abstraction project.
/// </summary>
[GenerateSerializer]
public class FileWriteOptions
{
    /// <summary>
    /// The Fusion resource that describes the basepath of the file system
    /// </summary>
    [Id(0)]
    public Guid Resource { get; set; }
    
    /// <summary>
    /// The path name of the file or directory
    /// </summary>
    [Id(1)]
    public string FilePath { get; set; }
    
    /// <summary>
    /// Column containing binary stream of data in the resource record batch 
    /// </summary>
    [Id(2)]
    public string ColumnName { get; set; }
    
    /// <summary>
    /// If the file should be overwritten, or fails if the file exists. 
    /// (Default: TRUNCATE - Overwrite File)
    /// </summary>
    [Id(3)]
    public WriteMode WriteMode { get; set; }

    /// <summary>
    /// Only required if <see cref="WriteMode"/> is set to <see cref="WriteMode.Append"/>
    /// </summary>
    [Id(4)]
    public AppendOptions AppendOptions { get; set; }

    /// <summary>
    /// Includes AppendOptions' own pipe-joined text, so nested fields appear inline; null
    /// AppendOptions becomes empty.
    /// </summary>
    public override string ToString() => $"{Resource}|{FilePath}|{ColumnName}|{WriteMode}|{AppendOptions}";
}
