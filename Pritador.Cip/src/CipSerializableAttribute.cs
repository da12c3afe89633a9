namespace Pritador.Cip;

/// <summary>
/// Marks a type for the CIP serializer; its Serialize/Deserialize methods are generated into
/// <c>CipSerializer</c> (checked in as CipSerializer.g.cs), fields in declaration order.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public sealed class CipSerializableAttribute : Attribute
{
}
