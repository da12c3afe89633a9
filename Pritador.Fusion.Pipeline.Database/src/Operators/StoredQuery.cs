/*
 * A named query kept in resource configuration and found by Id; Query holds Base64-encoded UTF-8
 * text.
 */
namespace Pritador.Fusion.Pipeline.Database.Operators;

public class StoredQuery
{
    public Guid Id { get; set; }
    
    public string Name { get; set; } = null!;
    
    public string Query { get; set; } = null!;

    public DateTime DateLastModified { get; set; }
}
