using System;
using System.Collections.Generic;

# nullable disable

namespace Pritador.Fusion.Pipeline.Standard.WebService;

/// <summary>
/// Valid kinds of authentication to use when making REST calls.
/// </summary>
public static class HttpServiceAuthenticationKinds
{
    /// <summary>
    /// Values are lower-case names, so "none", "basic", "token" and "jwt" are what configuration
    /// must hold for an exact match.
    /// </summary>
    public static readonly string None          = nameof(None).ToLower();
    public static readonly string Basic        = nameof(Basic).ToLower(); 
    public static readonly string Token        = nameof(Token).ToLower();
    public static readonly string Jwt            = nameof(Jwt).ToLower();
}

/// <summary>
/// Configuration options for the HTTP service connection resource. These values
/// and none others are handled by the resource.
/// </summary>
public class HttpServiceResourceOptions 
{
    /// <summary>
    /// Key/Value pairs holding information about an HTTP header.
    /// </summary>
    public class Header
    {
        /// <summary>
        /// A separate type from the serializable Header; the options use the Headers dictionary
        /// rather than this class.
        /// </summary>
        public string Key { get; set; }

        public string Value { get; set; }
    }

    /// <summary>
    /// The base URI, leave as NULL to use the URI parameters for the end point.
    /// </summary>
    public string BaseUri { get; set; }

    /// <summary>
    /// The initial connect timeout in milliseconds, or 0 for indefinite wait.
    /// </summary>
    public int ConnectTimeout { get; set; }

    /// <summary>
    /// The timeout for a response, or 0 for indefinite wait.
    /// </summary>
    public int ResponseTimeout { get; set; }    

    /// <summary>
    /// True, if the connection resource should use cookies, false otherwise.
    /// </summary>
    public bool UseCookies { get; set; }
        
    /// <summary>
    /// Key/Value pairs of labels to include as HTTP headers.
    ///
    /// These are independent from the configuration headers of the pipeline operator or task.
    /// </summary>
    public IDictionary<string, string> Headers { get; set; }

    /// <summary>
    /// Authentication settings for this connection.
    /// </summary>
    public AuthenticationOptions Authentication { get; set; }

    /// <summary>
    /// Proxy server settings for this connection.
    /// </summary>
    public ProxyOptions Proxy { get; set; }

    /// <summary>
    /// Security settings for this connection.
    /// </summary>
    public SecurityOptions Security { get; set; }

    /// <summary>
    /// The option settings for REST proxies.
    /// </summary>
    public class ProxyOptions
    {
        /// <summary>
        /// True, if the proxy configuration should be used, false, otherwise.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// The hostname of the proxy server.
        /// </summary>
        public string Host { get; set; }
        
        /// <summary>
        /// The port number of the proxy.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// The authentication token to use for authentication.
        /// </summary>
        public string Token { get; set; }

        /// <summary>
        /// Encrypted credentials.
        ///
        /// The format of the individual fields within the encrypted credential value
        /// is specific to the protocol or method of authentication used.
        ///
        /// The regular format is:
        ///
        ///     "Username=user\nPassword=my-passw0rd"
        ///
        /// </summary>
        public string Credential { get; set; }
    }


    /// <summary>
    /// Configure security settings for HTTP calls.
    /// </summary>
    public class SecurityOptions
    {
        /// <summary>
        /// Set to ignore certificate errors.
        /// </summary>
        public bool IgnoreCertificateErrors { get; set; } 

        /// <summary>
        /// Specify a white list of allowed protocols.
        /// </summary>
        public System.Collections.Generic.IList<string> AllowedProtocols { get; set; }
    }

    /// <summary>
    /// Connection configuration options.
    /// </summary>
    public class AuthenticationOptions
    {
        /// <summary>
        /// The kind of authentication to use, e.g. BASIC|TOKEN|JWT|none
        ///
        /// Use constants from <cref>HttpServiceAuthenticationKinds</cref> to specify valid values.
        /// </summary>
        public string Kind { get; set;}

        /// <summary>
        /// Encrypted credentials.
        ///
        /// The format of the individual fields within the encrypted credential value
        /// is specific to the protocol or method of authentication used.
        ///
        /// The regular format is:
        ///
        ///     "Username=user\nPassword=my-passw0rd"
        ///
        /// </summary>
        public string Credential { get; set; }

        /// <summary>
        /// The authentication token to use for authentication.
        /// </summary>
        public string Token { get; set; }
    }
}
