/*
 * Builds an X509Certificate2 from PEM text, optionally paired with an RSA private key read from
 * PEM or with a key object supplied directly. Callers chain FromPem and one of the key methods on
 * the same instance, then call Create; the certificate and key sit in private properties between
 * those calls. Create attaches the key when there is one and exports the result as PFX, then loads
 * it back, so the returned certificate is a new instance.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace Pritador.Fusion.Infrastructure.Cryptography;

public class CertificateFactory
{
    /// <summary>
    /// Matches PEM armor such as a BEGIN or END line: a run of dashes, the label, then another run
    /// of dashes.
    /// </summary>
    private static readonly Regex HeaderPattern = new("(-+[^-]*-+)", RegexOptions.Compiled);
    private static readonly Regex WhitespacePattern = new("[\\t\\r\\n]", RegexOptions.Compiled);

    private X509Certificate2? Certificate { get; set; }
    private AsymmetricAlgorithm? PrivateKey { get; set; }

    public CertificateFactory FromPem(string content)
    {
        var data = ParsePem(content);
        Certificate = new(data);
        return this;
    }

    public CertificateFactory WithPrivateKeyFromPem(string content)
    {
        var data = ParsePem(content);
        var key = RSA.Create();
        // ImportRSAPrivateKey takes PKCS#1 RSAPrivateKey DER, and read is the number of bytes it
        // consumed, so zero means nothing was decoded.
        key.ImportRSAPrivateKey(data, out var read);
        if (read <= 0)
        {
            throw new Exception("failed to read or decode private key");
        }

        return WithPrivateKey(key);
    }

    public CertificateFactory WithPrivateKey(AsymmetricAlgorithm privateKey)
    {
        PrivateKey = privateKey ?? throw new ArgumentNullException(nameof(privateKey));
        return this;
    }

    public X509Certificate2 Create()
    {
        // Only DSA, RSA and ECDsa keys are matched, and each needs its typed CopyWithPrivateKey
        // overload.
        X509Certificate2 CopyPrivateKey(X509Certificate2 cert, AsymmetricAlgorithm algorithm)
        {
            return algorithm switch
            {
                DSA dsa => cert.CopyWithPrivateKey(dsa),
                RSA rsa => cert.CopyWithPrivateKey(rsa),
                ECDsa eCDsa => cert.CopyWithPrivateKey(eCDsa),
                _ => throw new ArgumentException("unsupported certificate key algorithm", nameof(algorithm))
            };
        }

        if (Certificate == null)
        {
            throw new ArgumentException("certificate invalid or missing");
        }

        var certificate = PrivateKey != null ? CopyPrivateKey(Certificate, PrivateKey) : Certificate;
        return new(certificate.Export(X509ContentType.Pfx));
    }

    private static byte[] ParsePem(string content)
    {
        // Armor is stripped first, then tabs and line breaks, which leaves the Base64 body for
        // decoding.
        content = HeaderPattern.Replace(content, string.Empty);
        content = WhitespacePattern.Replace(content, string.Empty);
        return Convert.FromBase64String(content);
    }
}
