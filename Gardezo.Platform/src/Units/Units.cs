/*
 * Converts values between measurement units by dispatching on the target unit to the per-family
 * converters (Power, LossGain, Phase, Distance, Frequency, Time), which check the source unit
 * themselves. A null unit stands for a raw complex value rather than a measured unit. CanConvert
 * is a separate table that callers can check before converting. GetCategory groups units for
 * display and is not the same as convertibility: ratio and percentage are grouped under Loss, yet
 * CanConvert returns false when they are the target.
 */
using Gardezo.Platform;
using System;
using System.Linq;
using System.Text;

namespace Gardezo.Platform.Units
{
    /// <summary>
    /// Contains methods for working with units, by category.
    /// </summary>
    public static class Units
    {
        /// <summary>
        /// Returns the category for the given unit.
        /// </summary>
        public static UnitCategory GetCategory(Unit? unit)
        {
            // A null unit is treated as a raw complex value, so it gets the Complex category.
            if (unit == null)
                return UnitCategory.Complex;

            // Any Unit member not listed in these arms throws, so a new enum member needs an arm
            // here.
            return unit switch
            {
                Unit.dBc or Unit.dBm or Unit.mW or Unit.W or Unit.dB_m or Unit.DBMHZ => UnitCategory.Power,
                Unit.CX => UnitCategory.Complex,
                Unit.dB or Unit.VSWR or Unit.Mag => UnitCategory.Loss,
                Unit.deg or Unit.rad or Unit.Ph => UnitCategory.Phase,
                Unit.m or Unit.ft or Unit.kilometre => UnitCategory.Distance,
                Unit.Hz or Unit.kHz or Unit.MHz or Unit.GHz or Unit.THz or Unit.mHz => UnitCategory.Frequency,
                Unit.ratio or Unit.percentage => UnitCategory.Loss,
                Unit.dBc_Hz => UnitCategory.Power,
                Unit.V => UnitCategory.Voltage,
                Unit.Real => UnitCategory.Real,
                Unit.Imaginary => UnitCategory.Imaginary,
                Unit.ms or Unit.s or Unit.min or Unit.Microseconds or Unit.Nanoseconds => UnitCategory.Time,
                _ => throw new NotImplementedException("Unknown unit: " + unit.ToString())
            };
        }

        /// <summary>
        /// Returns true if the given units are compatible for conversion.
        /// </summary>
        public static bool CanConvert(Unit? toUnit, Unit? fromUnit)
        {
            // Two nulls also compare equal here, so complex-to-complex is allowed.
            if (toUnit == fromUnit)
                return true;

            // From a raw complex value, only loss, phase and the complex component units can be
            // produced. These are the same targets the complex Convert accepts when its source
            // unit is null.
            if (fromUnit == null)
                return toUnit switch
                {
                    Unit.dB or Unit.VSWR or Unit.Mag => true,
                    Unit.deg or Unit.rad => true,
                    Unit.Real or Unit.Imaginary or Unit.CX => true,
                    _ => false
                };
            else
                return toUnit switch
                {
                    Unit.dBc or Unit.dBm or Unit.mW or Unit.W => Power.Units.Contains(fromUnit.Value),
                    Unit.dB or Unit.VSWR or Unit.Mag => LossGain.Units.Contains(fromUnit.Value),
                    Unit.deg or Unit.rad => fromUnit == Unit.deg || fromUnit == Unit.rad,
                    Unit.m or Unit.ft or Unit.kilometre => Distance.Units.Contains(fromUnit.Value) || fromUnit == Unit.kilometre,
                    Unit.Hz or Unit.kHz or Unit.MHz or Unit.GHz or Unit.THz or Unit.mHz => Frequency.Units.Contains(fromUnit.Value) || fromUnit == Unit.THz || fromUnit == Unit.mHz,
                    Unit.Real => fromUnit == Unit.Real,
                    Unit.Imaginary => fromUnit == Unit.Imaginary,
                    Unit.ms or Unit.s or Unit.min or Unit.Microseconds or Unit.Nanoseconds => Time.Units.Contains(fromUnit.Value),
                    Unit.Unknown or Unit.dBr or Unit.Dimensionless or Unit.dB_m or Unit.DBMHZ or Unit.CX => false,
                    Unit.V or Unit.ratio or Unit.percentage or Unit.dBc_Hz => false,
                    Unit.Z or Unit.RL or Unit.Power or Unit.Frequency or Unit.Absolute or Unit.Ph or Unit.degC => false,
                    _ => throw new NotImplementedException("Unknown unit: " + toUnit.ToString())
                };
        }

