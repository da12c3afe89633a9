/*
 * The built-in type names and predicates over them. SchemaTypeId treats any name outside
 * KnownTypes as a reference to an object type.
 */
using System.Collections.Immutable;

namespace Pritador.Schema;

public static class SchemaTypes
{
	public static readonly string      String     = "string";
	public static readonly string      Boolean    = "boolean";
	public static readonly string      KeyValue   = "kv";
	public static readonly string      Dictionary = "dict";
	public static readonly string      Uuid       = "uuid";
	public static readonly string      UInt8      = "u8";
	public static readonly string      UInt16     = "u16";
	public static readonly string      UInt32     = "u32";
	public static readonly string      UInt64     = "u64";
	public static readonly string      Int8       = "i8";
	public static readonly string      Int16      = "i16";
	public static readonly string      Int32      = "i32";
	public static readonly string      Int64      = "i64";
	public static readonly string      Float32    = "f32";
	public static readonly string      Float64    = "f64";

	/// <summary>
	/// Holds all fifteen names and compares them case-sensitively. For example, u8 is known but U8
	/// is not, so U8 would be treated as an object type.
	/// </summary>
	public static ImmutableHashSet<string> KnownTypes { get; }
	
	static SchemaTypes()
	{
		// Static field initializers run before this constructor body, so every name above is
		// already set when the set is built.
		var knownTypes = new HashSet<string>()
		{
			String,
			Boolean,
			KeyValue,
			Dictionary,
			Uuid,
			UInt8,
			UInt16,
			UInt32,
			UInt64,
			Int8,
			Int16,
			Int32,
			Int64,
			Float32,
			Float64
		};
		
		KnownTypes = knownTypes.ToImmutableHashSet();
	}

	public static bool IsInteger(string name) => name == Int8 || name == Int16 || name == Int32 || name == Int64 || name == UInt8 || name == UInt16 || name == UInt32 || name == UInt64;
	public static bool IsReal(string name)    => name == Float32 || name == Float64;
	/// <summary>
	/// Numbers are the eight integer names plus f32 and f64. The names boolean, kv, dict, string
	/// and uuid fall outside this set.
	/// </summary>
	public static bool IsNumber(string name)  => IsInteger(name) || IsReal(name);
	public static bool IsString(string name)  => name == String;
	public static bool IsUuid(string name)    => name == Uuid;
	public static bool IsBoolean(string name) => name == Boolean;
}
