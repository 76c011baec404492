using System;
using System.Linq;

namespace Gardezo.Platform
{
    public class BandpassFilterCenterFrequencyCalculator
    {
        /// <summary>
        /// Takes a sweep sorted by frequency and returns the midpoint of the two crossings of the
        /// level halfway between min and max power. For example, with a min of -40 dB and a max of
        /// 0 dB, the crossings are found at -20 dB.
        /// </summary>
        public static double GetCenterFrequency(double[] frequency, double[] power)
        {
            if (frequency.Length != power.Length)
                throw new ArgumentException("frequency and power arrays must be the same length");
            if (frequency.Length < 2)
                throw new ArgumentException("frequency and power arrays must have at least 2 elements");

            // The level is halfway between the min and max in dB, not a fixed -3 dB point below
            // the peak.
            var midpowerdb = (power.Min() + power.Max()) / 2;

            int i;
            // The scan starts at 1 so that i - 1 is always valid. If only the first point reaches
            // the level, i ends at Length and is set back to 1, so the crossing after the first
            // point is used.
            for(i = 1; i < frequency.Length; ++i)
            {
                if(power[i] >= midpowerdb)
                    break;
            }
            if(i == frequency.Length)
                i = 1;
            var xaLow = Interpolate(frequency[i - 1], power[i - 1], frequency[i], power[i], midpowerdb);

            int j;
            // This scans down from the second-to-last point so that j + 1 is always in range; if
            // only the last point reaches the level, j ends at -1 and is set to the second-to-last
            // point.
            for(j = frequency.Length - 2; j >= 0; j--)
            {
                if(power[j] >= midpowerdb)
                    break;
            }
            // The points are passed high-first, so the interpolation runs from the outer point
            // back toward the passband.
            if(j < 0)
                j = frequency.Length - 2;
            var xaHigh = Interpolate(frequency[j + 1], power[j + 1], frequency[j], power[j], midpowerdb);

            return (xaLow + xaHigh) / 2;
        }

        private static double Interpolate(double ax, double ay, double bx, double by, double cy)
        {
            var slope = by - ay;
            // A flat segment has no unique crossing, so its midpoint frequency is used to avoid
            // dividing by zero.
            if(slope == 0)
                return (ax + bx) / 2;
            // For example, ax 10, ay -30, bx 20, by -10, cy -20 gives 10 + 10/20 * 10 = 15.
            return ax + (bx - ax) / slope * (cy - ay);
        }
    }
}
