/*
 * Wraps a TextWriter, a StringWriter by default, to emit source text indented four spaces per Push
 * level; WriteBlock wraps a callback's output in braces one level deeper.
 */
using System.Linq;

namespace Pritador.Fusion.Pipeline.Compiler.Codegen;

internal class SourceTextWriter
{
	private TextWriter Writer { get; }
	private int IndentLevel { get; set; }
	
	public SourceTextWriter()
		: this(new StringWriter())
	{
	}

	public SourceTextWriter(TextWriter writer)
	{
		Writer = writer;
		IndentLevel = 0;
	}

	public override string? ToString()
	{
		return Writer.ToString();
	}

	public void Push()
	{
		IndentLevel++;
	}

	public void Pop()
	{
		IndentLevel--;
	}

	/// <summary>
	/// Rebuilt on each write; after more Pops than Pushes, Enumerable.Repeat throws on the negative
	/// count.
	/// </summary>
	private string Indentation => string.Join(string.Empty, Enumerable.Repeat("    ", IndentLevel));
		
	public void WriteLine(string? value = null)
	{
		Writer.Write(Indentation);
		Writer.WriteLine(value);
	}
		
	public void Write(string? value = null)
	{
		Writer.Write(Indentation);
		Writer.Write(value);
	}
		
	/// <summary>
	/// Adds no indentation, so it can continue a line started by Write.
	/// </summary>
	public void WriteInline(string value)
	{
		Writer.Write(value);
	}

	public void WriteBlock(Action<SourceTextWriter> action)
	{
		WriteLine("{");
		Push();
		action.Invoke(this);
		Pop();
		WriteLine("}");
	}

	public async Task FlushAsync()
	{
		await Writer.FlushAsync();
	}
}
