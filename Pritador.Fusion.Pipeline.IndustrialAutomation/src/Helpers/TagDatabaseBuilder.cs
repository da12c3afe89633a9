/*
 * Turns a flat, ordered sequence of PLC tag descriptors into a TagDatabase made of scopes and
 * shared structure definitions. Build walks a single enumerator and puts each top-level tag into
 * its scope. Read and ReadStructure advance that same enumerator, so each call consumes a tag
 * together with the entries that follow it: a structure's members, recognised by having more dots
 * in their address, and one entry per array element. The first instance of each structure type
 * supplies that structure's member list. Scope and structure lists are paired with name-to-index
 * dictionaries kept on the instance, so a second Build adds to the lists of the first.
 */
namespace Pritador.Fusion.Pipeline.IndustrialAutomation.Helpers;

public class TagDatabaseBuilder
{
    public TagDatabaseBuilder()
    {
        StructLookup = new Dictionary<string, int>();
        ScopeLookup = new Dictionary<string, int>();

        Structs = [];
        Scopes = [];
    }

    private List<Models.TagDatabase.Structure> Structs { get; }
    private List<Models.TagDatabase.Scope> Scopes { get; }
    private Dictionary<string, int> StructLookup { get; }
    private Dictionary<string, int> ScopeLookup { get; }

    public Models.TagDatabase Build(IEnumerable<PlcTagDescriptor> tags)
    {
        var stack = tags.GetEnumerator();

        // The loop relies on Current becoming null once the sequence is exhausted; each Read call
        // advances the enumerator past everything it consumed, so the next Current is the next
        // top-level tag.
        stack.MoveNext();

        while (stack.Current is not null)
        {
            var scopeName = stack.Current.Scope;

            if (!ScopeLookup.TryGetValue(scopeName, out var scope))
            {
                scope = CreateScope(scopeName);
            }

            var s = Scopes[scope];
            var tag = Read(stack);
            s.Tags.Add(tag);
        }

        return new Models.TagDatabase { Scopes = Scopes, Structures = Structs };
    }

    private static bool IsStructure(PlcTagDescriptor tag)
    {
        return tag.TagType is PlcTagType.Struct;
    }

    public static string NameOf(string name)
    {
        // Keeps the text after the last dot and before a last '[' that follows it:
        // "Motor.Speed[3]" gives start 6 and end 11, so "Speed"; "Tank" gives "Tank"; in "A[1].B"
        // the '[' lies before the start, so the result is "B".
        var start = name.LastIndexOf('.');
        if (start >= 0)
        {
            start++;
        }

        if (start < 0)
        {
            start = 0;
        }

        var end = name.LastIndexOf('[');
        if (end < 0 || end <= start)
        {
            return name[start..];
        }

        return name.Substring(start, end - start);
    }

    private int CreateScope(string name)
    {
        // The index is read before the add, so it is the new scope's position in Scopes. Callers
        // check ScopeLookup first because Dictionary.Add throws on a duplicate name.
        var index = Scopes.Count;

        var scope = new Models.TagDatabase.Scope
        {
            Name = name,
            Tags = new List<Models.TagDatabase.Tag>()
        };

        ScopeLookup.Add(name, index);
        Scopes.Add(scope);

        return index;
    }

    private int CreateStructure(string name)
    {
        // Same scheme as CreateScope; the returned index is what tags store as SuperTypeIndex.
        var index = Structs.Count;

        var strct = new Models.TagDatabase.Structure
        {
            Name = name,
            Tags = new List<Models.TagDatabase.Tag>()
        };

        StructLookup.Add(name, index);
        Structs.Add(strct);

        return index;
    }

    private int CalculateDepth(PlcTagDescriptor tag)
    {
        // Depth is the count of dots, so "Motor" is 0 and "Motor.Speed" is 1.
        return tag.Address.Count(x => x == '.');
    }

    private Models.TagDatabase.Tag ReadStructure(IEnumerator<PlcTagDescriptor> tags)
    {
        var root = tags.Current!;
        // The structure is keyed by the provider type's last segment with any array suffix
        // removed, so all instances of one type share a definition.
        var name = NameOf(root.ProviderTagType);

        if (!StructLookup.TryGetValue(name, out var strctIndex))
        {
            strctIndex = CreateStructure(name);
        }

        var strct = Structs[strctIndex];

        var rootDepth = CalculateDepth(root);
        // Members are recorded only while the definition is still empty, so the first instance
        // read defines the structure.
        var lookupExists = strct.Tags.Any();
        // Every following entry deeper than the root belongs to it. Under root "Motor" (depth 0),
        // "Motor.Speed" (1) is consumed, and "Pump" (0) ends the loop and is left current for the
        // caller.
        tags.MoveNext();

        while (tags.Current is not null)
        {
            var depth = CalculateDepth(tags.Current);
            if (depth <= rootDepth)
            {
                break;
            }

            // Read recurses, so nested structures and arrays inside a member are consumed here
            // too.
            var tag = Read(tags);

            if (!lookupExists)
            {
                strct.Tags.Add(tag);
            }
        }

        var value = new Models.TagDatabase.Tag
        {
            Name = NameOf(root.Address),
            Dimensions = root.Dimensions!,
            ProviderTagType = root.ProviderTagType,
            SuperTypeIndex = strctIndex,
            TagType = root.TagType
        };

        return value;
    }

    private Models.TagDatabase.Tag? Read(IEnumerator<PlcTagDescriptor> tags)
    {
        var tag = tags.Current;
        if (tag is null)
        {
            return null;
        }

        if (IsStructure(tag))
        {
            // Consumes the root entry and all of its members.
            var tagOut = ReadStructure(tags);

            // Read the rest of the structure into a temp array so arrays of structs don't get duplicated in the lookup.
            if (tag.Dimensions is not null)
            {
                // Dimensions [2, 3] give 6 element entries to skip. A present but empty Dimensions
                // array makes Aggregate throw, because it has no seed.
                var total = tag.Dimensions.Aggregate((a, b) => a * b);
                for (var i = 0; i < total; i++)
                {
                    ReadStructure(tags);
                }
            }

            return tagOut;
        }

        // Advances first so that the element entries, not this tag, are current for the loop
        // below.
        tags.MoveNext();

        if (tag.Dimensions is not null)
        {
            var total = tag.Dimensions.Aggregate((a, b) => a * b);
            for (var i = 0; i < total; i++)
            {
                // Element entries are read only to move past them; their results are discarded.
                Read(tags);
            }
        }

        var name = NameOf(tag.Address);

        var outValue = new Models.TagDatabase.Tag
        {
            Name = name,
            Dimensions = tag.Dimensions!,
            TagType = tag.TagType,
            ProviderTagType = tag.ProviderTagType
        };

        return outValue;
    }
}
