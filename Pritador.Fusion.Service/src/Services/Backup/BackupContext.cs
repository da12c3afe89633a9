using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Backup;
using Pritador.Fusion.Infrastructure.Domain.Schema;
using Pritador.Fusion.Service.Services.Backup.Resolvers;
using Pritador.Schema;
using Pritador.Schema.Configuration;
using Microsoft.Extensions.Configuration;

namespace Pritador.Fusion.Service.Services.Backup;

/// <summary>
/// Represents the context of a backup being created, containing information about the backup, the schema
/// assembly being used, and the import settings.
/// </summary>
public class BackupContext
{
    public SchemaAssemblyContainer Schema { get; }
    public SchemaAssembly SchemaAssembly { get; }

    public System.DateTime Timestamp { get; }

    /// <summary>
    /// Whether conflict detection should be performed on entities during export.
    /// </summary>
    public bool DetectConflicts { get; set; }

    /// <summary>
    /// How import conflicts should be resolved when importing entities with the same id.
    /// </summary>
    public IDictionary<System.Guid, ImportConflictStrategy>? ImportStrategies { get; private set; }
    
    /// <summary>
    /// Issues discovered during export or import of the backup.
    /// </summary>
    public IList<ImportIssue>? Issues { get; set; }

    /// <summary>
    /// Previously generated ids during import.
    /// </summary>
    public IDictionary<System.Guid, System.Guid> PreviousIds { get; }
    
    /// <summary>
    /// Resulting import result of the backup.
    /// </summary>
    public ImportResult Result => new ()
    {
        Schema = Schema,
        Issues = Issues
    };
    
    /// <summary>
    /// Gets all conflicts detected during export or import of the backup.
    /// </summary>
    public IEnumerable<EntityConflict> Conflicts => Schema.Items?
        .SelectMany(x => x.Conflicts ?? Enumerable.Empty<EntityConflict>()) ?? Enumerable.Empty<EntityConflict>();
    
    /// <summary>
    /// Returns true if there are any error conflict in the current schema.
    /// </summary>
    public bool HasConflicts => Conflicts.Any(x => x.Severity == EntityConflictSeverity.Error);
    
    /// <summary>
    /// Returns true if there are any error issues in the backup.
    /// </summary>
    public bool HasIssues
    {
        get
        {
            // The property is read once so the null check and the search use the same list.
            var issues = Issues;
            if (issues == null) return false;
            return issues.Any(x => x.Severity == ImportIssueSeverity.Error);
        }
    }
    
    /// <summary>
    /// Only Error severity counts; warnings from either source do not fail the backup.
    /// </summary>
    public bool Success => !HasConflicts && !HasIssues;
    
    /// <summary>
    /// The issue list is created on the first report, so Issues stays null while nothing has been
    /// reported.
    /// </summary>
    public void ReportIssue(System.Guid id, ImportIssueSeverity severity, string message) =>
        (Issues ??= new List<ImportIssue>()).Add(new ImportIssue(id, severity, message));
    
    /// <summary>
    /// Issues not tied to an entity are recorded under Guid.Empty.
    /// </summary>
    public void ReportIssue(ImportIssueSeverity severity, string message) =>
        ReportIssue(System.Guid.Empty, severity, message);

    public BackupContext(SchemaAssembly assembly)
    {
        SchemaAssembly = assembly;
        // The timestamp is in UTC and fixed when the context is created, not when the export
        // finishes.
        Timestamp = System.DateTime.UtcNow;
        Schema = new SchemaAssemblyContainer
        {
            Items = new List<SchemaItem>()
        };
        
        PreviousIds = new Dictionary<System.Guid, System.Guid>();
    }

    public void SetImportStrategy(Pritador.Fusion.Infrastructure.Domain.Entity entity, ImportConflictStrategy strategy)
    {
        (ImportStrategies ??= new Dictionary<System.Guid, ImportConflictStrategy>())[entity.Id] = strategy;
    }

    public ImportConflictStrategy GetImportStrategy(Pritador.Fusion.Infrastructure.Domain.Entity entity)
    {
        // Entities with no stored strategy fall back to Inherit.
        if (ImportStrategies?.TryGetValue(entity.Id, out var strategy) ?? false)
            return strategy;
        return ImportConflictStrategy.Inherit;
    }

