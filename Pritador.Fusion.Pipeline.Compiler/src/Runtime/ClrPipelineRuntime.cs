/*
 * Compiles generated C# source into an in-memory assembly with Roslyn, loads it into a collectible
 * load context, and wraps its static entry method as a delegate. FromSource is the only way to
 * build an instance; ExecuteAsync then calls the entry by reflection, and Dispose unloads the load
 * context.
 */
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Apache.Arrow;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Pipeline.Compiler.Infrastructure;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;

namespace Pritador.Fusion.Pipeline.Compiler.Runtime;

public class ClrPipelineRuntime : IDisposable {
    private PipelineFunction Entry { get; }
    private AssemblyLoadContext AssemblyContext { get; }

    private ClrPipelineRuntime(AssemblyLoadContext context, PipelineFunction entry) {
        this.AssemblyContext = context;
        this.Entry = entry;
    }

    public void Dispose() {
        try {
            // Unload only starts unloading; the assembly goes away once nothing references its
            // types, and any errors here are swallowed.
            this.AssemblyContext.Unload();
        } catch (Exception) {
            // ignore exceptions
        }
    }

    public static ClrPipelineRuntime FromSource(string moduleName, string source, IEnumerable<Assembly> additionalReferences) {
        CSharpParseOptions parseOptions = CSharpParseOptions.Default.WithLanguageVersion(LanguageVersion.CSharp10);
        SyntaxTree syntaxTree = SyntaxFactory.ParseSyntaxTree(source, parseOptions);

        List<Assembly> defaultReferences = [
            typeof(object).Assembly, // System.Runtime
            typeof(RecordBatch).Assembly, // Apache.Arrow
            typeof(ClrPipelineRuntime).Assembly // Pritador.Fusion.Pipeline.Compiler
        ];

        // References are every loaded assembly plus the defaults and the extra ones, minus dynamic
        // or location-less assemblies, since a metadata reference needs a file on disk.
        IEnumerable<PortableExecutableReference> references = AppDomain.CurrentDomain.GetAssemblies().Concat(defaultReferences).Concat(additionalReferences)
            .Where(x => !x.IsDynamic && !string.IsNullOrWhiteSpace(x.Location)).Select(x => MetadataReference.CreateFromFile(x.Location));

        CSharpCompilation compilation = CSharpCompilation.Create(moduleName)
            .WithOptions(
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary)
                    .WithOptimizationLevel(OptimizationLevel.Debug))
            .AddReferences(references)
            .AddSyntaxTrees(syntaxTree);

        using MemoryStream memoryStream = new();
        EmitResult emitResult = compilation.Emit(memoryStream);

        if (!emitResult.Success) {
            // The compiler diagnostics in emitResult are not passed on; only a generic
            // PipelineException is thrown.
            throw new PipelineException("Internal error. Failed to compile pipeline");
        }

        // Emit leaves the stream at its end, and LoadFromStream reads from the current position,
        // so the stream must be rewound first.
        memoryStream.Seek(0, SeekOrigin.Begin);

        // Collectible so that Dispose can unload it; the load context is named after the module.
        AssemblyLoadContext alc = new AssemblyLoadContext(moduleName, isCollectible: true);
        Assembly asm = alc.LoadFromStream(memoryStream);
        // Generated code must declare a static ExecuteAsync on
        // Pritador.Fusion.Generated.<moduleName>; without it null is returned.
        MethodInfo? entrypoint = asm.GetType($"Pritador.Fusion.Generated.{moduleName}")?.GetMethod("ExecuteAsync");
        if (entrypoint == null) {
            Console.WriteLine("[error] could not find entrypoint");
            return null;
        }

        // Invoke passes null as the target because the entry is static, and its result is cast to
        // Task so the caller can await it.
        return new ClrPipelineRuntime(alc, (context, factory, cancellationToken) => 
                (Task)entrypoint.Invoke(null, [context, factory, cancellationToken]));
    }

    public Task ExecuteAsync(IPipelineContext context, IPipelineOperatorFactory factory, CancellationToken cancellationToken) {
        if (Entry == null) {
            throw new InvalidOperationException();
        }

        return Entry(context, factory, cancellationToken);
    }
}
