/*
 * String constants naming the component categories a module can register, such as the Type value
 * stored in ModuleComponentRegistration.
 */
namespace Pritador.Fusion.Infrastructure.Domain.Modules;

public static class ModuleComponentType
{
    #region Components
    public static readonly string PipelineOperator = "pipelineOperator";

    public static readonly string Resource = "resource";

    public static readonly string ResourceHandler = "resourceHandler";

    public static readonly string VirtualResourceHandler = "virtualResourceHandler";
    #endregion

}
