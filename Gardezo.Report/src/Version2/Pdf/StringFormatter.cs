/*
 * Turns measurement values, limits, test results, dates and pass/fail flags into localized display
 * strings for PDF reports. One instance holds the culture, an optional time zone, a display unit
 * per quantity, decimal-place counts per quantity and a map of forced units per test type, all set
 * in the constructor. Power, PIM and reflection-coefficient methods first pick a display unit
 * through GetMeasUnit, which weighs forced, requested and input units. They then hand conversion
 * and formatting to the unit's ConvertAndFormat, passing T so unit labels are translated. Missing
 * values render as "---" followed by the translated unit name. Limit-based overloads switch on
 * LimitType and combine the single-value formatters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Gardezo.Platform;
using Range = Gardezo.Platform.Range;
using NodaTime;
using Gardezo.Platform.Extensions;
using Gardezo.Platform.Units;

namespace Gardezo.Report.Version2.Pdf
{
	/// <summary>
	/// Holds report formatting settings and exposes formatters that each build one display string
	/// from those settings and their arguments.
	/// </summary>
	public class StringFormatter
	{
        /// <summary>
        /// Goes between a number and its unit label, and is also the default delimiter between
        /// paired values such as the two tone frequencies or setpoints.
        /// </summary>
        private const string WHITE_SPACE = " ";
        /// <summary>
        /// Goes between the start and end of a formatted frequency or distance range.
        /// </summary>
        private const string RANGE_SEPERATOR = "-";

        /// <summary>
        /// Drives translation through T, the casing in FormatPassFailString and the date-pattern
        /// symbols. It is also passed to ConvertAndFormat. FormatVelocityFactor and FormatCableLoss
        /// do not receive it, so they format with the current thread culture.
        /// </summary>
        private CultureInfo m_culture;

        /// <summary>
        /// Stays null when the constructor's lookup throws. FormatDateTime then renders in UTC and
        /// appends "(UTC)".
        /// </summary>
        private DateTimeZone m_timeZone;

        private readonly Unit m_timeUnit;
        private readonly Unit m_freqUnit;
        private readonly Unit m_distUnit;
        /// <summary>
        /// When null, FormatPower passes the caller's requested unit on unchanged. With no
        /// requested unit either, GetMeasUnit falls back to the input unit.
        /// </summary>
        private readonly Unit? m_rfPowerUnit;

        /// <summary>
        /// Keyed by test type. When a call allows forced units, GetMeasUnit prefers this entry over
        /// the requested unit. Its mere presence also makes the multi-unit overloads render a
        /// single value instead of one per requested unit.
        /// </summary>
        public ReadOnlyDictionary<TestType, Unit> m_forcedUnits;

        //Number of decimal places to format all types by default
        private int m_decimalPlaces;

        //Specific specifications for number of decimal places for each type of number. Default to the above if not present.
        private int m_distanceDecimalPlaces;
        private int m_frequencyDecimalPlaces;
        private int m_powerDecimalPlaces;
        private int m_lossDecimalPlaces;
        private int m_phaseDecimalPlaces;
        private int m_complexDecimalPlaces;
        private int m_timeDecimalPlaces;

        /// <summary>
        /// Packs the separate arguments into a FormatOptions and forwards them. The per-quantity
        /// decimal counts are not set in the initializer, so they take whatever default
        /// FormatOptions gives them. Distance defaults to kilometres and the RF power unit to none.
        /// </summary>
        public StringFormatter(CultureInfo culture, string timeZoneString, int decimalPlaces,
            Dictionary<TestType, Unit> testUnits,
            Unit timeUnit, Unit freqUnit, Unit distUnit = Unit.kilometre, Unit? rfPowerUnit = null) : this(new FormatOptions
            {
                Culture = culture,
                TimeZone = timeZoneString,
                DecimalPlaces = decimalPlaces,
                TimeUnit = timeUnit,
                FrequencyUnit = freqUnit,
                DistanceUnit = distUnit,
                PowerUnit = rfPowerUnit
            }, testUnits)
        {
        }

        /// <summary>
        /// Copies every setting into fields once. Nothing here rereads the options afterwards,
        /// apart from the forced-unit map, which wraps the caller's dictionary.
        /// </summary>
        public StringFormatter(FormatOptions format, Dictionary<TestType, Unit> testUnits)
        {
            // A time zone ID that fails to resolve is swallowed on purpose. The formatter still
            // builds and dates fall back to UTC.
            try
            {
                m_timeZone = DateTimeUtil.GetTimeZoneFromID(format.TimeZone);
            }
            catch
            {

            }

            m_culture = format.Culture;
            m_decimalPlaces = format.DecimalPlaces;
            // A null map becomes an empty one, so the later ContainsKey checks need no null guard.
            // ReadOnlyDictionary wraps the given dictionary rather than copying it, so later
            // changes the caller makes to it are visible here.
            m_forcedUnits = new ReadOnlyDictionary<TestType, Unit>(testUnits ?? new Dictionary<TestType, Unit>());
            m_timeUnit = format.TimeUnit;
            m_freqUnit = format.FrequencyUnit;
            m_distUnit = format.DistanceUnit;
            m_rfPowerUnit = format.PowerUnit;
            // Each per-quantity count falls back to the general DecimalPlaces when unset. For
            // example, DecimalPlaces 2 with DistanceDecimalPlaces 3 gives distances 3 decimals and
            // frequencies 2.
            m_distanceDecimalPlaces = format.DistanceDecimalPlaces ?? format.DecimalPlaces;
            m_frequencyDecimalPlaces = format.FrequencyDecimalPlaces ?? format.DecimalPlaces;
            m_powerDecimalPlaces = format.PowerDecimalPlaces ?? format.DecimalPlaces;
            m_lossDecimalPlaces = format.LossDecimalPlaces ?? format.DecimalPlaces;
            m_phaseDecimalPlaces = format.PhaseDecimalPlaces ?? format.DecimalPlaces;
            m_complexDecimalPlaces = format.ComplexDecimalPlaces ?? format.DecimalPlaces;
            m_timeDecimalPlaces = format.TimeDecimalPlaces ?? format.DecimalPlaces;
        }

        public CultureInfo Culture
        {
            get { return m_culture; }
        }

        public ReadOnlyDictionary<MeasurementType, Unit> DefaultMeasurementDisplayUnits
        {
            get;
            private set;
        }

        #region Measurement Types

        /// <summary>
        /// Chooses the unit to display in. A forced unit for the test type wins when allowed, then
        /// requestedUnit, then inputUnit. Whatever wins is dropped for inputUnit if it measures a
        /// different kind of quantity, so a conversion is never asked across quantity kinds.
        /// </summary>
        private Unit GetMeasUnit(TestType testType, Unit inputUnit, Unit? requestedUnit, bool allowForcedUnit)
        {
            // RTF has no forced-unit key of its own. It is looked up as VSWRLoss when the input is
            // a loss/gain unit and as VSWR otherwise, so the same RTF result can pick up different
            // forced units depending on its input unit.
            if (testType == TestType.RTF)
            {
                testType = LossGain.Units.Contains(inputUnit) ? TestType.VSWRLoss : TestType.VSWR;
            }

            // Get the requested unit amount
            var unit = (allowForcedUnit && m_forcedUnits.ContainsKey(testType)) ? m_forcedUnits[testType] : (requestedUnit ?? inputUnit);

            // If requested unit and input unit are different types, then we should just go with what the
            //  input unit is. 
            if (unit.GetMeasurementType() != inputUnit.GetMeasurementType())
            {
                // Example: a forced unit exists for the test type but belongs to another
                // measurement type than the input, so the value is shown unconverted in its input
                // unit.
                return inputUnit;
            }
            else
            {
                return unit;
            }
        }

        #endregion

        #region Time methods
        /// <summary>
        /// The value is taken to be in Bundle.BaseTimeUnit and is converted to the configured time
        /// unit.
        /// </summary>
        public string FormatTime(double? value)
        {
            if (value.HasValue)
            {
                return m_timeUnit.ConvertAndFormat(value.Value, Bundle.BaseTimeUnit, m_timeDecimalPlaces, this.T, m_culture, WHITE_SPACE);
            }
            else
            {
                // The placeholder still carries the unit label, so an empty table cell keeps its
                // unit, e.g. "--- " plus the translated time unit name.
                return "--- " + T(m_timeUnit.ToString());
            }
        }

        /// <summary>
        /// Points are formatted by their X coordinate, which this class treats as the time,
        /// frequency or distance axis.
        /// </summary>
        public string FormatTime(PointD? value)
        {
	        return FormatTime(value?.X);
        }

        /// <summary>
        /// Maximum and Minimum show the matching extreme of the result. Ripple has no time form and
        /// yields an empty string. Tolerance stacks maximum over minimum on two lines. Any other
        /// limit type throws.
        /// </summary>
        public string FormatTime(Limit limit, TestResult testResult)
        {
            switch (limit.Type)
            {
                case LimitType.Maximum:
                    return FormatTime(testResult.Maximum);
                case LimitType.Minimum:
                    return FormatTime(testResult.Minimum);
                case LimitType.Ripple:
                    return "";
                case LimitType.Tolerance:
                    return string.Format("{0}\n{1}",
                        FormatTime(testResult.Maximum),
                        FormatTime(testResult.Minimum));
                default:
                    throw new System.NotSupportedException("Unsupported limit type " + limit.Type);
            }

        }
        #endregion

        #region Frequency methods
        /// <summary>
        /// Without an input unit the value is taken to be in Bundle.BaseFreqUnit.
        /// </summary>
        public string FormatFrequency(double? value, Unit? inputUnit = null)
        {
            if (value.HasValue)
            {
                return m_freqUnit.ConvertAndFormat(value.Value, inputUnit ?? Bundle.BaseFreqUnit, m_frequencyDecimalPlaces, this.T, m_culture, WHITE_SPACE);
            }
            else
            {
                return "--- " + T(m_freqUnit.ToString());
            }
        }

        public string FormatFrequency(PointD? value)
        {
	        return FormatFrequency(value?.X);
        }

        /// <summary>
        /// A range of zero span collapses to its Start value, so a 100 to 100 range prints once
        /// rather than as "100-100". Wider ranges use the range overload of ConvertAndFormat with
        /// the "-" separator.
        /// </summary>
        public string FormatFrequency(Range value, Unit? inputUnit = null)
        {
            if (value is not null)
            {
                if (value.Span == 0)
                {
                    return FormatFrequency(value.Start, inputUnit);
                }
                else
                {
                    return m_freqUnit.ConvertAndFormat(value, inputUnit ?? Bundle.BaseFreqUnit, m_frequencyDecimalPlaces, this.T, m_culture, RANGE_SEPERATOR, WHITE_SPACE);
                }
            }
            else
            {
                return "--- " + T(m_freqUnit.ToString());
            }
        }

        /// <summary>
        /// Only the first entry of each tone list is shown, read as kHz.
        /// </summary>
        public string FormatToneFrequencies(State state, string delim = WHITE_SPACE)
        {
            return string.Format("{0}{1}{2}",
                FormatFrequency(state.F1_kHz.FirstOrDefault(), Unit.kHz),
                delim,
                FormatFrequency(state.F2_kHz.FirstOrDefault(), Unit.kHz));
        }

        /// <summary>
        /// A non-empty limit range takes priority and is formatted in the base frequency unit.
        /// Otherwise every receive frequency is listed in kHz. When that list yields only blank
        /// text, the translated "Infinite" is returned instead.
        /// </summary>
        public string FormatRxFrequency(Limit limit, State state, string delim = WHITE_SPACE)
        {
            if ((limit != null && !Range.IsNullOrEmpty(limit.Range)))
            {
                return FormatFrequency(limit.Range);
            }

            string rxFreqStr = string.Join(delim, state.Rx_kHz.Select((r) =>
            {
                return FormatFrequency(r, Unit.kHz);
            }));

            if (string.IsNullOrWhiteSpace(rxFreqStr))
            {
                return T("Infinite");
            }

            return rxFreqStr;
        }

        /// <summary>
        /// Same choice as the Limit overload, but with no "Infinite" fallback: an empty receive
        /// list yields an empty string.
        /// </summary>
        public string FormatRxFrequency(State state, Range range, string delim = WHITE_SPACE)
        {
            if (!Range.IsNullOrEmpty(range))
            {
                return FormatFrequency(range);
            }

            return string.Join(delim, state.Rx_kHz.Select((r) =>
            {
                return FormatFrequency(r, Unit.kHz);
            }));
        }

        /// <summary>
        /// Unlike FormatFrequency, the display unit comes from the value's size rather than from
        /// the configured frequency unit. The configured unit is used only to label a missing
        /// value.
        /// </summary>
        public string FormatFrequencyPretty(double? value, Unit? inputUnit = null)
        {
            var unit = m_freqUnit;

            if (value.HasValue)
            {
                var frequency = value.Value;
                var fromUnit = inputUnit ?? Bundle.BaseFreqUnit;
                // The hertz value is used only to choose the unit. The original value and its unit
                // go to ConvertAndFormat, which does the real conversion.
                var frequency_Hz = Unit.Hz.Convert(frequency, fromUnit);

                // The unit is chosen from the magnitude of the value in hertz. For
                // example, 1,500,000 becomes MHz and 2,500 becomes kHz, while values below 1,
                // including zero and negatives, become mHz.
                if (frequency_Hz >= 1e6)
                {
                    unit = Unit.MHz;
                }
                else if (frequency_Hz >= 1e3)
                {
                    unit = Unit.kHz;
                }
                else if (frequency_Hz >= 1)
                {
                    unit = Unit.Hz;
                }
                else
                {
                    unit = Unit.mHz;
                }

                return unit.ConvertAndFormat(frequency, fromUnit, m_frequencyDecimalPlaces, this.T, m_culture, WHITE_SPACE);
            }
            else
            {
                return "--- " + T(unit.ToString());
            }
        }

        /// <summary>
        /// Maps limit types the same way as FormatTime(Limit, TestResult): Ripple is empty and
        /// Tolerance is maximum over minimum.
        /// </summary>
        public string FormatFrequency(Limit limit, TestResult testResult)
        {
            switch (limit.Type)
            {
                case LimitType.Maximum:
                    return FormatFrequency(testResult.Maximum);
                case LimitType.Minimum:
                    return FormatFrequency(testResult.Minimum);
                case LimitType.Ripple:
                    return "";
                case LimitType.Tolerance:
                    return string.Format("{0}\n{1}",
                        FormatFrequency(testResult.Maximum),
                        FormatFrequency(testResult.Minimum));
                default:
                    throw new System.NotSupportedException("Unsupported limit type " + limit.Type);
            }
        }
        #endregion

        #region Power methods

	    public string FormatPower(double? value, Unit inputUnit, TestType testType, Unit? requestedUnit, bool allowForcedUnit)
	    {
	        // Without a requested unit, RF powers are shown in the formatter's RF power unit.
	        var measUnit = GetMeasUnit(testType, inputUnit, requestedUnit ?? m_rfPowerUnit, allowForcedUnit);
            // An Unknown unit would not give a meaningful label or conversion, so the input unit
            // is used instead.
            if (measUnit == Unit.Unknown)
            {
                measUnit = inputUnit;
            }
	        
	        if (value.HasValue)
	        {
	            return measUnit.ConvertAndFormat(value.Value, inputUnit,
	                m_powerDecimalPlaces, this.T, m_culture, WHITE_SPACE);
	        }
	        else
	        {
	            return "--- " + T(measUnit.ToString());
	        }
	    }

	    /// <summary>
	    /// Points are formatted by their Y coordinate, the level axis.
	    /// </summary>
	    public string FormatPower(PointD? value, Unit inputUnit, State state, Unit? requestedUnit, bool allowForcedUnit)
	    {
	        return FormatPower(value?.Y, inputUnit, state.TestType, requestedUnit, allowForcedUnit);
	    }

	    /// <summary>
	    /// Both setpoints are stored in dBm and always allow the test type's forced unit.
	    /// </summary>
	    public string FormatPowerSetpoints(State state, Unit? requestedUnit, string delim = WHITE_SPACE)
		{
			return string.Format("{0}{1}{2}",
			            FormatPower(state.P1SP_dBm, Unit.dBm, state.TestType, requestedUnit, true),
			            delim,
			            FormatPower(state.P2SP_dBm, Unit.dBm, state.TestType, requestedUnit, true));
		}

        /// <summary>
        /// With a forced unit, or no requested units, each setpoint is rendered once using the
        /// default unit choice. Otherwise each setpoint is rendered once per requested unit, joined
        /// by seperator, with forced units turned off so that every listed unit really appears. The
        /// order follows HashSet enumeration, which is not guaranteed to match insertion order. The
        /// two tones are then joined by delim.
        /// </summary>
        public string FormatPowerSetpoints(State state, HashSet<Unit> requestedUnits, string delim = WHITE_SPACE, string seperator = "/")
        {
            string tx1;
            string tx2;

            var hasForcedUnit = m_forcedUnits.ContainsKey(state.TestType);

            if (hasForcedUnit || requestedUnits == null || requestedUnits.Count == 0)
            {
                tx1 = FormatPower(state.P1SP_dBm, Unit.dBm, state.TestType, null, true);
                tx2 = FormatPower(state.P2SP_dBm, Unit.dBm, state.TestType, null, true);
            }
            else
            {
                tx1 = string.Join(seperator, requestedUnits.Select((unit) =>
                {
                    return FormatPower(state.P1SP_dBm, Unit.dBm, state.TestType, unit, false);
                }));
                tx2 = string.Join(seperator, requestedUnits.Select((unit) =>
                {
                    return FormatPower(state.P2SP_dBm, Unit.dBm, state.TestType, unit, false);
                }));
            }

            return string.Format("{0}{1}{2}", tx1, delim, tx2);
        }

	    /// <summary>
	    /// Shows the measured tone powers from the result rather than the setpoints, both in dBm.
	    /// </summary>
	    public string FormatPowers(TestResult tr, TestType testType, string delim = WHITE_SPACE)
		{
			return string.Format("{0}{1}{2}",
			                     FormatPower(tr.P1_dBm, Unit.dBm, testType, null, true),
			                     delim,
			                     FormatPower(tr.P2_dBm, Unit.dBm, testType, null, true));

		}
        #endregion

        #region PIM methods

        /// <summary>
        /// Core PIM formatter. When both tone powers are known, the power-aware overload of
        /// ConvertAndFormat receives them together with the value. When either power is missing,
        /// only the plain conversion is possible.
        /// </summary>
        private string FormatPim(double? value, Unit inputUnit, TestType testType, double? p1_dBm, double? p2_dBm, Unit? requestedUnit, bool allowForcedUnit)
	    {
	        var measUnit = GetMeasUnit(testType, inputUnit, requestedUnit, allowForcedUnit);

            // One missing tone is enough to use the power-free conversion.
            bool powerIsNull = p1_dBm == null || p2_dBm == null;

            // These two steps run only when a tone power is missing. They first try the requested
            // unit or the input unit, and if that is still Unknown (for example, an Unknown
            // requested unit), the input unit. With both powers present an Unknown unit is kept.
            if (powerIsNull && measUnit == Unit.Unknown)
            {
                measUnit = requestedUnit ?? inputUnit;
            }

            if (powerIsNull && measUnit == Unit.Unknown)
            {
                measUnit = inputUnit;
            }

            if (value.HasValue)
            {
                if (powerIsNull)
                {
                    return measUnit.ConvertAndFormat(value.Value, inputUnit,
                        m_powerDecimalPlaces, this.T, m_culture, WHITE_SPACE);
                }
                else
                {
                    return measUnit.ConvertAndFormat(value.Value, inputUnit,
                        p1_dBm.Value, p2_dBm.Value,
                        m_powerDecimalPlaces, this.T, m_culture, WHITE_SPACE);
                }
                
            }
            else
            {
                return "--- " + T(measUnit.ToString());
            }
        }

        /// <summary>
        /// A disabled tone has its setpoint replaced by null, which forces the power-free
        /// conversion in the core overload even if the state still holds that setpoint.
        /// </summary>
        private string FormatPim(double? value, Unit inputUnit, State state, bool tx1Enabled, bool tx2Enabled, Unit? requestedUnit, bool allowForcedUnit)
        {
            return FormatPim(value, inputUnit, state.TestType,
                tx1Enabled == false ? (double?) null : state.P1SP_dBm,
                tx2Enabled == false ? (double?) null : state.P2SP_dBm,
                requestedUnit, allowForcedUnit);
        }
        
        private string FormatPim(PointD? value, Unit inputUnit, State state, bool tx1Enabled, bool tx2Enabled, Unit? requestedUnit, bool allowForcedUnit)
        {
	        return value != null ? FormatPim(value.Value.Y, inputUnit, state, tx1Enabled, tx2Enabled, requestedUnit, allowForcedUnit) : FormatPim((double?)null, inputUnit, state, tx1Enabled, tx2Enabled, requestedUnit, allowForcedUnit);
        }

        /// <summary>
        /// Tone enablement comes from the measured powers when a result is given, and from the
        /// setpoints otherwise. Example: a result with P1 set and P2 null disables tone 2, so the
        /// value is converted without tone powers even if the state has both setpoints.
        /// </summary>
        public string FormatPim(double? value, Unit inputUnit, State state, Unit? requestedUnit, bool allowForcedUnit, TestResult testResult)
        {
            var tx1Enabled = testResult != null ? testResult.P1_dBm.HasValue : state.P1SP_dBm.HasValue;
            var tx2Enabled = testResult != null ? testResult.P2_dBm.HasValue : state.P2SP_dBm.HasValue;

            return FormatPim(value, inputUnit, state, tx1Enabled, tx2Enabled, requestedUnit, allowForcedUnit);
        }
        
        public string FormatPim(PointD? value, Unit inputUnit, State state, Unit? requestedUnit, bool allowForcedUnit, TestResult testResult)
        {
	        return value != null ? FormatPim(value.Value.Y, inputUnit, state, requestedUnit, allowForcedUnit, testResult) : FormatPim((double?)null, inputUnit, state, requestedUnit, allowForcedUnit, testResult);
        }

        /// <summary>
        /// Minimum and Maximum allow the forced unit and add a translated "(Max)" or "(Min)"
        /// suffix. Ripple and the tolerance spread go through FormatPower, so they are converted
        /// without tone powers. Only the tolerance reference uses the PIM conversion. Any other
        /// limit type throws.
        /// </summary>
        public string FormatPimThreshold(State state, Limit limit, Unit requestedUnit)
        {
            switch (limit.Type)
            {
                case LimitType.Minimum:
                case LimitType.Maximum:
                    return string.Format("{0} ({1})",
                        FormatPim(limit.Reference, limit.Unit, state, state.P1SP_dBm.HasValue, state.P2SP_dBm.HasValue, requestedUnit, true),
                        limit.Type == LimitType.Maximum ? T("Max") : T("Min"));
                case LimitType.Ripple:
                    return string.Format("{0} ({1})",
                        FormatPower(limit.Ripple, limit.Unit, state.TestType, requestedUnit, false),
                        T("Ripple"));
                case LimitType.Tolerance:
                    return string.Format("{0} +/- {1}",
                        FormatPim(limit.Reference, limit.Unit, state, state.P1SP_dBm.HasValue, state.P2SP_dBm.HasValue, requestedUnit, false),
                        FormatPower(limit.Tolerance, limit.Unit, state.TestType, requestedUnit, false));
                default:
                    throw new System.NotSupportedException("Unsupported limit type " + limit.Type);
            }

        }

        /// <summary>
        /// A forced unit, or a Ripple or Tolerance limit, gives one rendering in the limit's own
        /// unit. Otherwise the threshold is rendered once per unit in limitUnits and joined by
        /// delim, and an empty set yields an empty string.
        /// </summary>
        public string FormatPimThreshold(State state, Limit limit, HashSet<Unit> limitUnits, string delim = WHITE_SPACE)
        {
            var hasForcedUnit = m_forcedUnits.ContainsKey(state.TestType);

            if (hasForcedUnit || limit.Type == LimitType.Ripple || limit.Type == LimitType.Tolerance)
            {
                return FormatPimThreshold(state, limit, limit.Unit);
            }
            else
            {
                return string.Join(delim, limitUnits.Select((unit) =>
                {
                    return FormatPimThreshold(state, limit, unit);
                }));
            }
        }
        
        /// <summary>
        /// The result's own unit is passed as the requested unit, so values stay in that unit
        /// unless a forced unit applies. Only Maximum and Minimum allow one. Tolerance gives two
        /// labelled lines, "Max" then "Min".
        /// </summary>
        public string FormatPimResult(State state, Limit limit, TestResult testResult)
        {
            switch (limit.Type)
            {
                case LimitType.Maximum:
                    return FormatPim(testResult.Maximum, testResult.Unit, state, testResult.Unit, true, testResult);
                case LimitType.Minimum:
                    return FormatPim(testResult.Minimum, testResult.Unit, state, testResult.Unit, true, testResult);
                case LimitType.Ripple:
                    return FormatPim(testResult.Ripple, testResult.Unit, state, testResult.Unit, false, testResult);
                case LimitType.Tolerance:
                    return string.Format("{0} {1}\n{2} {3}",
                        T("Max"), FormatPim(testResult.Maximum, testResult.Unit, state, testResult.Unit, false, testResult),
                        T("Min"), FormatPim(testResult.Minimum, testResult.Unit, state, testResult.Unit, false, testResult));
                default:
                    throw new System.NotSupportedException("Unsupported limit type " + limit.Type.ToString());
            }

        }
        #endregion
        
        #region Reflection Coefficient methods

        /// <summary>
        /// Uses the general decimal count. Unlike FormatPower, there is no Unknown-unit fallback
        /// here.
        /// </summary>
        public string FormatRefCo(double? value, Unit inputUnit, TestType testType, Unit? requestedUnit, bool allowForcedUnit)
        {
            var measUnit = GetMeasUnit(testType, inputUnit, requestedUnit, allowForcedUnit);

            if (value.HasValue)
            {
                return measUnit.ConvertAndFormat(value.Value, inputUnit, m_decimalPlaces, this.T, m_culture, WHITE_SPACE);
            }
            else
            {
                return "--- " + T(measUnit.ToString());
            }

        }

        public string FormatRefCo(PointD? value, Unit inputUnit, TestType testType, Unit? requestedUnit, bool allowForcedUnit)
        {
	        return FormatRefCo(value?.Y, inputUnit, testType, requestedUnit, allowForcedUnit);
        }

        /// <summary>
        /// Same limit-type mapping as FormatPimThreshold, except that every part, including the
        /// ripple and the tolerance spread, goes through FormatRefCo.
        /// </summary>
        public string FormatRefCoThreshold(Limit limit, TestType testType, Unit requestedUnit)
        {
            switch (limit.Type)
            {
                case LimitType.Minimum:
                case LimitType.Maximum:
                    return string.Format("{0} ({1})",
                        FormatRefCo(limit.Reference, limit.Unit, testType, requestedUnit, true),
                        limit.Type == LimitType.Maximum ? T("Max") : T("Min"));
                case LimitType.Ripple:
                    return string.Format("{0} ({1})",
                        FormatRefCo(limit.Ripple, limit.Unit, testType, requestedUnit, false),
                        T("Ripple"));
                case LimitType.Tolerance:
                    return string.Format("{0} +/- {1}",
                        FormatRefCo(limit.Reference, limit.Unit, testType, requestedUnit, false),
                        FormatRefCo(limit.Tolerance, limit.Unit, testType, requestedUnit, false));
                default:
                    throw new System.NotSupportedException("Unsupported limit type " + limit.Type);
            }

        }

        /// <summary>
        /// Same single-versus-multiple unit rule as the PIM threshold overload: forced unit, Ripple
        /// or Tolerance gives one rendering in the limit's unit.
        /// </summary>
        public string FormatRefCoThreshold(Limit limit, HashSet<Unit> limitUnits, TestType testType, string delim = WHITE_SPACE)
        {
            var hasForcedUnit = m_forcedUnits.ContainsKey(testType);
            if (hasForcedUnit || limit.Type == LimitType.Ripple || limit.Type == LimitType.Tolerance)
            {
                return FormatRefCoThreshold(limit, testType, limit.Unit);
            }
            else
            {
                return string.Join(delim, limitUnits.Select((unit) =>
                {
                    return FormatRefCoThreshold(limit, testType, unit);
                }));
            }
        }

        /// <summary>
        /// Keeps the result's own unit, and allows forced units only for Maximum and Minimum,
        /// mirroring FormatPimResult.
        /// </summary>
        public string FormatRefCoResult(Limit limit, TestResult testResult, TestType testType)
        {
            switch (limit.Type)
            {
                case LimitType.Maximum:
                    return FormatRefCo(testResult.Maximum, testResult.Unit, testType, testResult.Unit, true);
                case LimitType.Minimum:
                    return FormatRefCo(testResult.Minimum, testResult.Unit, testType, testResult.Unit, true);
                case LimitType.Ripple:
                    return FormatRefCo(testResult.Ripple, testResult.Unit, testType, testResult.Unit, false);
                case LimitType.Tolerance:
                    return string.Format("{0} {1}\n{2} {3}",
                        T("Max"), FormatRefCo(testResult.Maximum, testResult.Unit, testType, testResult.Unit, false),
                        T("Min"), FormatRefCo(testResult.Minimum, testResult.Unit, testType, testResult.Unit, false));
                default:
                    throw new System.NotSupportedException("Unsupported limit type " + limit.Type.ToString());
            }

        }
        #endregion

        #region Date methods

        /// <summary>
        /// The delimiter becomes part of the NodaTime pattern text between the date and the 24-hour
        /// time.
        /// </summary>
        public string FormatDateTime(DateTime? value, string delim = WHITE_SPACE)
        {
            if (value.HasValue)
            {
                // Any characters in delim are read by NodaTime as pattern text, not copied
                // literally.
                var format = "yyyy-MM-dd" + delim + "HH:mm";
                return FormatDateTime(format, value);
            }
            return "---";
        }

        public string FormatDate(DateTime? value)
        {
            if (value.HasValue)
            {
                var format = "dd MMMM yyyy";
                return FormatDateTime(format, value);
            }
            else
            {
                return "---";
            }

        }

        /// <summary>
        /// The value is read as a UTC instant. NodaTime's FromDateTimeUtc rejects a DateTime whose
        /// Kind is not Utc, and that case, like any other failure, lands in the catch and yields
        /// "---". Without a time zone the UTC rendering is tagged "(UTC)".
        /// </summary>
        private string FormatDateTime(string format, DateTime? value)
        {
            try
            {
                if (m_timeZone == null)
                {
                    return string.Format("{0} (UTC)", Instant.FromDateTimeUtc(value.Value).InUtc().ToString(format, m_culture.DateTimeFormat));
                }
                else
                {
                    return Instant.FromDateTimeUtc(value.Value).InZone(m_timeZone).ToString(format, m_culture.DateTimeFormat);
                }
            }
            catch
            {
                // The failure is only written to the console. Callers see just the "---"
                // placeholder.
                System.Console.WriteLine($"Error formatting date  - {value} (format: {format})");
                return "---";
            }
        }

        #endregion

        #region Distance methods
        /// <summary>
        /// Without an input unit the value is taken to be in Bundle.BaseDistUnit.
        /// </summary>
        public string FormatDistance(double? value, Unit? inputUnit = null)
        {
            if (value.HasValue)
            {
                return (m_distUnit.ConvertAndFormat(value.Value, inputUnit ?? Bundle.BaseDistUnit, m_distanceDecimalPlaces, this.T, m_culture, WHITE_SPACE));
            }
            else
            {
                return "--- " + T(m_distUnit.ToString());
            }
        }

        /// <summary>
        /// Zero span collapses to the Start value, as in FormatFrequency(Range). This overload has
        /// no input unit, so ranges are always read in the base distance unit.
        /// </summary>
        public string FormatDistance(Range value)
        {
            if (value is not null)
            {
                if (value.Span == 0)
                {
                    return FormatDistance(value.Start);
                }
                else
                {
                    return (m_distUnit.ConvertAndFormat(value, Bundle.BaseDistUnit, m_distanceDecimalPlaces, this.T, m_culture, RANGE_SEPERATOR, WHITE_SPACE));
                }
            }
            else
            {
                return "--- " + T(m_distUnit.ToString());
            }
        }

        public string FormatDistance(PointD? value)
        {
	        return FormatDistance(value?.X);
        }

        public string FormatDistance(State state)
        {
            // The state's distance is stored in metres.
            return FormatDistance(state.Distance_m, Unit.m);
        }
        #endregion

        #region Velocity Factor methods
        /// <summary>
        /// The pattern "0." followed by m_decimalPlaces '#' characters gives up to that many
        /// optional decimals. With 2 places, 0.666 becomes "0.67" and 0.8 stays "0.8".
        /// </summary>
        public string FormatVelocityFactor(double? value)
        {
            if (value.HasValue)
            {
                return string.Format("{0:0." + new string('#', m_decimalPlaces) + "}", value.Value);
            }
            else
            {
                return "---";
            }

        }
        #endregion

        #region Cable Loss methods
        public string FormatCableLoss(double? value)
        {
			// The value is stored in dB/m and printed in dB/ft (times the metres in a foot).
			// The number is formatted with the current thread culture rather than m_culture, and
			// it uses group separators with up to m_lossDecimalPlaces optional decimals.
			return string.Format("{0} {1}/{2}", value.HasValue ? (value.Value * Unit.m.Convert(1.0, Unit.ft)).ToString("#,0." + new string('#', m_lossDecimalPlaces)) : "---", T(Unit.dB.ToString()), T(Unit.ft.ToString()));
        }

	    public string FormatCableLoss(State state)
		{
			return FormatCableLoss(state.CableLoss_dB_per_m);
		}
        #endregion

        /// <summary>
        /// Same limit-type mapping as the time and frequency overloads.
        /// </summary>
        public string FormatDistance(Limit limit, TestResult testResult)
        {
            switch (limit.Type)
            {
                case LimitType.Maximum:
                    return FormatDistance(testResult.Maximum);
                case LimitType.Minimum:
                    return FormatDistance(testResult.Minimum);
                case LimitType.Ripple:
                    return "";
                case LimitType.Tolerance:
                    return string.Format("{0}\n{1}",
                        FormatDistance(testResult.Maximum),
                        FormatDistance(testResult.Minimum));
                default:
                    throw new System.NotSupportedException("Unsupported limit type " + limit.Type);
            }
        }

        /// <summary>
        /// Translates a key for this formatter's culture. It is also passed as a delegate to
        /// ConvertAndFormat so unit labels come out translated.
        /// </summary>
        public string T(string t)
        {
            return Strings.T(m_culture, t);
        }

        /// <summary>
        /// Translated text with format parameters. A call such as T("Peak", m_culture) binds here,
        /// with the culture passed as a parameter.
        /// </summary>
        public string T(string t, params object[] parameters)
        {
            return Strings.T(m_culture, t, parameters);
        }

        #region Results Pass/Fail methods

        /// <summary>
        /// Upper-casing uses the formatter's culture. A null value gives "---".
        /// </summary>
        public string FormatPassFailString(bool? value, bool upper = false)
        {
            if (value.HasValue)
            {
                var finalString = value.Value ? T("Pass") : T("Fail");
                if (upper)
                {
                    return finalString.ToUpper(m_culture);
                }
                else
                {
                    return finalString;
                }
            }
            else
            {
                return "---";
            }
        }

        public string FormatPassFailString(TestResult tr, bool upper = false)
        {
	        return FormatPassFailString(tr.Pass, upper: upper);
        }

        /// <summary>
        /// Any false result makes the total "Fail". Otherwise the first non-null value decides. An
        /// empty list, or one where every Pass is null, gives "---". Trace: [null, true] gives
        /// Pass, [true, false, true] gives Fail.
        /// </summary>
        public string FormatPassFailString(List<TestResult> results, bool upper = false)
        {
            bool? pass = null;

            foreach (var result in results)
            {
                // Once pass is non-null, only a false result replaces it, so a later true never
                // hides an earlier failure.
                if (pass == null || (result.Pass != null && result.Pass.Value == false))
                {
                    pass = result.Pass;
                }
            }

            return FormatPassFailString(pass, upper);
        }
        #endregion


        #region IMx Frequency Strings

        /// <summary>
        /// Uses the product name when the state has a product. Otherwise the translated
        /// "IMFrequency" text is used as a format string with an empty argument.
        /// </summary>
        public string FormatIMxFrequencyString(State state)
        {
            if (state != null && state.Product != null)
            {
                return string.Format("{0} {1}", state.Product.Name, this.T("Frequency"));
            }
            else
            {
                return string.Format(this.T("IMFrequency"), "");
            }
        }
        #endregion //IMx Frequency Strings

        /// <summary>
        /// No limit types, or a single Maximum, gives "Peak". A single Minimum gives "Min" and a
        /// single Ripple gives "Ripple". Any other single type, or more than one type, gives
        /// "Results".
        /// </summary>
        public string FormatResultsTitle(List<LimitType> list)
        {
            if (list.Count == 0)
            {
                return this.T("Peak", m_culture);
            }
            else if (list.Count == 1)
            {
                switch (list.First())
                {
                    case LimitType.Maximum:
                        return this.T("Peak");
                    case LimitType.Minimum:
                        return this.T("Min");
                    case LimitType.Ripple:
                        return this.T("Ripple");
                    default:
                        return this.T("Results");
                }

            }
            else
            {
                return this.T("Results");
            }
        }

	    /// <summary>
	    /// The calibration time becomes a relative phrase whose words are translated through T.
	    /// </summary>
	    public string FormatLastCalibrated(Test test)
	    {
		    if (test.Calibrated.HasValue)
		    {
			    return $"{T("LastCalibrated")}: {test.Calibrated.Value.GetColloquialPhrase((arg) => T(arg))} {T("Prior")}";
		    }
		    else
		    {
			    return $"{T("LastCalibrated")}: {T("Uncalibrated")}";
		    }
	    }

        /// <summary>
        /// A positive offset is shown as attenuation and a negative one as gain, with the magnitude
        /// printed. Example: -3 gives the translated "Gain" followed by ": 3 dB". A missing or zero
        /// offset returns null, so callers must handle null.
        /// </summary>
        public string FormatOffset(Test test)
		{
	        if (test.Offset_dB.HasValue && test.Offset_dB.Value != 0)
	        {
		        return $"{(test.Offset_dB.Value > 0 ? T("Attenuation") : T("Gain"))}: {Math.Abs(test.Offset_dB.Value)} dB";
	        }
	        else
	        {
		        return null;
	        }
		}

        /// <summary>
        /// Lists the channel powers numbered from 1 with two decimals, e.g. "1: 10.00 dBm, 2: 12.50
        /// dBm" after the translated label. The dBm label is not translated. An empty list returns
        /// null rather than an empty string.
        /// </summary>
        public string FormatPowerMeasurementResult(Test test)
        {
            if (test.PowerMeasurementResults.Count > 0)
            {
                string valueString = T("ChannelPower") + ": ";
                for (int i = 0; i < test.PowerMeasurementResults.Count; i++)
                {
                    if (i > 0)
                    {
                        valueString += ", ";
                    }
                    valueString += $"{i+1}: {test.PowerMeasurementResults[i]:0.00} {Unit.dBm.ToString()}";
                }
                return valueString;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// A null trace-math value leaves only the translated label and colon.
        /// </summary>
        public string FormatTraceMath(Test test)
        {
            return $"{T("TraceMath")}: {test.TraceMath ?? ""}";
        }
    }
}
