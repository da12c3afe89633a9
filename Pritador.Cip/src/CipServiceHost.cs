using System.Collections.Immutable;
using System.Net;
using Pritador.Cip.Serialization;

namespace Pritador.Cip;

/// <summary>
/// Dispatches message router requests to the handler registered for their service code, else to
/// the generic handler, else answers "service not supported".
/// </summary>
public sealed class CipServiceHost
{
    public sealed class Builder
    {
        private readonly Dictionary<byte, CipServiceHandler> _services = new();
        private CipServiceHandler? _generic;

        /// <summary>The handler for every service no other handler is registered for.</summary>
        public Builder AddGenericService(CipServiceHandler handler)
        {
            _generic = handler;
            return this;
        }

        public Builder AddService(ushort serviceCode, CipServiceHandler handler)
        {
            _services[(byte)serviceCode] = handler;
            return this;
        }

        public CipServiceHost Build() => new(_services.ToImmutableDictionary(), _generic);
    }

    private readonly ImmutableDictionary<byte, CipServiceHandler> _services;
    private readonly CipServiceHandler? _generic;

    private CipServiceHost(ImmutableDictionary<byte, CipServiceHandler> services, CipServiceHandler? generic)
    {
        _services = services;
        _generic = generic;
    }

    /// <summary>
    /// The encapsulation services offered (ListServices): CIP messaging over TCP.
    /// </summary>
    public ImmutableArray<CipService> ListServices() =>
    [
        new CipService
        {
            EncapsulatedProtocolVersion = 1,
            Capabilities = CipServiceCapabilities.CipOverTcp,
            Name = "Communications"
        }
    ];

    /// <summary>
    /// Runs the handler for <paramref name="service"/>. The reply carries the returned status only:
    /// <paramref name="writer"/> is left where it is, for the caller to write the reply header at.
    /// </summary>
    public CipMessageStatus Execute(EndPoint sourceEndpoint, byte service, ReadOnlySpan<byte> path, ReadOnlySpan<byte> data, ref CipWriter writer)
    {
        var handler = _services.GetValueOrDefault(service, _generic);

        if (handler is null)
            return new CipMessageStatus(CipStatusCode.ServiceNotSupported);

        return handler.Execute(new CipRequestContext
        {
            SourceEndpoint = sourceEndpoint,
            Request = new CipRequest
            {
                Service = service,
                RequestPath = path,
                RequestData = data
            }
        });
    }
}
