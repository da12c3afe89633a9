/*
 * Request for a database schema fetch; it has no members.
 */
namespace Pritador.Fusion.Pipeline.Database.ResourceHandlers;

public class FetchSchemaRequest
{
}
