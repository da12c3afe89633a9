/*
 * Orleans-serializable dashboard widget; Copy clones it under a fresh id and records the
 * old-to-new id pair in the caller's map.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.Dashboards;

[GenerateSerializer]
public class Widget
{
    public Widget()
    {
        Layouts = new List<Layout>();
        Configuration = new Dictionary<string, string>();
    }

    [Id(0)] public Guid Id { get; set; }
    [Id(1)] public string Title { get; set; }
    [Id(2)] public DateTime? DateCreated { get; set; }
    [Id(3)] public string Kind { get; set; }
    [Id(4)] public IList<Layout> Layouts { get; set; }
    [Id(5)] public IDictionary<string, string> Configuration { get; set; }

    public Widget Copy(IDictionary<Guid, Guid> map)
    {
        // MemberwiseClone shares the collections with the source, so both are rebuilt next instead
        // of shared.
        var result = (Widget)MemberwiseClone();
        result.Id = Guid.NewGuid();
        result.Layouts = Layouts.Select(x => x.Copy()).ToArray();
        result.Configuration = Configuration.ToDictionary(entry => entry.Key, entry => entry.Value);

        // Overwrites any earlier entry for this id, so repeated copies keep the newest mapping.
        map[Id] = result.Id;

        return result;
    }
}
