namespace Pritador.Cryptography.X509
{
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Crypto.Generators;
    using Org.BouncyCastle.Crypto.Operators;
    using Org.BouncyCastle.Math;
    using Org.BouncyCastle.OpenSsl;
    using Org.BouncyCastle.Pkcs;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.X509;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;

    /// <summary>
    /// Provides X509 certificate generation functions for .NET Core
    /// </summary>
    public class X509CertificateGenerator
    {
        #region Public Constructors

        /// <summary>
        /// Creates a new instance of an X509 certificate generator. 
        /// </summary>
        public X509CertificateGenerator()
        {
            this.Rng = new SecureRandom();
            this.KeyPairGenerator = new RsaKeyPairGenerator();
            this.SubjectAlternativeNames = new List<string>();
            this.ExtendedKeyUsages = new List<KeyPurposeID>();
            this.KeyUsages = new List<int>();

            this.CommonName = string.Empty;
            this.Organization = string.Empty;
            this.Locale = string.Empty;
            this.State = string.Empty;
            this.Country = string.Empty;
        }

        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// Gets the common name. Used in the generation of the distinguished name.
        /// </summary>
        public string CommonName { get; private set; }

        /// <summary>
        /// Gets the organization. Used in the generation of the distinguished name.
        /// </summary>
        public string Organization { get; private set; }

        /// <summary>
        /// Gets the locale. Used in the generation of the distinguished name.
        /// </summary>
        public string Locale { get; private set; }

        /// <summary>
        /// Gets the state. Used in the generation of the distinguished name.
        /// </summary>
        public string State { get; private set; }

        /// <summary>
        /// Gets the country. Used in the generation of the distinguished name.
        /// </summary>
        public string Country { get; private set; }

        /// <summary>
        /// Gets the duration of the certificate. How long until the certificate expires.
        /// </summary>
        public TimeSpan Duration { get; private set; }

        /// <summary>
        /// Gets the X509 certificate.
        /// </summary>
        public X509Certificate Certificate { get; set; }

        /// <summary>
        /// Gets the asymmetric key pair created by the Generate function.
        /// </summary>
        public AsymmetricCipherKeyPair Keypair { get; set; }

        #endregion Public Properties

        #region Private Properties

        /// <summary>
        /// Gets the rng.
        /// </summary>
        private SecureRandom Rng { get; }

        /// <summary>
        /// Gets the key pair generator.
        /// </summary>
        private RsaKeyPairGenerator KeyPairGenerator { get; }

        /// <summary>
        /// Gets or sets the approving keypair.
        /// </summary>
        private AsymmetricCipherKeyPair IssuerKeypair { get; set; }

