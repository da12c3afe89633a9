// Stand-in for the NormeTra.UaBase OPC UA SDK, which is not served here: status codes.
// Only the members that NormeTra.UaClient and Pritador.Fusion.Pipeline.Opc call, written from those callers;
// the code values are the ones the OPC UA specification gives.
using System.Reflection;

namespace NormeTra.UaBase;

/// <summary>
/// An OPC UA status code: the top two bits give the severity (00 good, 01 uncertain, 10 bad).
/// </summary>
public readonly struct StatusCode
{
    public StatusCode(uint code)
    {
        Code = code;
    }

    public uint Code { get; }

    /// <summary>The symbolic name of the code, e.g. "BadNodeIdUnknown".</summary>
    public string Message => StatusCodes.GetName(Code);

    public bool IsGood() => (Code & 0xC0000000) == 0;

    public bool IsBad() => (Code & 0x80000000) != 0;

    public static implicit operator StatusCode(uint code) => new(code);

    public override string ToString() => Message;
}

public static class StatusCodes
{
    public const uint Good = 0x00000000;
    public const uint BadUnexpectedError = 0x80010000;
    public const uint BadCommunicationError = 0x80050000;
    public const uint BadTimeout = 0x800A0000;
    public const uint BadServerNotConnected = 0x800D0000;
    public const uint BadUserAccessDenied = 0x801F0000;
    public const uint BadIdentityTokenRejected = 0x80210000;
    public const uint BadRequestCancelledByClient = 0x802C0000;
    public const uint BadNodeIdInvalid = 0x80330000;
    public const uint BadNodeIdUnknown = 0x80340000;
    public const uint BadAttributeIdInvalid = 0x80350000;
    public const uint BadNotWritable = 0x803B0000;
    public const uint BadSecurityPolicyRejected = 0x80550000;
    public const uint BadTypeMismatch = 0x80740000;
    public const uint BadMethodInvalid = 0x80750000;
    public const uint BadTcpEndpointUrlInvalid = 0x80830000;
    public const uint BadOperationAbandoned = 0x80B30000;

    private static readonly Dictionary<uint, string> Names = typeof(StatusCodes)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Where(f => f.IsLiteral)
        .ToDictionary(f => (uint)f.GetRawConstantValue()!, f => f.Name);

    internal static string GetName(uint code) =>
        Names.TryGetValue(code, out var name) ? name : $"0x{code:X8}";
}

/// <summary>
/// Thrown when a service call or a whole request fails with a bad status.
/// </summary>
public class StatusException : Exception
{
    public StatusException(StatusCode statusCode)
        : base(statusCode.Message)
    {
        StatusCode = statusCode;
    }

    public StatusCode StatusCode { get; }
}
