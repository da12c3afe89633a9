namespace Pritador.Fusion.Pipeline.Network.Options;

/// <summary>
/// Address families that a socket resource may be allowed to use.
/// </summary>
public enum SocketInternetProtocol
{
   Ipv4,
   Ipv6
}

/// <summary>
/// Transport protocols that a socket resource may be allowed to use; the resource here checks only
/// Udp.
/// </summary>
public enum SocketProtocol
{
   Tcp,
   Udp,
   Raw
}

public class SocketTcpOptions
{
   /// <summary>
   ///    Gets or sets the interval (in seconds) between TCP retransmissions. Corresponds with the TCP_KEEPINTVL socket
   ///    option.
   /// </summary>
   public int KeepAliveInterval { get; set; }

   /// <summary>
   ///   Gets or sets the interval (in seconds) between TCP retransmissions when the connection appears to be dropped on an active connection.
   ///   Corresponds with the TCP_KEEPIDLE socket option.
   /// </summary>
   public int KeepAliveTime { get; set; }

   /// <summary>
   ///    Gets or sets the number of keepalive retries sent before the underlying TCP connection is closed.
   ///    Corresponds with the TCP_KEEPCNT socket option.
   /// </summary>
   public int KeepAliveRetryCount { get; set; }

   /// <summary>
   ///   Gets or sets the size of a TCP receive. Corresponds with the SO_RCVBUF socket option.
   /// </summary>
   public int ReceiveBufferSize { get; set; }

   /// <summary>
   ///   Gets or sets a TCP send buffer size. Corresponds with the SO_SNDBUF socket option.
   /// </summary>
   public int SendBufferSize { get; set; }

   /// <summary>
   ///   Gets or sets a value that enables a TCP delay. When true, disables Nagle's algorithm for outgoing streams. Corresponds with the TCP_NODELAY socket option.
   /// </summary>
   /// <value>The default value is false.</value>
   public bool NoDelay { get; set; }
}

/// <summary>
/// A value left unset, such as Ttl 0, is applied as given; the resource falls back to defaults only
/// when the whole Udp section is missing.
/// </summary>
public class SocketUdpOptions
{
   public short Ttl { get; set; }
   public bool Broadcast { get; set; }
   public bool Nat { get; set; }
   public bool DontFragment { get; set; }
   public bool MulticastLoopback { get; set; }
}

/// <summary>
/// Leaving AllowedProtocols or AllowedInternetProtocols null or empty denies all traffic.
/// </summary>
public class SocketOptions
{
   public int Port { get; set; }
   public ICollection<SocketInternetProtocol>? AllowedInternetProtocols { get; set; }
   public ICollection<SocketProtocol>? AllowedProtocols { get; set; }

   public int SendTimeout { get; set; }
   public int ReceiveTimeout { get; set; }

   public bool Exclusive { get; set; }

   public SocketTcpOptions? Tcp { get; set; }
   public SocketUdpOptions? Udp { get; set; }
}