        /// <summary>
        /// Gets or sets the approving certificate.
        /// </summary>
        private X509Certificate IssuerCertificate { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the generated certificate is a certificate authority or not.
        /// </summary>
        private bool IsCertificateAuthority { get; set; }

        /// <summary>
        /// Gets the subject alt names collection.
        /// </summary>
        private List<string> SubjectAlternativeNames { get; }

        /// <summary>
        /// Gets the extended key usages collection.
        /// </summary>
        private List<KeyPurposeID> ExtendedKeyUsages { get; }

        /// <summary>
        /// Gets the key usages collection.
        /// </summary>
        private List<int> KeyUsages { get; }

        #endregion Private Properties

        #region Public Methods

        /// <summary>
        /// Sets the distinguished name.
        /// </summary>
        /// <param name="commonName">Subject's common name.</param>
        /// <param name="org">Subject's organization.</param>
        /// <param name="locale">Subject's locale.</param>
        /// <param name="state">Subject's state.</param>
        /// <param name="country">Subject's country.</param>
        /// <returns><see cref="X509CertificateGenerator"/> containing the subject's distinguished name.</returns>
        public X509CertificateGenerator DistinguishedName(string commonName, string org, string locale, string state, string country)
        {
            this.CommonName = commonName;
            this.Organization = org;
            this.Locale = locale;
            this.State = state;
            this.Country = country;

            return this;
        }

        /// <summary>
        /// Sets the generated certificate to be a CA.
        /// </summary>
        /// <returns><see cref="X509CertificateGenerator"/> with subject type set to certification authority (CA)</returns>
        public X509CertificateGenerator CertificateAuthority()
        {
            // The CA flag cannot be cleared again on this instance, and each call appends the same
            // usages a second time, which OR-ing later merges.
            this.IsCertificateAuthority = true;
            this.KeyUsages.Add(KeyUsage.CrlSign);
            this.KeyUsages.Add(KeyUsage.KeyCertSign);

            return this;
        }

        /// <summary>
        /// Sets the issuer of the certificate.
        /// </summary>
        /// <param name="certificate">The issuing certificate.</param>
        /// <param name="keypair">The asymmetric keypair for the issuing certificate.</param>
        /// <returns><see cref="X509CertificateGenerator"/> containing the certificate issuer.</returns>
        public X509CertificateGenerator WithIssuer(X509Certificate certificate, AsymmetricCipherKeyPair keypair)
        {
            this.IssuerCertificate = certificate;
            this.IssuerKeypair = keypair;

            return this;
        }

        /// <summary>
        /// Sets the issuer certificate and keypair based on a certificate generator instance.
        /// </summary>
        /// <param name="generator">A certificate generators.</param>
        /// <returns><see cref="X509CertificateGenerator"/> containing an issuing certificate.</returns>
        public X509CertificateGenerator WithIssuer(X509CertificateGenerator generator)
        {
            this.IssuerCertificate = generator.Certificate;
            this.IssuerKeypair = generator.Keypair;

            return this;
        }

        /// <summary>
        /// Sets the amount of time after which the certificate should expire.
        /// </summary>
        /// <param name="duration"><see cref="TimeSpan"/> until the certificate should expire.</param>
        /// <returns><see cref="X509CertificateGenerator"/> containing the expiration time.</returns>
        public X509CertificateGenerator ExpiresIn(TimeSpan duration)
        {
            this.Duration = duration;

            return this;
        }

        /// <summary>
        /// Sets the subject alternative name.
        /// </summary>
        /// <param name="names">Subject IP addresses, domains or emails.</param>
        /// <returns><see cref="X509CertificateGenerator"/> containing the subject alt names.</returns>
        public X509CertificateGenerator SubjectAlternativeName(params string[] names)
        {
            // Names accumulate across calls and are never removed; duplicates are kept and each
            // becomes its own entry in the extension.
            this.SubjectAlternativeNames.AddRange(names);

            return this;
        }

        /// <summary>
        /// Sets the key usage.
        /// </summary>
        /// <param name="usage">Usage property to add to the existing key usage extension.</param>
        /// <returns><see cref="X509CertificateGenerator"/> with key usages set.</returns>
        public X509CertificateGenerator WithKeyUsage(int usage)
        {
            this.KeyUsages.Add(usage);

            return this;
        }

        /// <summary>
        /// Sets the tls extensions.
        /// </summary>
        /// <returns><see cref="X509CertificateGenerator"/> with the key usages enabled for TLS signing / authentication.</returns>
        public X509CertificateGenerator WithTlsExtensions()
        {
            // Each call appends the server-auth purpose again, so calling this twice lists it
            // twice in the extended key usage extension.
            this.KeyUsages.Add(KeyUsage.NonRepudiation);
            this.KeyUsages.Add(KeyUsage.DataEncipherment);
            this.KeyUsages.Add(KeyUsage.KeyEncipherment);
            this.KeyUsages.Add(KeyUsage.DigitalSignature);
            this.ExtendedKeyUsages.Add(KeyPurposeID.IdKPServerAuth);

            return this;
        }

        /// <summary>
        /// Generates a new X509 certificate
        /// </summary>
        public X509CertificateGenerator Generate()
        {
            var certGenerator = new X509V3CertificateGenerator();

            var dn = this.GenerateDistinguishedName();

            // The serial is a random probable prime of 120 bits, so it is positive and needs no
            // sign handling; uniqueness across certificates rests on randomness alone, not on any
            // registry.
            certGenerator.SetSerialNumber(BigInteger.ProbablePrime(120, this.Rng));
            certGenerator.SetSubjectDN(new X509Name(dn));
            // Without an issuer the certificate is self-signed, so the issuer DN repeats the
            // subject DN; this must stay in step with the signing key chosen below.
            certGenerator.SetIssuerDN(this.IssuerCertificate?.SubjectDN ?? new X509Name(dn));

            var notBefore = DateTime.UtcNow;
            // Duration defaults to TimeSpan.Zero when ExpiresIn is never called, giving a
            // certificate whose notAfter equals notBefore. Example:
            // ExpiresIn(TimeSpan.FromDays(365)) at noon UTC today expires at noon UTC one year of
            // 365 days later.
            var notAfter = notBefore.Add(this.Duration);

            certGenerator.SetNotBefore(notBefore);
            certGenerator.SetNotAfter(notAfter);

            // Create key
            this.KeyPairGenerator.Init(new KeyGenerationParameters(this.Rng, 2048));
            // Each Generate call creates a fresh 2048-bit RSA pair, so calling Generate twice
            // replaces both Keypair and Certificate with new, unrelated values.
            var keypair = this.KeyPairGenerator.GenerateKeyPair();

            // The signing key follows the issuer: with no issuer keypair the new private key signs
            // its own certificate. WithIssuer(generator) reads Certificate and Keypair at call
            // time, so the issuing generator must have run Generate first or both stay null and
            // the result is silently self-signed.
            var approverPrivateKey = this.IssuerKeypair?.Private ?? keypair.Private;

            var signatureFactory = new Asn1SignatureFactory("SHA512withRSA", approverPrivateKey);
            certGenerator.SetPublicKey(keypair.Public);

            if (this.SubjectAlternativeNames.Any())
            {
                // GenerateName returns null for blank entries, and that null goes straight into
                // the GeneralNames array.
                var generalNames = this
                    .SubjectAlternativeNames
                    .Select(this.GenerateName)
                    .ToArray();

                var subjectAlternativeNames = new GeneralNames(generalNames);

                certGenerator.AddExtension(
                    X509Extensions.SubjectAlternativeName.Id,
                    false,
                    subjectAlternativeNames);
            }

            if (this.KeyUsages.Any())
            {
                // Key usage flags are bit values, so OR-ing them merges repeats harmlessly.
                // Example: CertificateAuthority followed by WithTlsExtensions yields CrlSign |
                // KeyCertSign | NonRepudiation | DataEncipherment | KeyEncipherment |
                // DigitalSignature in a single extension.
                var usage = this.KeyUsages
                    .Aggregate((a, b) => a | b);

                certGenerator.AddExtension(
                    X509Extensions.KeyUsage.Id,
                    false,
                    new KeyUsage(usage));
            }

            if (this.ExtendedKeyUsages.Any())
            {
                certGenerator.AddExtension(
                    X509Extensions.ExtendedKeyUsage.Id,
                    false,
                    new ExtendedKeyUsage(this.ExtendedKeyUsages));
            }

            // Basic constraints are added, and marked critical, only for a CA; ordinary
            // certificates carry no basic constraints extension at all.
            if (this.IsCertificateAuthority)
            {
                certGenerator.AddExtension(
                    X509Extensions.BasicConstraints.Id,
                    true,
                    new BasicConstraints(this.IsCertificateAuthority));
            }

            // Set the AuthorityKeyIdentifier extension.
            if (this.IssuerCertificate != null)
            {
                // These values describe the issuer certificate's own issuer and serial number, and
                // are placed in the authority key identifier together with the issuer's public
                // key.
                var issuerDN = this.IssuerCertificate.IssuerDN;
                var issuerSerialNumber = this.IssuerCertificate.SerialNumber;

                var authorityKeyIdentifier =
                    new AuthorityKeyIdentifier(
                        SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(this.IssuerCertificate.GetPublicKey()),
                        new GeneralNames(new GeneralName(issuerDN)),
                        issuerSerialNumber);

                certGenerator.AddExtension(
                    X509Extensions.AuthorityKeyIdentifier.Id,
                    false,
                    authorityKeyIdentifier);
            }

            // The subject key identifier is written only for certificates that are not a CA.
            if (!this.IsCertificateAuthority)
            {
                var subjectKeyIdentifier =
                    new SubjectKeyIdentifier(
                        SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(keypair.Public));

                certGenerator.AddExtension(
                    X509Extensions.SubjectKeyIdentifier.Id,
                    false,
                    subjectKeyIdentifier);
            }

            // The certificate and keypair are stored only after signing succeeds, so a failure
            // above leaves the previous results in place.
            this.Certificate = certGenerator.Generate(signatureFactory);
            this.Keypair = keypair;

            return this;
        }

        /// <summary>
        /// Exports the certificate's public key to a stream.
        /// </summary>
        /// <param name="stream">Output stream.</param>
        public void ExportPublicKey(Stream stream)
        {
            WritePem(stream, this.Keypair?.Public);
        }

        /// <summary>
        /// Exports the certificate's private key to a stream.
        /// </summary>
        /// <param name="stream">Output stream.</param>
        public void ExportPrivateKey(Stream stream)
        {
            this.WritePem(stream, this.Keypair?.Private);
        }

        /// <summary>
        /// Exports the certificate to a stream.
        /// </summary>
        /// <param name="stream">Output stream.</param>
        public void ExportCertificate(Stream stream)
        {
            this.WritePem(stream, this.Certificate);
        }

        /// <summary>
        /// Exports the certificate to a PKCS#12 store.
        /// </summary>
        /// <param name="stream">Stream to write the certificate store to.</param>
        /// <param name="friendlyName">Certificate store friendly name.</param>
        /// <param name="password">Certificate store password.</param>
        public void ExportCertificateStore(Stream stream, string friendlyName = null, string password = null)
        {
            // Both checks guard against exporting before Generate has run, since the store needs
            // the private key and the certificate together.
            if (this.Keypair == null)
                throw new ArgumentException("Private key must be specified. Call Generate to generate a keypair");

            if (this.Certificate == null)
                throw new ArgumentException("Certificate does not exist. Call Generate to generate a certificate");

            var store = new Pkcs12StoreBuilder().Build();
            var certificateEntry = new X509CertificateEntry(this.Certificate);
            var key = new AsymmetricKeyEntry(this.Keypair.Private);

            // Without a usable friendly name the subject DN string becomes the alias, and the same
            // alias links the key entry to its certificate chain.
            var friendlyNameToUse = string.IsNullOrWhiteSpace(friendlyName) 
                ? this.Certificate.SubjectDN.ToString()
                : friendlyName;

            store.SetCertificateEntry(friendlyNameToUse, certificateEntry);
            // The chain holds only the generated certificate; an issuer certificate is not added
            // to the store.
            store.SetKeyEntry(friendlyNameToUse, key, new X509CertificateEntry[] { certificateEntry });

            // A null password is passed on as null rather than as an empty character array.
            store.Save(stream, password?.ToCharArray(), this.Rng);
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Builds the distinguished name string used to create the distinguished name
        /// </summary>
        /// <returns>Comma delimited string of KvP's</returns>
        private string GenerateDistinguishedName()
        {
            var sb = new StringBuilder();

            // Values are joined without escaping, so a comma or equals sign inside any field
            // changes how X509Name parses the DN. Empty fields still produce their key, such as
            // "O=".
            sb.Append("CN=" + this.CommonName + ",");
            sb.Append("O=" + this.Organization + ",");
            sb.Append("L=" + this.Locale + ",");
            sb.Append("ST=" + this.State + ",");
            sb.Append("C=" + this.Country);

            return sb.ToString();
        }

        /// <summary>
        /// Generates the name used for the subject alt name extension.
        /// </summary>
        /// <param name="value">IP, FQDN or domain</param>
        /// <returns>GeneralName</returns>
        private GeneralName GenerateName(string value)
        {
            // Pass empty strings as null to the subject alt names generator
            if (string.IsNullOrWhiteSpace(value)) return null;

            // Filter any IP addresses to the IP address general name
            if (IPAddress.TryParse(value, out _))
            {
                return new(GeneralName.IPAddress, value);
            }

            // Filter any strings containing @ to the email general name
            if (value.Contains("@"))
            {
                return new GeneralName(GeneralName.Rfc822Name, value);
            }

            return new GeneralName(GeneralName.DnsName, value);
        }

        /// <summary>
        /// PemWrites data to a stream.
        /// </summary>
        /// <param name="stream">Stream to output to.</param>
        /// <param name="value">Data to be written to the stream.</param>
        private void WritePem(Stream stream, object value)
        {
            // Null means the generator has not produced this part yet, because export reads only
            // the results of Generate.
            if (value == null)
            {
                throw new InvalidOperationException("Certificate must be generated before attempting to export certificate components");
            }

            // The stream is left open so callers keep ownership of it; disposing the writer
            // flushes the PEM text into the stream.
            using (var writer = new StreamWriter(stream, encoding: null, bufferSize: -1, leaveOpen: true))
            {
                var pemWriter = new PemWriter(writer);
                var miscPemGenerator = new MiscPemGenerator(value);

                pemWriter.WriteObject(miscPemGenerator);
            }
        }

        #endregion Private Methods
    }
}
