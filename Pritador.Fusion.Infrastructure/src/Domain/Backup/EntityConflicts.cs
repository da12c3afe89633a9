/*
 * Data types that describe conflicts found for entities and how each can be resolved, marked with
 * Orleans GenerateSerializer and Id attributes so they can be serialized. An EntityConflict ties
 * an entity id and field to a message, a severity and one resolution option. Subclasses of the
 * option carry free text or a set of choices, and its Kind string names which.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.Backup;

[GenerateSerializer]
public class EntityConflict
{
    [Id(0)]
    public Guid EntityId { get; }
    [Id(1)]
    public string Field { get; }
    [Id(2)]
    public string Message { get; }
    [Id(3)]
    public EntityConflictResolutionOption Resolution { get; }
    [Id(4)]
    public EntityConflictSeverity Severity { get; }

    public EntityConflict(Guid entityId, string field, string message, EntityConflictResolutionOption resolution, EntityConflictSeverity severity)
    {
        EntityId = entityId;
        Message = message;
        Field = field;
        Resolution = resolution;
        Severity = severity;
    }
}

[GenerateSerializer]
public class EntityConflictResolutionOption
{
    [Id(0)]
    public string Kind { get; }

    /// <summary>
    /// Kind is an unchecked string; the subclass constructors supply "text" or "choice".
    /// </summary>
    public EntityConflictResolutionOption(string kind)
    {
        Kind = kind;
    }
}

[GenerateSerializer]
public class EntityConflictTextResolution : EntityConflictResolutionOption
{
    /// <summary>
    /// Id(0) does not clash with the base Kind's Id(0), since Orleans numbers members separately
    /// for each level of the hierarchy.
    /// </summary>
    [Id(0)]
    public string Text { get; }

    public EntityConflictTextResolution(string kind, string text) : base(kind)
    {
        Text = text;
    }

    /// <summary>
    /// Shorthand that fixes Kind to "text"; the two-argument form allows another kind with a text
    /// payload.
    /// </summary>
    public EntityConflictTextResolution(string text) : this("text", text)
    {
    }
}

/// <summary>
/// A resolution picked from a list of choices, shown inline or apart.
/// </summary>
[GenerateSerializer]
public class EntityConflictChoiceResolution : EntityConflictResolutionOption
{
    [Id(0)]
    public bool Inline { get; }
    [Id(1)]
    public EntityConflictChoice[] Choices { get; }

    /// <summary>
    /// Kind is always "choice" for this type.
    /// </summary>
    public EntityConflictChoiceResolution(bool inline, EntityConflictChoice[] choices) : base("choice")
    {
        Inline = inline;
        Choices = choices;
    }
}

[GenerateSerializer]
public class EntityConflictChoice
{
    [Id(0)]
    public string Icon { get; }
    [Id(1)]
    public string Title { get; }
    [Id(2)]
    public string Description { get; }
    [Id(3)]
    public string Value { get; }

    public EntityConflictChoice(string icon, string title, string description, string value)
    {
        Icon = icon;
        Title = title;
        Description = description;
        Value = value;
    }
}

/// <summary>
/// The value chosen for one field of a conflicting entity, sent back with the import request.
/// </summary>
[GenerateSerializer]
public class EntityConflictResolution
{
    [Id(0)]
    public Guid EntityId { get; set; }
    /// <summary>
    /// Field and Value default to empty strings, so they are not null when left unset.
    /// </summary>
    [Id(1)]
    public string Field { get; set; } = string.Empty;
    [Id(2)]
    public string Value { get; set; } = string.Empty;
}
