/*
 * Runs the std module's I/O operators inside pipelines on the shared test cluster, each against a
 * local peer on loopback: an FTP server, HTTP and REST calls, resource commands, SMTP email and
 * SMS. Each test builds a StandardPipeline, turns operator output into CSV text carried by job
 * alerts, and compares those rows with what the peer recorded. Finite pipelines use RunAsync,
 * which returns once the job stops running. The FTP pipeline keeps running, so it is started,
 * polled with WaitForRowsAsync and then cancelled. In these tests, selector 1 receives the input
 * rows of a request or delivery that did not succeed.
 */
using System.Text;
using System.Text.Json.Nodes;
using FluentFTP;
using FluentFTP.Exceptions;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Tests.Host;

namespace Pritador.Tests.Standard;

/// <summary>
/// The I/O operators of the std module in pipelines run by the host, each against a
/// peer on loopback.
/// </summary>
[Collection(ClusterCollection.Name)]
public sealed class IoOperatorTests(ClusterFixture cluster)
{
    [Fact]
    public async Task Ftp_server_emits_uploaded_files_and_refuses_unknown_logins()
    {
        var port = LocalPeers.FreePort();
        // Uploaded files come out of the FTP operator on selector 2, which feeds both the file
        // name projection and the CSV parse of the file's content.
        var job = await new StandardPipeline()
            .Op("ftp", "std/ftp/server", "AuthenticationMode=explicit", $"Port={port}", "Users:0:Username=bob", "Users:0:Password=s3cret")
            .Op("name", "std/select", "Columns:0:Source=Filename")
            .Op("csv", "std/csv/read", "HasHeaders=true", "Columns:0:Title=Id", "Columns:0:DataType=Int32", "Columns:1:Title=Name", "Columns:1:DataType=String")
            .Pipe("ftp", "name", 2).Pipe("ftp", "csv", 2)
            .Capture("name", "name", 0)
            .Capture("csv", "content", 0)
            .StartAsync(cluster);

        // This client is created now but connects only at the end, to check that a wrong password
        // is rejected.
        await using var refused = new AsyncFtpClient("127.0.0.1", "bob", "wrong", port);
        await using var client = new AsyncFtpClient("127.0.0.1", "bob", "s3cret", port);
        // The server starts listening only after the job starts it, so Connect is retried 100 ms
        // apart while i is 0 to 49; at i = 50 the filter is false and the failure propagates.
        for (var i = 0; ; i++)
        {
            try { await client.Connect(); break; }
            catch (Exception) when (i < 50) { await Task.Delay(100); }
        }

        Assert.Equal(FtpStatus.Success, await client.UploadBytes(Encoding.UTF8.GetBytes("Id,Name\n1,a\n2,b\n"), "/items.csv"));
        await client.Disconnect();

        // The captured name is "items.csv", without the leading slash of the upload path.
        Assert.Equal(["Filename", "items.csv"], (await job.WaitForRowsAsync("name"))[0]);
        // std/csv/read parses the header and two typed rows, and std/csv/encode writes them back
        // as the same three lines.
        Assert.Equal(["Id,Name", "1,a", "2,b"], (await job.WaitForRowsAsync("content"))[0]);
        await Assert.ThrowsAsync<FtpAuthenticationException>(() => refused.Connect());
        // After cancellation, a single batch under "name" shows the rejected login added no file.
        await job.CancelAsync();
        Assert.Single(job.AllRows("name"));
    }

