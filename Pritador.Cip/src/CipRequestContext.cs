using System.Net;

namespace Pritador.Cip;

/// <summary>
/// A message router request as a handler sees it: the service code, the request path (EPATH) and
/// the request data. The spans point into the receive buffer and are valid only during the call.
/// </summary>
public ref struct CipRequest
{
    public byte Service;
    public ReadOnlySpan<byte> RequestPath;
    public ReadOnlySpan<byte> RequestData;
}

/// <summary>
/// What a <see cref="CipServiceHandler"/> is given: the request and the endpoint it came from.
/// </summary>
public ref struct CipRequestContext
{
    public EndPoint SourceEndpoint;
    public CipRequest Request;
}
