/*
 * Holds the inputs for creating an application certificate, with defaults for key size, hash size
 * and lifetime.
 */
using System.Collections.Generic;

namespace Pritador.Fusion.Pipeline.Opc
{
    public class OpcUaCertificateSettings
    {
        public string ApplicationUri { get; set; }
        public string SubjectName { get; set; }
        public string CommonName { get; set; }
        public string StorePath { get; set; }
        public IEnumerable<string> DomainNames { get; set; }
        public ushort KeySize { get; set; }
        public ushort HashSizeInBits { get; set; }
        public ushort LifetimeInMonths { get; set; }
        public string PrivateKeyPassword { get; set; }

        /// <summary>
        /// The defaults are a 4096-bit key, a 256-bit hash, a 60-month lifetime and no private key
        /// password. DomainNames stays null, which makes CreateCertificate throw in ToList.
        /// </summary>
        public OpcUaCertificateSettings()
        {
            KeySize = 4096;
            LifetimeInMonths = 60;
            HashSizeInBits = 256;
            PrivateKeyPassword = null;
        }
    }
}
