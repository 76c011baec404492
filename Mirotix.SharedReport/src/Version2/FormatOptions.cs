/*
 * Holds the settings a report is formatted with: units, culture, the placeholder text for missing
 * values, the number of decimal places and a time zone id. It gives value equality over those
 * settings and translates text keys in its own culture. MeasurementTypeExtensions sorts each unit
 * into the measurement category it belongs to.
 */
using System;
using System.Xml.Serialization;

using System.Globalization;
using NodaTime;

using Mirotix.Platform.Xml;
using Mirotix.Platform.Units;

namespace Mirotix.Shared.Report.Version2
{
    public class FormatOptions
    {
        public Unit DistanceUnit = Unit.Kilometre;
        public Unit FrequencyUnit = Unit.MHz;
        public Unit? PowerUnit = null;
        public Unit? LossGainUnit = null;
        public Unit? PIMUnit = null;
        public CultureInfo Culture = CultureInfo.CurrentCulture;
        public string NullValueLabel = string.Empty;
        public int DecimalPlaces = 2;
        public string TimeZone = "Europe/London";

        public override bool Equals(object obj)
        {
            FormatOptions other = obj as FormatOptions;
            if(other == null)
            {
                return false;
            }

            // Two options are equal only when every setting matches, including the three optional
            // units and the culture.
            return this.DistanceUnit == other.DistanceUnit
                && this.FrequencyUnit == other.FrequencyUnit
                && this.PowerUnit == other.PowerUnit
                && this.LossGainUnit == other.LossGainUnit
                && this.PIMUnit == other.PIMUnit
                && this.NullValueLabel == other.NullValueLabel
                && this.DecimalPlaces == other.DecimalPlaces
                && this.TimeZone == other.TimeZone
                && this.Culture == other.Culture;
        }

        public override int GetHashCode()
        {
            // Combines the field hashes with XOR and leaves PIMUnit out, which still gives equal
            // objects equal hashes. A null Unit? contributes 0.
            return DistanceUnit.GetHashCode() 
                ^ FrequencyUnit.GetHashCode() 
                ^ PowerUnit.GetHashCode() 
                ^ LossGainUnit.GetHashCode() 
                ^ Culture.GetHashCode()
                ^ NullValueLabel.GetHashCode()
                ^ DecimalPlaces.GetHashCode()
                ^ TimeZone.GetHashCode();
        }

        /// <summary>
        /// Looks up the text for key t in this object's Culture rather than in the thread culture.
        /// </summary>
        public string T(string t)
        {
            return Strings.T(Culture, t);
        }
    }

    public static class MeasurementTypeExtensions
    {
        /// <summary>
        /// Classifies a unit into one of four groups. For example, Unit.dBm gives Power and
        /// Unit.Unity gives LossGain. Any unit outside these cases, such as Kilometre or MHz,
        /// throws.
        /// </summary>
        public static MeasurementType GetMeasurementType(this Unit unit)
        {
            switch (unit)
            {
                case Unit.w:
                case Unit.mw:
                case Unit.dBm:
                case Unit.dBW:
                    return MeasurementType.Power;
                case Unit.dB:
                case Unit.dBDifference:
                case Unit.Unity:
                    return MeasurementType.LossGain;
                case Unit.MagnitudeAngle:
                case Unit.RealImaginary:
                    return MeasurementType.Complex;
                case Unit.Degrees:
                case Unit.Radians:
                    return MeasurementType.Phase;
                default:
                    throw new Exception("No measurement type matches unit " + unit);
            }
        }
    }
}
