/*
 * Counts the alerts of one severity that a job has raised. The count is set when the object is
 * built and changes only through Increment.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain
{
    [GenerateSerializer]
    public class PipelineAlertSummary
    {
        public PipelineAlertSummary(PipelineAlertSeverity severity, int count = 0)
        {
            Severity = severity;
            Count = count;
        }

        public void Increment()
        {
            Count++;
        }

        [Id(0)] public PipelineAlertSeverity Severity { get; private set; }
        [Id(1)] public int Count { get; private set; }
    }
}
