/*
 * Binds flat colon-separated keys to typed options with GetConfiguration, covering keys of any
 * case, list indices, nested objects, a section prefix, empty input and an unparsable value. It
 * then registers commands on a BaseResourceHandler subclass, and CommandAsync dispatches by name,
 * binding the command's parameters to the request type.
 */
using Pritador.Fusion.Infrastructure.Domain.Resources;

namespace Pritador.Tests.Infrastructure;

public class ConfigurationTests
{
    public class Endpoint
    {
        public string? Host { get; set; }
        public int Port { get; set; }
        public List<string> Tags { get; set; } = [];
        public Retry? Retry { get; set; }
    }

    public class Retry
    {
        public int Count { get; set; }
        public TimeSpan Delay { get; set; }
    }

    /// <summary>
    /// Keys mix cases ("host", "Port") and both bind. The "storeForward:" entry only matters when
    /// that section is asked for.
    /// </summary>
    private static readonly Dictionary<string, string> Flat = new()
    {
        ["host"] = "plc-1",
        ["Port"] = "502",
        ["tags:0"] = "a",
        ["tags:1"] = "b",
        ["retry:count"] = "3",
        ["retry:delay"] = "00:00:05",
        ["storeForward:retry:count"] = "7",
    };

    [Fact]
    public void Flat_keys_bind_to_nested_options_and_sections()
    {
        var endpoint = Flat.GetConfiguration<Endpoint>()!;

        Assert.Equal(("plc-1", 502), (endpoint.Host, endpoint.Port));
        Assert.Equal(["a", "b"], endpoint.Tags);
        Assert.Equal((3, TimeSpan.FromSeconds(5)), (endpoint.Retry!.Count, endpoint.Retry.Delay));

        // Asking for the storeForward section reads only the keys under that prefix, so
        // Retry.Count is 7 there.
        Assert.Equal(7, Flat.GetConfiguration<Endpoint>("storeForward")!.Retry!.Count);
        Assert.Null(new Dictionary<string, string>().GetConfiguration<Endpoint>());
        // "x" cannot become the int Port, so binding throws instead of leaving Port at 0.
        Assert.Throws<InvalidOperationException>(() => new Dictionary<string, string> { ["port"] = "x" }.GetConfiguration<Endpoint>());
    }

    private class EndpointHandler : BaseResourceHandler
    {
        public EndpointHandler()
        {
            // The request type Endpoint means the command's parameters are bound with the same
            // flat-key rules as above.
            RegisterCommand<Endpoint, string>("describe",
                (context, request, _) => Task.FromResult($"{request.Host}:{request.Port} x{request.Retry?.Count}"));
            RegisterCommand<int>("ping", (_, _) => Task.FromResult(42));
        }
    }

    [Fact]
    public async Task Resource_handler_runs_the_command_named_with_its_parameters_bound()
    {
        var handler = new EndpointHandler();

        // Flat binds to host plc-1, port 502 and retry count 3, which gives "plc-1:502 x3".
        Assert.Equal("plc-1:502 x3", await handler.CommandAsync(
            CommandOnlyContext.Create(new ResourceCommand { Name = "describe", Parameters = Flat }), CancellationToken.None));
        Assert.Equal(42, await handler.CommandAsync(
            CommandOnlyContext.Create(new ResourceCommand { Name = "ping", Parameters = new Dictionary<string, string>() }), CancellationToken.None));

        // A command name that was never registered throws NotSupportedException.
        await Assert.ThrowsAsync<NotSupportedException>(() => handler.CommandAsync(
            CommandOnlyContext.Create(new ResourceCommand { Name = "reboot", Parameters = Flat }), CancellationToken.None));
    }
}
