namespace Pritador.Cip;

/// <summary>
/// The outcome of a CIP request: a general status and, unless it is 0xFFFF (none), an extended
/// status that the reply carries as additional status.
/// </summary>
public readonly struct CipMessageStatus
{
    public static CipMessageStatus Success => new(CipStatusCode.Success);

    public CipMessageStatus(CipStatusCode errorCode)
    {
        ErrorCode = errorCode;
        ExtendedError = 0xFFFF;
    }

    public CipMessageStatus(CipStatusCode errorCode, CipStatus extendedError)
    {
        ErrorCode = errorCode;
        ExtendedError = (ushort)extendedError;
    }

    public CipStatusCode ErrorCode { get; }

    public ushort ExtendedError { get; }
}
