/*
 * Five-digit string error codes, with common codes in the 000xx range and domain codes from 00100
 * upward, plus a mapping from a code to an HTTP status.
 */
using System.Net;

namespace Pritador.Fusion.Infrastructure;

public static class ApiErrorCodes
{
    //
    // COMMON
    //
    public const string Unknown = "00000";
    public const string Unauthorized = "00001";
    public const string Unavailable = "00002";
    public const string InvalidArgument = "00003";
    public const string InvalidData = "00004";
    public const string Timeout = "00005";
    public const string Maintenance = "00006";
    public const string NotFound = "00007";
    public const string NotImplemented = "00008";
    public const string Forbidden = "00009";

    //
    // DOMAIN
    // 
    public const string LicenseActivationFailure = "00100";
    public const string LicenseDeactivationFailure = "00110";
    public const string Unlicensed = "00120";

    /// <summary>
    /// Only six codes get their own status. Every other string, including Unknown, InvalidArgument,
    /// InvalidData, Unavailable and the domain codes, maps to 500. For example, "00007" gives 404
    /// and "00003" gives 500.
    /// </summary>
    public static HttpStatusCode ToHttpStatusCode(string code) =>
        code switch
        {
            Maintenance => HttpStatusCode.ServiceUnavailable,
            Timeout => HttpStatusCode.GatewayTimeout,
            NotFound => HttpStatusCode.NotFound,
            NotImplemented => HttpStatusCode.NotImplemented,
            Unauthorized => HttpStatusCode.Unauthorized,
            Forbidden => HttpStatusCode.Forbidden,
            _ => HttpStatusCode.InternalServerError,
        };
}
