/*
 * Describes a pass/fail limit of a given type on values in one unit, with an optional name, range,
 * reference, tolerance and ripple. MeasurementType is always derived from the unit by
 * GetMeasurementType, which throws for units outside its list, so such limits cannot be
 * constructed. IsValid checks that the values the type needs are present. Matches compares two
 * limits, optionally converting units and rounding references.
 */
using Gardezo.Platform;
using Gardezo.Platform.Units;
using Gardezo.Platform.Xml;

using System;
using System.Xml.Linq;

using Range = Gardezo.Platform.Range;

namespace Gardezo.Report.Version2
{
    public class Limit
    {
        public LimitType Type;
        public MeasurementType MeasurementType;
        public Unit      Unit;
        public string    Name;
        public Range     Range;
        public double?   Reference;
        public double?   Tolerance;
        public double?   Ripple;

        /// <summary>
        /// Ripple is never set here, so a Ripple limit built this way fails IsValid until Ripple is
        /// assigned.
        /// </summary>
        public Limit(LimitType type, Unit unit, string name = null, Range range = null, double? reference = null, double? tolerance = null)
        {
            this.Type = type;
            this.MeasurementType = unit.GetMeasurementType();
            this.Unit = unit;
            this.Name = name;
            this.Range = range;
            this.Reference = reference;
            this.Tolerance = tolerance;
        }

        public Limit(XElement element)
        {
            if (element.Name.LocalName != "Limit") throw new ArgumentException();
            this.Type = element.Attribute("Type").Convert<LimitType>();
            this.Unit = element.Attribute("Unit").Convert<Unit>();
            // The MeasurementType attribute written by Serialize is never read back; it is always
            // recomputed from Unit.
            this.MeasurementType = this.Unit.GetMeasurementType();
            element.TryConvertValue("Name"     , out this.Name);
            element.TryConvertValue("Range"    , out this.Range);
            element.TryConvertValue("Reference", out this.Reference);
            element.TryConvertValue("Tolerance", out this.Tolerance);
            element.TryConvertValue("Ripple"   , out this.Ripple);
            // A Ripple limit whose XML holds Tolerance but no Ripple has the value moved into
            // Ripple and Tolerance cleared. IsValid and Matches read only Ripple for this type.
            if ((this.Type == LimitType.Ripple) && (!this.Ripple.HasValue) && (this.Tolerance.HasValue))
            {
                this.Ripple = this.Tolerance;
                this.Tolerance = null;
            }
        }

        public XElement Serialize()
        {
            var element = new XElement("Limit",
                new XAttribute("Type", this.Type),
                new XAttribute("MeasurementType", this.MeasurementType),
                new XAttribute("Unit", this.Unit)
            );
            element.TryAdd("Name", this.Name);
            element.TryAdd("Range", this.Range);
            element.TryAdd("Reference", this.Reference);
            element.TryAdd("Tolerance", this.Tolerance);
            element.TryAdd("Ripple", this.Ripple);
            return element;
        }

        /// <summary>
        /// Check whether limit is valid, based on the limit type
        /// </summary>
        public bool IsValid()
        {
            switch (this.Type)
            {
                case LimitType.Minimum  : return this.Reference.HasValue;
                case LimitType.Maximum  : return this.Reference.HasValue;
                case LimitType.Ripple   : return this.Ripple.HasValue;
                case LimitType.Tolerance: return this.Reference.HasValue && this.Tolerance.HasValue;
            }
            // Any type outside the four cases counts as invalid.
            return false;
        }

        /// <summary>
        /// Check whether this limit matches another limit.
        /// If <paramref name="convert"/> is <code>true</code>, then the <paramref name="other"/> limit unit can
        /// be different to this <code>Limit</code>, but will be converted automatically.
        /// The <paramref name="decimalPlaces"/> parameter specifies the decimal places to which to round the limit
        /// for comparison - the actual stored values are unchanged.
        /// </summary>
        public bool Matches(Limit other, bool convert = false, int? decimalPlaces = null)
        {
            // Same instance matches at once, before any field or conversion is checked.
            if (object.ReferenceEquals(other, this)) return true;
            try
            {
            // Units must be equal unless convert is set. Ranges match when they are the same
            // reference, including both null, or when other's range Equals this one.
            if ((other != null) &&
                (other.Type == this.Type) &&
                (other.MeasurementType == this.MeasurementType) &&
                ((convert == true) || (other.Unit == this.Unit)) &&
                (other.Name == this.Name) &&
                ((object.ReferenceEquals(other.Range, this.Range)) ||
                 (other.Range != null && other.Range.Equals(this.Range))
                )
            )
            {
                double A, B;
                switch (this.Type)
                {
                    case LimitType.Minimum:
                    case LimitType.Maximum:
                        // A missing reference becomes NaN, and NaN never equals anything, so two
                        // Minimum limits without references never match.
                        A = other.Reference.GetValueOrDefault(double.NaN);
                        B = this.Reference.GetValueOrDefault(double.NaN);
                        if (convert)
                        {
                            // This limit's reference goes through other.Unit.Convert with
                            // this.Unit, and the result is compared to other's reference.
                            // Math.Round rounds midpoints to even. With 2 places, 1.004 and 1.001
                            // both give 1.00 and match.
                            if (decimalPlaces.HasValue)
                                return (Math.Round(A, decimalPlaces.Value) == Math.Round(other.Unit.Convert(B, this.Unit), decimalPlaces.Value));
                            else
                                return A == other.Unit.Convert(B, this.Unit);
                        }
                        else
                        {
                            if (decimalPlaces.HasValue)
                                return Math.Round(A, decimalPlaces.Value) == Math.Round(B, decimalPlaces.Value);
                            else
                                return A == B;
                        }
                    case LimitType.Tolerance:
                        // Tolerance and Ripple values are compared exactly, without conversion or
                        // rounding, even when convert or decimalPlaces is given.
                        return (other.Reference == this.Reference) && (other.Tolerance == this.Tolerance);
                    case LimitType.Ripple:
                        return other.Ripple == this.Ripple;
                }
                // Types without a case match on the header fields alone.
                return true;
            }
            }
            catch (ArgumentException)
            {
                // An ArgumentException from any comparison or conversion counts as no match.
                return false;
            }
            // Reached only when the header fields differ or other is null.
            return false;
        }
    }
    
    public static class MeasurementTypeExtensions
    {
        /// <summary>
        /// Maps a unit to its quantity. Units not listed, such as kilometre or MHz, throw a plain
        /// Exception that Matches does not catch.
        /// </summary>
        public static MeasurementType GetMeasurementType(this Unit unit)
        {
            switch (unit)
            {
                case Unit.dBm:
                case Unit.mW:
                case Unit.V:
                case Unit.W:
                    return MeasurementType.Power;

                case Unit.dB:
                case Unit.ratio:
                case Unit.percentage:
                    return MeasurementType.LossGain;

                case Unit.dBc:
                case Unit.dBc_Hz:
                    return MeasurementType.Complex;

                case Unit.deg:
                case Unit.rad:
                    return MeasurementType.Phase;

                default:
                    throw new System.Exception("No measurement type matches unit " + unit.ToString());
            }
        }
    }
}
