/*
 * Builds a CA, and a TLS server certificate signed by it, with X509CertificateGenerator. Both are
 * exported as PEM and as a PKCS#12 store, then loaded back with the .NET certificate APIs. Checks
 * cover the CA flag, the issuer link, the subject alternative name and the server-authentication
 * key usage. A chain build that trusts only the generated CA must also succeed. A second test
 * checks that exporting before Generate throws.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Pritador.Cryptography.X509;

namespace Pritador.Tests.Libraries;

public class CertificateGeneratorTests
{
    /// <summary>
    /// Runs an export into a memory stream and returns the bytes as UTF-8 text, the form that
    /// CreateFromPem reads.
    /// </summary>
    private static string Pem(Action<Stream> export)
    {
        using var stream = new MemoryStream();
        export(stream);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    [Fact]
    public void Ca_and_server_certificate_load_and_chain()
    {
        // The chain the installer writes: a CA, then a TLS server certificate it signs.
        var ca = new X509CertificateGenerator()
            .CertificateAuthority()
            .DistinguishedName("Test CA", "Org", "Town", "State", "NL")
            .ExpiresIn(TimeSpan.FromDays(365))
            .Generate();
        var server = new X509CertificateGenerator()
            .DistinguishedName("server", "Org", "Town", "State", "NL")
            .ExpiresIn(TimeSpan.FromDays(365))
            .SubjectAlternativeName("localhost", "127.0.0.1", "ops@example.org")
            .WithTlsExtensions()
            .WithIssuer(ca)
            .Generate();

        using var caCert = X509Certificate2.CreateFromPem(Pem(ca.ExportCertificate), Pem(ca.ExportPrivateKey));
        using var serverCert = X509Certificate2.CreateFromPem(Pem(server.ExportCertificate), Pem(server.ExportPrivateKey));
        using var store = new MemoryStream();
        server.ExportCertificateStore(store, "fusion", password: null);
        // The store was written with a null password, so it is loaded with a null password as
        // well.
        using var pfx = X509CertificateLoader.LoadPkcs12(store.ToArray(), null);

        Assert.Equal("Test CA", caCert.GetNameInfo(X509NameType.SimpleName, false));
        Assert.True(caCert.Extensions.OfType<X509BasicConstraintsExtension>().Single().CertificateAuthority);
        Assert.Equal(caCert.Subject, serverCert.Issuer);
        Assert.True(serverCert.HasPrivateKey && pfx.HasPrivateKey);
        // A matching thumbprint means the store holds the same server certificate as the PEM
        // export.
        Assert.Equal(serverCert.Thumbprint, pfx.Thumbprint);
        // DnsName reads the first DNS entry of the subject alternative names, which is localhost
        // here.
        Assert.Equal("localhost", serverCert.GetNameInfo(X509NameType.DnsName, false));
        // This OID is the X.509 server-authentication key purpose, which WithTlsExtensions is
        // expected to add.
        Assert.Contains(serverCert.Extensions.OfType<X509EnhancedKeyUsageExtension>().Single().EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>(),
            oid => oid.Value == "1.3.6.1.5.5.7.3.1");

        using var chain = new X509Chain();
        // Custom root trust makes the generated CA the only trusted root, without touching the
        // machine store. Revocation is not checked, and if the build fails the chain statuses
        // become the assertion message.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(caCert);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        Assert.True(chain.Build(serverCert), string.Join("; ", chain.ChainStatus.Select(s => s.StatusInformation)));
    }

    [Fact]
    public void Export_before_generate_is_refused()
    {
        var generator = new X509CertificateGenerator();
        // The certificate export throws InvalidOperationException, while the store export with
        // default arguments throws ArgumentException.
        Assert.Throws<InvalidOperationException>(() => generator.ExportCertificate(new MemoryStream()));
        Assert.Throws<ArgumentException>(() => generator.ExportCertificateStore(new MemoryStream()));
    }
}
