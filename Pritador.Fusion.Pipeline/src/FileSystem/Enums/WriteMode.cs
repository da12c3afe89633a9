namespace Pritador.Fusion.Pipeline.FileSystem.Enums;

/// <summary>
/// Truncate replaces file content; Append adds to its end.
/// </summary>
public enum WriteMode
{
	Truncate,
	Append,
	/// <summary>
	/// The name FileWriteOperator tests for: the same mode as Truncate.
	/// </summary>
	Overwrite = Truncate
}
