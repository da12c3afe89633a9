using Orleans.Runtime;

namespace Pritador.Fusion.Infrastructure.Domain.Resources;

/// <summary>
/// A capability of a resource, installed on its grain as a grain extension
/// (IResourceContext.RegisterTrait) and reached with AsReference on the resource grain.
/// </summary>
public interface IResourceTrait : IGrainExtension
{
}
