/*
 * Serializable summary of a resource: its identity, name, kind, integer version and optional
 * creation and modification times, with fixed member ids for the generated serializer.
 */
namespace Pritador.Fusion.Infrastructure.Domain.Resources;

[GenerateSerializer]
public class ResourceItem
{
    [Id(0)]  public Guid      Id               { get; set; }
    [Id(1)]  public string?   Name             { get; set; }
    [Id(2)]  public string?   Kind             { get; set; }
    [Id(3)]  public int       Version          { get; set; }
    [Id(4)]  public DateTime? DateCreated      { get; set; }
    [Id(5)]  public DateTime? DateLastModified { get; set; }
}
