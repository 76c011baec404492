using Gardezo.Platform;
using System;
using System.Linq;

namespace Gardezo.Platform.Units
{
    /// <summary>
    /// Contains conversion methods and unit lookup strings for phase units.
    /// </summary>
    public static class Phase
    {
        /// <summary>
        /// Conversion options for phase.
        /// </summary>
        public static readonly Unit[] Units = new Unit[]
        {
            Unit.deg,
            Unit.rad,
        };

        /// <summary>
        /// Convert a value from one unit to another.
        /// </summary>
        public static double Convert(Unit toUnit, double value, Unit fromUnit)
        {
            // The return comes before the checks, so deg to deg never throws.
            if (toUnit == fromUnit)
                return value;

            if (fromUnit == Unit.rad && toUnit == Unit.deg)
                return value * 180.0 / Math.PI;

            if (fromUnit == Unit.deg && toUnit == Unit.rad)
                return value * Math.PI / 180.0;

            // Only the degree and radian pair is handled. Any other unit throws even if it appears
            // in Units.
            throw new ArgumentException($"Unknown phase units: {fromUnit} to {toUnit}");
        }

        /// <summary>
        /// Convert a complex value to another unit.
        /// </summary>
        public static double FromComplex(Unit totUnit, ComplexNumber value, Unit? fromUnit)
        {
            // A raw complex value gives its phase angle in radians, which is then converted. With
            // a unit, the real part is taken as the scalar.
            return fromUnit == null
                ? Convert(totUnit, ComplexMath.Phase(value), Unit.rad)
                : Convert(totUnit, value.Real, fromUnit.Value);
        }
    }
}
