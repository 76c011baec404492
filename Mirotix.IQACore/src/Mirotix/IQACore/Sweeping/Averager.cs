/*
 * Collects up to a fixed number of samples in an array sized once by the constructor and returns
 * their arithmetic mean. Add throws once the array is full. Clear resets only the count, so the
 * same instance can average the next batch.
 */
using System;

namespace Mirotix.IQACore.Sweeping
{
    internal class Averager
    {
        public Averager(int capacity)
        {
            if (capacity < 1)
                throw new System.ArgumentOutOfRangeException("Cannot average less than 1 sample");

            m_capacity = capacity;
            m_values = new double[m_capacity];
        }

        private int m_capacity;
        private int m_count;
        private double[] m_values;

        public bool IsFull { get { return m_count == m_capacity; } }
        public int Count { get { return m_count; } }

        public double Average
        {
            get
            {
                double sum = 0.0;

                for (int i = 0; i < m_count; ++i)
                    sum += m_values[i];

                // With no samples this is 0.0 / 0, which gives NaN rather than throwing; for
                // samples 2, 4 and 6 the sum 12 divided by 3 gives 4.
                return sum / m_count;
            }
        }

        public void Add(double val)
        {
            if (m_count < m_capacity)
            {
                m_values[m_count] = val;
                ++m_count;
            }
            else
                throw new System.InvalidOperationException("Averager is full.");
        }

        public void Clear()
        {
            // Old values stay in the array but are ignored, since Add overwrites from index 0 and
            // Average reads only indexes below m_count.
            m_count = 0;
        }
    }
}
