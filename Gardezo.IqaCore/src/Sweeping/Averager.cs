/*
 * Collects up to a fixed number of samples and reports their arithmetic mean. Add fills slots in
 * order and throws once Capacity is reached, so callers check IsFull or call Clear before adding
 * more.
 */
namespace Gardezo.IqaCore.Sweeping;
using System;

internal class Averager
{
    private readonly int m_capacity;

    private int m_count;

    private readonly double[] m_values;

    public Averager(int capacity)
    {
        if (capacity < 1)
        {
            throw new ArgumentOutOfRangeException("Cannot average less than 1 sample");
        }

        m_capacity = capacity;
        m_values = new double[m_capacity];
    }

    public bool IsFull
    {
        get
        {
            return m_count == m_capacity;
        }
    }

    public int Count
    {
        get
        {
            return m_count;
        }
    }

    public int Capacity
    {
        get
        {
            return m_capacity;
        }
    }

    public double Average
    {
        get
        {
            double sum = 0;
            for (int i = 0; i < m_count; i++)
            {
                sum += m_values[i];
            }
            // With no samples this is 0.0 divided by 0, which yields NaN rather than throwing.
            return sum / m_count;
        }
    }
    
    public void Add(double val)
    {
        if (m_count < m_capacity)
        {
            m_values[m_count] = val;
            m_count++;
        }
        else
        {
            throw new InvalidOperationException("Averager is full.");
        }
    }

    public void Clear()
    {
        // Only the count is reset. Old values stay in the array but are ignored, and later Adds
        // overwrite them.
        m_count = 0;
    }    
}
