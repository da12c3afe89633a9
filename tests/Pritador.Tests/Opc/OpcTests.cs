using Apache.Arrow;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NormeTra.UaBase;
using Pritador.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Pipeline.Opc;
using Pritador.Fusion.Pipeline.Opc.ResourceHandlers;

namespace Pritador.Tests.Opc;

/// <summary>
/// The rules the OPC jobs rest on, and the handler's commands (no grain dispatches resource commands
/// in this build yet), with the resource, handler and operators given a cut-down grain context.
/// </summary>
public class OpcTests
{
    private const int Success = 0, Error = 1;

    /// <summary>
    /// A stand-in server on an endpoint of its own, with a folder holding an Int32, a String and a
    /// DateTime variable, and an "opc/ua/client" resource configured for it with two tags.
    /// </summary>
    private static (AddressSpace Server, Resource Resource) NewServer(params (string Key, string Value)[] more)
    {
        var path = "/opc/" + Guid.NewGuid().ToString("N");
        var server = StandInServer.Start("opc.tcp://localhost:4841" + path);
        server.AddObject(NodeId.Parse("ns=2;s=Line"), "Line");
        server.AddVariable(NodeId.Parse("ns=2;s=Line.Speed"), "Speed", new Variant(0), NodeId.Parse("ns=2;s=Line"));
        server.AddVariable(NodeId.Parse("ns=2;s=Line.Name"), "Name", new Variant("idle"), NodeId.Parse("ns=2;s=Line"));
        server.AddVariable(NodeId.Parse("ns=2;s=Line.Started"), "Started",
            new Variant(new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc)), NodeId.Parse("ns=2;s=Line"));

