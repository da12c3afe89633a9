/*
 * A disposable factory whose InitAsync creates an operator of the requested type from its id, kind
 * name and string configuration within a pipeline context, returning the instance together with
 * its operator context.
 */
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Compiler.Infrastructure;

public interface IPipelineOperatorFactory : IDisposable
{
    Task<(IPipelineOperatorContext Context, T Instance)> InitAsync<T>(  IPipelineContext pipelineContext, 
                                                                        Guid operatorId, 
                                                                        string kind, 
                                                                        IDictionary<string, string> configuration,
                                                                        CancellationToken cancellationToken)
        where T : class, IPipelineOperator;
}
