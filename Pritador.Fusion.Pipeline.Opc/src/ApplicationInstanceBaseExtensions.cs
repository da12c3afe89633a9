/*
 * Builds an application certificate from an OpcUaCertificateSettings object by copying each
 * setting into a certificate factory request. A new factory is taken from the application's
 * security provider on each call.
 */
using System.Linq;
using NormeTra.UaBase;

namespace Pritador.Fusion.Pipeline.Opc
{
    public static class ApplicationInstanceBaseExtensions
    {
        public static ICertificate CreateCertificate(this ApplicationInstanceBase app,
            OpcUaCertificateSettings settings)
        {
            // The using declaration disposes the factory when the method returns, after the
            // certificate has been created.
            using var factory = app.SecurityProvider.CreateCertificateFactory();
            // ToList copies DomainNames into a list; if DomainNames is null, ToList throws
            // ArgumentNullException.
            return factory.CreateCertificate(settings.StorePath, new CreateCertificateSettings
            {
                CommonName = settings.CommonName,
                ApplicationUri = settings.ApplicationUri,
                SubjectName = settings.SubjectName,
                DomainNames = settings.DomainNames.ToList(),
                KeySize = settings.KeySize,
                HashSizeInBits = settings.HashSizeInBits,
                LifetimeInMonths = settings.LifetimeInMonths,
                PrivateKeyPassword = settings.PrivateKeyPassword,
            });
        }
    }
}
