/*
 * Handles backed-up pipeline jobs, which mark a flow that was running when it was exported. Every
 * job is reported as an informational conflict offering to start the flow or not.
 * ResolveConflictsAsync maps that choice to Create or Ignore, and ImportAsync starts the flow
 * through the supervisor grain only for Create.
 */
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Backup;
using Pritador.Fusion.Infrastructure.Domain.Schema;
using Pritador.Fusion.Infrastructure.Grains;

#nullable disable

namespace Pritador.Fusion.Service.Services.Backup.Resolvers;


public class PipelineJobBackupResolver : BackupResolver<PipelineJob>
{
    /// <summary>
    /// The resolution value that starts the flow; StopValue and any other value leave it stopped.
    /// </summary>
    const string StartValue = "start";

    const string StopValue = "stop";

    public PipelineJobBackupResolver(
        IPipelineSupervisorGrain pipelineSupervisorGrain)
    {
        PipelineSupervisorGrain = pipelineSupervisorGrain;
    }

    public override string SchemaTypeId => "pipelinejob";

    IPipelineSupervisorGrain PipelineSupervisorGrain { get; }

    public override Task DetectConflictsAsync(
        BackupContext ctx,
        IEnumerable<(PipelineJob, SchemaItem)> entities,
        CancellationToken cancellationToken)
    {
        const string choiceName = "Status";

        // The start choice has id "play" but value StartValue, and the value is what
        // ResolveConflictsAsync compares.
        EntityConflictChoice[] choices =
        [
            new EntityConflictChoice("play", "Start", "Start the flow after importing", StartValue),
            new EntityConflictChoice(StopValue, "Don't Start", "Don't start the flow after importing.", StopValue)
        ];

        foreach (var (entity, item) in entities)
        {
            ctx.Conflict(item, builder =>
            {
                builder.WithSeverity(EntityConflictSeverity.Information);
                builder.WithChoiceResolution(choiceName, true, choices);
                builder.WithMessage("This flow was running when it was exported.");
                return builder;
            });
        }

        return Task.CompletedTask;
    }

    public override SchemaItem ExtractSchema(BackupContext ctx, PipelineJob entity)
    {
        var entry = new SchemaItem();
        entry.Id = entity.Id;
        entry.Conflicts = new List<EntityConflict>();
        entry.DateCreated = entity.DateCreated;
        entry.DateLastModified = entity.DateLastModified;
        entry.References = new List<SchemaReference>();
        entry.Kind = string.Empty;
        entry.EntityType = SchemaTypeId;

        // The job's only reference is to its pipeline, recorded with the id ctx.FindNewId returns
        // for PipelineId rather than the stored id.
        entry.References.Add(
            new SchemaReference(ctx.FindNewId(entity.PipelineId), "pipeline"));

        return entry;
    }

    public override async Task ImportAsync(
        BackupRestoreContext ctx,
        IEnumerable<(PipelineJob, ImportConflictStrategy)> entities,
        CancellationToken cancellationToken)
    {
        // Jobs are started one at a time in order; a failed start ends the loop and later jobs are
        // not started.
        foreach (var (entity, strategy) in entities)
        {
            if (strategy == ImportConflictStrategy.Create)
            {
                // The job starts the pipeline id that FindNewId maps to, not the one stored in the
                // job.
                Guid pipelineId = ctx.FindNewId(entity.PipelineId);
                await PipelineSupervisorGrain.ExecuteAsync(
                    pipelineId, new PipelineExecutionOptions(), default);
            }
        }
    }

    public override Task ResolveConflictsAsync(
        BackupContext ctx,
        IEnumerable<(PipelineJob, EntityConflictResolution)> entities,
        CancellationToken cancellationToken)
    {
        foreach (var (entity, resolution) in entities)
        {
            // Only a Status resolution with value "start" gives Create; a stop choice, another
            // field or any other value marks the job Ignore, which ImportAsync skips.
            if (resolution.Field == "Status" && resolution.Value == StartValue)
            {
                ctx.SetImportStrategy(entity, ImportConflictStrategy.Create);
            }
            else
            {
                ctx.SetImportStrategy(entity, ImportConflictStrategy.Ignore);
            }
        }

        return Task.CompletedTask;
    }
}
