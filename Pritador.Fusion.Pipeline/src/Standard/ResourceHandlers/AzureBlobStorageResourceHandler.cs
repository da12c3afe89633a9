/*
 * Adds no members to BaseResourceHandler; all its behavior comes from the base.
 */
using Pritador.Fusion.Infrastructure.Domain.Resources;

namespace Pritador.Fusion.Pipeline.Standard.ResourceHandlers;

public class AzureBlobStorageResourceHandler : BaseResourceHandler
{
}
