/*
 * Enumerates the failure categories a database context reports, with None as the zero value.
 */
namespace Pritador.Fusion.Pipeline.Database;

public enum DbContextErrorCode
{
    None,
    Unknown,
    Timeout,
    ConnectionFailure,
    ProviderError,
    NotFound,
    SchemaNotFound,
    TableNotFound,
    MissingColumnMapping,
    UnexpectedNullValues,
    UnsupportedType
}
