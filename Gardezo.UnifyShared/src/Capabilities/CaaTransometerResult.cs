using Gardezo.Platform;
using System.Collections.Generic;
using Range = Gardezo.Platform.Range;

namespace Gardezo.UnifyShared.Capabilities
{
    /// <summary>Result for a message containing the results of an analyzer sweep</summary>
    public class CaaTransometerResult
    {
        /// <summary>Constructor</summary>
        /// <param name="identifier">Identifies the trace</param>
        /// <param name="sweepRange_kHz">Frequency range of the sweep</param>
        /// <param name="complete">True if the sweep completed normally</param>
        /// <param name="sweepIteration">Numbering of sweeps (0...n)</param>
        /// <param name="points">Frequency response points</param>
        public CaaTransometerResult(string identifier, Range sweepRange_kHz, bool complete, uint sweepIteration, SortedList<double, double> points)
        {
            // The identifier tells this trace apart from other transmission traces.
            Identifier = identifier;
            SweepRange_kHz = sweepRange_kHz;
            Complete = complete;
            SweepIteration = sweepIteration;
            // The points are kept by reference, so changes the caller makes to the list after
            // construction are seen here.
            Points = points;
        }

        /// <summary>Identifies the trace</summary>
        public string Identifier { get; private set; }

        /// <summary>Frequency range of the sweep</summary>
        public Range SweepRange_kHz { get; private set; }

        /// <summary>True if the sweep completed normally</summary>
        public bool Complete { get; private set; }

        /// <summary>Numbering of sweeps (0...n)</summary>
        public uint SweepIteration { get; private set; }

        /// <summary>Frequency response points</summary>
        public SortedList<double, double> Points { get; private set; }
    }
}
