/*
 * An asynchronous pipeline routine taking a pipeline context, an operator factory and a
 * cancellation token.
 */
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Pipeline.Compiler.Infrastructure;

namespace Pritador.Fusion.Pipeline.Compiler.Runtime;

public delegate Task PipelineFunction(IPipelineContext context, IPipelineOperatorFactory factory, CancellationToken cancellationToken);
