using Gardezo.Platform;
using System.Collections.Generic;
using Range = Gardezo.Platform.Range;

namespace Gardezo.UnifyShared.Capabilities
{
    /// <summary>Result for a message containing the results of an analyzer sweep</summary>
    public class CaaReflectometerResult
    {
        /// <summary>Constructor</summary>
        /// <param name="sweepRange_kHz">Frequency range of the sweep</param>
        /// <param name="complete">True if the sweep completed normally</param>
        /// <param name="sweepIteration">Numbering of sweeps (0...n)</param>
        /// <param name="points">Frequency response points</param>
        public CaaReflectometerResult(Range sweepRange_kHz, bool complete, uint sweepIteration, SortedList<double, ComplexNumber> points)
        {
            // The range is copied, so later changes to the caller's Range do not show here. The
            // points list is kept by reference.
            SweepRange_kHz = new Range(sweepRange_kHz);
            Complete = complete;
            SweepIteration = sweepIteration;
            Points = points;
        }

        /// <summary>Frequency range of the sweep</summary>
        public Range SweepRange_kHz { get; private set; }

        /// <summary>True if the sweep completed normally</summary>
        public bool Complete { get; private set; }

        /// <summary>Numbering of sweeps (0...n)</summary>
        public uint SweepIteration { get; private set; }

        /// <summary>Frequency response points</summary>
        public SortedList<double, ComplexNumber> Points { get; private set; }
    }
}
