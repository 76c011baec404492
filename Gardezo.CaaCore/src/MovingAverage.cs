/*
 * Keeps the last WindowSize samples in a queue alongside a running sum.
 */
namespace Gardezo.CaaCore;

public class MovingAverage
{
    public MovingAverage(int windowSize = 16)
    {
        WindowSize = windowSize;
    }

    public int WindowSize { get; private set; }

    public int Count => m_samples.Count;

    /// <summary>
    /// Reading this before any sample divides by zero and throws.
    /// </summary>
    public decimal Average => m_sampleAccumulator / m_samples.Count;

    public bool Full => m_samples.Count >= WindowSize;

    public void AddSample(decimal newSample)
    {
        m_sampleAccumulator += newSample;
        m_samples.Enqueue(newSample);
        // With window 16, the 17th sample evicts the first and subtracts it from the sum.
        if (m_samples.Count > WindowSize)
        {
            m_sampleAccumulator -= m_samples.Dequeue();
        }
    }

    private decimal m_sampleAccumulator;
    private Queue<decimal> m_samples = new Queue<decimal>();
}
