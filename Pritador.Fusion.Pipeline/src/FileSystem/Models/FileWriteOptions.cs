using Pritador.Fusion.Pipeline.FileSystem.Enums;

using Orleans;

namespace Pritador.Fusion.Pipeline.FileSystem.Models;

[GenerateSerializer]
public partial class FileWriteOptions
{
    /// <summary>
    /// The resource id
    /// </summary>
    [Id(0)]
    public Guid Resource { get; set; }

    /// <summary>
    /// The file path
    /// </summary>
    [Id(1)]
    public string FilePath { get; set; }

    /// <summary>
    /// The column name
    /// </summary>
    [Id(2)]
    public string ColumnName { get; set; }

    /// <summary>
    /// The write mode
    /// </summary>
    [Id(3)]
    public WriteMode WriteMode { get; set; }

    /// <summary>
    /// The append write options
    /// </summary>
    [Id(4)]
    public AppendOptions AppendOptions { get; set; }
}
