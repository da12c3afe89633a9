namespace Pritador.Fusion.Pipeline.FileSystem.Enums;

/// <summary>
/// Controls whether a header line is skipped, either always or only when the file already exists.
/// </summary>
public enum IgnoreFirstLine
{
	Never,
	Always,
	IfFileExists,
	/// <summary>
	/// The name FileWriteOperator tests for: the same as Never.
	/// </summary>
	No = Never
}
