/*
 * Operations a running script can call: logging at three levels and emitting Arrow record batches
 * downstream.
 */
using Apache.Arrow;

using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Pipeline.Script;

public interface IScriptContext
{
    void LogInformation(string message);

    void LogError(string message);
    void LogError(Exception ex, string message);

    void LogWarning(string message);

    Task EmitAsync(RecordBatch data);
}
