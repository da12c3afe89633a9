using NormeTra.UaBase;

namespace NormeTra.UaClient;

/// <summary>
/// Provides settings for a service request.
/// </summary>
public class RequestSettings
{
    /// <summary>
    /// Initializes the object with its initial values.
    /// </summary>
    public RequestSettings()
    {
        // By default a request waits 30000 ms, which is 30 seconds.
        OperationTimeout = 30000;
        DiagnosticsMasks = DiagnosticsMasks.ServiceSymbolicId | DiagnosticsMasks.ServiceLocalizedText | DiagnosticsMasks.OperationSymbolicId | DiagnosticsMasks.OperationLocalizedText;
        RequestId = 0;
        // 65535 is the largest uint16 value, used here as the default operation limit.
        MaxOperationsPerRequest = 65535;
    }

    /// <summary>
    /// The time (in milliseconds) to wait for the operation to complete.
    /// </summary>
    public int OperationTimeout{ get; set; }

    /// <summary>
    /// The diagnostic information to return with the result of service calls.
    /// </summary>
    public DiagnosticsMasks DiagnosticsMasks { get; set; }

    /// <summary>
    /// The identifier of the request.
    /// </summary>
    public uint RequestId { get; set; }

    /// <summary>
    /// The maximum number of operations allowed in a service call.
    /// </summary>
    public uint MaxOperationsPerRequest { get; set; }
}
