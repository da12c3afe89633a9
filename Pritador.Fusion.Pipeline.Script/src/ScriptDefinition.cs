/*
 * Describes a script to compile and run. The C# engine reads Source, treating null as empty, and
 * Validate, while the operator reads Engine and Runtime.
 */
namespace Pritador.Fusion.Pipeline.Script;

public class ScriptDependency
{
    public string Id { get; set; }

    public IDictionary<string, string> Metadata { get; set; }
}

public class ScriptDefinition
{
    public Guid Id { get; set; }

    public string Location { get; set; }

    public string Source { get; set; }

    public string Engine { get; set; }

    public ScriptRuntimeOptions? Runtime { get; set; }

    public bool Validate { get; set; }

    public List<ScriptDependency>? Dependencies { get; set; }

    public IDictionary<string, string>? Metadata { get; set; }
}
