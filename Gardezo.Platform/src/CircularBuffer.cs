using System;

namespace Gardezo.Platform
{
    /// <summary>
    /// Circular Buffer implementation that uses a <b>FIFO (First In - First Out)</b> principle.
    /// </summary>
    /// <typeparam name="T">Type to be used in Circular Buffer</typeparam>
    public class CircularBuffer<T>
    {
        /// <summary>
        /// One slot always stays empty, because start equal to end means empty, so at most Capacity
        /// - 1 items fit.
        /// </summary>
        private readonly T[] m_buffer;
        private int m_startIndex;
        private int m_endIndex;

        public CircularBuffer(int Capacity)
        {
            m_buffer = new T[Capacity];
        }

        /// <summary>
        /// Determines the number of elements in Circular Buffer.
        /// </summary>
        public int Count
        {
            get
            {
                if (m_endIndex > m_startIndex)
                {
                    return m_endIndex - m_startIndex;
                }
                else if (m_endIndex < m_startIndex)
                {
                    // The wrapped case counts the tail from start plus the head up to end. For
                    // example, capacity 8, start 6 and end 2 gives 8 - 6 + 2 = 4.
                    return m_buffer.Length - m_startIndex + m_endIndex;
                }
                else
                {
                    return 0;
                }
            }
        }
        /// <summary>
        /// Copies the elements of the source to Circular Buffer
        /// </summary>
        /// <param name="source">Source to copy elements from.</param>
        /// <param name="offset">Where to begin copying from source.</param>
        /// <param name="count">Number of elements to copy from source.</param>
        public void Write(T[] source, int offset, int count)
        {
            // The >= check keeps one slot free so that a full buffer is never mistaken for an
            // empty one.
            if (count > 0 && Count + count >= m_buffer.Length)
            {
                throw new Exception("Buffer overflow.");
            }
            // When a write ends exactly at the array end, beginCount is 0 and end wraps to index
            // 0.
            if (m_endIndex + count >= m_buffer.Length)
            {
                int endCount = m_buffer.Length - m_endIndex;
                int beginCount = count - endCount;

                Array.Copy(source, offset, m_buffer, m_endIndex, endCount);
                Array.Copy(source, offset + endCount, m_buffer, 0, beginCount);

                m_endIndex = beginCount;
            }
            else
            {
                Array.Copy(source, offset, m_buffer, m_endIndex, count);
                m_endIndex += count;
            }
        }

        /// <summary>
        /// Copies the elements of Circular Buffer to destination
        /// </summary>
        /// <param name="destination">Destination to copy elements to.</param>
        /// <param name="offset">Where to begin copying to destination.</param>
        /// <param name="count">Number of elements to copy to destination.</param>
        public void Read(T[] destination, int offset, int count)
        {
            if (count > Count)
            {
                throw new Exception("Not enough data in buffer.");
            }

            // A strict < is used so that a read ending exactly at the array end takes the wrap
            // branch and resets start to 0.
            if (m_startIndex + count < m_buffer.Length)
            {
                Array.Copy(m_buffer, m_startIndex, destination, offset, count);
                m_startIndex += count;
            }
            else
            {
                int endCount = m_buffer.Length - m_startIndex;
                int beginCount = count - endCount;

                Array.Copy(m_buffer, m_startIndex, destination, offset, endCount);
                Array.Copy(m_buffer, 0, destination, offset + endCount, beginCount);

                m_startIndex = beginCount;
            }
        }

        /// <summary> 
        /// Resets Circular Buffer
        /// </summary>
        public void Flush()
        {
            // Flush only resets the indices; stored elements stay in the array until they are
            // overwritten.
            m_startIndex = 0;
            m_endIndex = 0;
        }
    }
}