        /// <summary>
        /// Convert a value from one unit to another.
        /// </summary>
        public static double Convert(Unit toUnit, double value, Unit fromUnit)
        {
            // No carrier powers are passed, so any conversion to or from dBc throws inside Power.
            return Convert(toUnit, value, fromUnit, null, null);
        }

        /// <summary>
        /// Convert a value from one unit to another.
        /// If the carrier power is NaN, or the requested unit is not dBc, the optional carrier powers are ignored.
        /// </summary>
        public static double Convert(Unit toUnit, double value, Unit fromUnit, double? p1_dBm, double? p2_dBm)
        {
            // Identical units return unchanged before any dispatch, so V to V succeeds even though
            // V has no converter. The same applies to dBc to dBc without carrier powers.
            if (toUnit == fromUnit)
                return value;

            // Only the target unit selects the family, and a source from a different family throws
            // inside that converter. Example: 30 dBm to W goes to Power, which gives
            // 10^(30/10)/1e3 = 1 W.
            return toUnit switch
            {
                Unit.dBc or Unit.dBm or Unit.mW or Unit.W => Power.Convert(toUnit, value, fromUnit, p1_dBm, p2_dBm),
                Unit.dB or Unit.VSWR or Unit.Mag => LossGain.Convert(toUnit, value, fromUnit),
                Unit.deg or Unit.rad => Phase.Convert(toUnit, value, fromUnit),
                Unit.m or Unit.ft or Unit.kilometre => Distance.Convert(toUnit, value, fromUnit),
                Unit.Hz or Unit.kHz or Unit.MHz or Unit.GHz or Unit.THz or Unit.mHz => Frequency.Convert(toUnit, value, fromUnit),
                Unit.ms or Unit.s or Unit.min or Unit.Microseconds or Unit.Nanoseconds => Time.Convert(toUnit, value, fromUnit),
                _ => throw new ArgumentException($"Unsupported conversion: {fromUnit} to {toUnit}")
            };
        }

        /// <summary>
        /// convert a complex value from one unit to another.
        /// </summary>
        public static ComplexNumber Convert(Unit? toUnit, ComplexNumber value, Unit? fromUnit)
        {
            // No carrier powers are passed, so complex conversions involving dBc throw.
            return Convert(toUnit, value, fromUnit, null, null);
        }

        /// <summary>
        /// Convert a complex value from one type to another.
        /// If the carrier power is NaN, or the requested unit is not dBc, the optional carrier powers are ignored.
        /// </summary>
        public static ComplexNumber Convert(Unit? toUnit, ComplexNumber value, Unit? fromUnit, double? p1_dBm, double? p2_dBm)
        {
            // Equal units, including both null, return the original value untouched.
            if (toUnit == fromUnit)
                return value;

            // A unit-bearing value cannot be turned back into a raw complex value.
            if (toUnit == null)
                throw new ArgumentException("Cannot convert to complex");

            // Scalar results are stored in the real part with a zero imaginary part. When the
            // source unit is null, LossGain uses the magnitude and Phase uses the phase angle in
            // radians, while Power throws. When a source unit is given, only the real part is
            // converted. The Imaginary arm moves the imaginary part into the real slot.
            return toUnit switch
            {
                Unit.dBc or Unit.dBm or Unit.mW or Unit.W => new ComplexNumber(Power.FromComplex(toUnit.Value, value, fromUnit, p1_dBm, p2_dBm), 0),
                Unit.dB or Unit.VSWR or Unit.Mag => new ComplexNumber(LossGain.FromComplex(toUnit.Value, value, fromUnit), 0),
                Unit.deg or Unit.rad => new ComplexNumber(Phase.FromComplex(toUnit.Value, value, fromUnit), 0),
                Unit.CX when fromUnit == null => value,
                Unit.Real when fromUnit == null => new ComplexNumber(value.Real, 0),
                Unit.Imaginary when fromUnit == null => new ComplexNumber(value.Imag, 0),
                _ => throw new ArgumentException(fromUnit != null
                    ? $"Unsupported conversion: {fromUnit} to {toUnit}"
                    : $"Unsupported complex conversion: to {toUnit}")
            };
        }
    }
}