        var configuration = new Dictionary<string, string>
        {
            ["appName"] = "tests", ["server"] = "localhost", ["port"] = "4841", ["path"] = path,
            ["tags:0:id"] = "speed", ["tags:0:alias"] = "Speed", ["tags:0:path"] = "ns=2;s=Line.Speed", ["tags:0:type"] = "Int32",
            ["tags:1:id"] = "name", ["tags:1:alias"] = "Name", ["tags:1:path"] = "ns=2;s=Line.Name", ["tags:1:type"] = "String",
        };
        foreach (var (key, value) in more)
            configuration[key] = value;
        return (server, new Resource(Guid.NewGuid(), "line", OpcConstants.ResourceId, 0, DateTime.UtcNow, DateTime.UtcNow, configuration));
    }

    private static async Task<OpcClientResource> StartAsync(Resource resource)
    {
        var opc = new OpcClientResource(NullLoggerFactory.Instance);
        var context = OpcGrainContext.Create<IResourceContext>(resource, opc);
        await opc.InitializeAsync(context);
        await opc.ConfigureAsync(context);
        return opc;
    }

    private static async Task<OpcGrainContext> RunAsync<T>(Resource resource, OpcClientResource opc,
        Dictionary<string, string> configuration, RecordBatch? input = null) where T : IPipelineOperator, new()
    {
        configuration["resource"] = resource.Id.ToString();
        var context = OpcGrainContext.Create<IPipelineOperatorContext>(resource, opc, configuration);
        var @operator = new T();
        await @operator.InitializeAsync(context);
        await @operator.ExecuteAsync(context, input!, CancellationToken.None);
        return (OpcGrainContext)(object)context;
    }

    private static Task<object> CommandAsync(Resource resource, OpcClientResource opc, string name,
        params (string Key, string Value)[] parameters)
    {
        var command = new ResourceCommand { Name = name, Parameters = parameters.ToDictionary(x => x.Key, x => x.Value) };
        return new OpcResourceHandler(NullLogger<OpcResourceHandler>.Instance)
            .CommandAsync(OpcGrainContext.Create<IResourceCommandContext>(resource, opc, command: command), CancellationToken.None);
    }

    private static object?[] Column(RecordBatch batch, string name)
    {
        var column = batch.Column(name);
        return Enumerable.Range(0, column.Length).Select(i => column.GetValue(i)).ToArray();
    }

    [Theory]
    [InlineData("credential", "wrong", "BadUserAccessDenied")]
    [InlineData("authType", "Anonymous", "BadIdentityTokenRejected")]
    [InlineData("secureConnection", "true", "BadSecurityPolicyRejected")]
    public async Task Connection_test_reports_what_the_server_refused(string key, string value, string status)
    {
        var (server, resource) = NewServer(("authType", "UserName"), ("credentialId", "operator"), ("credential", "secret"));
        server.AddUser("operator", "secret");
        await using var opc = await StartAsync(resource);
        var settings = new Dictionary<string, string>(resource.Configuration) { [key] = value };

        var error = await Assert.ThrowsAsync<ApiException>(() => opc.TestConnectionAsync(settings, CancellationToken.None));

        Assert.Equal(OpcErrorCodes.OpcException, error.Code);
        Assert.Contains(status, error.Message);
    }

    [Fact]
    public async Task Write_operator_by_position_reports_each_tag_the_server_refused()
    {
        var (_, resource) = NewServer();
        await using var opc = await StartAsync(resource);
        // Columns go to the tags in order: a Double does not fit the Int32 variable, the text does.
        var input = new RecordBatch.Builder()
            .Append("a", false, x => x.Double(a => a.Append(1.5)))
            .Append("b", false, x => x.String(a => a.Append("stopped")))
            .Build();

        var write = await RunAsync<OpcWriteOperator>(resource, opc,
            new() { ["ids:0"] = "speed", ["ids:1"] = "name", ["mappingMode"] = "Name" }, input);

        var (batch, selector) = Assert.Single(write.Emitted);
        Assert.Equal(Success, selector);
        Assert.Equal(new object[] { false, true }, Column(batch!, "Result"));
        Assert.Equal(new object[] { StatusCodes.BadTypeMismatch, StatusCodes.Good }, Column(batch, "ResultCode"));
    }

    [Fact]
    public async Task Handler_tests_connection_browses_writes_and_reads()
    {
        var (_, resource) = NewServer();
        await using var opc = await StartAsync(resource);
        var configuration = resource.Configuration;

        var connection = (TestConnectionResponse)await CommandAsync(resource, opc, "testConnection",
            ("server", "LOCALHOST"), ("port", "4841"), ("path", configuration["path"] + "/"));
        var root = (OpcBrowseResponse)await CommandAsync(resource, opc, "browse");
        var line = (OpcBrowseResponse)await CommandAsync(resource, opc, "browse", ("path", "ns=2;s=Line"));
        var write = (OpcTagResponse)await CommandAsync(resource, opc, "write",
            ("tags:0:id", "t"), ("tags:0:path", "ns=2;s=Line.Started"), ("tags:0:type", "Timestamp"), ("tags:0:value", "0"),
            ("tags:1:id", "s"), ("tags:1:path", "ns=2;s=Line.Speed"), ("tags:1:type", "Int32"), ("tags:1:value", "7"));
        var read = (OpcTagResponse)await CommandAsync(resource, opc, "read",
            ("tags:0:id", "t"), ("tags:0:path", "ns=2;s=Line.Started"), ("tags:0:type", "Timestamp"),
            ("tags:1:id", "s"), ("tags:1:path", "ns=2;s=Line.Speed"), ("tags:1:type", "Int32"),
            ("tags:2:id", "x"), ("tags:2:path", "ns=2;s=Line"), ("tags:2:type", "Int32"));

        Assert.True(connection.Success);
        var folder = Assert.Single(root.Tags);
        Assert.Equal(("ns=2;s=Line", "Line", false), (folder.Id, folder.DisplayName, folder.IsLeaf));
        Assert.Equal(["Speed:Int32:Int32", "Name:String:String", "Started:Timestamp:DateTime"],
            line.Tags.Select(x => $"{x.DisplayName}:{x.Type.ArrowTypeId}:{x.Type.Type}"));
        Assert.All(line.Tags, x => Assert.True(x.IsLeaf));
        Assert.True(write.Success);
        Assert.All(write.Tags, x => Assert.True(x.Success));
        var values = read.Tags.ToList();
        Assert.Equal(DateTimeOffset.UnixEpoch, values[0].Value);
        Assert.Equal(7, values[1].Value);
        Assert.False(values[2].Success);
        Assert.Equal("Does not have a value attribute", values[2].Message);
    }

    [Fact]
    public async Task Handler_reports_a_bad_node_id_and_a_browse_of_an_unknown_node()
    {
        var (_, resource) = NewServer();
        await using var opc = await StartAsync(resource);

        var read = (OpcTagResponse)await CommandAsync(resource, opc, "read",
            ("tags:0:id", "t"), ("tags:0:path", "Line.Speed"), ("tags:0:type", "Int32"));
        var browse = CommandAsync(resource, opc, "browse", ("path", "ns=2;s=Nothing"));

        Assert.False(read.Success);
        var error = await Assert.ThrowsAsync<ApiException>(() => browse);
        Assert.Contains("BadNodeIdUnknown", error.Message);
    }
}
