/*
 * Keeps a running mean and sample variance using Welford's update, so samples are folded in one at
 * a time without being stored.
 */
namespace Pritador.Fusion.Infrastructure.Metrics;

public class RunningStatistics
{
    public double Mean => Count > 0 ? RunningMean : 0.0d;
    public double Variance => Count > 1 ? Sum / (Count - 1) : 0.0d;
    public double StandardDeviation => Math.Sqrt(Variance);
    
    private double RunningMean { get; set; }

    private double PreviousMean { get; set; }
    private double PreviousSum { get; set; }
    private double Sum { get; set; } = 0.0;
    private long Count { get; set; } = 0;

    /// <summary>
    /// Clearing the count is enough: the next Observe sees Count 1 and reseeds the mean and sum
    /// from that sample.
    /// </summary>
    public void Reset() => Count = 0;

    public void Observe(double sample)
    {
        Count++;

        if (Count == 1)
        {
            PreviousMean = RunningMean = sample;
            PreviousSum = Sum = 0.0;
        }
        else
        {
            RunningMean = PreviousMean + (sample - PreviousMean) / Count;
            Sum = PreviousSum + (sample - PreviousMean) * (sample - RunningMean);
            PreviousMean = RunningMean;
            PreviousSum = Sum;
        }
    }
}
