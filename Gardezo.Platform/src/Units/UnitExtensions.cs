using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Gardezo.Platform.Units
{
    /// <summary>
    /// Contains extension methods for working with units.
    /// </summary>
    public static class UnitExtensions
    {
        /// <summary>
        /// Returns true if the given units are compatible for conversion.
        /// </summary>
        public static bool CanConvert(this Unit toUnit, Unit? fromUnit)
        {
            // This only reports compatibility. Power conversion to or from dBc can still throw
            // when no carrier powers are given.
            return Units.CanConvert(toUnit, fromUnit);
        }

        /// <summary>
        /// Returns true if the given units are compatible for conversion.
        /// </summary>
        public static bool CanConvert(this Unit? toUnit, Unit? fromUnit)
        {
            return Units.CanConvert(toUnit, fromUnit);
        }

        /// <summary>
        /// Convert a value to the specified unit.
        /// </summary>
        public static double Convert(this Unit toUnit, double value, Unit fromUnit)
        {
            return Units.Convert(toUnit, value, fromUnit);
        }

        /// <summary>
        /// Convert a range to the specified unit.
        /// </summary>
        public static Range Convert(this Unit toUnit, Range value, Unit fromUnit)
        {
            // Step is converted like a point value, so it stays correct only for linear scale
            // changes. In dB, the step in mW is not a width.
            return new Range(
                Units.Convert(toUnit, value.Start, fromUnit),
                Units.Convert(toUnit, value.End, fromUnit),
                Units.Convert(toUnit, value.Step, fromUnit));
        }

        /// <summary>
        /// Convert a value to the specified unit.
        /// </summary>
        public static double Convert(this Unit toUnit, double value, Unit fromUnit, double? p1_dBm, double? p2_dBm)
        {
            return Units.Convert(toUnit, value, fromUnit, p1_dBm, p2_dBm);
        }

        /// <summary>
        /// Convert a value to the specified unit.
        /// </summary>
        public static ComplexNumber Convert(this Unit toUnit, ComplexNumber value, Unit? fromUnit)
        {
            return Units.Convert(toUnit, value, fromUnit);
        }

        /// <summary>
        /// Convert a value to the specified unit.
        /// </summary>
        public static ComplexNumber Convert(this Unit? toUnit, ComplexNumber value, Unit? fromUnit)
        {
            return Units.Convert(toUnit, value, fromUnit);
        }

        /// <summary>
        /// Convert a value from the specified unit.
        /// </summary>
        public static double Convert(this double value, Unit fromUnit, Unit toUnit)
        {
            return Units.Convert(toUnit, value, fromUnit);
        }

        /// <summary>
        /// Convert a value from the specified unit.
        /// </summary>
        public static double Convert(this double value, Unit fromUnit, Unit toUnit, double? p1_dBm, double? p2_dBm)
        {
            return Units.Convert(toUnit, value, fromUnit, p1_dBm, p2_dBm);
        }

        /// <summary>
        /// Convert a value from the specified unit.
        /// </summary>
        public static ComplexNumber Convert(this ComplexNumber value, Unit? fromUnit, Unit toUnit)
        {
            return Units.Convert(toUnit, value, fromUnit);
        }

        /// <summary>
        /// Convert a value from the specified unit.
        /// </summary>
        public static ComplexNumber Convert(this ComplexNumber value, Unit? fromUnit, Unit? toUnit)
        {
            return Units.Convert(toUnit, value, fromUnit);
        }

        /// <summary>
        /// Convert a value from the specified unit.
        /// </summary>
        public static ComplexNumber Convert(this ComplexNumber value, Unit? fromUnit, Unit toUnit, double? p1_dBm, double? p2_dBm)
        {
            return Units.Convert(toUnit, value, fromUnit, p1_dBm, p2_dBm);
        }

        /// <summary>
        /// Convert a value from the specified unit.
        /// </summary>
        public static ComplexNumber Convert(this ComplexNumber value, Unit? fromUnit, Unit? toUnit, double? p1_dBm, double? p2_dBm)
        {
            return Units.Convert(toUnit, value, fromUnit, p1_dBm, p2_dBm);
        }

        /// <summary>
        /// Convert a range from the specified unit.
        /// </summary>
        public static Range Convert(this Range value, Unit fromUnit, Unit toUnit)
        {
            return new Range(
                Units.Convert(toUnit, value.Start, fromUnit),
                Units.Convert(toUnit, value.End, fromUnit),
                Units.Convert(toUnit, value.Step, fromUnit));
        }

        /// <summary>
        /// Format a value to use the specified unit.
        /// </summary>
        public static string Format(this Unit toUnit, double value, int decimalPlaces = 1, Func<string, string> translate = null, CultureInfo cultureInfo = null, string whitespace = " ")
        {
            if (cultureInfo == null)
                cultureInfo = CultureInfo.CurrentCulture;

            // The integer part always shows at least one digit, and extra decimals show only when
            // non-zero, e.g. 1234.50 with 1 place gives "1,234.5".
            string num = value.ToString("#,0." + new string('#', decimalPlaces), cultureInfo);
            // A null separator means no space between the number and the unit.
            string ws = whitespace ?? "";
            string unit = toUnit.ToString();
            if (translate != null)
            {
                unit = translate(unit);

                // Only non-finite numbers are passed to translate, since they print as
                // culture-specific symbols rather than digits.
                if (double.IsNaN(value) || double.IsInfinity(value))
                    num = translate(num);
            }

            return num + ws + unit;
        }

        /// <summary>
        /// Convert a value to the specified unit and format it.
        /// </summary>
        public static string ConvertAndFormat(this Unit toUnit, double value, Unit fromUnit, int decimalPlaces = 1, Func<string, string> translate = null, CultureInfo cultureInfo = null, string whitespace = " ")
        {
            double convertedValue = Convert(toUnit, value, fromUnit);
            return Format(toUnit, convertedValue, decimalPlaces, translate, cultureInfo, whitespace);
        }

        /// <summary>
        /// Convert a value to the specified unit and format it.
        /// </summary>
        public static string ConvertAndFormat(this Unit toUnit, double value, Unit fromUnit, double? p1_dBm, double? p2_dBm, int decimalPlaces = 1, Func<string, string> translate = null, CultureInfo cultureInfo = null, string whitespace = " ")
        {
            double convertedValue = Convert(toUnit, value, fromUnit, p1_dBm, p2_dBm);
            return Format(toUnit, convertedValue, decimalPlaces, translate, cultureInfo, whitespace);
        }

        /// <summary>
        /// Format a range to use the specified unit.
        /// </summary>
        public static string Format(this Unit toUnit, Range range, int decimalPlaces = 1, Func<string, string> translate = null, CultureInfo cultureInfo = null, string rangeSeperator = "-", string whitespace = " ")
        {
            // A null or empty range produces an empty string, with no unit shown.
            if (Range.IsNullOrEmpty(range))
                return "";

            if (cultureInfo == null)
                cultureInfo = CultureInfo.CurrentCulture;

            string fmt = "#,0." + new string('#', decimalPlaces);
            string num1 = range.Start.ToString(fmt, cultureInfo);
            string num2 = range.End.ToString(fmt, cultureInfo);

            string ws = whitespace ?? "";
            // A null separator means nothing is placed between the two numbers.
            string rs = rangeSeperator ?? "";
            string unit = toUnit.ToString();

            if (translate != null)
            {
                unit = translate(unit);

                if (double.IsNaN(range.Start) || double.IsInfinity(range.Start))
                    num1 = translate(num1);

                if (double.IsNaN(range.End) || double.IsInfinity(range.End))
                    num2 = translate(num2);
            }

            // The result looks like "1 - 2 dBm". The separator is padded on both sides with the
            // whitespace.
            return $"{num1}{ws}{rs}{ws}{num2}{ws}{unit}";
        }

        /// <summary>
        /// Convert a value to the specified unit and format it.
        /// </summary>
        public static string ConvertAndFormat(this Unit toUnit, Range range, Unit fromUnit, int decimalPlaces = 1, Func<string, string> translate = null, CultureInfo cultureInfo = null, string rangeSeperator = "-", string whitespace = " ")
        {
            if (Range.IsNullOrEmpty(range))
                return "";

            // A zero-span range is shown as a single value rather than "x - x".
            if (range.Span != 0.0)
                return Format(toUnit, Convert(toUnit, range, fromUnit), decimalPlaces, translate, cultureInfo, rangeSeperator, whitespace);
            else
                return ConvertAndFormat(toUnit, range.Start, fromUnit, decimalPlaces, translate, cultureInfo, whitespace);
        }

        /// <summary>
        /// Returns the category for the given unit.
        /// </summary>
        public static UnitCategory GetCategory(this Unit unit)
        {
            return Units.GetCategory(unit);
        }

        /// <summary>
        /// Returns the category for the given unit.
        /// </summary>
        public static UnitCategory GetCategory(this Unit? unit)
        {
            return Units.GetCategory(unit);
        }
    }
}
