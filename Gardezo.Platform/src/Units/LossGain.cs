using Gardezo.Platform;
using System;
using System.Linq;

namespace Gardezo.Platform.Units
{
    /// <summary>
    /// Contains conversion methods and unit lookup strings for loss and gain units.
    /// </summary>
    public static class LossGain
    {
        /// <summary>
        /// Conversion options for loss and gain.
        /// </summary>
        public static readonly Unit[] Units = new Unit[]
        {
            Unit.dB,
            Unit.Mag,
            Unit.VSWR
        };

        /// <summary>
        /// Convert a value from one unit to another.
        /// </summary>
        public static double Convert(Unit toUnit, double value, Unit fromUnit)
        {
            // Identical units return the input untouched, so an unknown unit passed on both sides
            // does not throw.
            if (toUnit == fromUnit)
                return value;

            // Every pair goes through linear magnitude, e.g. 6 dB to VSWR: 10^(6/20) is about
            // 1.995, which is at least 1, so the result is infinity.
            return FromMag(toUnit, ToMag(value, fromUnit));
        }

        /// <summary>
        /// Convert a complex value to another unit.
        /// </summary>
        public static double FromComplex(Unit toUnit, ComplexNumber value, Unit? fromUnit)
        {
            // With no source unit the complex value's magnitude is used; with a unit only the real
            // part is read as a scalar.
            return FromMag(toUnit,
                fromUnit != null
                ? ToMag(value.Real, fromUnit.Value)
                : ComplexMath.Mag(value));
        }

        /// <summary>
        /// Convert a loss/gain value into linear units.
        /// </summary>
        private static double ToMag(double value, Unit fromUnit)
        {
            switch (fromUnit)
            {
                case Unit.Mag:
                    return value;

                case Unit.dB:
                    // Amplitude decibels use 20·log10, so 20 dB is a magnitude of 10, not 100.
                    return Math.Pow(10, value / 20.0);

                case Unit.VSWR:
                    // VSWR 3 gives (3-1)/(3+1) = 0.5. A VSWR of 1 gives 0, which becomes negative
                    // infinity in dB.
                    return (value - 1.0) / (value + 1.0);

                default:
                    throw new ArgumentException("Unknown loss/gain unit: " + fromUnit.ToString());
            }
        }

        /// <summary>
        /// Convert a loss/gain value from magnitude.
        /// </summary>
        private static double FromMag(Unit toUnit, double value)
        {
            switch (toUnit)
            {
                case Unit.Mag:
                    return value;

                case Unit.dB:
                    // A magnitude of 0 gives negative infinity, and a negative magnitude gives
                    // NaN.
                    return 20.0 * Math.Log10(value);

                case Unit.VSWR:
                    // A magnitude of 1 or more would make the denominator zero or negative, so it
                    // maps to infinity instead.
                    return value < 1.0
                        ? (1.0 + value) / (1.0 - value)
                        : double.PositiveInfinity;

                default:
                    throw new ArgumentException("Unknown loss/gain unit: " + toUnit.ToString());
            }
        }
    }
}
