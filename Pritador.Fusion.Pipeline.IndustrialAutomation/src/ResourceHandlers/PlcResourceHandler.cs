using Pritador.Fusion.IndustrialAutomation.ResourceHandlers;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Traits;
using Pritador.Fusion.Pipeline.IndustrialAutomation.Models;
using Pritador.Fusion.Pipeline.IndustrialAutomation.Traits;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation.ResourceHandlers;

/// <summary>
/// Routes the testConnection, read, write and readTagDatabase commands of a PLC resource to its
/// traits; read and write take the tags from the request, not from the resource configuration.
/// </summary>
public class PlcResourceHandler : BaseResourceHandler
{
    public PlcResourceHandler()
    {
        RegisterCommand<TestConnectionResult>("testConnection", TestConnectionAsync);
        RegisterCommand<PlcTagRequest, PlcTagResponse>("read", ReadAsync);
        RegisterCommand<PlcTagRequest, PlcTagResponse>("write", WriteAsync);
        RegisterCommand<ReadTagDatabaseRequest, ReadTagDatabaseResponse>("readTagDatabase", ReadTagDatabaseAsync);
    }

    /// <summary>
    /// A PlcException (e.g. a controller that does not answer) has no Orleans codec, so it could
    /// not reach the caller: it is reported as the API error the connection test gives.
    /// </summary>
    public override async Task<object> CommandAsync(IResourceCommandContext context, CancellationToken cancellationToken)
    {
        try
        {
            return await base.CommandAsync(context, cancellationToken);
        }
        catch (PlcException ex)
        {
            throw ApiExceptionFactory.CreateNew(x => x.Code("00000").Message(ex.Message));
        }
    }

    /// <summary>
    /// The command parameters are the connection settings to test, at the root ("routePath",
    /// "model", ...), as the resource binds them.
    /// </summary>
    private static async Task<TestConnectionResult> TestConnectionAsync(IResourceCommandContext context, CancellationToken cancellationToken)
    {
        return await context.GetResourceTrait<IConnectable>().TestConnectionAsync(context.Command.Parameters, cancellationToken);
    }

    private static async Task<PlcTagResponse> ReadAsync(IResourceCommandContext context, PlcTagRequest request, CancellationToken cancellationToken)
    {
        var tags = GetTags(request);
        var results = await context.GetResourceTrait<IPlcClient>().ReadTagsAsync(new ReadRequest
        {
            TagIds = tags.Select(x => x.Id).ToArray(),
            Schema = tags.ToDictionary(x => x.Id, x => (PlcTag)x)
        }, cancellationToken);

        return new PlcTagResponse { Tags = tags.Zip(results, (tag, result) => new PlcTagResponseMessage(tag, result)).ToArray() };
    }

    private static async Task<PlcTagResponse> WriteAsync(IResourceCommandContext context, PlcTagRequest request, CancellationToken cancellationToken)
    {
        var tags = GetTags(request);
        var results = await context.GetResourceTrait<IPlcClient>().WriteTagsAsync(new WriteRequest
        {
            TagIds = tags.Select(x => x.Id).ToArray(),
            Values = tags.Select(x => (object)x.Value).ToArray(),
            ResolutionStrategy = ResolutionStrategy.LookupById,
            Schema = tags.ToDictionary(x => x.Id, x => (PlcTag)x)
        }, cancellationToken);

        return new PlcTagResponse
        {
            Tags = tags.Zip(results, (tag, result) => new PlcTagResponseMessage(tag)
            {
                Success = result.Success,
                ErrorMessage = result.ErrorMessage
            }).ToArray()
        };
    }

    private static async Task<ReadTagDatabaseResponse> ReadTagDatabaseAsync(IResourceCommandContext context, ReadTagDatabaseRequest request, CancellationToken cancellationToken)
    {
        var tagDatabase = await context.GetResourceTrait<IPlcClient>().ReadTagDatabaseAsync(
            new ReadTagDatabaseOptions { TransactionTimeout = request.TransactionTimeout }, cancellationToken);

        return new ReadTagDatabaseResponse { TagDatabase = tagDatabase };
    }

    /// <summary>
    /// A tag with no address is addressed by its name, as in the operators.
    /// </summary>
    private static PlcTagWithValue[] GetTags(PlcTagRequest request)
    {
        var tags = (request.Tags ?? Array.Empty<PlcTagWithValue>()).ToArray();
        tags.PatchAddresses();
        return tags;
    }
}
