/*
 * Receive sweep in one of two modes: a range with a step, run once, or an explicit list of
 * frequencies repeated a given number of times.
 */
namespace Gardezo.Platform.Pim;

public class RxSweep : Sweep
{
    public RxSweep(Range rxRange_kHz, double rxStep_kHz)
    {
        RxRange_kHz = rxRange_kHz;
        RxStep_kHz = rxStep_kHz;
        Repetitions = 1;
    }

    /// <summary>
    /// In list mode RxRange_kHz and RxStep_kHz stay at their defaults, so the step is 0.
    /// </summary>
    public RxSweep(List<double> points_kHz, int repetitions)
    {
        // A null list throws ArgumentNullException.
        Points_kHz = points_kHz ?? throw new ArgumentNullException(nameof(points_kHz));
        Repetitions = repetitions;
    }

    public Range RxRange_kHz { get; protected set; }
    public double RxStep_kHz { get; protected set; }
    public override Range Range_kHz => RxRange_kHz;
    public override double Step_kHz => RxStep_kHz;
    
    public List<double> Points_kHz { get; }
    public int Repetitions { get; }

    /// <summary>
    /// List mode returns the list count, which avoids the base formula dividing by the zero step.
    /// </summary>
    public override int PointCount
    {
        get {
            if (Points_kHz == null)
                return base.PointCount;

            return Points_kHz.Count;
        }
    }

    public override string ToString()
    {
        // Range mode is recognised by a null list.
        if (Points_kHz == null)
            return $"RxSweep(RxRange_kHz:{this.RxRange_kHz})";
        return $"RxSweep(Points_kHz:({string.Join(",", Points_kHz)}))";
    }
}
