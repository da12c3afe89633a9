// Stand-in for the NormeTra.UaBase OPC UA SDK, which is not served here: the client application and
// its certificates. Only the members that NormeTra.UaClient and Pritador.Fusion.Pipeline.Opc call,
// written from those callers.
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace NormeTra.UaBase;

/// <summary>The client application a session belongs to.</summary>
public class ApplicationInstanceBase
{
    public ApplicationInstanceBase(string applicationName)
    {
        ApplicationName = applicationName;
    }

    public string ApplicationName { get; }

    public SecurityProvider SecurityProvider { get; } = new();
}

public class SecurityProvider
{
    internal SecurityProvider()
    {
    }

    public CertificateFactory CreateCertificateFactory() => new();
}

public class CreateCertificateSettings
{
    public string CommonName { get; set; } = null!;
    public string ApplicationUri { get; set; } = null!;
    /// <summary>A distinguished name ("CN=…, O=…"); when empty, CN=CommonName is used.</summary>
    public string SubjectName { get; set; } = null!;
    public List<string> DomainNames { get; set; } = [];
    public ushort KeySize { get; set; }
    public ushort HashSizeInBits { get; set; }
    public ushort LifetimeInMonths { get; set; }
    /// <summary>Null stores the private key without a password.</summary>
    public string? PrivateKeyPassword { get; set; }
}

public interface ICertificate
{
}

/// <summary>
/// Makes self-signed application certificates (RSA, with the application URI and domain names as
/// subject alternative names) and stores each, with its private key, as a PFX file in a directory.
/// </summary>
public sealed class CertificateFactory : IDisposable
{
    internal CertificateFactory()
    {
    }

    public ICertificate CreateCertificate(string storePath, CreateCertificateSettings settings)
    {
        using var key = RSA.Create(settings.KeySize);
        var subject = new X500DistinguishedName(string.IsNullOrEmpty(settings.SubjectName)
            ? "CN=" + settings.CommonName
            : settings.SubjectName);
        var hash = settings.HashSizeInBits switch
        {
            384 => HashAlgorithmName.SHA384,
            512 => HashAlgorithmName.SHA512,
            _ => HashAlgorithmName.SHA256,
        };
        var request = new CertificateRequest(subject, key, hash, RSASignaturePadding.Pkcs1);

        var names = new SubjectAlternativeNameBuilder();
        if (!string.IsNullOrEmpty(settings.ApplicationUri))
            names.AddUri(new Uri(settings.ApplicationUri));
        foreach (var name in settings.DomainNames ?? [])
        {
            if (IPAddress.TryParse(name, out var address))
                names.AddIpAddress(address);
            else
                names.AddDnsName(name);
        }
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation
            | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment, true));

        var now = DateTimeOffset.UtcNow;
        var certificate = request.CreateSelfSigned(now.AddDays(-1), now.AddMonths(settings.LifetimeInMonths));

        Directory.CreateDirectory(storePath);
        File.WriteAllBytes(Path.Combine(storePath, $"{settings.CommonName} [{certificate.Thumbprint}].pfx"),
            certificate.Export(X509ContentType.Pfx, settings.PrivateKeyPassword));
        return new Certificate(certificate);
    }

    public void Dispose()
    {
    }

    private sealed class Certificate(X509Certificate2 value) : ICertificate
    {
        public X509Certificate2 Value { get; } = value;
    }
}

public static class ApplicationLicenseManager
{
    /// <summary>
    /// The stand-in has no licensed features of its own, so there is nothing for a licence to unlock
    /// and the call does nothing.
    /// </summary>
    public static void AddProcessLicenses(Assembly assembly, string resourceName)
    {
    }
}
