namespace Pritador.Cip;

/// <summary>
/// Marks an array field that is written as a common packet format item list, each item under the
/// given item type id.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class CipItemAttribute : Attribute
{
    public CipItemAttribute(ushort typeId)
    {
    }
}
