/*
 * Defines the JSON request and response for resolving a file name to a full path and reporting on
 * that file. FullPath and FileExists can be set by any caller. The remaining response fields have
 * internal setters, so only this assembly can fill them, and the nullable ones stay null
 * otherwise.
 */
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.FileSystem.ResourceHandlers.Commands;

public static class FileSystemGetPathCommand
{
	public class Request
	{
		[JsonPropertyName("fileName")]
		public string FileName { get; set; } = null!;
	}

	public class Response
	{
		[JsonPropertyName("fullPath")]
		public string FullPath { get; set; } = null!;

		[JsonPropertyName("fileExists")]
		public bool FileExists { get; set; }

		/// <summary>
		/// Null means no length was set, which differs from a zero-length file.
		/// </summary>
		[JsonPropertyName("length")]
		public long? Length { get; internal set; }
		
		[JsonPropertyName("directoryExists")]
		public bool DirectoryExists { get; internal set; }
		
		[JsonPropertyName("isReadonly")]
		public bool? IsReadonly { get; internal set; }
		
		[JsonPropertyName("isCompressed")]
		public bool? IsCompressed { get; internal set; }
		
		[JsonPropertyName("isEncrypted")]
		public bool? IsEncrypted { get; internal set; }
		
		[JsonPropertyName("isHidden")]
		public bool? IsHidden { get; internal set; }
	}
}
