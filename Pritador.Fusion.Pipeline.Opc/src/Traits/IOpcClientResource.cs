using Pritador.Fusion.Infrastructure.Domain.Resources;
using Orleans.Runtime;

namespace Pritador.Fusion.Pipeline.Opc.Traits;

/// <summary>
/// Browse, read and write on the OPC UA server of a resource, used both as a resource trait and as
/// a grain extension.
/// </summary>
public interface IOpcClientResource : IResourceTrait, IGrainExtension
{
    Task<ResourceHandlers.OpcBrowseResponse> BrowseAsync(ResourceHandlers.OpcBrowseRequest browseRequest, CancellationToken cancellationToken);
    Task<OpcReadResult> ReadAsync(OpcReadRequest readRequest, CancellationToken cancellationToken);
    Task<OpcWriteResult> WriteAsync(OpcWriteRequest writeRequest, CancellationToken cancellationToken);
}
