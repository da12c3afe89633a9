/*
 * Builds a module from schema text. The parser yields a SchemaFile, and imports are parsed
 * recursively with their nodes spliced in where the import stood. Only schemas and enums are kept,
 * and ParentVisitor.Apply then runs on the result. The synchronous and asynchronous paths take the
 * same steps and share one set of full paths per top-level call.
 */
using Pritador.Schema.Visitors;
using Pegasus.Common;

#pragma warning disable CS8524 // covers all known cases

namespace Pritador.Schema;

public class SchemaModule
{
    private IList<SchemaNode>? _nodes;

    // PROPERTIES

    public IEnumerable<SchemaNode> Children => _nodes?.SelectMany(x => x.Children) ?? Enumerable.Empty<SchemaNode>();
    
    public IList<SchemaNode>    Nodes       
    {
        // Creates an empty list on first read if the field is null. The setter refuses null, so
        // once assigned, Nodes does not become null.
        get => _nodes ??= new List<SchemaNode>();
        set => _nodes = value ?? throw new ArgumentNullException(nameof(value));
    }

    // CONSTRUCTOR

    private SchemaModule(IList<SchemaNode> nodes)
    {
        _nodes      = nodes ?? throw new ArgumentNullException(nameof(nodes));
    }

    // METHODS: Static
    
    public static SchemaModule Parse(string content, string filename = "")
    {
        var parser = new SchemaParser();
        return Parse(parser, content, filename);
    }
    
    private static SchemaModule Parse(SchemaParser parser, string content, string filename = "")
    {
        // Seeding the root's full path means an import leading back to the starting file is
        // skipped. With no filename, nothing is seeded and imports resolve from the current
        // directory.
        var seen = new HashSet<string>();
        if (!string.IsNullOrWhiteSpace(filename))
            seen.Add(Path.GetFullPath(filename));
        return Parse(parser, content, filename, seen);
    }

    private static SchemaModule Parse(SchemaParser parser, string content, string filename, HashSet<string> seen)
    {
        var nodes   = new List<SchemaNode>();
        var file    = parser.Parse(content);
        foreach (var node in file.Nodes)
        {
            // Kinds other than Import, Schema and Enum, such as comments, are dropped.
            switch (node.Kind)
            {
                case SchemaKind.Import:
                {
                    var import         = node as SchemaImport;
                    // A node of kind Import is taken to be a SchemaImport.
                    var importFilename = ResolveImportFilename(filename, import!.Name);
                    // Imports are loaded recursively; each file is loaded once per parse.
                    if (!seen.Add(Path.GetFullPath(importFilename)))
                        break;
                    // A missing import file makes File.ReadAllText throw, which ends the whole
                    // parse. The nested call has already run ParentVisitor.Apply on these nodes,
                    // and they go through it again below.
                    var module         = Parse(new SchemaParser(), File.ReadAllText(importFilename), importFilename, seen);
                    nodes.AddRange(module.Nodes);
                    break;
                }
                case SchemaKind.Schema :
                case SchemaKind.Enum :
                    nodes.Add(node);
                    break;
            }
        }
        
        // Parents are assigned here; the async path does the same.
        ParentVisitor.Apply(nodes);
        return new SchemaModule(nodes);
    }
    
    public static SchemaModule FromFile(string filename)
    {
        // Passing the filename on lets relative imports resolve against this file's directory and
        // marks the file as already loaded.
        string content = File.ReadAllText(filename);
        return Parse(content, filename);
    }
    
    private static string ResolveImportFilename(string? basePath, string name)
    {
        // For basePath defs/main.schema and name common, the result is defs/common.schema. An
        // empty basePath uses the current directory instead.
        var directory = string.IsNullOrWhiteSpace(basePath) ? Directory.GetCurrentDirectory() : Path.GetDirectoryName(basePath)!;
        return Path.Combine(directory, $"{name}.schema");
    }

    // ASYNC VERSIONS

    public static async Task<SchemaModule> ParseAsync(string content, string filename = "")
    {
        var parser = new SchemaParser();
        return await ParseAsync(parser, content, filename);
    }
    
    /// <summary>
    /// Mirrors the synchronous parse, including assigning parents.
    /// </summary>
    private static ValueTask<SchemaModule> ParseAsync(SchemaParser parser, string content, string filename = "")
    {
        var seen = new HashSet<string>();
        if (!string.IsNullOrWhiteSpace(filename))
            seen.Add(Path.GetFullPath(filename));
        return ParseAsync(parser, content, filename, seen);
    }

    private static async ValueTask<SchemaModule> ParseAsync(SchemaParser parser, string content, string filename, HashSet<string> seen)
    {
        var nodes = new List<SchemaNode>();
        
        // Parsing itself is synchronous, and only the file reads are awaited.
        var file = parser.Parse(content);
        foreach (var node in file.Nodes)
        {
            switch (node.Kind)
            {
                case SchemaKind.Import:
                {
                    var import         = node as SchemaImport;
                    var importFilename = ResolveImportFilename(filename, import!.Name);
                    // Imports are loaded recursively; each file is loaded once per parse.
                    if (!seen.Add(Path.GetFullPath(importFilename)))
                        break;
                    // Imports are awaited one at a time, so two reads never touch the shared seen
                    // set at once.
                    var module         = await ParseAsync(new SchemaParser(), await File.ReadAllTextAsync(importFilename), importFilename, seen);
                    nodes.AddRange(module.Nodes);
                    break;
                }
                case SchemaKind.Schema :
                case SchemaKind.Enum :
                    nodes.Add(node);
                    break;
            }
        }
        
        ParentVisitor.Apply(nodes);
        return new SchemaModule(nodes);
    }
    
    public static async Task<SchemaModule> FromFileAsync(string filename)
    {
        var content = await File.ReadAllTextAsync(filename);
        return await ParseAsync(content, filename);
    }
}
