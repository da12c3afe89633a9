/*
 * Creates and starts pipeline operators at run time. InitAsync resolves a component of the given
 * kind from the module registry and checks that it is a T. It wraps it in a
 * RuntimePipelineOperatorContext built from the grain context, task scheduler and logger factory
 * given at construction, then awaits the operator's own initialization before returning both the
 * context and the instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Modules;
using Pritador.Fusion.Infrastructure.Pipeline;
using Orleans.Runtime;
using Pritador.Fusion.Pipeline.Compiler.Infrastructure;
using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Pipeline.Compiler.Runtime
{
    public class RuntimePipelineOperatorFactory: IPipelineOperatorFactory
    {
        private IModuleRegistry ModuleRegistry { get; }
        private IGrainContext GrainContext { get; }
        private TaskScheduler TaskScheduler { get; }
        private Guid JobId { get; }
        private Guid TopologyId { get; }
        private ILoggerFactory LoggerFactory { get; }

        public RuntimePipelineOperatorFactory(
            IModuleRegistry moduleRegistry,
            IGrainContext grainContext,
            TaskScheduler taskScheduler,
            Guid jobId,
            Guid topologyId,
            ILoggerFactory loggerFactory
            )
        {
            ModuleRegistry = moduleRegistry;
            GrainContext = grainContext;
            TaskScheduler = taskScheduler;
            JobId = jobId;
            TopologyId = topologyId;
            LoggerFactory = loggerFactory;
        }
    
        public async Task<(IPipelineOperatorContext Context, T Instance)> InitAsync<T>(IPipelineContext pipelineContext, Guid operatorId, string kind,
            IDictionary<string, string> configuration, CancellationToken cancellationToken) where T : class, IPipelineOperator
        {
            var op = ModuleRegistry.ResolveComponent<IPipelineOperator>(ModuleComponentType.PipelineOperator, kind);
            // A component that is missing or is not a T both end up null here.
            var typedOperator = op as T;
            if (typedOperator == null)
            {
                // The default tuple has a null Context and a null Instance, so callers must check
                // for null rather than expect an exception.
                return default;
            }

            // The logger's category is the operator type T.
            var context = new RuntimePipelineOperatorContext(pipelineContext, operatorId, GrainContext, TaskScheduler, configuration, LoggerFactory.CreateLogger<T>(), cancellationToken);

            try
            {
                await typedOperator.InitializeAsync(context);
            }
            catch (Exception)
            {
                // The pipeline gets an error alert first; the bare throw then passes the original
                // exception and stack trace on to the caller.
                pipelineContext.Alert(PipelineAlertSeverity.Error, "Failed to initialize");
                throw;
            }

            return (context, typedOperator);
        }

        public void Dispose()
        {
            
        }

    }
}
