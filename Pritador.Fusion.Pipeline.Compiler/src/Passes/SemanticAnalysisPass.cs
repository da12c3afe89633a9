/*
 * Builds the symbol table for a topology. For each operator it looks up the OperatorDefinition for
 * the operator's kind, makes input and output symbols from the definition's entry, and registers
 * an OperatorSymbol under the operator id. Only after all operators are registered does it look up
 * the entry point, then it registers a ModuleSymbol wrapping it under the topology id. It returns
 * false at the first kind with no definition or when the entry point is missing; symbols already
 * added stay in the table.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Pritador.Fusion.Pipeline.Compiler.Ir;
using Pritador.Fusion.Pipeline.Compiler.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Compiler.Passes
{
    class SemanticAnalysisPass : IPipelineCompilerPass
    {
        public bool Compile(PipelineCompiler.CompilationContext compilationContext)
        {
            var topology = compilationContext.Topology;
            compilationContext.Log.LogTrace("Semantic analysis pass");

            // go through all operators to generate symbols
            foreach (var op in topology.Operators)
            {
                compilationContext.Log.LogTrace("Generating symbols for operator <{OpId}>", op.Id);

                // CreateSymbol returns null only when no definition is registered for the
                // operator's kind.
                var symbol = CreateSymbol(compilationContext, topology, op);
                if (symbol == null)
                {
                    compilationContext.Log.LogError("Could not resolve type information for operator <{OpId}>", op.Id);
                    return false;
                }

                // add to the symbol table
                compilationContext.SymbolTable.Add(op.Id.ToString(), symbol);
            }

            // verify there is an entry point. This is done after all symbols are generated
            // in order to make recursion easier. For instance, an operator that invokes
            // itself.
            var entryPoint =
                compilationContext.SymbolTable.FindSymbolByName<OperatorSymbol>(SymbolKind.Operator, compilationContext.Topology.EntryPointId.ToString());
            if (entryPoint == null)
            {
                compilationContext.Log.LogError("Could not find entry point");
                return false;
            }

            // add the module symbol
            compilationContext.SymbolTable.Add(topology.Id.ToString(), new ModuleSymbol(entryPoint));

            return true;
        }

        /// <summary>
        /// Works out one operator's symbol from its registered definition and returns null when the
        /// kind is unknown.
        /// </summary>
        private OperatorSymbol CreateSymbol(PipelineCompiler.CompilationContext compilationContext, PipelineTopology topology, PipelineTopology.Operator op)
        {
            // verify a definition exists for the kind chosen
            var definition = compilationContext.TypeRegistry.FindDefinitionByName<OperatorDefinition>(
                KnownTypeId.Operator, op.Kind);
            if (definition == null)
            {
                compilationContext.Log.LogError("No type registered for <{OpKind}>", op.Kind);
                return null;
            }

            // A null Inputs or Outputs list stays null here and is passed as null to
            // FunctionSymbol, while an empty list gives an empty list of symbols.
            var inputs = definition.Entry.Inputs?.Select(x => CreateSymbol(compilationContext, x)).ToList();
            var outputs = definition.Entry.Outputs?.Select(x => CreateSymbol(compilationContext, x)).ToList();


            // create the entrypoint symbol for defining
            var baseSymbol = new FunctionSymbol(definition.Entry, inputs, outputs);

            // The operator symbol starts with no extra functions beyond the entry symbol.
            var functions = new List<FunctionSymbol>();

            // The symbol gets a generated unique name, while the table key stays the operator id.
            return new OperatorSymbol(compilationContext.GenerateUniqueName(), topology, op, definition, baseSymbol, functions);
        }

        private OutputSymbol CreateSymbol(PipelineCompiler.CompilationContext compilationContext, OutputDefinition def)
        {
            var symbol = new OutputSymbol(def);
            // The key is the definition's name rather than the operator, so operators sharing a
            // definition add entries under the same names.
            compilationContext.SymbolTable.Add(def.Name, symbol);
            return symbol;
        }

        private InputSymbol CreateSymbol(PipelineCompiler.CompilationContext compilationContext, InputDefinition def)
        {
            var symbol = new InputSymbol(def);
            compilationContext.SymbolTable.Add(def.Name, symbol);
            return symbol;
        }
    }
}
