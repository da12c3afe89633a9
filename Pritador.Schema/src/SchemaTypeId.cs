namespace Pritador.Schema;

public class SchemaTypeId : SchemaNode
{
	/// <summary>
	/// The "$" prefix keeps this id apart from any type name a schema can declare, so an inline
	/// object type cannot clash with a named one.
	/// </summary>
	public static readonly string AnonymousObjectId = "$_object";

	// PROPERTIES

	public override  SchemaKind                    Kind               => SchemaKind.TypeId;
	/// <summary>
	/// Children come from the referenced node when it is resolved, otherwise there are none.
	/// </summary>
	public override IEnumerable<SchemaNode>        Children           => NodeRef?.Children ?? Enumerable.Empty<SchemaNode>();
	
	// PROPERTIES: Type Info

	public bool                                    IsKnownType        => Name == AnonymousObjectId || SchemaTypes.KnownTypes.Contains(Name);
	public bool                                    IsArray            { get; }
	public bool                                    IsAnonymous        => Name == AnonymousObjectId;
	/// <summary>
	/// Any name outside the known primitive set counts as an object, so a typo in a primitive name
	/// is treated as a reference to a schema.
	/// </summary>
	public bool                                    IsObject           => IsAnonymous || !IsKnownType;
	
	/// <summary>
	/// Set after parsing; for an anonymous type it holds the inline Schema that Flatten casts to.
	/// </summary>
	public SchemaNode? NodeRef { get; set; }
	
	/// <summary>Is the type referencing a defined Uuid type</summary>
	public bool IsUuid    => SchemaTypes.IsUuid(Name);

	/// <summary>Is the type referencing a defined Integer type</summary>
	public bool IsInteger => SchemaTypes.IsInteger(Name);

	/// <summary>Is the type referencing a defined Real type</summary>
	public bool IsReal    => SchemaTypes.IsReal(Name);
	
	/// <summary>Is the type referencing a defined Numeric type</summary>
	public bool IsNumeric => SchemaTypes.IsNumber(Name);
	
	/// <summary>Is the type referencing a defined String type</summary>
	public bool IsString  => SchemaTypes.IsString(Name);
	
	// CONSTRUCTOR: SchemaTypeId

	public SchemaTypeId(string name, bool isArray)
	: base(name)
	{
		IsArray = isArray;
	}
	
	// METHODS: Node
	
	public override void Accept(SchemaNodeVisitor visitor) => visitor.Visit(this);
}
