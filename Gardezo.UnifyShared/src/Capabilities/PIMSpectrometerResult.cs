using Gardezo.Platform;
using System.Collections.Generic;
using Range = Gardezo.Platform.Range;

namespace Gardezo.UnifyShared.Capabilities
{
    /// <summary>Result for a message containing the results of an analyzer sweep</summary>
    public class PIMSpectrometerResult
    {
        /// <summary>Constructor</summary>
        /// <param name="sweepRange_kHz">Frequency range of the sweep</param>
        /// <param name="complete">True if the sweep completed normally</param>
        /// <param name="sweepIteration">Numbering of sweeps (0...n)</param>
        /// <param name="points">Frequency response points</param>
        public PIMSpectrometerResult(Range sweepRange_kHz, bool complete, uint sweepIteration, SortedList<double, double> points)
        {
            // The range and points are kept by reference. Derived classes may replace them through
            // the protected setters.
            SweepRange_kHz = sweepRange_kHz;
            Complete = complete;
            SweepIteration = sweepIteration;
            Points = points;
        }

        /// <summary>Frequency range of the sweep</summary>
        public Range SweepRange_kHz { get; protected set; }

        /// <summary>True if the sweep completed normally</summary>
        public bool Complete { get; protected set; }

        /// <summary>Numbering of sweeps (0...n)</summary>
        public uint SweepIteration { get; private set; }

        /// <summary>Frequency response points</summary>
        public SortedList<double, double> Points { get; protected set; }
    }
}
