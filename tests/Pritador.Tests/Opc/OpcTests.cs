using Apache.Arrow;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NormeTra.UaBase;
using Pritador.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Pipeline.Opc;

namespace Pritador.Tests.Opc;

/// <summary>
/// Rules the OPC jobs rest on, with the resource and operators given a cut-down grain context.
/// </summary>
// Shares AppInfo.DataDirectory with the host tests, which clear it.
[Collection(Pritador.Tests.Host.ClusterCollection.Name)]
public class OpcTests
{
    /// <summary>
    /// Output selectors of the write operator; the write test expects its single batch on Success
    /// even when the server refuses one of the tags.
    /// </summary>
    private const int Success = 0, Error = 1;

    /// <summary>
    /// A stand-in server on an endpoint of its own, with a folder holding an Int32, a String and a
    /// DateTime variable, and an "opc/ua/client" resource configured for it with two tags.
    /// </summary>
    private static (AddressSpace Server, Resource Resource) NewServer(params (string Key, string Value)[] more)
    {
        // All servers listen on port 4841, so the random path is what gives each call an endpoint
        // of its own.
        var path = "/opc/" + Guid.NewGuid().ToString("N");
        var server = StandInServer.Start("opc.tcp://localhost:4841" + path);
        // Nodes use namespace 2 with string ids, and the last argument of AddVariable makes each
        // variable a child of the "Line" object.
        server.AddObject(NodeId.Parse("ns=2;s=Line"), "Line");
        // The initial Variant fixes each variable's data type: Int32 for Speed, String for Name
        // and DateTime for Started.
        server.AddVariable(NodeId.Parse("ns=2;s=Line.Speed"), "Speed", new Variant(0), NodeId.Parse("ns=2;s=Line"));
        server.AddVariable(NodeId.Parse("ns=2;s=Line.Name"), "Name", new Variant("idle"), NodeId.Parse("ns=2;s=Line"));
        server.AddVariable(NodeId.Parse("ns=2;s=Line.Started"), "Started",
            new Variant(new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc)), NodeId.Parse("ns=2;s=Line"));

        // Tags are listed under "tags:N:..." keys with N as the index. Only Speed and Name become
        // tags; Started is never configured.
        var configuration = new Dictionary<string, string>
        {
            ["appName"] = "tests", ["server"] = "localhost", ["port"] = "4841", ["path"] = path,
            ["tags:0:id"] = "speed", ["tags:0:alias"] = "Speed", ["tags:0:path"] = "ns=2;s=Line.Speed", ["tags:0:type"] = "Int32",
            ["tags:1:id"] = "name", ["tags:1:alias"] = "Name", ["tags:1:path"] = "ns=2;s=Line.Name", ["tags:1:type"] = "String",
        };
        // Extra pairs are applied after the defaults, so they can add keys or override existing
        // ones.
        foreach (var (key, value) in more)
            configuration[key] = value;
        // Version 0, with both timestamps set to the current UTC time.
        return (server, new Resource(Guid.NewGuid(), "line", OpcConstants.ResourceId, 0, DateTime.UtcNow, DateTime.UtcNow, configuration));
    }

    private static async Task<OpcClientResource> StartAsync(Resource resource)
    {
        // The caller owns the returned client and disposes it with await using.
        var opc = new OpcClientResource(NullLoggerFactory.Instance);
        var context = OpcGrainContext.Create<IResourceContext>(resource, opc);
        await opc.InitializeAsync(context);
        // Configure runs only after Initialize has completed on the same context.
        await opc.ConfigureAsync(context);
        return opc;
    }

    private static async Task<OpcGrainContext> RunAsync<T>(Resource resource, OpcClientResource opc,
        Dictionary<string, string> configuration, RecordBatch? input = null) where T : IPipelineOperator, new()
    {
        // Writes into the caller's dictionary, so the operator finds the resource by its id and
        // reaches the client passed in here.
        configuration["resource"] = resource.Id.ToString();
        var context = OpcGrainContext.Create<IPipelineOperatorContext>(resource, opc, configuration);
        var @operator = new T();
        await @operator.InitializeAsync(context);
        // When no batch is given, null is passed through as the input.
        await @operator.ExecuteAsync(context, input!, CancellationToken.None);
        // The context is typed as the interface; casting through object brings back the concrete
        // OpcGrainContext along with its Emitted list.
        return (OpcGrainContext)(object)context;
    }

    private static object?[] Column(RecordBatch batch, string name)
    {
        var column = batch.Column(name);
        // Each value is boxed through GetValue, so a column compares directly with an object[] of
        // expected values.
        return Enumerable.Range(0, column.Length).Select(i => column.GetValue(i)).ToArray();
    }

    /// <summary>
    /// Each row changes one working setting and expects the server's refusal status to appear in
    /// the error message.
    /// </summary>
    [Theory]
    [InlineData("credential", "wrong", "BadUserAccessDenied")]
    [InlineData("authType", "Anonymous", "BadIdentityTokenRejected")]
    [InlineData("secureConnection", "true", "BadSecurityPolicyRejected")]
    public async Task Connection_test_reports_what_the_server_refused(string key, string value, string status)
    {
        // Baseline is user-name login as "operator" with password "secret", which the server
        // accepts after AddUser.
        var (server, resource) = NewServer(("authType", "UserName"), ("credentialId", "operator"), ("credential", "secret"));
        server.AddUser("operator", "secret");
        await using var opc = await StartAsync(resource);
        // Only this copy carries the changed setting; the resource itself keeps the working
        // configuration.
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

        // Exactly one batch is expected, holding one row per tag. The Double 1.5 sent to the Int32
        // Speed variable gives false with BadTypeMismatch, while "stopped" sent to Name gives true
        // with Good.
        var (batch, selector) = Assert.Single(write.Emitted);
        Assert.Equal(Success, selector);
        Assert.Equal(new object[] { false, true }, Column(batch!, "Result"));
        Assert.Equal(new object[] { StatusCodes.BadTypeMismatch, StatusCodes.Good }, Column(batch, "ResultCode"));
    }
}
