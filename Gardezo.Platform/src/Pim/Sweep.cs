/*
 * Base for all sweep kinds. Subclasses supply the range and step, and averaging settings default
 * to 1 while SettleDelay defaults to 0.
 */
namespace Gardezo.Platform.Pim;

public abstract class Sweep
{
    public Sweep()
    {
        AveragedSamples = 1;
        HardwareAveraging = 1;
    }

    public abstract Range Range_kHz { get; }
    public abstract double Step_kHz { get; }
    public int AveragedSamples { get; set; }
    public ushort HardwareAveraging { get; set; }
    public uint SettleDelay { get; set; }
    
    /// <summary>
    /// A 1000 kHz span with a 10 kHz step gives 1 + 100 = 101 points. Abs keeps the count positive
    /// for descending ranges.
    /// </summary>
    public virtual int PointCount => 1 + (int)Math.Abs(Range_kHz.Span / Step_kHz);
}