    /// <summary>
    /// Include entities in the backup, detecting conflicts if enabled.
    /// </summary>
    public async System.Threading.Tasks.Task IncludeAsync<T>(IBackupResolver<T> resolver, IEnumerable<T> entities)
        where T : Pritador.Fusion.Infrastructure.Domain.Entity
    {
        // extract schemas
        var models = new List<(T, SchemaItem)>();
        // Every schema is extracted and added before detection starts, so the resolver sees the
        // complete set of models. The entities sequence is enumerated only once.
        foreach (var entity in entities)
        {
            var item = resolver.ExtractSchema(this, entity);
            // If Items is null the schema is not stored, but the pair is still passed to conflict
            // detection.
            Schema.Items?.Add(item);
            models.Add((entity, item));
        }
        
        // detect conflicts
        if (DetectConflicts)
        {
            await resolver.DetectConflictsAsync(this, models, System.Threading.CancellationToken.None);
        }
    }
    
    /// <summary>
    /// Reports a conflict for a specific schema item, allowing the resolver to attach additional information
    /// about the conflict and how it should be treated.
    /// </summary>
    public void Conflict(SchemaItem item, System.Func<BackupConflictBuilder, BackupConflictBuilder> factory)
    {
        var conflict = new BackupConflictBuilder();
        // The builder returned by the factory is the one built, so the factory may return a new
        // builder instead of the one it was given. The conflict is tied to the item's id.
        var conflictContext = factory.Invoke(conflict);
        item.Conflicts ??= new List<EntityConflict>();
        item.Conflicts.Add(conflictContext.Build(item.Id));
    }

    /// <summary>
    /// Find a schema in the schema assembly by the kind of the entity it describes, e.g. "ModelGroup".
    /// </summary>
    public Pritador.Schema.Schema FindSchemaByKind(string kind)
    {
        // The attribute name is matched ignoring case, but its first value is compared with
        // Equals. Returns default when no schema matches.
        return SchemaAssembly.Schemas.FirstOrDefault(x => x
            .Attributes
            .Any(attr => attr.Name.Equals("key", System.StringComparison.InvariantCultureIgnoreCase) &&
                         attr.Values.Count > 0 && attr.Values[0].Equals(kind)));
    }

    /// <summary>
    /// Returns a list of SchemaReferences for all fields in the given schema that have a hint attribute,
    /// where the value of the field is a valid Guid. The SchemaReference contains the Guid and the first value
    /// of the hint attribute of the field.
    /// </summary>
    public IEnumerable<SchemaReference> GetReferences(Pritador.Schema.Schema schema, IDictionary<string, string> dict)
    {
        // The flat dictionary is wrapped in a configuration so fields can be matched against the
        // schema's structure.
        var options = new ConfigurationBuilder()
            .AddInMemoryCollection(dict)
            .Build();
        
        var sel = options.MatchSchema(schema, x => x.HasAttribute("hint", System.StringComparison.InvariantCultureIgnoreCase), SchemaAssembly);
        foreach (var (field, _, value) in sel)
        {
            // extract the first value of the hint attribute
            var name = field.Attributes
                .Where(x => x.Name.Equals("hint", System.StringComparison.InvariantCultureIgnoreCase) &&
                            x.Values.Count > 0)
                .Select(x => x.Values[0].ToString())
                .FirstOrDefault();
            
            // Values that are missing or not Guids are skipped silently. Because this is an
            // iterator, none of it runs until the result is enumerated.
            if (value != null && System.Guid.TryParse(value, out var guid))
            {
                // A field whose hint attribute has no values gets an empty name.
                yield return new SchemaReference(guid, name ?? string.Empty);
            }
        }
    }

    /// <summary>
    /// Returns the new Guid for the given Guid, creating one if it does not exist. This is used when importing entities,
    /// to find the new Guid for a given entity id.
    /// </summary>
    public System.Guid FindOrCreateNewId(System.Guid id)
    {
        // Repeated calls for the same old id return the same new id, so references to one entity
        // stay consistent across the import.
        if (PreviousIds.TryGetValue(id, out var newId))
            return newId;
        newId = System.Guid.NewGuid();
        PreviousIds.Add(id, newId);
        return newId;
    }

    /// <summary>
    /// Returns the id unchanged when it is already one of the generated new ids, so an id mapped
    /// once is not mapped again. Otherwise a fresh id is mapped; Dictionary.Add throws if the id is
    /// already a key.
    /// </summary>
    public System.Guid CreateId(System.Guid id)
    {
        if (PreviousIds.Values.Contains(id))
            return id;
        var newId = System.Guid.NewGuid();
        PreviousIds.Add(id, newId);
        return newId;
    }

    /// <summary>
    /// Returns the new Guid for the given Guid, or the same Guid if it does not exist in the mapping. This is used
    /// when importing entities, to find the new Guid for a given entity id.
    /// </summary>
    public System.Guid FindNewId(System.Guid id)
    {
        // Unlike FindOrCreateNewId, this never adds a mapping; unmapped ids pass through
        // unchanged.
        if (PreviousIds.TryGetValue(id, out var newId))
            return newId;
        return id;
    }
}
