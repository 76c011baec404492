/*
 * Stores items in a circular array: m_start is the index of the oldest item, Count is how many
 * follow it, and every index is taken modulo the array length. WriteFrom appends behind the newest
 * item, first growing the array when the new total would not fit. ReadTo copies from the oldest
 * item and then moves m_start past what it copied.
 */
namespace Gardezo.Platform
{
    /// <summary>
    /// A FIFO buffer that grows as needed: WriteFrom never overflows, and ReadTo takes at most what is
    /// held, returning how many items it copied.
    /// </summary>
    public class RingBuffer<T>
    {
        private T[] m_buffer = new T[1024];
        private int m_start;

        public int Count { get; private set; }

        public void WriteFrom(T[] source, int offset, int count)
        {
            if (Count + count > m_buffer.Length)
            {
                // The capacity doubles, or grows further if one write needs more: 1000 held in
                // 1024 plus 100 new gives 2048, and plus 3000 new gives 4000.
                var larger = new T[Math.Max(m_buffer.Length * 2, Count + count)];
                // This copy does not consume, so Count is kept and the held items lie at 0 to
                // Count-1 in order, which is why m_start becomes 0.
                ReadTo(larger, 0, Count, false);
                m_buffer = larger;
                m_start = 0;
            }
            for (int i = 0; i < count; i++)
                m_buffer[(m_start + Count + i) % m_buffer.Length] = source[offset + i];
            Count += count;
        }

        public int ReadTo(T[] destination, int offset, int count) => ReadTo(destination, offset, count, true);

        private int ReadTo(T[] destination, int offset, int count, bool consume)
        {
            int n = Math.Min(count, Count);
            for (int i = 0; i < n; i++)
                destination[offset + i] = m_buffer[(m_start + i) % m_buffer.Length];
            if (consume)
            {
                // The index wraps at the end: with length 1024, m_start 1000 and 50 read, m_start
                // becomes 26.
                m_start = (m_start + n) % m_buffer.Length;
                Count -= n;
            }
            return n;
        }

        public void Flush()
        {
            // Discards everything held but keeps the current capacity.
            m_start = 0;
            Count = 0;
        }
    }
}
