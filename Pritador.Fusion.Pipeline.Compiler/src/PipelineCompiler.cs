/*
 * Turns a pipeline topology into an IR module by running a fixed sequence of passes over one
 * shared compilation context. The first pass that reports failure stops the run, and a null return
 * signals failure. The context carries the symbol table, a stack of basic blocks that emitted
 * nodes go into, and the module a pass sets.
 */
using Pritador.Fusion.Pipeline.Compiler.Infrastructure;
using Pritador.Fusion.Pipeline.Compiler.Ir;
using Pritador.Fusion.Pipeline.Compiler.Passes;
using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Pipeline.Compiler;

public class PipelineCompiler(PipelineTypeRegistry typeRegistry, ILoggerFactory loggerFactory) {
    private PipelineTypeRegistry TypeRegistry { get; } = typeRegistry;
    private ILoggerFactory LoggerFactory { get; } = loggerFactory;

    public PipelineCompilation Compile(Pritador.Fusion.Infrastructure.Domain.PipelineTopology topology, PipelineCompilerOptions options, CancellationToken cancellationToken) {
        CompilationContext context = new(LoggerFactory.CreateLogger<CompilationContext>(), TypeRegistry, options, topology);

        context.Log.LogTrace("Compiling topology <{TopologyId}>...", topology.Id);

        // Passes run in list order and share the same context, so later passes see what earlier
        // ones stored in it.
        List<IPipelineCompilerPass> passes = [
            new SemanticAnalysisPass(), new CodeGenerationPass()
        ];

        foreach (IPipelineCompilerPass pass in passes) {
            if (!pass.Compile(context)) {
                context.Log.LogError("Compilation failed");
                return null;
            }
        }

        // A pass can succeed without setting the module, so a missing module is treated as a
        // failure as well.
        if (context.Module == null) {
            context.Log.LogError("Failed to build module");
            return null;
        }

        return new PipelineCompilation(options, context.Module);
    }

    internal class CompilationContext {
        public SymbolTable SymbolTable { get; }

        /// <summary>
        /// Nodes go into the top block of Scopes; the constructor pushes a root block so this works
        /// before any scope is opened.
        /// </summary>
        public BasicBlock CurrentBlock => Scopes.Peek();
        public Stack<BasicBlock> Scopes { get; }
        public PipelineCompilerOptions CompilerOptions { get; }
        public Pritador.Fusion.Infrastructure.Domain.PipelineTopology Topology { get; }
        public ILogger Log { get; }
        public Module Module { get; set; }
        public PipelineTypeRegistry TypeRegistry { get; }

        public void Emit(Node node) {
            CurrentBlock.Add(node);
        }

        private int _index;
        public string GenerateUniqueName() {
            // Interlocked keeps names distinct even with concurrent callers; the counter starts at
            // zero, so the first name is op_1 and the second op_2.
            int t = Interlocked.Increment(ref _index);

            return $"op_{t}";
        }

        public CompilationContext(ILogger<CompilationContext> log, PipelineTypeRegistry typeRegistry, PipelineCompilerOptions options, Pritador.Fusion.Infrastructure.Domain.PipelineTopology topology) {
            Log = log;
            CompilerOptions = options;
            Topology = topology;
            TypeRegistry = typeRegistry;

            SymbolTable = new SymbolTable();
            Scopes = new Stack<BasicBlock>();
            Scopes.Push(new BasicBlock());
        }
    }
}
