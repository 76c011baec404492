using Gardezo.Platform;
using System.Collections.Generic;
using Range = Gardezo.Platform.Range;

namespace Gardezo.UnifyShared.Capabilities
{
    /// <summary>Result for a message containing the results of an analyzer sweep</summary>
    public class CaaSpectrometerResult
    {
        /// <summary>Constructor</summary>
        /// <param name="sweepRange_kHz">Frequency range of the sweep</param>
        /// <param name="complete">True if the sweep completed normally</param>
        /// <param name="sweepIteration">Numbering of sweeps (0...n)</param>
        /// <param name="points">Frequency response points</param>
        /// <param name="ifBW_kHz">IF BW</param>
        /// <param name="hpBW_kHz">Half-power BW (power - 3 dB)</param>
        public CaaSpectrometerResult(Range sweepRange_kHz, bool complete, uint sweepIteration, SortedList<double, double> points, double ifBW_kHz, double hpBW_kHz)
        {
            // Unlike the reflectometer result, the range is kept by reference, not copied.
            SweepRange_kHz = sweepRange_kHz;
            Complete = complete;
            SweepIteration = sweepIteration;
            Points = points;
            // Both bandwidths are always given here, so the nullable properties are never null
            // when set through this constructor.
            IFBandwidth_kHz = ifBW_kHz;
            HalfPowerBandwidth_kHz = hpBW_kHz;
        }

        /// <summary>Frequency range of the sweep</summary>
        public Range SweepRange_kHz { get; protected set; }

        /// <summary>True if the sweep completed normally</summary>
        public bool Complete { get; protected set; }

        /// <summary>Numbering of sweeps (0...n)</summary>
        public uint SweepIteration { get; private set; }

        /// <summary>Frequency response points</summary>
        public SortedList<double, double> Points { get; protected set; }

        /// <summary>IF bandwidth</summary>
        public double? IFBandwidth_kHz { get; private set; }

        /// <summary>Half-power bandwidth (power - 3 dB)</summary>
        public double? HalfPowerBandwidth_kHz { get; private set; }
    }
}
