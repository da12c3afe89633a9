/*
 * Contract that lets scheduled callbacks obtain Orleans grain references by Guid key.
 */
using System;

using Orleans;

namespace Pritador.Fusion.Infrastructure.Pipeline;

public interface IPipelineScheduleContext
{
    T GetGrain<T>(Guid id) where T : IGrainWithGuidKey;
}
