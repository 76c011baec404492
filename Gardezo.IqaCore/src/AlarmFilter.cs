using System;

namespace Gardezo.IqaCore
{
    /// <summary>A bit-plane counter function with a saturation threshold.</summary>
    internal class AlarmFilter
    {
        public AlarmFilter(int n)
        {
            m_n = n;
        }

        public int N { get { return m_n; } }

        /// <summary>The current state of the filter.</summary>
        /// <returns>The current filtered state that results from the input values provided so far.</returns>
        /// <remarks>
        /// A bit toggles whenever the corresponding bit in the <see cref="Filter"/> method return value is 1.
        /// </remarks>
        public UInt64 Flags { get { lock (m_lock) { return m_flags; } } }

        public void Clear()
        {
            lock (m_lock)
            {
                m_countA = 0;
                m_countB = 0;
                m_countC = 0;
                m_countD = 0;
                m_countE = 0;
                m_flags = 0;
            }
        }

        /// <summary>Provides the next input state.</summary>
        /// <param name="newSample">The next input state to be filtered.</param>
        /// <returns>The bits of the filtered state that changed with this sample.</returns>
        /// <remarks>
        /// Takes in a new 64-bit raw input state sample.
        /// A bit of the filtered state changes only after the input bit
        /// has differed from it for 2^N consecutive samples.
        /// </remarks>
        public UInt64 Filter (UInt64 newSample)
        {
            switch (m_n)
            {
                case 2: return TwoBitFilter(newSample);
                case 3: return ThreeBitFilter(newSample);
                case 4: return FourBitFilter(newSample);
                case 5: return FiveBitFilter(newSample);
                default: throw new ArgumentException( string.Format("N must be 2, 3, 4 or 5, not {0}.", m_n), "N");
            }
        }

        private UInt64 TwoBitFilter(UInt64 newSample)
        {
            lock (m_lock)
            {
                // A set bit marks an input bit that disagrees with the current filtered state.
                UInt64 changebits = newSample ^ m_flags;
                // Each bit position keeps its own counter across the count fields, with B as the
                // low bit. This line and the next add one to every counter at once, with the carry
                // rippling from B into A.
                m_countA ^= m_countB;
                m_countB = ~m_countB;
                // Masking with the change bits resets the counter of any bit whose input agrees
                // again. A run of differing samples must therefore be consecutive.
                m_countA &= changebits;
                m_countB &= changebits;
                // A bit latches when it differs and its counter has wrapped back to zero. Starting
                // from zero, the counts go 1, 2, 3, 0, so the fourth consecutive differing sample
                // (2^2) flips it. The wrapped counter also leaves that bit reset for its next run.
                UInt64 latchable = ~(~changebits | m_countA | m_countB);
                // The flags flip only after the counters are updated, so a latched bit starts its
                // next run from zero.
                m_flags ^= latchable;
                return latchable;
            }
        }

        private UInt64 ThreeBitFilter(UInt64 newSample)
        {
            lock (m_lock)
            {
                UInt64 changebits = newSample ^ m_flags;
                // Higher counter bits are updated before lower ones, because each carry needs the
                // lower bits' values from before this sample.
                m_countA ^= m_countB & m_countC;
                m_countB ^= m_countC;
                m_countC = ~m_countC;
                m_countA &= changebits;
                m_countB &= changebits;
                m_countC &= changebits;
                // With three counter bits, a flag flips on the 8th consecutive differing sample.
                UInt64 latchable = ~(~changebits | m_countA | m_countB | m_countC);
                m_flags ^= latchable;
                return latchable;
            }
        }

        private UInt64 FourBitFilter(UInt64 newSample)
        {
            lock (m_lock)
            {
                UInt64 changebits = newSample ^ m_flags;
                m_countA ^= m_countB & m_countC & m_countD;
                m_countB ^= m_countC & m_countD;
                m_countC ^= m_countD;
                m_countD = ~m_countD;
                m_countA &= changebits;
                m_countB &= changebits;
                m_countC &= changebits;
                m_countD &= changebits;
                // With four counter bits, a flag flips on the 16th consecutive differing sample.
                UInt64 latchable = ~(~changebits | m_countA | m_countB | m_countC | m_countD);
                m_flags ^= latchable;
                return latchable;
            }
        }

        private UInt64 FiveBitFilter(UInt64 newSample)
        {
            lock (m_lock)
            {
                UInt64 changebits = newSample ^ m_flags;
                m_countA ^= m_countB & m_countC & m_countD & m_countE;
                m_countB ^= m_countC & m_countD & m_countE;
                m_countC ^= m_countD & m_countE;
                m_countD ^= m_countE;
                m_countE = ~m_countE;
                m_countA &= changebits;
                m_countB &= changebits;
                m_countC &= changebits;
                m_countD &= changebits;
                m_countE &= changebits;
                // With five counter bits, a flag flips on the 32nd consecutive differing sample.
                UInt64 latchable = ~(~changebits | m_countA | m_countB | m_countC | m_countD | m_countE);
                m_flags ^= latchable;
                return latchable;
            }
        }

        private readonly int m_n;
        private UInt64 m_countA;
        private UInt64 m_countB;
        private UInt64 m_countC;
        private UInt64 m_countD;
        private UInt64 m_countE;
        private UInt64 m_flags = 0;
        private readonly object m_lock = new object();
    }
}
