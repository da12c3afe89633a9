using Pritador.Fusion.Pipeline.FileSystem.Enums;
using Orleans;
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.FileSystem.Models;

/// <summary>
/// File output configuration when the Mode is Append.
/// </summary>
[GenerateSerializer]
public class AppendOptions
{
    /// <summary>
    /// Ignore the first line of every written batch of records. (Default: Never)
    /// <remarks>This output mode does not verify that the first row of the incoming data is the expected header.
    /// It is up to the designer to verify that the data is correct.
    /// Parquet files write the header on the first batch of records, the second append does not write the header by default. They can
    /// be set to be ignored so that files can be concatenated. However, it is up to the designer to verify that the data is correct.
    /// </remarks>
    /// </summary>
    [Id(0)]
    public IgnoreFirstLine IgnoreFirstLine { get; set; }
    
    /// <summary>
    /// In text mode a new line byte value will be appended to the end of every batch written. Sometimes this is needed in binary file types.
    /// This value is ignored when the datatype is parquet.
    /// </summary>
    [Id(1)]
    public string NewLineDelimiter { get; set; }

    /// <summary>
    /// Values of binary types must be encoded as a string prior to writing. 
    /// Encoding type that the file will be written in. (Default: UTF8) 
    /// <remarks>This setting is ignored if the input data is not changed from a binary array column to a string column prior to writing. </remarks>
    /// </summary>
    [Id(2)]
    public string TextEncoding { get; set; }
    
    /// <summary>
    /// Pipe-separated so two option sets compare equal by text when every field matches.
    /// </summary>
    public override string ToString() => $"{IgnoreFirstLine}|{NewLineDelimiter}|{TextEncoding}";
}
