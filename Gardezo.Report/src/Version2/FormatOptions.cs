/*
 * Collects the settings used to format report values. These are a unit per quantity, the culture,
 * a label for missing values, default decimal places, a time zone name and optional nullable
 * decimal place counts. Equals compares every field. GetHashCode combines most of them with XOR. T
 * looks up text through Strings using the held Culture.
 */
using Gardezo.Platform.Units;

using System.Globalization;

namespace Gardezo.Report.Version2
{
    public class FormatOptions
    {
        public Unit DistanceUnit = Unit.kilometre;
        public Unit FrequencyUnit = Unit.MHz;
        public Unit TimeUnit = Unit.ms;
        public Unit? PowerUnit = null;
        public Unit? LossGainUnit = null;
        public Unit? PIMUnit = null;
        /// <summary>
        /// Defaults to the culture current when the instance is created, not when it is used.
        /// </summary>
        public CultureInfo Culture = CultureInfo.CurrentCulture;
        public string NullValueLabel = string.Empty;
        public int DecimalPlaces = 2;
        /// <summary>
        /// Stored as a plain name string, so equality and hashing compare the text.
        /// </summary>
        public string TimeZone = "Europe/London";

        public int? DistanceDecimalPlaces = null;
        public int? FrequencyDecimalPlaces = null;
        public int? PowerDecimalPlaces = null;
        public int? LossDecimalPlaces = null;
        public int? PhaseDecimalPlaces = null;
        public int? ComplexDecimalPlaces = null;
        public int? TimeDecimalPlaces = null;

        public override bool Equals(object obj)
        {
            var f = obj as FormatOptions;
            if (f is null) return false;
            return (
                (this.DistanceUnit         == f.DistanceUnit        ) &&
                (this.FrequencyUnit        == f.FrequencyUnit       ) &&
                (this.TimeUnit             == f.TimeUnit            ) &&
                (this.PowerUnit            == f.PowerUnit           ) &&
                (this.LossGainUnit         == f.LossGainUnit        ) &&
                (this.PIMUnit              == f.PIMUnit             ) &&
                (this.NullValueLabel       == f.NullValueLabel      ) &&
                (this.DecimalPlaces        == f.DecimalPlaces       ) &&
                (this.TimeZone             == f.TimeZone            ) &&
                (this.Culture              == f.Culture             ) &&
                (this.DistanceDecimalPlaces == f.DistanceDecimalPlaces) &&
                (this.FrequencyDecimalPlaces == f.FrequencyDecimalPlaces) &&
                (this.PowerDecimalPlaces   == f.PowerDecimalPlaces  ) &&
                (this.LossDecimalPlaces    == f.LossDecimalPlaces   ) &&
                (this.PhaseDecimalPlaces   == f.PhaseDecimalPlaces  ) &&
                (this.ComplexDecimalPlaces == f.ComplexDecimalPlaces) &&
                (this.TimeDecimalPlaces    == f.TimeDecimalPlaces   )
            );
        }

        public override int GetHashCode()
        {
            // PIMUnit is not hashed, which is harmless because equal objects still produce equal
            // hashes. Unset nullable fields hash to 0. XOR ignores which field holds a value:
            // DecimalPlaces 2 with DistanceDecimalPlaces 3 hashes the same as 3 with 2.
            return (
                this.DistanceUnit.GetHashCode   () ^
                this.FrequencyUnit.GetHashCode  () ^
                this.TimeUnit.GetHashCode       () ^
                this.PowerUnit.GetHashCode      () ^
                this.LossGainUnit.GetHashCode   () ^
                this.Culture.GetHashCode        () ^
                this.NullValueLabel.GetHashCode () ^
                this.DecimalPlaces.GetHashCode  () ^
                this.TimeZone.GetHashCode       () ^
                this.DistanceDecimalPlaces.GetHashCode() ^
                this.FrequencyDecimalPlaces.GetHashCode() ^
                this.PowerDecimalPlaces.GetHashCode() ^
                this.LossDecimalPlaces.GetHashCode() ^
                this.PhaseDecimalPlaces.GetHashCode() ^
                this.ComplexDecimalPlaces.GetHashCode() ^
                this.TimeDecimalPlaces.GetHashCode()
            );
        }

        public string T(string t)
        {
            return Strings.T(this.Culture, t);
        }
    }
}
