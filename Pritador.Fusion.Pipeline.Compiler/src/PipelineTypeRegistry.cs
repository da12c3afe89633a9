/*
 * Maps a pair of type id and name to a type definition, and is preloaded with the null, boolean,
 * integer and float intrinsics.
 */
using Pritador.Fusion.Pipeline.Compiler.Ir;

namespace Pritador.Fusion.Pipeline.Compiler;

public class PipelineTypeRegistry {
    private Dictionary<(KnownTypeId typeId, string name), TypeDefinition> TypeDefinitions { get; }

    public PipelineTypeRegistry() {
        TypeDefinitions = new Dictionary<(KnownTypeId typeId, string name), TypeDefinition>();

        AddIntrinsicTypes();
    }

    public IEnumerable<TypeDefinition> Definitions => TypeDefinitions.Values;

    public T FindDefinitionByName<T>(KnownTypeId typeId, string name) where T : TypeDefinition {
        // Returns null both when no definition exists for the pair and when one exists but is not
        // a T.
        return TypeDefinitions.TryGetValue((typeId, name), out TypeDefinition? tdef) ? tdef as T : null;
    }

    public void RegisterType(TypeDefinition def) {
        // Registration is first-wins: a second definition with the same id and name is ignored
        // without error.
        if (!TypeDefinitions.ContainsKey((def.TypeId, def.Name))) {
            this.TypeDefinitions.Add((def.TypeId, def.Name), def);
        }
    }

    private void AddIntrinsicTypes() {
        AddIntrinsicType(KnownTypes.Null);
        AddIntrinsicType(KnownTypes.Boolean);

        AddIntrinsicType(KnownTypes.Int8);
        AddIntrinsicType(KnownTypes.Int16);
        AddIntrinsicType(KnownTypes.Int32);
        AddIntrinsicType(KnownTypes.Int64);

        AddIntrinsicType(KnownTypes.Float32);
        AddIntrinsicType(KnownTypes.Float64);
    }

    private void AddIntrinsicType(TypeDefinition type) {
        // Add throws on a duplicate key, unlike RegisterType; the intrinsic list holds each type
        // once.
        TypeDefinitions.Add((type.TypeId, type.Name), type);
    }
}
