/*
 * Holds a pipe's Id plus Guids for its source, sink and their slots.
 */
namespace Pritador.Fusion.Pipeline.Compiler.Ir;


public record PipeDefinition(
    Guid Id,
    Guid Source,
    Guid SourceSlot,
    Guid Sink,
    Guid SinkSlot);