    [Fact]
    public async Task Http_request_reaches_the_service_and_reports_an_unreachable_one()
    {
        // The peer echoes each request's path and query, so the expanded URL can be read back from
        // the response.
        using var server = new LocalPeers.Http(r => (200, "application/json", $"{{\"path\":\"{r.PathAndQuery}\"}}"));
        var service = await StandardPipeline.CreateResourceAsync(cluster, "webservice/rest", $"BaseUri={server.Url}", "ResponseTimeout=5000");
        // Nothing listens on this free port, so every request through this resource fails.
        var closed = await StandardPipeline.CreateResourceAsync(cluster, "webservice/rest", $"BaseUri=http://127.0.0.1:{LocalPeers.FreePort()}/", "ResponseTimeout=5000");

        var job = await new StandardPipeline()
            .Dataset("data", "Id:Int32:7")
            .Op("http", "std/http", "Method=GET", "Url=items/{{ input[\"Id\"][0] }}", $"Resource={service}", "QueryParams:q=a b")
            .Op("rest", "std/rest/get", "Method=GET", "Url=items", $"Resource={closed}")
            .Op("response", "std/select", "Columns:0:Source=StatusCode", "Columns:1:Source=ContentType", "Columns:2:Source=Content")
            // Its body column is missing: no request goes out.
            .Op("post", "std/http", "Method=POST", "Url=items", $"Resource={service}", "ContentSource=Column", "ContentColumn=Body")
            .Pipe("data", "http", 0).Pipe("http", "response", 0).Pipe("data", "rest", 0).Pipe("data", "post", 0)
            .Capture("response", "response", 0)
            .Capture("rest", "unreachable", 1)
            .Capture("post", "nobody", 1)
            .RunAsync(cluster);

        // Id 7 expands the template to /items/7, and the space in "a b" is sent as %20; CSV
        // encoding quotes the JSON content and doubles its inner quotes.
        Assert.Equal(["StatusCode,ContentType,Content", "200,application/json,\"{\"\"path\"\":\"\"/items/7?q=a%20b\"\"}\""], job.Rows("response"));
        // Only the GET arrives: the POST never goes out because its Body column is absent.
        Assert.Equal("GET", Assert.Single(server.Requests).Method);
        // The failed REST call passes its input row, Id 7, on selector 1.
        Assert.Equal(["Id", "7"], job.Rows("unreachable"));
        Assert.Equal(["Id", "7"], job.Rows("nobody"));
        Assert.True(job.Alerted(PipelineAlertSeverity.Error, "There was a problem completing the HTTP request"));
    }

    [Fact]
    public async Task Http_resource_commands_send_a_request_and_test_connections()
    {
        // The grain is called directly here, so the sign-in must be in place before the call.
        cluster.SignIn();
        using var server = new LocalPeers.Http(r => (200, "text/plain", r.Method + " " + r.PathAndQuery));
        var service = await StandardPipeline.CreateResourceAsync(cluster, "webservice/rest", $"BaseUri={server.Url}");
        var grain = cluster.Grains.GetGrain<IResourceGrain>(service);
        async Task<JsonNode> CommandAsync(string name, Dictionary<string, string> parameters) =>
            JsonNode.Parse(await grain.CommandAsync(new ResourceCommand { Name = name, Parameters = parameters }))!;

        // The method is given in lower case, and the peer answers "GET /ping", so it is sent as
        // GET.
        var sent = await CommandAsync("sendRequest", new() { ["HttpRequest:Uri"] = server.Url + "ping", ["HttpRequest:Method"] = "get" });
        Assert.Equal(200, (int)sent["httpResponse"]!["statusCode"]!);
        Assert.Equal("GET /ping", (string)sent["httpResponse"]!["contentText"]!);

        // testConnection probes the base URI with an OPTIONS request.
        Assert.True((bool)(await CommandAsync("testConnection", new() { ["ConnectionOptions:BaseUri"] = server.Url }))["success"]!);
        Assert.Equal("OPTIONS", server.Requests.Last().Method);
        // A refused connection surfaces as an ApiException whose message contains the socket
        // error.
        var refused = await Assert.ThrowsAsync<ApiException>(() => CommandAsync("testConnection",
            new() { ["ConnectionOptions:BaseUri"] = $"http://127.0.0.1:{LocalPeers.FreePort()}/" }));
        Assert.Contains("Connection refused", refused.Message);
    }

