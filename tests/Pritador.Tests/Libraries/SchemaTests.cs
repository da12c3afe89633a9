/*
 * Tests the schema library from parsed text to queries over it. Load writes two schema texts into
 * a temp folder owned by this test instance and parses them from the index file, which reaches the
 * shared types only through its import. The tests check what parsing yields (named schemas, the
 * enum, attributes, inline object types, defaults), matching of flattened configuration keys
 * against fields with a @hint attribute, how a bad text or a missing import is reported, and that
 * self-referencing schemas and circular imports end instead of looping. xUnit builds a new
 * instance for each test, so every test gets its own folder, and Dispose deletes it.
 */
using Microsoft.Extensions.Configuration;
using Pritador.Schema;
using Pritador.Schema.Configuration;

namespace Pritador.Tests.Libraries;

public sealed class SchemaTests : IDisposable
{
    /// <summary>
    /// Every instance creates its own folder, so the files one test writes are never seen by
    /// another test.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("schema-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private const string Common = """
        // Shared types
        enum Mode : i32 {
            @label('Read') Read = 0
            Write = 1
        }

        schema Connection {
            @hint('resource') resourceId: uuid
            timeout?: i32 = 30
        }
        """;

    private const string Index = """
        import 'common'

        // Reads tags from a device
        @key('DeviceRead')
        schema DeviceRead {
            @hint('resource') deviceId: uuid
            mode: Mode = 'Read'
            connection: Connection
            tags: {
                name: string
                @hint('tag') tagId: uuid
            }[]
            output: {
                @hint('pipeline') target: uuid
                format: string = 'json'
                retry: { count: i32 }
            }
        }

