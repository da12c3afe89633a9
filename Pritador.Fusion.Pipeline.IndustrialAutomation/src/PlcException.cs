/*
 * Exception carrying a PlcErrorCode; only the second constructor sets the names of affected tags,
 * and the other constructors leave AffectedTags null.
 */
namespace Pritador.Fusion.Pipeline.IndustrialAutomation;

public class PlcException : Exception
{
    public PlcErrorCode ErrorCode { get; }
    public string[] AffectedTags { get; }

    /// <summary>
    /// True for the channel, configuration, route, network and timeout codes; TestConnectionAsync
    /// turns only these into API errors.
    /// </summary>
    public bool IsConnectionError()
    {
        return ErrorCode == PlcErrorCode.ChannelError
            || ErrorCode == PlcErrorCode.InvalidConfiguration
            || ErrorCode == PlcErrorCode.InvalidRoute
            || ErrorCode == PlcErrorCode.NetworkUnreachable
            || ErrorCode == PlcErrorCode.Timeout;
    }

    public PlcException(PlcErrorCode errorCode, string message = null) : base(message)
    {
        ErrorCode = errorCode;
    }

    public PlcException(PlcErrorCode errorCode, string[] affectedTags, string message = null) : base(message)
    {
        ErrorCode = errorCode;
        AffectedTags = affectedTags;
    }

    public PlcException(PlcErrorCode errorCode, string message, Exception innerException) : base(message, innerException)
    {
        ErrorCode = errorCode;
    }
}