    [Fact]
    public async Task Email_is_delivered_to_the_smtp_server_and_an_unreachable_one_fails()
    {
        using var smtp = new LocalPeers.Smtp();
        var mail = await StandardPipeline.CreateResourceAsync(cluster, "email/smtp", "Host=127.0.0.1", $"Port={smtp.Port}", "AuthenticationMode=None");
        var closed = await StandardPipeline.CreateResourceAsync(cluster, "email/smtp", "Host=127.0.0.1", $"Port={LocalPeers.FreePort()}", "AuthenticationMode=None");
        // Both email operators share these settings and differ only in their resource.
        string[] email = ["Sender=fusion@tests.local", "Recipients:0=ann@tests.local", "Recipients:1=bob@tests.local",
            "SubjectTemplate=Level {{ input[\"V\"][0] }}", "BodyTemplate=Value is {{ input[\"V\"][0] }}"];

        var job = await new StandardPipeline()
            .Dataset("data", "V:Int32:7")
            .Op("email", "std/email", [$"ResourceId={mail}", .. email])
            .Op("failing", "std/email", [$"ResourceId={closed}", .. email])
            .Pipe("data", "email", 0).Pipe("data", "failing", 0)
            .Mark("email", "sent", 0)
            .Mark("failing", "failed", 1)
            .RunAsync(cluster);

        // Rows throws when nothing was captured, so an empty result shows that the mark fired on
        // selector 0 and that the marker carries no rows.
        Assert.Empty(job.Rows("sent"));
        var message = Assert.Single(smtp.Messages);
        Assert.Equal("Level 7", message.Subject);
        // The body is trimmed before comparison, so surrounding whitespace does not affect the
        // result.
        Assert.Equal("Value is 7", message.TextBody.Trim());
        Assert.Equal(["ann@tests.local", "bob@tests.local"], message.To.Mailboxes.Select(x => x.Address));
        Assert.Equal("fusion@tests.local", message.From.Mailboxes.Single().Address);
        // The delivery to the closed port emits on selector 1.
        Assert.Empty(job.Rows("failed"));
        Assert.True(job.Alerted(PipelineAlertSeverity.Error, "Mail Server Configuration Error"));
    }

    [Fact]
    public async Task Sms_goes_to_the_twilio_messages_endpoint()
    {
        // Every request gets a 201 with a message sid.
        using var twilio = new LocalPeers.Http(_ => (201, "application/json", "{\"sid\":\"SM1\"}"));
        var ann = Guid.NewGuid();
        var sms = await StandardPipeline.CreateResourceAsync(cluster, "sms/twilio", $"BaseUrl={twilio.Url}", "ApiKey=AC1", "AuthToken=token",
            "FromNumber=+15550100", $"PhoneNumbers:0:Id={ann}", "PhoneNumbers:0:Name=Ann", "PhoneNumbers:0:PhoneNumber=+15550111");

        var job = await new StandardPipeline()
            .Dataset("data", "V:Int32:7")
            .Op("sms", "std/sms", $"ResourceId={sms}", $"SelectedIds:0={ann}", "MessageTemplate=Value is {{ input[\"V\"][0] }}")
            .Pipe("data", "sms", 0)
            .Mark("sms", "sent", 0)
            .RunAsync(cluster);

        Assert.Empty(job.Rows("sent"));
        var request = Assert.Single(twilio.Requests);
        // The path embeds the ApiKey AC1 as the account segment.
        Assert.Equal(("POST", "/2010-04-01/Accounts/AC1/Messages.json"), (request.Method, request.PathAndQuery));
        // Basic authentication encodes ApiKey:AuthToken, which here is "AC1:token".
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("AC1:token")), request.Authorization);
        // The form body encodes the space as + and each leading + of a phone number as %2B.
        Assert.Equal("Body=Value+is+7&To=%2B15550111&From=%2B15550100", request.Body);
    }
}
