using Gardezo.Platform;
using System;
using System.Linq;

namespace Gardezo.Platform.Units
{
    /// <summary>
    /// Contains conversion methods and unit lookup strings for power units.
    /// </summary>
    public static class Power
    {
        /// <summary>
        /// Conversion options.
        /// </summary>
        public static readonly Unit[] Units = new Unit[]
        {
            Unit.dBc,
            Unit.dBm,
            Unit.mW,
            Unit.W
        };

        /// <summary>
        /// Conversion options for PIM units.
        /// </summary>
        public static readonly Unit[] PimUnits = new Unit[]
        {
            Unit.dBm,
            Unit.dBc
        };

        /// <summary>
        /// Convert a value from one unit to another.
        /// </summary>
        public static double Convert(Unit toUnit, double value, Unit fomUnit)
        {
            // This overload has no carrier powers, so any conversion involving dBc throws, unless
            // both units are dBc.
            if (toUnit == fomUnit)
                return value;

            // Power goes through dBm, e.g. 2 W becomes 10·log10(2000), about 33.0 dBm.
            return FromDBm(toUnit, ToDBm(value, fomUnit));
        }

        /// <summary>
        /// Convert a value from one unit to another.
        /// If the carrier power is NaN, or the requested unit is not dBc, the optional carrier powers are ignored.
        /// </summary>
        public static double Convert(Unit toUnit, double value, Unit fromUnit, double? p1_dBm, double? p2_dBm)
        {
            // dBc to dBc returns the value unchanged, even when no carrier powers are known.
            if (toUnit == fromUnit)
                return value;

            // Convert to dBm
            var dBm = fromUnit == Unit.dBc ? FromDBc(Unit.dBm, value, p1_dBm, p2_dBm) : ToDBm(value, fromUnit);

            // Convert from dBm
            if (toUnit == Unit.dBc)
                return ToDBc(dBm, Unit.dBm, p1_dBm, p2_dBm);
            else
                return FromDBm(toUnit, dBm);
        }

        /// <summary>
        /// Convert a complex value to another unit.
        /// If the carrier power is NaN, or the requested unit is not dBc, the optional carrier powers are ignored.
        /// </summary>
        public static double FromComplex(Unit toUnit, ComplexNumber value, Unit? fromUnit, double? p1_dBm, double? p2_dBm)
        {
            // A raw complex value has no power meaning, so a source unit is required.
            if (fromUnit == null)
                throw new ArgumentException("Cannot convert complex numbers to power units");

            return Convert(toUnit, value.Real, fromUnit.Value, p1_dBm, p2_dBm);
        }


        /// <summary>
        /// Convert a value into dBm.
        /// </summary>
        private static double ToDBm(double value, Unit fromUnit)
        {
            switch(fromUnit)
            {
                case Unit.dBc:
                    throw new ArgumentException("Cannot convert value from dBc without knowing carrier powers");

                case Unit.dBm:
                    return value;

                case Unit.W:
                    // Watts are scaled to milliwatts first: 1 W is 1000 mW, which is 30 dBm.
                    return 10.0 * Math.Log10(value * 1e3);

                case Unit.mW:
                    // Zero milliwatts gives negative infinity, and negative input gives NaN.
                    return 10.0 * Math.Log10(value);

                default:
                    throw new ArgumentException("Unknown power unit: " + fromUnit.ToString());
            }
        }

        /// <summary>
        /// Convert a value from dBm.
        /// </summary>
        private static double FromDBm(Unit toUnit, double value)
        {
            switch(toUnit)
            {
                case Unit.dBc:
                    throw new ArgumentException("Cannot convert value to dBc without knowing carrier powers");

                case Unit.dBm:
                    return value;

                case Unit.W:
                    return Math.Pow(10.0, value / 10.0) / 1e3;

                case Unit.mW:
                    return Math.Pow(10.0, value / 10.0);

                default:
                    throw new ArgumentException("Unknown power unit: " + toUnit.ToString());
            }
        }

        /// <summary>
        /// Convert a value from absolute to dBc
        /// </summary>
        private static double ToDBc(double value, Unit fromUnit, double? p1_dBm, double? p2_dBm)
        {
            if (fromUnit == Unit.dBc)
                return value;

            // A NaN carrier counts as missing, the same as null.
            bool has_p1 = p1_dBm != null && !double.IsNaN(p1_dBm.Value);
            bool has_p2 = p2_dBm != null && !double.IsNaN(p2_dBm.Value);
            // A relative level needs at least one carrier reference.
            if (!has_p1 && !has_p2)
                throw new ArgumentException("Cannot convert value to dBc without knowing carrier powers");

            // If one carrier is missing, the other stands in for both, so the average equals that
            // single carrier.
            double p1 = has_p1 ? p1_dBm.Value : p2_dBm.Value;
            double p2 = has_p2 ? p2_dBm.Value : p1_dBm.Value;
            // The reference is the arithmetic mean in dBm, e.g. carriers at 43 and 41 dBm give 42,
            // so -110 dBm becomes -152 dBc.
            double pNom = (p1 + p2) / 2.0;
            // The input passes through ToDBm, so a source in W or mW works here too.
            return ToDBm(value, fromUnit) - pNom;
        }

        /// <summary>
        /// Convert a value from dBc to linear units
        /// </summary>
        private static double FromDBc(Unit toUnit, double value, double? p1_dBm, double? p2_dBm)
        {
            if (toUnit == Unit.dBc)
                return value;

            // A NaN carrier counts as missing, the same as null.
            bool has_p1 = p1_dBm != null && !double.IsNaN(p1_dBm.Value);
            bool has_p2 = p2_dBm != null && !double.IsNaN(p2_dBm.Value);
            if (!has_p1 && !has_p2)
                throw new ArgumentException("Cannot convert value from dBc without knowing carrier powers");

            // If one carrier is missing, the other stands in for both.
            double p1 = has_p1 ? p1_dBm.Value : p2_dBm.Value;
            double p2 = has_p2 ? p2_dBm.Value : p1_dBm.Value;
            double pNom = (p1 + p2) / 2.0;
            // The result is the relative level plus the mean carrier, e.g. -152 dBc with a 42 dBm
            // reference gives -110 dBm, then converted to the target unit.
            return FromDBm(toUnit, value + pNom);
        }
    }
}
