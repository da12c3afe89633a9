namespace Pritador.Fusion.Pipeline.FileSystem.Enums;

/// <summary>
/// Truncate replaces file content; Append adds to its end.
/// </summary>
public enum WriteMode
{
	Truncate,
	Append
}
