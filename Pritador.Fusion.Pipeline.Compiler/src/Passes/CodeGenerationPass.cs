/*
 * Turns the symbols made by semantic analysis into IR nodes. It finds the module symbol keyed by
 * the topology id and builds the Module around the context's current block. It then emits one Init
 * per operator, one Fanout per operator holding a Call for each outgoing pipe, and finally a Call
 * to the entry point. It returns false if the module or an operator symbol is missing, so it
 * depends on those symbols already being in the SymbolTable.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using Pritador.Fusion.Pipeline.Compiler.Ir;
using Pritador.Fusion.Pipeline.Compiler.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Compiler.Passes
{
    class CodeGenerationPass : IPipelineCompilerPass
    {
        public bool Compile(PipelineCompiler.CompilationContext compilationContext)
        {
            compilationContext.Log.LogTrace("Code generation pass");

            // A Guid's default string has four hyphens, so the name becomes "Pipeline_" followed
            // by its 32 hex digits.
            var name = "Pipeline_" + compilationContext.Topology.Id.ToString().Replace("-", "");
            var moduleSymbol = compilationContext.SymbolTable.FindSymbolByName<ModuleSymbol>(SymbolKind.Module, compilationContext.Topology.Id.ToString());
            
            if (moduleSymbol == null)
            {
                compilationContext.Log.LogError("Could not find module");
                return false;
            }

            compilationContext.Module = new Module(name, compilationContext.CurrentBlock, moduleSymbol);

            var topology = compilationContext.Topology;


            foreach (var op in topology.Operators)
            {
                var opSymbol = compilationContext.SymbolTable.FindSymbolByName<OperatorSymbol>(
                    SymbolKind.Operator, op.Id.ToString());

                if (opSymbol == null)
                {
                    compilationContext.Log.LogError("Could not find operator with id <{OpId}>", op.Id);
                    return false;
                }

                compilationContext.Emit(new Init(opSymbol));
            }

            // This is a separate second loop so that every Init is emitted before any Fanout.
            foreach (var op in topology.Operators)
            {
                var opSymbol = compilationContext.SymbolTable.FindSymbolByName<OperatorSymbol>(
                    SymbolKind.Operator, op.Id.ToString());

                if (opSymbol == null)
                {
                    continue;
                }

                // there could be multiple pipes from an output
                var pipesFromNode = topology.Pipes
                    .Where(x => x.SourceId == op.Id)
                    .Select(x => 
                        GenerateNodeFromPipe(
                            compilationContext.SymbolTable.FindSymbolByName<OperatorSymbol>(SymbolKind.Operator, x.SinkId.ToString()),
                            x.Selector
                        ))
                    .ToList();

                // wrap multiple calls in a fan out
                compilationContext.Emit(new Fanout(opSymbol, pipesFromNode));
            }

            // The entry symbol is not null-checked here; a missing one makes GenerateNodeFromPipe
            // throw.
            var entry = compilationContext.SymbolTable.FindSymbolByName<OperatorSymbol>(
                SymbolKind.Operator, topology.EntryPointId.ToString());
            // The entry call comes from no pipe, so -1 is passed as the selector.
            var entryCall = GenerateNodeFromPipe(entry, -1);
            compilationContext.Emit(entryCall);

            // If a pipe's sink has no symbol, this throws out of Compile instead of returning
            // false, including from inside the Fanout query above.
            Call GenerateNodeFromPipe(OperatorSymbol op, int selector)
            {
                if (op == null)
                {
                    throw new ArgumentException("op");
                }

                compilationContext.Log.LogTrace("Generating code for <{OpName}>", op.Name);

                return new Call(op, selector);
            }

            return true;
        }
    }
}
