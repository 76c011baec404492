/*
 * Numeric interval with a start, an end and an optional step. Its text form is Start:End[:Step]
 * and its JSON form is an object with Start, End and Step, and both leave Step out when it is 0.
 * Attributes connect it to JSON through RangeJsonConverter, to XML as attributes, and to
 * TypeConverter handling. Contains, GetClosestValueInRange and GetValues all read Step as a grid
 * anchored at Start. Instances are mutable, and equality compares the three values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using System.Xml.Serialization;
using System.ComponentModel;

namespace Mirotix.Platform {
    [Serializable]
    [JsonConverter(typeof(RangeJsonConverter))]
    [XmlRoot("Range")]
    [TypeConverter(typeof(RangeConverter))]
    public class Range {
        /// <summary>
        /// Shared 0:0 instance with Step 0 that Intersect returns for disjoint ranges; IsEmpty is
        /// true for it.
        /// </summary>
        public static Range Empty = new Range();

        private double m_start;
        private double m_end;
        private double m_step;

        public Range() {}

        /// <summary>
        /// Copies the three values; passing null throws NullReferenceException.
        /// </summary>
        public Range(Range range)
            : this(range.Start, range.End, range.Step) {
        }

        public Range(double start, double end)
            : this(start, end, 0) {
        }

        public Range(double start, double end, double step) {
            m_start = start;
            m_end = end;
            m_step = step;
        }

        /// <summary>
        /// Scales a copy, so the operand stays unchanged: 10:20 / 10 gives 1:2. Step is copied as
        /// is.
        /// </summary>
        public static Range operator /(Range range, double d) {
            Range r = new Range(range);
            r.Start = r.Start / d;
            r.End = r.End / d;
            return r;
        }

        [XmlAttribute("Start")]
        public double Start {
            get { return m_start; }
            set { m_start = value; }
        }

        [XmlAttribute("End")]
        public double End {
            get { return m_end; }
            set { m_end = value; }
        }

        [XmlAttribute("Step")]
        public double Step {
            get { return m_step; }
            set { m_step = value; }
        }

        public double Span {
            get { return m_end - m_start; }
        }

        /// <summary>
        /// Only Start and End are checked, so 0:0:5 counts as empty too.
        /// </summary>
        public bool IsEmpty {
            get { return m_start == 0 && m_end == 0; }
        }

        public static bool IsNullOrEmpty(Range range) {
            return range == null || range.IsEmpty;
        }

        /// <summary>
        /// True only for values the range can hold: within Start to End and, with a non-zero Step,
        /// on the grid from Start, within a millionth of Step for rounding error. Example: 0:10:2
        /// holds 4 but not 5, and 0:1:0.1 holds 0.3. A range with Start above End holds nothing.
        /// </summary>
        public bool Contains(double value) {
            var closest = GetClosestValueInRange(value);
            return value == closest || Math.Abs(value - closest) <= Math.Abs(m_step) * 1e-6;
        }

        /// <summary>
        /// True when both ends of the other range are in this one, each judged against this range's
        /// own Step grid.
        /// </summary>
        public bool Contains(Range range) {
            return Contains(range.Start) && Contains(range.End);
        }

        /// <summary>
        /// Disjoint ranges give the shared Empty, and ranges that only touch give a single-point
        /// range, so 0:5 and 5:9 give 5:5. Start and End are treated as lower and upper bounds, and
        /// the result keeps this range's Step.
        /// </summary>
        public Range Intersect(Range range) {
            if (m_end < range.Start || range.End < m_start)
                return Range.Empty;
            return new Range(Math.Max(m_start, range.Start), Math.Min(m_end, range.End), m_step);
        }

        public override bool Equals(object obj) {
            return obj is Range && ((Range)obj).Start == Start && ((Range)obj).End == End && ((Range)obj).Step == Step;
        }

        /// <summary>
        /// Hashes the ToString text, so Equal ranges, which have the same three values, print alike
        /// and so hash alike.
        /// </summary>
        public override int GetHashCode() {
            return ToString().GetHashCode();
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark, and Step is left out when it is 0, so
        /// Parse can read this form back.
        /// </summary>
        public override string ToString() {
            if (Step != 0)
                return string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}", Start, End, Step);

            return string.Format(CultureInfo.InvariantCulture, "{0}:{1}", Start, End);
        }

        public Range Copy() {
            return new Range(this);
        }

        /// <summary>
        /// Exchanges Start and End in place; Step is untouched.
        /// </summary>
        public void Swap() {
            var tmp = m_end;
            m_end = m_start;
            m_start = tmp;
        }

        /// <summary>
        /// Sorts range ascending or descending
        /// </summary>
        /// <returns>True if swapped</returns>
        public bool Sort(bool ascending) {
            // Equal Start and End never swap, in either direction.
            if ((ascending && m_start > m_end) || (!ascending && m_start < m_end)) {
                Swap();
                return true;
            }
            return false;
        }

        public List<double> GetValues() {
            // Steps by Step itself, so with Step 0 this throws unless Start equals End.
            return GetValues(Step, true, null);
        }

        public List<double> GetValues(bool alwaysAddLast) {
            return GetValues(Step, alwaysAddLast, null);
        }

        public List<double> GetValues(double increment) {
            return GetValues(increment, true, null);
        }

        /// <summary>
        /// Walks from start toward end by the absolute increment; the direction comes from
        /// comparing start with end, so the sign of the increment is ignored. Passing decimals
        /// rounds the bounds, the increment and each new value, which keeps repeated additions on
        /// the grid.
        /// </summary>
        public List<double> GetValues(double increment, bool alwaysAddLast, int? decimals = null) {
            double start = decimals.HasValue ? System.Math.Round(Start, decimals.Value) : Start;
            double end = decimals.HasValue ? System.Math.Round(End, decimals.Value) : End;
            increment = decimals.HasValue ? System.Math.Round(increment, decimals.Value) : increment;

            // A zero increment, including one that rounding turned into 0, is allowed only for a
            // one-value range, which returns just start.
            if (increment == 0) {
                if (start == end)
                    return new List<double> { start };
                throw new ArgumentException("Cannot increment by zero");
            }

            List<double> values = new List<double>();
            if (increment < 0)
                increment = -increment;

            if (start <= end) {
                for (var value = start; value <= end; value = decimals.HasValue ? System.Math.Round(value + increment, decimals.Value) : value + increment)
                    values.Add(value);
            } else { // Descending
                for (var value = start; value >= end; value = decimals.HasValue ? System.Math.Round(value - increment, decimals.Value) : value - increment)
                    values.Add(value);
            }

            // Appends end when the grid misses it: 0:10 by 3 gives 0, 3, 6, 9, 10, and 10:0 by 3
            // gives 10, 7, 4, 1, 0. The check uses exact double equality.
            if (alwaysAddLast && !values.Contains(end))
                values.Add(end);

            return values;
       }

        /// <summary>
        /// Clamps the value to Start..End, then with a non-zero Step snaps it to the nearest grid
        /// point counted from Start. Math.Round sends halves to the even multiple, so on 0:10:2
        /// both 3 and 5 give 4.
        /// </summary>
        public double GetClosestValueInRange(double value) {
            if (value < m_start)
                return m_start;
            if (value > m_end)
                return m_end;
            if (m_step != 0)
                return Math.Round((value - m_start) / m_step) * m_step + m_start;
            return value;
        }

        /// <summary>
        /// Commas become dots before the split, so 0,5:1,5 reads as 0.5:1.5 under invariant
        /// culture. Text that does not split into two or three parts throws FormatException, and so
        /// does a part that is not a number.
        /// </summary>
        public static Range Parse(string s) {
            var parts = s.Replace(',', '.').Split(':');

            if (parts.Length == 2)
                return new Range(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture));
            else if (parts.Length == 3)
                return new Range(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture), double.Parse(parts[2], CultureInfo.InvariantCulture));

            throw new FormatException(string.Format("Unable to parse '{0}'. Range format is 'Start:End[:Step]'", s));
        }

        /// <summary>
        /// == is not overloaded for Range, so the first test is reference identity: the same
        /// instance, or two nulls, counts as equal before any values are compared.
        /// </summary>
        public static bool Equals(Range r1, Range r2) {
            if (r1 == r2) return true;
            if (r1 == null || r2 == null) return false;
            return r1.Equals(r2);
        }
    }

    /// <summary>
    /// Json.NET converter following the same rules as the text form: an object with Start and End,
    /// and Step only when it is non-zero.
    /// </summary>
    [Gardezo.Platform.Preserve(AllMembers = true)]
    public class RangeJsonConverter : JsonConverter {
        private const string START = "Start";
        private const string END = "End";
        private const string STEP = "Step";

        public override bool CanConvert(Type objectType) {
            return objectType == typeof(Range);
        }

        public override bool CanWrite {
            get { return true; }
        }

        public override bool CanRead {
            get { return true; }
        }

        /// <summary>
        /// With Step 0 the output has only two properties, so 0:10 becomes {"Start":0,"End":10}.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
            var range = (Range)value;
            writer.WriteStartObject();
            writer.WritePropertyName(START);
            writer.WriteValue(range.Start);
            writer.WritePropertyName(END);
            writer.WriteValue(range.End);
            if (range.Step != 0.0) {
                writer.WritePropertyName(STEP);
                writer.WriteValue(range.Step);
            }
            writer.WriteEndObject();
        }

        /// <summary>
        /// A JSON null gives a null Range. Otherwise the whole object is loaded, and a missing Step
        /// leaves it at 0 through the two-value constructor.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            if (reader.TokenType == JsonToken.Null)
                return null;
            var jObject = Newtonsoft.Json.Linq.JObject.Load(reader);

            if (jObject.SelectToken(STEP) != null)
                return new Range((double)jObject[START], (double)jObject[END], (double)jObject[STEP]);

            return new Range((double)jObject[START], (double)jObject[END]);
        }
    }
}
