using Gardezo.Platform;
using System;
using System.Linq;

namespace Gardezo.Platform.Units
{
    /// <summary>
    /// Contains conversion methods and unit lookup strings for time units.
    /// </summary>
    public static class Time
    {
        /// <summary>
        /// Conversion options for time.
        /// </summary>
        public static readonly Unit[] Units = new Unit[]
        {
            Unit.ms,
            Unit.s,
            Unit.min,
            Unit.Microseconds,
            Unit.Nanoseconds
        };

        /// <summary>
        /// Convert a value from one unit to another.
        /// </summary>
        public static double Convert(Unit toUnit, double value, Unit fromUnit)
        {
            // Identical units return the input before any lookup, so even unknown units pass
            // through.
            if (toUnit == fromUnit)
                return value;

            // Time goes through seconds, e.g. 1500 ms is 1.5 s, which is 0.025 min.
            return FromSeconds(toUnit, ToSeconds(value, fromUnit));
        }

        /// <summary>
        /// Convert a time value into seconds.
        /// </summary>
        private static double ToSeconds(double value, Unit fromUnit)
        {
            // Only ms, s, min, Microseconds and Nanoseconds are handled. Any other unit throws.
            switch (fromUnit)
            {
                case Unit.ms:
                    return value / 1000.0;

                case Unit.s:
                    return value;

                case Unit.min:
                    return value * 60.0;

                case Unit.Microseconds:
                    return value / 1e6;

                case Unit.Nanoseconds:
                    return value / 1e9;

                default:
                    throw new ArgumentException("Unknown time unit: " + fromUnit.ToString());
            }
        }

        /// <summary>
        /// Convert a time value from seconds.
        /// </summary>
        private static double FromSeconds(Unit toUnit, double value)
        {
            // The units here must match those in ToSeconds so that every pair can round-trip.
            switch (toUnit)
            {
                case Unit.ms:
                    return value * 1000.0;

                case Unit.s:
                    return value;

                case Unit.min:
                    return value / 60.0;

                case Unit.Microseconds:
                    return value * 1e6;

                case Unit.Nanoseconds:
                    return value * 1e9;

                default:
                    throw new ArgumentException("Unknown time unit: " + toUnit.ToString());
            }
        }
    }
}
