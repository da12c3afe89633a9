/*
 * Compiles C# source into an in-memory assembly and returns a ScriptCompilation with diagnostics
 * and, on success, a delegate to the script's entry point. Compile parses the source together with
 * a generated tree of global usings. It references the loaded runtime assemblies plus the Arrow
 * and pipeline assemblies, then emits. In validation mode the output is discarded and only the
 * success flag and diagnostics come back. Otherwise the bytes are loaded and the public static
 * ExecuteAsync method of a type named Script is bound to ScriptDelegate.
 */
using Apache.Arrow;

using Pritador.Arrow;
using Pritador.ExpressionEngine;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain.Resources;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;

using System.Collections.Immutable;
using System.Reflection;
using System.Text;
using System.Threading.Channels;

namespace Pritador.Fusion.Pipeline.Script.Engines;

public class CSharpScriptEngine : IScriptEngine
{
    /// <summary>
    /// The entry point is looked up as a public static method, so scripts must declare it static
    /// with the ScriptDelegate signature.
    /// </summary>
    private static readonly string DefaultEntryPoint = "ExecuteAsync";
    private static readonly string DefaultClassName = "Script";

    // Surpress some warnings which are not revelant for user code while validating scripts
    // CS8019: Unnecessary using directive
    // Unnecessary using directives should remain for user code context
    private static readonly HashSet<string> SurpressWarnings = ["CS8019"];

    // The namespaces here is used both for compilation and user code context.
    // The namespaces are added explicitly for both cases. 
    // However for the validation, these are made globally available 
    // using a generated segment.

    private static readonly IEnumerable<string> DefaultUsings =
    [
        "System",
        "System.IO",
        "System.Net",
        "System.Linq",
        "System.Text",
        "System.Text.RegularExpressions",
        "System.Threading",
        "System.Threading.Tasks",
        "System.Collections.Generic",
        "Apache.Arrow",
        "Pritador.Fusion.Pipeline.Script"
    ];

    /// <summary>
    /// The same parse options are used for the source and for the generated global usings, so both
    /// trees share one language version.
    /// </summary>
    private static readonly CSharpParseOptions DefaultParseOptions =
        CSharpParseOptions.Default.WithLanguageVersion(LanguageVersion.Latest);

    public string Kind => "csharp";

    /// <summary>
    /// Creates a reference instance of a given type.
    /// </summary>
    /// <param name="type">The type the reference will target</param>
    private static PortableExecutableReference CreateReference(Type type)
    {
        return MetadataReference.CreateFromFile(type.Assembly.Location);
    }

    /// <summary>
    /// Scans the currently loaded assemblies and emits metadata 
    /// instances for the core CLR types
    /// </summary>
    private PortableExecutableReference[] GetCoreRuntimeReferences()
    {
        // Dynamic assemblies are skipped because they have no file Location to build a reference
        // from. Only assemblies whose full name starts with System., netstandard or mscorlib are
        // kept, so the reference set depends on what the process has already loaded when Compile
        // runs.
        return AppDomain.CurrentDomain.GetAssemblies()
                        .Where(x => !x.IsDynamic)
                        .Where(x => IsCoreOrUserAssembly(x.GetName().ToString()))
                        .Select(x => MetadataReference.CreateFromFile(x.Location))
                        .ToArray();

        bool IsCoreOrUserAssembly(string name)
        {
            return name.StartsWith("System.", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("netstandard", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("mscorlib", StringComparison.OrdinalIgnoreCase);
        }
    }


    public ScriptCompilation Compile(ScriptDefinition definition)
    {
        // With overflow checks on, integer arithmetic in scripts throws OverflowException instead
        // of wrapping around.
        var compilationOptions = new CSharpCompilationOptions(
            outputKind: OutputKind.DynamicallyLinkedLibrary,
            optimizationLevel: OptimizationLevel.Release
        ).WithOptimizationLevel(OptimizationLevel.Release
        ).WithDeterministic(true
        ).WithOverflowChecks(true
        ).WithUsings(DefaultUsings
        );

        MetadataReference[] references =
        [
            // The references for the core .NET model.
            // Binds the compilation to the modern .NET 
            // runtime found inside the shared framework 
            // directory. 

            .. GetCoreRuntimeReferences(),

            // Project references

            CreateReference(typeof(RecordBatch)),
            CreateReference(typeof(RecordBatchExtensions)),
            CreateReference(typeof(ExpressionTemplate)),
            CreateReference(typeof(Pritador.Fusion.Infrastructure.ApiException)),
            CreateReference(typeof(IScriptEngine))
        ];

        var compilationSyntax = CSharpSyntaxTree.ParseText(
            SourceText.From(definition.Source ?? string.Empty, Encoding.UTF8, SourceHashAlgorithm.Sha1),
            DefaultParseOptions);

        // Writes one line per default namespace, for example "global using System.Linq;", so the
        // source compiles without declaring them itself.
        var globalUsingsSource = new StringBuilder();
        foreach (var ns in DefaultUsings)
        {
            globalUsingsSource.AppendLine($"global using {ns};");
        }

        var globalUsingsSyntax = CSharpSyntaxTree.ParseText(
            SourceText.From(globalUsingsSource.ToString(), Encoding.UTF8, SourceHashAlgorithm.Sha1),
            DefaultParseOptions);
        var compilation = CSharpCompilation.Create("CustomScript", 
            [compilationSyntax, globalUsingsSyntax], references, compilationOptions);

        using Stream output = definition.Validate ? Stream.Null : new MemoryStream();

        // In validation mode the output stream is Stream.Null, so the IL is generated and thrown
        // away and only the diagnostics are kept.
        var results = compilation.Emit(output);

        var diagnostics = results.Diagnostics
                                 .Where(x => !SurpressWarnings.Contains(x.Id))
                                 .Select(ToScriptDiagnostic)
                                 .ToList();

        // Validation returns before any assembly is loaded, so the entry point is null here even
        // when the source compiles.
        if (definition.Validate)
        {
            return new(results.Success, entryPoint: null, diagnostics);
        }

        if (!results.Success)
        {
            return new(success: false, entryPoint: null, diagnostics);
        }

        // GetType is called with throwOnError false and ignoreCase true, so a class named script
        // also matches and a missing type gives null instead of an exception. The bare name only
        // finds a type declared outside any namespace.
        Type? type = Assembly.Load(((MemoryStream)output).GetBuffer()).GetType(DefaultClassName, false, true);
        var entryPoint = type?.GetMethod(DefaultEntryPoint, BindingFlags.Static | BindingFlags.Public)
                              ?.CreateDelegate<ScriptDelegate>();

        if (entryPoint is null)
        {
            diagnostics.Add(new(Severity.Fatal,
                                "Script does not contain a valid or expected entry point.",
                                0, 0));
            return new(success: false, entryPoint: null, diagnostics);
        }

        return new(results.Success, entryPoint, diagnostics);
    }

    private static ScriptDiagnostic ToScriptDiagnostic(Diagnostic diagnostic)
    {
        // Hidden diagnostics are reported as warnings, and any other severity falls through to
        // Debug.
        Severity severity = diagnostic.Severity switch
        {
            DiagnosticSeverity.Info => Severity.Info,
            DiagnosticSeverity.Warning => Severity.Warning,
            DiagnosticSeverity.Error => Severity.Error,
            DiagnosticSeverity.Hidden => Severity.Warning,
            _ => Severity.Debug
        };
        var span = diagnostic.Location.GetLineSpan();

        return new(severity,
                   diagnostic.GetMessage(),
                   line: span.StartLinePosition.Line + 1,
                   column: span.StartLinePosition.Character + 1);
    }
}
