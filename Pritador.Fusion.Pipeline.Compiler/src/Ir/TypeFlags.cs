/*
 * Bit flags that modify a type; the only one defined is Unsigned.
 */
namespace Pritador.Fusion.Pipeline.Compiler.Ir;

[Flags]
public enum TypeFlags
{
	None = 0,
	Unsigned = 1,
}
