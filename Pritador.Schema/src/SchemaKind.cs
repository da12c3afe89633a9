/*
 * Enumerates eight kinds, one for each category of schema element.
 */
namespace Pritador.Schema;

public enum SchemaKind
{
    Schema,
    Attribute,
    Enum,
    EnumField,
    Field,
    Comment,
    Import,
    TypeId
}
