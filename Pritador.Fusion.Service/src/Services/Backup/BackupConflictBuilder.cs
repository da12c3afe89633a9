/*
 * Collects the parts of one backup conflict through chained setters and turns them into an
 * EntityConflict for a given id. The parts are severity, field, message and resolution.
 * HasDuplicateName and HasDuplicateIds are presets built from the same setters. Every setter
 * overwrites its earlier value, so the last call wins. Build does not reset anything, so one
 * builder can produce several conflicts that share the current state.
 */
using Pritador.Fusion.Infrastructure.Domain.Backup;

namespace Pritador.Fusion.Service.Services.Backup;

public class BackupConflictBuilder
{
    private EntityConflictSeverity _severity;
    private EntityConflictResolutionOption _resolution;
    private string _field = string.Empty;
    private string _message = string.Empty;

    /// <summary>
    /// The two choices offered when an id clashes. WithChoiceResolution copies them with ToArray,
    /// so a resolution never holds this shared array itself.
    /// </summary>
    public static readonly EntityConflictChoice[] IdChoices =
    [
        new("plus", "Create New", "Create a new record", "create"),
        new("swap-horizontal", "Replace", "Replace existing record", "replace")
    ];

    public BackupConflictBuilder HasDuplicateName(string typeName, string name)
    {
        WithSeverity(EntityConflictSeverity.Error);
        WithMessage($"A {typeName} with the name <{name}> already exists.");
        // The field is "Name" and the text resolution is prefilled with the clashing name, giving
        // the user a value to edit.
        WithTextResolution("Name", name);
        return this;
    }

    public BackupConflictBuilder HasDuplicateIds(string typeName)
    {
        WithSeverity(EntityConflictSeverity.Warning);
        WithMessage($"A {typeName} with the same ID already exists.");
        // Passing true makes the choice resolution inline, unlike the text resolution used for
        // names.
        WithChoiceResolution("Id", true, IdChoices);
        return this;
    }

    public BackupConflictBuilder WithTextResolution(string field, string value)
    {
        _field = field;
        _resolution = new EntityConflictTextResolution(value);
        return this;
    }

    public BackupConflictBuilder WithChoiceResolution(string field, bool inline, params EntityConflictChoice[] choices)
    {
        _field = field;
        _resolution = new EntityConflictChoiceResolution(inline, choices.ToArray());
        return this;
    }

    public BackupConflictBuilder WithSeverity(EntityConflictSeverity value)
    {
        _severity = value;
        return this;
    }

    public BackupConflictBuilder WithMessage(string value)
    {
        _message = value;
        return this;
    }

    /// <summary>
    /// The same id and state can be built again, because nothing here clears the builder.
    /// </summary>
    public EntityConflict Build(Guid id)
    {
        return new EntityConflict(id, _field, _message, _resolution, _severity);
    }
}
