/*
 * Registers each pipeline-operator component from the module registry as an operator type in the
 * PipelineTypeRegistry, tagging it with "ClrType" metadata holding its CLR type's
 * assembly-qualified name.
 */
using Pritador.Fusion.Infrastructure.Domain.Modules;
using Pritador.Fusion.Pipeline.Compiler.Ir;

namespace Pritador.Fusion.Pipeline.Compiler.Codegen;

public static class ClrModuleTypeRegistryExtensions
{
	public static void RegisterModuleTypes(this PipelineTypeRegistry registry, IModuleRegistry moduleRegistry)
	{
		// This cast throws InvalidCastException unless the module registry also implements
		// IModuleComponentRegistry.
		var moduleComponentRegistry = (IModuleComponentRegistry)moduleRegistry;
		var components = moduleComponentRegistry.FindComponentsByType(ModuleComponentType.PipelineOperator);
		foreach (var component in components)
		{
			var operatorDefinition = new OperatorDefinition(component.Id, new FunctionDefinition(component.Id, null, null, null), new []
			{
				new Metadata("ClrType", component.ComponentType.AssemblyQualifiedName)
			}, null);
			
			registry.RegisterType(operatorDefinition);
		}
	}
}
