/*
 * Kestrel web server settings. Named endpoints carry a URL, optional protocols and an optional SSL
 * protocol list. Named certificates carry a file path and password. Both live in dictionaries
 * keyed by name that start empty.
 */
using System.Collections.Generic;

namespace Pritador.Fusion.Service.Options
{
    public class KestrelEndpointOptions
    {
        public string Url { get; set; }
        public string? Protocols { get; set; }

        /// <summary>
        /// Null means no SSL protocol list was given.
        /// </summary>
        public List<string>? SslProtocols { get; set; } 
    }

    public class KestrelCertificateOptions
    {
        public string Path { get; set; } 
        public string Password { get; set; }
    }

    public class KestrelOptions
    {
        public Dictionary<string, KestrelEndpointOptions> Endpoints { get; set; }
        public Dictionary<string, KestrelCertificateOptions> Certificates { get; set; }

        public KestrelOptions() 
        {
            Endpoints = new Dictionary<string, KestrelEndpointOptions>();
            Certificates = new Dictionary<string, KestrelCertificateOptions>();
        }
    }
}
