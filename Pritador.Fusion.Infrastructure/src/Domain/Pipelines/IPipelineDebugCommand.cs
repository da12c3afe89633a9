/*
 * Orleans-serializable pipeline debug messages: a command aimed at a target Guid, and an abstract
 * event base.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.Pipelines;
[GenerateSerializer]
public sealed record class PipelineDebugCommand(PipelineDebugCommandId CommandId, Guid Target);

[GenerateSerializer]
public abstract record class PipelineDebugEvent;
