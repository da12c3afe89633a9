/*
 * Provides loopback peers for the I/O operator tests: an HTTP server that answers from a callback
 * and records requests, and an SMTP server that records messages. Both pick their port with
 * FreePort when they are constructed and serve until they are disposed.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using MimeKit;
using SmtpServer;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace Pritador.Tests.Standard;

/// <summary>Peers on loopback for the I/O operators: an HTTP server and an SMTP server.</summary>
public static class LocalPeers
{
    public static int FreePort()
    {
        // Binding to port 0 lets the operating system choose a free port, which is read back
        // before the listener stops.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Answers each request with <paramref name="respond"/> and keeps what it was sent.</summary>
    public sealed class Http : IDisposable
    {
        private readonly HttpListener _listener = new();

        public record Request(string Method, string PathAndQuery, string? Authorization, string Body);

        public ConcurrentQueue<Request> Requests { get; } = new();

        public string Url { get; }

        public Http(Func<Request, (int Status, string ContentType, string Body)> respond)
        {
            // HttpListener prefixes must end with "/"; this one matches every path on the port.
            Url = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // A background loop serves requests one at a time until the listener closes.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContextAsync throws once the listener is closed, and that ends the loop.
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }

                    // The body is read fully, and the request is queued before respond runs. So by
                    // the time a client has its reply, the request is already recorded.
                    using var reader = new StreamReader(context.Request.InputStream);
                    var request = new Request(context.Request.HttpMethod, context.Request.Url!.PathAndQuery,
                        context.Request.Headers["Authorization"], await reader.ReadToEndAsync());
                    Requests.Enqueue(request);
                    var (status, contentType, body) = respond(request);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = contentType;
                    // The body is encoded as UTF-8 whatever content type is given.
                    var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// Closing the listener stops the loop through the exception it causes.
        /// </summary>
        public void Dispose() => _listener.Close();
    }

    /// <summary>An SMTP server on loopback keeping every message it accepts.</summary>
    public sealed class Smtp : MessageStore, IDisposable
    {
        private readonly CancellationTokenSource _stop = new();

        public ConcurrentQueue<MimeMessage> Messages { get; } = new();

        /// <summary>
        /// The port is picked when the instance is initialized, before the constructor configures
        /// the endpoint.
        /// </summary>
        public int Port { get; } = FreePort();

        public Smtp()
        {
            var options = new SmtpServerOptionsBuilder().ServerName("localhost")
                .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, Port))).Build();
            var services = new SmtpServer.ComponentModel.ServiceProvider();
            // Registers this instance as the message store, so accepted messages reach SaveAsync.
            services.Add(this);
            // Started without awaiting; it runs until the token source is cancelled.
            _ = new SmtpServer.SmtpServer(options, services).StartAsync(_stop.Token);
        }

        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            // Parses the raw message bytes into a MimeMessage, keeps it and accepts the message
            // with an OK reply.
            Messages.Enqueue(MimeMessage.Load(new MemoryStream(buffer.ToArray())));
            return Task.FromResult(SmtpResponse.Ok);
        }

        public void Dispose() => _stop.Cancel();
    }
}
