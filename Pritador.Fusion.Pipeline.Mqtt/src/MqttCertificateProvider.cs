/*
 * Builds the X509 certificates an MQTTnet client uses from the PEM text held in MqttAuthOptions.
 * GetCertificates supplies the client certificate by pairing the certificate with its private key,
 * while GetTrustChain yields the server certificate for checking the broker. Both rely on
 * HasContent, so a missing or empty entry produces an empty collection rather than an error.
 */
using System.Security.Cryptography.X509Certificates;

namespace Pritador.Fusion.Pipeline.Mqtt
{
    public class MqttCertificateProvider : MQTTnet.IMqttClientCertificatesProvider
    {
        MqttAuthOptions _options;
        public MqttCertificateProvider(MqttAuthOptions options)
        {
            this._options = options;
        }

        public X509CertificateCollection GetCertificates()
        {
            var collection = new X509CertificateCollection();

            // Both parts are required; if only one is present, no client certificate is offered
            // and the collection stays empty.
            if (HasContent(_options.Certificate) &&
             HasContent(_options.PrivateKey))
            {
                var certificate = new Pritador.Fusion.Infrastructure.Cryptography.CertificateFactory()
                    .FromPem(_options.Certificate.Content)
                    .WithPrivateKeyFromPem(_options.PrivateKey.Content)
                    .Create();

                collection.Add(certificate);
            }

            return collection;
        }

        /// <summary>
        /// The broker certificate, or the authority that signed it, which the broker's certificate
        /// is checked against; it is not sent as a client certificate.
        /// </summary>
        public X509Certificate2Collection GetTrustChain()
        {
            var collection = new X509Certificate2Collection();

            if (HasContent(_options.ServerCertificate))
            {
                var caCertificate = new Pritador.Fusion.Infrastructure.Cryptography.CertificateFactory()
                    .FromPem(_options.ServerCertificate.Content)
                    .Create();

                collection.Add(caCertificate);
            }

            return collection;
        }

        /// <summary>
        /// Treats a null FileContent, or one whose Content is null or empty, as absent.
        /// </summary>
        internal static bool HasContent(MqttAuthOptions.FileContent content)
        {
            if (content == null)
                return false;

            if (string.IsNullOrEmpty(content.Content))
                return false;

            return true;
        }
    }
}
