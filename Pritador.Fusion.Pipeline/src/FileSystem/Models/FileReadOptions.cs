using Orleans;

namespace Pritador.Fusion.Pipeline.FileSystem.Models;

/// <summary>
/// Local File System Options
/// Note: Since there are multiple ways to access a file system (and other serializable requirements)
/// this class is in the abstraction project.
/// </summary>
[GenerateSerializer]
public class FileReadOptions
{
    /// <summary>
    /// The Fusion resource that describes the basepath of file system and authentication type
    /// </summary>
    [Id(0)]
    public Guid Resource { get; set; }
    
    /// <summary>
    /// The relative path of the file to be read
    /// </summary>
    [Id(1)] 
    public string FilePath { get; set; }
    
    /// <summary>
    /// Read column name to store file contents
    /// </summary>
    [Id(2)]
    public string ColumnName { get; set; }
    
    /// <summary>
    /// Pipe-separated text of all fields, usable as a compact identity of the read request.
    /// </summary>
    public override string ToString() => $"{Resource}|{FilePath}|{ColumnName}";
}
