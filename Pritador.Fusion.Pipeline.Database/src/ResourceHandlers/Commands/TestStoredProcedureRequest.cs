/*
 * Request for testStoredProcedure; it reuses StoredProcedureOptions unchanged and adds Orleans
 * serialization.
 */
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Orleans;

namespace Pritador.Fusion.Pipeline.Database.ResourceHandlers.Commands;

[GenerateSerializer]
public class TestStoredProcedureRequest : StoredProcedureOptions;