        @key('Other') schema Other { name: string }
        """;

    private SchemaAssembly Load()
    {
        File.WriteAllText(Path.Combine(_dir, "common.schema"), Common);
        File.WriteAllText(Path.Combine(_dir, "_index.schema"), Index);
        // Only the index path is given; common.schema is loaded solely because the index imports
        // it.
        return SchemaAssembly.FromFiles(Path.Combine(_dir, "_index.schema"));
    }

    [Fact]
    public void Schema_file_with_import_enum_and_inline_objects_parses()
    {
        var assembly = Load();

        // Exactly three names: the inline objects under tags and output are not listed as named
        // schemas.
        Assert.Equal(new[] { "Connection", "DeviceRead", "Other" }, assembly.Schemas.Select(x => x.Name).Order());
        var mode = Assert.Single(assembly.Enumerations);
        Assert.Equal(new[] { "Read", "Write" }, mode.Fields.Select(x => x.Name));
        Assert.Equal("label", Assert.Single(mode.Fields[0].Attributes).Name);
        // Whole numbers stay integers, and the enum keeps its declared type.
        Assert.Equal(new object[] { 0L, 1L }, mode.Fields.Select(x => x.Value));
        Assert.True(mode.TypeId is { Name: "i32", IsInteger: true });

        // What the backup looks up: the schema whose @key names the entity kind.
        var device = assembly.Schemas.Single(s => s.Attributes.Any(a => a.Name == "key" && a.Values[0].Equals("DeviceRead")));
        var fields = device.Fields.ToDictionary(f => f.Name);
        // tags is an array of an inline object type, while connection refers to the named
        // Connection schema.
        Assert.True(fields["tags"].TypeId.IsArray && fields["tags"].TypeId.IsAnonymous);
        Assert.False(fields["output"].TypeId.IsArray);
        Assert.True(fields["connection"].TypeId.IsObject && !fields["connection"].TypeId.IsAnonymous);
        // The inline type's NodeRef is an anonymous Schema whose fields keep their declaration
        // order.
        Assert.Equal(new[] { "name", "tagId" }, ((Pritador.Schema.Schema)fields["tags"].TypeId.NodeRef!).Fields.Select(f => f.Name));
        Assert.Equal(new[] { "target", "format", "retry" }, ((Pritador.Schema.Schema)fields["output"].TypeId.NodeRef!).Fields.Select(f => f.Name));
        // An enum default is kept as its text, 'Read', and DefaultValue holds one element.
        Assert.Equal("Read", Assert.Single(fields["mode"].DefaultValue));
        var connection = assembly.Schemas.Single(s => s.Name == "Connection").Fields.Single(f => f.Name == "timeout");
        Assert.Equal(30L, Assert.Single(connection.DefaultValue));
    }

    [Fact]
    public void Hinted_configuration_keys_are_matched_through_the_schema()
    {
        var assembly = Load();
        var device = assembly.Schemas.Single(s => s.Name == "DeviceRead");
        // Keys use ':' separators and array indexes, the way Microsoft.Extensions.Configuration
        // flattens nested settings.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["deviceId"] = "a", ["mode"] = "Read", ["connection:resourceId"] = "b", ["connection:timeout"] = "5",
            ["tags:0:name"] = "t0", ["tags:0:tagId"] = "c", ["tags:1:tagId"] = "d",
            ["output:target"] = "e", ["output:format"] = "csv", ["output:retry:count"] = "3",
        }).Build();

        // Only fields carrying @hint are returned. For example "tags:1:tagId" matches even though
        // "tags:1:name" is absent, while "tags:0:name", "mode" and "connection:timeout" are
        // dropped because they have no hint.
        var hinted = config.MatchSchema(device, f => f.HasAttribute("hint"), assembly)
            .Select(x => (x.field.Name, x.key, x.value)).Distinct().OrderBy(x => x.key);

        Assert.Equal(new[]
        {
            ("resourceId", "connection:resourceId", "b"), ("deviceId", "deviceId", "a"), ("target", "output:target", "e"),
            ("tagId", "tags:0:tagId", "c"), ("tagId", "tags:1:tagId", "d"),
        }, hinted);
        // A path with no array step shows up in the patterns as its literal key.
        Assert.Contains("output:retry:count", device.ToRegexPatterns(assembly).Select(x => x.pattern));
    }

    [Fact]
    public void Schema_syntax_error_and_missing_import_are_reported()
    {
        // A field missing its ':' gives FormatException. An import is looked up next to the given
        // path, and a missing one gives FileNotFoundException.
        Assert.Throws<FormatException>(() => SchemaModule.Parse("schema Broken { name string }"));
        Assert.Throws<FileNotFoundException>(() => SchemaModule.Parse("import 'nowhere'", Path.Combine(_dir, "x.schema")));
    }

    [Fact]
    public async Task Schemas_and_imports_that_refer_back_to_themselves_are_expanded_once()
    {
        // Tree refers to itself through child; flattening and pattern building stop at child and
        // yield two entries, not an endless expansion.
        var tree = new SchemaAssembly(new[] { SchemaModule.Parse("schema Tree {\n name: string\n child: Tree\n}") });
        Assert.Equal(new[] { "name", "child" }, tree.Schemas.Single().Flatten(tree).Select(f => f.Name));
        Assert.Equal(new[] { "name", "child" }, tree.Schemas.Single().ToRegexPatterns(tree).Select(x => x.pattern));

        File.WriteAllText(Path.Combine(_dir, "a.schema"), "import 'b'\nschema A { name: string }");
        File.WriteAllText(Path.Combine(_dir, "b.schema"), "import 'a'\nschema B { name: string }");
        // a imports b, which imports a again. Loading a yields each schema once, with the imported
        // B ahead of A.
        Assert.Equal(new[] { "B", "A" }, SchemaModule.FromFile(Path.Combine(_dir, "a.schema")).Nodes.Cast<Pritador.Schema.Schema>().Select(x => x.Name));
        // The async loader must give the same order as the synchronous one.
        var module = await SchemaModule.FromFileAsync(Path.Combine(_dir, "a.schema"));
        Assert.Equal(new[] { "B", "A" }, module.Nodes.Cast<Pritador.Schema.Schema>().Select(x => x.Name));
    }
}
