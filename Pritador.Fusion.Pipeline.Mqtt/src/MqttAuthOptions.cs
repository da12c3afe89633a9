/*
 * Holds what is needed to connect to an MQTT broker: a username and password, a client certificate
 * and private key, a server certificate, and flags for relaxing certificate checks.
 */
namespace Pritador.Fusion.Pipeline.Mqtt
{
    public class MqttAuthOptions
    {
        public class FileContent
        {
            public string Name { get; set; }
            public string Content { get; set; }
            public string ContentType { get; set; }

            /// <summary>
            /// Decodes Content as Base64 into a new in-memory stream; a null Content yields null,
            /// and text that is not valid Base64 makes Convert.FromBase64String throw a
            /// FormatException.
            /// </summary>
            public System.IO.Stream AsStream()
            {
                if (Content == null)
                    return null;

                return new System.IO.MemoryStream(System.Convert.FromBase64String(Content));
            }
        }
        public FileContent Certificate { get; set; }

        public FileContent PrivateKey { get; set; }

        public FileContent ServerCertificate { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public bool AllowUntrustedCertificates { get; set; }
        public bool IgnoreCertificateChainErrors { get; set; }
        public bool IgnoreCertificateRevocationErrors { get; set; }
    }
}
