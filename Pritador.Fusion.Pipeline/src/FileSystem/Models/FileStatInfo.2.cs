/*
 * Carries one file's metadata snapshot, which StatAsync fills from FileInfo and Directory.Exists,
 * and which Orleans moves through its generated serializer.
 */
using Orleans;
using System;

namespace Pritador.Fusion.Pipeline.FileSystem.Models;

[GenerateSerializer]
public class FileStatInfo
{
    /// <summary>
    /// Orleans matches fields by these Id numbers, so renumbering them breaks compatibility with
    /// data already serialized.
    /// </summary>
    [Id(0)]
    public string FileName { get; set; }
    [Id(1)]
    public string FilePath { get; set; }
    [Id(2)]
    public bool DirExists { get; set; }
    /// <summary>
    /// StatAsync sets this to 0 when the file is missing, so check FileExists first.
    /// </summary>
    [Id(3)]
    public long Length { get; set; }
    [Id(4)]
    public bool IsReadOnly { get; set; }
    [Id(5)]
    public bool IsCompressed { get; set; }
    [Id(6)]
    public bool IsEncrypted { get; set; }
    [Id(7)]
    public bool IsHidden { get; set; }
    [Id(8)]
    public DateTime CreationTime { get; set; }
    /// <summary>
    /// Filled from FileInfo.LastWriteTime.
    /// </summary>
    [Id(9)]
    public DateTime LastUpdateTime { get; set; }
    [Id(10)]
    public DateTime LastAccessTime { get; set; }
    [Id(11)]
    public bool FileExists { get; set; }
}
