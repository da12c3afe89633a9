/*
 * Gives pipeline code access to Orleans grains: GetGrain gets the IGrainFactory from the grain
 * context's activation services on every call and returns a grain reference for the Guid key.
 */
using System;
using Pritador.Fusion.Infrastructure.Pipeline;
using Orleans;
using Orleans.Runtime;
using Microsoft.Extensions.DependencyInjection;

namespace Pritador.Fusion.Pipeline.Compiler.Runtime;

public class RuntimePipelineScheduleContext : IPipelineScheduleContext
{
    private readonly IGrainContext _grainContext;

    public RuntimePipelineScheduleContext(IGrainContext grainContext)
    {
        _grainContext = grainContext;
    }
    
    public T GetGrain<T>(Guid id) where T : IGrainWithGuidKey
    {
        return _grainContext.ActivationServices.GetRequiredService<IGrainFactory>().GetGrain<T>(id);
    }
}
