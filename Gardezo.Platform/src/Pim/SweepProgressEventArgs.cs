/*
 * Sweep progress event that adds the sweep's index and the total sweep count, which are set after
 * construction.
 */
namespace Gardezo.Platform.Pim;

public class SweepProgressEventArgs : SweepEventArgs
{
    public SweepProgressEventArgs(int sweepNumber, double progress, bool finished)
        : base(sweepNumber, progress, finished) { }

    public SweepProgressEventArgs(int sweepNumber, Exception exception)
        : base(sweepNumber, exception) {}

    /// <summary>
    /// Neither constructor sets SweepIndex or SweepCount, so both stay 0 until assigned.
    /// </summary>
    public int SweepIndex { get; set; }
    public int SweepCount { get; set; }
}
