/*
 * Accepts TCP clients on the configured port and runs each connection as its own task that drives
 * an EthernetIpServerProtocol state machine. RunAsync owns the Clients list: it prunes finished
 * tasks on each accept, rejects clients over the cap and, on exit, stops listening and waits for
 * every client task. For each connection, ProcessClientAsync asks the protocol what it needs next.
 * It reads exactly the bytes the protocol requests into Remaining and commits them with Receive,
 * or it writes the Available reply and then calls Flush.
 */
using System.Collections.Immutable;
using System.Net;
using System.Net.Sockets;
using Pritador.Cip;
using Microsoft.Extensions.Logging;

namespace Pritador.EthernetIp;

public class EthernetIpServer
{
    private readonly Options _options;
    private readonly CipServiceHost _serviceHost;
    private readonly ILoggerFactory _loggerFactory;
    
    public class Options
    {
        /// <summary>
        /// Compared with the count of live client tasks using &gt;=, so at most this many
        /// connections run at once.
        /// </summary>
        public ushort MaxAllowedClients { get; set; } = ushort.MaxValue;
        
        public ushort ProtocolVersion { get; set; } = 1;
        
        public ushort Port { get; set; } = 44818;
        
        public TimeSpan IdleDuration { get; set; } = TimeSpan.FromSeconds(15);
    }

    public EthernetIpServer(Options options, CipServiceHost serviceHost, ILoggerFactory loggerFactory)
    {
        _options = options;
        _serviceHost = serviceHost;
        _loggerFactory = loggerFactory;
        
        Clients = ImmutableList<Task>.Empty;
    }

    /// <summary>
    /// Each access asks the factory for a logger rather than caching one.
    /// </summary>
    private ILogger Log => _loggerFactory.CreateLogger<EthernetIpServer>();

    /// <summary>
    /// Replaced wholesale on every change and only assigned from the accept loop, so the finally
    /// block sees the last list built.
    /// </summary>
    private ImmutableList<Task> Clients { get; set; }
    
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        using var listener = new TcpListener(IPAddress.Any, _options.Port);

        try 
        {
            Log.LogTrace("EtherNet/IP: Waiting for clients...");
            listener.Start();
            
            while (!cancellationToken.IsCancellationRequested)
            {
                // On cancellation this throws OperationCanceledException, so the loop normally
                // ends through the finally block and the exception reaches the caller.
                var client = await listener.AcceptTcpClientAsync(cancellationToken);

                // Finished tasks are pruned only when a client arrives, so the limit check counts
                // live connections. For example, with a limit of 2, two running clients and one
                // finished, the finished one is dropped and a third is admitted.
                Clients = Clients.RemoveAll(task => task.IsCompleted);

                if (Clients.Count >= _options.MaxAllowedClients)
                {
                    Log.LogWarning("EtherNet/IP: Rejecting connection from {ClientEndpoint}, limit of {MaxAllowedClients} client(s) reached",
                        client.Client.RemoteEndPoint, _options.MaxAllowedClients);
                    client.Dispose();
                    continue;
                }
                
                // Not awaited here, so the accept loop keeps running while this connection is
                // served.
                Clients = Clients.Add(ProcessClientAsync(client, cancellationToken));
            }
        }
        finally 
        {
            listener.Stop(); 
            // Client tasks share the cancellation token, so this waits for each to notice it and
            // close.
            await Task.WhenAll(Clients);
        }
    }

    private async Task ProcessClientAsync(TcpClient client, CancellationToken cancellationToken)
    {
        Log.LogTrace("EtherNet/IP connection from {ClientEndpoint}", client.Client.RemoteEndPoint);
        using (client)
        {

            var stream = client.GetStream();

            try
            {
                // Since most of the network calls will be stack calls, we can create the buffer only once and reuse it
                // Technically we could use the remote port to distinguish between threads, or read / send the current thread,
                // but this buffer can be huge for the default serializer implementation so keep it low
                var protocol = new EthernetIpServerProtocol(_serviceHost, client.Client.RemoteEndPoint, _options.IdleDuration, _options.ProtocolVersion);
            
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        switch (protocol.Next())
                        {
                            case EthernetIpServerProtocol.ProtocolStatus.InsufficientData:
                                // Fills the whole requested span or throws EndOfStreamException if
                                // the peer closes first, which ends the connection quietly below.
                                await stream.ReadExactlyAsync(protocol.Remaining, cancellationToken);
                                Log.LogTrace("EtherNet/IP: Received {ReceiveSize} byte(s)", protocol.Remaining.Length);
                                // Tells the protocol how many bytes now sit in its buffer, so the
                                // next Next() can parse them.
                                protocol.Receive(protocol.Remaining.Length);
                                break;

                            case EthernetIpServerProtocol.ProtocolStatus.Reply:
                                Log.LogTrace("EtherNet/IP: Reply. {SendSize} byte(s)",
                                    protocol.Available.Length);

                                await stream.WriteAsync(protocol.Available, cancellationToken);
                                await stream.FlushAsync(cancellationToken);

                                // The reply is released only after it has been written and flushed
                                // to the stream.
                                protocol.Flush();
                                break;
                            
                            case EthernetIpServerProtocol.ProtocolStatus.Close:
                                return;

                            default:
                                // Other statuses give the protocol another pass without blocking
                                // the thread.
                                await Task.Yield();
                                break;
                        }
                    }
                    catch (EndOfStreamException)
                    {
                        Log.LogTrace("EtherNet IP client disconnected <{ClientEndpoint}>", client.Client.RemoteEndPoint);
                        // A clean disconnect returns without the "dropped connection" log below.
                        return;
                    }
                    catch (IOException exception)
                    {
                        Log.LogError(exception, "Encountered an IO exception while reading stream, closing connection.");
                        // Presumably the stream closed or failed unexpectedly. Either way close the client
                        break;
                    }
                    catch (SocketException socketException)
                    {
                        Log.LogError(socketException, "Encountered a socket exception exception while reading stream, closing connection.");
                        // This is sometimes logged after a client has closed the connection
                        break;
                    }
                    catch (Exception exception)
                    {
                        // Other failures are logged, the bad request is dropped and the loop
                        // continues, so one bad request does not drop the connection.
                        Log.LogError(exception, "Failed to parse protocol");
                        protocol.Flush();
                    }
                }
                Log.LogInformation("Ethernet/IP dropped connection from {ClientEndpoint}", client.Client.RemoteEndPoint);

            }
            finally
            {
                // Runs on every exit path, before the enclosing using disposes the client.
                await stream.DisposeAsync();
            }
        }
    }
}
