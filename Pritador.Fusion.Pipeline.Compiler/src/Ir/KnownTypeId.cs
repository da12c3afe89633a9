/*
 * The built-in value types the compiler's intermediate representation distinguishes.
 */
namespace Pritador.Fusion.Pipeline.Compiler.Ir;

public enum KnownTypeId
{
	Unknown,
	Any,
	Null,
	Boolean,
	Integer,
	Real,
	Text,
	Array,
	Binary, // "Blob"
	RecordBatch, // "Relation"
	Struct,
	Function, // eg: topology
	Operator,
}
