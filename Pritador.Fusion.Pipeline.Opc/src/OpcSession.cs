using System.Net;
using Microsoft.Extensions.Logging;
using NormeTra.UaBase;
using NormeTra.UaClient;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Pipeline.Opc.ResourceHandlers;

namespace Pritador.Fusion.Pipeline.Opc;

/// <summary>
/// One open OPC UA session on the server a resource's options name. Reads, writes and browses go
/// through it; several may run at once. Disposing closes the session.
/// </summary>
public sealed class OpcSession : IDisposable
{
    private const int DefaultPort = 4840;

    private bool _connected;
    private bool _disposed;

    internal OpcSession(OpcResourceOptions options, ILogger logger)
    {
        Options = options;
        Logger = logger;
        Application = new ApplicationInstanceBase(ApplicationName);
        Session = new Session(Application)
        {
            // Anything but the anonymous kind signs in with the user name and password.
            UserIdentity = string.IsNullOrEmpty(options.AuthType)
                           || options.AuthType.Equals("anonymous", StringComparison.OrdinalIgnoreCase)
                ? null
                : new UserIdentity(options.CredentialId, options.Credential)
        };
    }

    internal OpcResourceOptions Options { get; }
    internal bool IsOpen => _connected && !_disposed;
    private ILogger Logger { get; }
    private ApplicationInstanceBase Application { get; }
    private Session Session { get; }
    private RequestSettings RequestSettings => Session.DefaultRequestSettings;
    private string ApplicationName => string.IsNullOrEmpty(Options.AppName) ? nameof(OpcClient) : Options.AppName;

    /// <summary>
    /// opc.tcp://{Server}:{Port}{Path}.
    /// </summary>
    internal Uri EndpointUrl =>
        new UriBuilder("opc.tcp", Options.Server, Options.Port > 0 ? Options.Port : DefaultPort, Options.Path).Uri;

    internal async Task ConnectAsync(CancellationToken cancellationToken)
    {
        var endpointUrl = EndpointUrl;
        if (Options.SecureConnection)
            EnsureApplicationCertificate();

        await Session.ConnectAsync(
            Options.SecureConnection ? SecuritySelection.SignAndEncrypt : SecuritySelection.None,
            RequestSettings, endpointUrl, cancellationToken);
        _connected = true;
        Logger.LogDebug("Opened OPC UA session on {EndpointUrl}", endpointUrl);
    }

    public async Task<OpcReadResult> ReadAsync(ArraySegment<OpcResourceOptions.Tag> tags, CancellationToken cancellationToken)
    {
        var nodes = new List<ReadValueId>(tags.Count);
        foreach (var tag in tags)
            nodes.Add(new ReadValueId { NodeId = NodeId.Parse(tag.Path), AttributeId = Attributes.Value });

        var values = await Session.ReadAsync(RequestSettings, nodes, cancellationToken);

        var results = new OpcReadResult.Result[tags.Count];
        for (var i = 0; i < results.Length; i++)
        {
            var tag = tags[i];
            var value = values[i];
            var status = value.StatusCode;
            // A bad status carries no value; its column type is the one the tag is configured with.
            results[i] = new OpcReadResult.Result
            {
                TagId = tag.Id,
                Alias = tag.GetAlias(),
                Value = status.IsBad() ? null : value.GetObjectValue(),
                StatusValue = status.Code,
                ArrowTypeId = (status.IsBad() ? null : value.WrappedValue.DataType.ToArrowType()) ?? tag.Type,
                Success = status.IsGood(),
                ErrorMessage = status.GetErrorMessage()
            };
        }

        return new OpcReadResult { Results = results };
    }

    public async Task<OpcWriteResult> WriteAsync(ArraySegment<OpcResourceOptions.Tag> tags, ArraySegment<Variant> values,
        CancellationToken cancellationToken)
    {
        var items = await Session.WriteAsync(RequestSettings, tags, values, new WriteValue[tags.Count], cancellationToken);
        return new OpcWriteResult { Results = items.ToArray() };
    }

    /// <summary>
    /// Lists the objects and variables under the node with the given id (the Objects folder when
    /// path is empty). Variables are leaves and carry their data type.
    /// </summary>
    public async Task<OpcBrowseResponse.Tag[]> BrowseAsync(string path, CancellationToken cancellationToken)
    {
        var node = string.IsNullOrEmpty(path) ? null : NodeId.Parse(path);
        var references = await Session.BrowseAsync(RequestSettings, node, null, cancellationToken);

        var variables = references.Where(x => x.NodeClass == NodeClass.Variable).ToList();
        var dataTypes = variables.Count == 0
            ? []
            : await Session.ReadAsync(RequestSettings,
                variables.Select(x => new ReadValueId { NodeId = x.NodeId, AttributeId = Attributes.DataType }).ToList(),
                cancellationToken);

        var tags = new OpcBrowseResponse.Tag[references.Count];
        for (int i = 0, variable = 0; i < tags.Length; i++)
        {
            var reference = references[i];
            OpcBrowseResponse.Tag.TagType type = null;
            if (reference.NodeClass == NodeClass.Variable
                && dataTypes[variable++] is { } dataType && !dataType.StatusCode.IsBad()
                && dataType.Value is NodeId dataTypeId)
            {
                var builtInType = dataTypeId.FindSuperType(Session);
                type = new OpcBrowseResponse.Tag.TagType
                {
                    ArrowTypeId = builtInType.ToArrowType(),
                    Type = builtInType.ToString()
                };
            }

            tags[i] = new OpcBrowseResponse.Tag
            {
                Id = reference.NodeId.ToString(),
                Path = reference.NodeId.ToString(),
                Type = type,
                DisplayName = reference.DisplayName?.Text ?? reference.BrowseName?.Name,
                IsLeaf = reference.NodeClass == NodeClass.Variable
            };
        }

        return tags;
    }

    /// <summary>
    /// A signed and encrypted connection needs an application certificate: one is made in the
    /// own-certificate store under the data directory unless the store already holds one.
    /// </summary>
    private void EnsureApplicationCertificate()
    {
        var storePath = System.IO.Path.Combine(AppInfo.DataDirectory, "pki", "own");
        if (Directory.Exists(storePath) && Directory.EnumerateFiles(storePath, "*.pfx").Any())
            return;

        var hostName = Dns.GetHostName();
        Application.CreateCertificate(new OpcUaCertificateSettings
        {
            ApplicationUri = $"urn:{hostName}:{ApplicationName}",
            SubjectName = $"CN={ApplicationName}",
            CommonName = ApplicationName,
            StorePath = storePath,
            DomainNames = [hostName]
        });
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        if (!_connected)
            return;

        // Closing is not awaited: a failure to close only leaves the server to time the session out.
        Session.DisconnectAsync(RequestSettings, CancellationToken.None)
            .ContinueWith(t => Logger.LogWarning(t.Exception, "Failed to close OPC UA session"),
                TaskContinuationOptions.OnlyOnFaulted);
    }
}
