/*
 * Exposes OPC operations as named resource commands: connection test, browse, read and write. The
 * constructor registers each command name with its request type, response type and handler. Read
 * and write translate the JSON request DTOs into the client's own request types, call the
 * IOpcClientResource trait, and map results back onto the request tags. Both run inside
 * GenerateTagResponseAsync, which turns exceptions into a failed OpcTagResponse. The test and
 * browse commands instead rethrow ApiException and wrap anything else in a generic ApiException.
 */
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Traits;
using Microsoft.Extensions.Logging;
using Pritador.Fusion.Pipeline.Opc.Traits;

namespace Pritador.Fusion.Pipeline.Opc.ResourceHandlers;

public class OpcResourceHandler : BaseResourceHandler
{
    private ILogger Logger { get; }

    public OpcResourceHandler(ILogger<OpcResourceHandler> logger)
    {
        Logger = logger;
        
        // The string passed here is the command name callers use; each maps to the request and
        // response types given.
        RegisterCommand<TestConnectionRequest, TestConnectionResponse>("testConnection", TestConnectionAsync);
        RegisterCommand<OpcBrowseRequest, OpcBrowseResponse>("browse", BrowseAsync);
        RegisterCommand<OpcReadRequest, OpcTagResponse>("read", ReadTagsAsync);
        RegisterCommand<OpcWriteRequest, OpcTagResponse>("write", WriteTagsAsync);
    }

    private async Task<TestConnectionResponse> TestConnectionAsync(
        IResourceCommandContext context,
        TestConnectionRequest request,
        CancellationToken cancellationToken)
    {
        var resource = context.GetResourceTrait<IConnectable>();
        // Every option is passed as a string; booleans become "True" or "False", and the session
        // timeout is fixed at 30000.
        var options = new Dictionary<string, string>
        {
            { "appName", request.ApplicationName },
            { "server", request.Server },
            { "port", request.Port.ToString() },
            { "path", request.Path },
            { "authType", request.AuthType },
            { "credentialId", request.CredentialId },
            { "credential", request.Credential },
            { "acceptAllCertificates", request.AcceptAllCertificates.ToString() },
            { "sessionTimeout", (30000).ToString() },
            { "secureConnection", request.SecureConnection.ToString() }
        };

        try
        {
            var result = await resource.TestConnectionAsync(options, cancellationToken);
            return new TestConnectionResponse
            {
                Success = result.Success,
                Message = string.Join(",", result.Errors?.Select(x => $"{x}") ?? Array.Empty<string>())
            };
        }
        catch (ApiException)
        {
            // ApiException already carries a caller-facing code and message, so it passes through
            // before the general catch.
            throw;
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Encountered unexpected exception while testing connection");
            // The original exception is only logged; callers receive a fixed code and message.
            throw new ApiExceptionBuilder()
                .Code("00000")
                .Message("Encountered an unexpected exception, check logs")
                .Build();
        }
    }
    
    private async Task<OpcBrowseResponse> BrowseAsync(
        IResourceCommandContext context,
        OpcBrowseRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            var resource = context.GetResourceTrait<IOpcClientResource>();
            // A null request is replaced with an empty one whose Path is null.
            return await resource.BrowseAsync(request ?? new OpcBrowseRequest(), cancellationToken);
        }
        catch (ApiException)
        {
            throw;
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Handled error while browsing OPC-UA server.");
            throw new ApiExceptionBuilder()
                .Code("00000")
                .Message("Encountered an unexpected exception, check logs")
                .Build();
        }
    }
    
    private async Task<OpcTagResponse> ReadTagsAsync(
        IResourceCommandContext context,
        OpcReadRequest request,
        CancellationToken cancellationToken)
    {
        return await GenerateTagResponseAsync(async () =>
        {
            var resource = context.GetResourceTrait<IOpcClientResource>();
            // The fully qualified name picks the client's request type, not this namespace's DTO
            // of the same name.
            var opcRequest = new Fusion.Pipeline.Opc.OpcReadRequest
            {
                Schema = request.Tags.ToDictionary(x => x.Id, x => new OpcResourceOptions.Tag(x)),
                TagIds = request.Tags.Select(x => x.Id).ToArray()
            };
            var result = (await resource.ReadAsync(opcRequest, cancellationToken)).Results;

            // Each result is matched back to its request tag by id, so results need not come back
            // in request order.
            var tags = result.Select(x => new OpcTagValue(request.Tags.Single(y => y.Id == x.TagId))
            {
                Success = x.Success,
                Message = x.ErrorMessage,
                Value = x.Value,
            });

            return new OpcTagResponse
            {
                Tags = tags,
                Success = true,
                Message = string.Empty
            };
        }, "reading");
    }
    
    private async Task<OpcTagResponse> WriteTagsAsync(
        IResourceCommandContext context,
        OpcWriteRequest request,
        CancellationToken cancellationToken)
    {
        return await GenerateTagResponseAsync(async () =>
        {
            var resource = context.GetResourceTrait<IOpcClientResource>();
            var opcRequest = new Fusion.Pipeline.Opc.OpcWriteRequest
            {
                ResolutionStrategy = ResolutionStrategy.LookupById,
                Schema = request.Tags.ToDictionary(x => x.Id, x => new OpcResourceOptions.Tag(x)),
                TagIds = request.Tags.Select(x => x.Id).ToArray(),
                Values = request.Tags.Select(x => x.Value).ToArray()
            };
            var result = await resource.WriteAsync(opcRequest, cancellationToken);

            // Results are paired with request tags by position, so result i is taken to belong to
            // tag i.
            for (var i = 0; i < result.Results.Length; i++)
            {
                var tag = request.Tags[i];
                tag.Success = result.Results[i].Success;
                tag.Message = result.Results[i].Message;
            }

            return new OpcTagResponse()
            {
                Tags = request.Tags,
                Success = true,
                Message = string.Empty
            };
        }, "writing");
    }

    /// <summary>
    /// Runs a read or write body and converts failures into a failed OpcTagResponse; action only
    /// fills the log text.
    /// </summary>
    private async Task<OpcTagResponse> GenerateTagResponseAsync(Func<Task<OpcTagResponse>> func, string action)
    {
        try
        {
            return await func();
        }
        catch (NormeTra.UaBase.StatusException e)
        {
            Logger.LogError(e, "Unhandled error while " + action + " OPC-UA server tags.");
            return new OpcTagResponse
            {
                Success = false,
                Message = e.Message
            };
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Unhandled error while " + action + " OPC-UA server tags.");
            // Any other exception is hidden behind a fixed message, with details only in the log.
            return new OpcTagResponse
            {
                Success = false,
                Message = "Unexpected Error"
            };
        }

    }
}
