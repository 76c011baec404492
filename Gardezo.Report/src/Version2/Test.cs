/*
 * Holds one recorded test: the measurement state it ran under, the devices used, calibration and
 * trace-math details, a list of results, channel-power readings and an optional offset. It can be
 * built from explicit values, from XML written by Serialize, from an older test point, or from a
 * plot image with its traced data. It can also turn itself back into XML and into a table of
 * display labels. Results are paired by index with the state's limits when the limits label is
 * built. PowerMeasurementResults are paired by index with the state's power measurements when the
 * channel-power label is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Gardezo.Platform;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Units;
using Gardezo.Platform.Xml;
using Range = Gardezo.Platform.Range;

namespace Gardezo.Report.Version2
{
    using Version1;

    /// <summary>
    /// Extends the base test point with state, device and result data; the base class supplies id,
    /// assets, time, location, comment and tags.
    /// </summary>
    public class Test : TestPoint
    {
        /// <summary>
        /// Identifies the State this test was taken under; it is written as the StateID attribute
        /// and read back from it.
        /// </summary>
        public Guid StateId;
        /// <summary>
        /// Device ids in the order they were supplied; each one becomes a DeviceDetails child of
        /// the Devices element on serialization.
        /// </summary>
        public readonly List<Guid> DeviceIds = new List<Guid>();
        public TimeSpan? Calibrated = null;
        public string TraceMath = null;
        /// <summary>
        /// Result order matters: GenerateLimitsLabel reports limit i with the Pass flag of result
        /// i.
        /// </summary>
        public readonly List<TestResult> Results = new List<TestResult>();
        /// <summary>
        /// One channel-power reading in dBm per entry of the state's PowerMeasurements, matched by
        /// position when labels are built.
        /// </summary>
        public readonly List<double> PowerMeasurementResults = new List<double>();
        /// <summary>
        /// Null or zero both mean no offset: neither is serialized or labelled.
        /// </summary>
        public double? Offset_dB = null;

        public Test(Guid id, IDictionary<string, string> assets, DateTime time, Location location, string comment, IEnumerable<string> tags, Guid stateId, IList<Guid> devices, TimeSpan? calibrated = null, string traceMath = null, IEnumerable<TestResult> results = null, IEnumerable<double> powerMeasurements = null, double? offset_dB = null) :
            base(id, assets, time, location, comment, tags)
        {
            StateId = stateId;

            // A null device or result sequence leaves the matching list empty instead of failing.
            if (devices != null)
                DeviceIds.AddRange(devices);

            Calibrated = calibrated;
            TraceMath = traceMath;

            if (results != null)
                Results.AddRange(results);
            if (powerMeasurements != null)
                PowerMeasurementResults.AddRange(powerMeasurements);

            Offset_dB = offset_dB;
        }

        public Test(XElement element) : base(element)
        {
            DeviceIds = new List<Guid>();
            Results = new List<TestResult>();
            PowerMeasurementResults = new List<double>();

            // StateID must be present and convertible to a Guid.
            StateId = element.Attribute("StateID").Convert<Guid>();

            DeviceIds.Clear();
            // The Devices child is required, because Elements() is called on it directly. Every
            // child contributes its ID attribute, whatever the child's name, which matches the
            // DeviceDetails children that Serialize writes.
            DeviceIds.AddRange(element.Element("Devices").Elements().Select(el => el.Attribute("ID").Convert<Guid>()));

            // These three values are optional children, written by Serialize through TryAdd;
            // Offset_dB is only written when non-zero.
            element.TryConvertValue("Calibrated", out Calibrated);
            element.TryConvertValue("TraceMath", out TraceMath);
            element.TryConvertValue("Offset_dB", out Offset_dB);

            Results.Clear();

            // Elements on the sequence yields nothing when no Results element exists, so a missing
            // Results block gives an empty list, not an error.
            Results.AddRange(element.Elements("Results").Elements().Select(el => new TestResult(el)));
            PowerMeasurementResults.Clear();
            // Power readings are stored as repeated sibling elements, one per value, in the same
            // order Serialize emits them.
            foreach (var parameterValue in element.Elements("PowerMeasurementResults"))
                PowerMeasurementResults.Add(parameterValue.Convert<double>());
        }

        /// <summary>
        /// Upgrades an older test point: the base fields are copied from it, and it becomes the
        /// single result.
        /// </summary>
        public Test(State state, List<DeviceDetails> devices, Version1.TestPoint testPoint) : base(testPoint)
        {
            StateId = state.Id;
            // Only the ids of the supplied device details are kept; the full details are looked up
            // again later when labels are built.
            DeviceIds.AddRange(devices.Select(d => d.Id));

            Calibrated = null;

            Results.Add(new TestResult(testPoint));
        }

        /// <summary>
        /// Builds a test from a saved plot: the image and CSV file names become assets, and
        /// plotImage.Mode decides how many results are derived from plotData.
        /// </summary>
        public Test(State state, List<DeviceDetails> devices, PlotImage plotImage, PlotData plotData) : base(plotImage)
        {
            StateId = state.Id;
            DeviceIds.AddRange(devices.Select(d => d.Id));

            Calibrated = null;

            Assets["Plot"] = plotImage.Filename;
            Assets["Data"] = plotImage.CSVFilename;

            // Time, PIM and Rx plots produce one dBm result holding the highest trace peak. DTP
            // produces two results. Any other mode throws NotSupportedException.
            switch (plotImage.Mode)
            {
                case "Time":
                case "PIM":
                case "Rx":
                    var result = new TestResult(Unit.dBm);
                    if (plotData != null)
                    {
                        foreach (Trace trace in plotData.Traces)
                        {
                            // A trace is skipped only when a peak is already held and the trace's
                            // peak is missing or not strictly higher. Ties keep the earlier trace.
                            // For peaks of -120, -110 and -110 dBm, the first is taken if no peak
                            // is held yet, the second replaces it, and the third is ignored.
                            if (result.Maximum.HasValue && (!trace.Maximum.HasValue || !(trace.Maximum.Value.Y > result.Maximum.Value.Y)))
                                continue;

                            // PIM or time domain
                            result.Maximum = trace.Maximum;
                        }
                    }

                    // Only the first limit of the state decides Pass, and only when it has a
                    // reference. The peak must be strictly below it: -115 against -110 passes, and
                    // -110 against -110 fails.
                    if (result.Maximum.HasValue && state.Limits.Count > 0)
                    {
                        var limit = state.Limits.First();
                        if (limit.Reference.HasValue)
                            result.Pass = result.Maximum.Value.Y < limit.Reference.Value;
                    }

                    Results.Add(result);
                    break;
                case "DTP":
                    // The two DTP results are added distance first, then magnitude. Limits are
                    // matched to them by that order.
                    var resultDistance = new TestResult(Unit.dBm);
                    var resultMagnitude = new TestResult(Unit.dB);
                    if (plotData != null)
                    {
                        // Find takes the first trace of each measurement type. When no trace of a
                        // type exists, that result keeps no peak and shows nothing in the Peak
                        // label.
                        Trace traceDistance = plotData.Traces.Find(t => t.Data.Type == Gardezo.Platform.MeasurementType.Complex);
                        if (traceDistance != null)
                            resultDistance.Maximum = traceDistance.Maximum;

                        Trace traceMagnitude = plotData.Traces.Find(t => t.Data.Type == Gardezo.Platform.MeasurementType.LossGain);
                        if (traceMagnitude != null)
                            resultMagnitude.Maximum = traceMagnitude.Maximum;
                    }

                    Results.Add(resultDistance);
                    Results.Add(resultMagnitude);
                    break;
                default:
                    throw new NotSupportedException("Unsupported test type " + plotImage.Mode);
            }
        }

        /// <summary>
        /// Replaces all results; passing null simply clears them.
        /// </summary>
        public void SetResults(IEnumerable<TestResult> results)
        {
            Results.Clear();

            if (results != null)
                Results.AddRange(results);
        }

        /// <summary>
        /// Extends the base XML with this type's data, in a form the XElement constructor above
        /// reads back.
        /// </summary>
        public override XElement Serialize()
        {
            XElement element = base.Serialize();

            // StateID is inserted at position 1 through Insert, not appended at the end like the
            // other additions.
            element.Insert(1, new XAttribute("StateID", StateId));
            element.Add(new XElement("Devices",
                DeviceIds.Select(id => new XElement("DeviceDetails", new XAttribute("ID", id)))));

            element.TryAdd("Calibrated", Calibrated);

            element.TryAdd("TraceMath", TraceMath);

            // All results go inside one Results wrapper, while power readings below are written as
            // repeated siblings without a wrapper.
            element.Add(new XElement("Results", Results.Select(result => result.Serialize())));

            foreach (var measurement in PowerMeasurementResults)
                element.Add(new XElement("PowerMeasurementResults", measurement));

            if (Offset_dB.HasValue && Offset_dB.Value != 0)
                element.TryAdd("Offset_dB", Offset_dB);

            return element;
        }

        /// <summary>
        /// Starts from the base labels and adds or overwrites entries from the state, the resolved
        /// devices and this test's results. Each entry appears only when its source value is
        /// present.
        /// </summary>
        public override Dictionary<Label, string> GenerateLabels(State state, List<Tuple<Device, DeviceDetails>> devices, FormatOptions format)
        {
            var labels = base.GenerateLabels(state, devices, format);

            // One line per device, formatted as "Model (SerialNumber)".
            if (devices != null)
                labels[Label.Devices] = string.Join("\n", devices.Select(d => $"{d.Item1.Model} ({d.Item1.SerialNumber})"));

            // The tone-frequency and setpoint labels are produced only when at least one power
            // setpoint exists.
            if (state.P1SP_dBm.HasValue || state.P2SP_dBm.HasValue)
            {
                if (state.F1_kHz.Count > 0 || state.F2_kHz.Count > 0)
                {
                    // The s => "" translator suppresses the unit on each value, so the unit is
                    // appended once at the end. Two tones would read like "1800 / 1900 MHz", with
                    // ranges rendered through the "-" separator.
                    var f1 = string.Join(", ", state.F1_kHz.Select(r => format.FrequencyUnit.ConvertAndFormat(r, Unit.kHz, GetDecimalPlaces(format.FrequencyUnit, format), s => "", format.Culture, "-", "")));
                    var f2 = string.Join(", ", state.F2_kHz.Select(r => format.FrequencyUnit.ConvertAndFormat(r, Unit.kHz, GetDecimalPlaces(format.FrequencyUnit, format), s => "", format.Culture, "-", "")));
                    labels[Label.ToneFrequencies] = string.Format("{0} / {1} {2}", f1, f2, format.T(format.FrequencyUnit.ToString()));
                }

                // The power unit defaults to dBm. dBc is replaced by dBm because these setpoint
                // conversions are not given the reference powers that the dBc calls elsewhere in
                // this file receive.
                var unit = format.PowerUnit ?? Unit.dBm;
                if (unit == Unit.dBc)
                    unit = Unit.dBm;

                // A missing setpoint shows format.NullValueLabel, so the label keeps its "a / b"
                // shape.
                string setpoint1 = state.P1SP_dBm.HasValue ? unit.ConvertAndFormat(state.P1SP_dBm.Value, Unit.dBm, GetDecimalPlaces(unit, format), s => "", format.Culture, "") : format.NullValueLabel;
                string setpoint2 = state.P2SP_dBm.HasValue ? unit.ConvertAndFormat(state.P2SP_dBm.Value, Unit.dBm, GetDecimalPlaces(unit, format), s => "", format.Culture, "") : format.NullValueLabel;
                labels[Label.PowerSetpoints] = string.Format("{0} / {1} {2}", setpoint1, setpoint2, format.T(unit.ToString()));
            }

            if (state.Band != null)
                labels[Label.Band] = state.Band;

            // The receive frequency is skipped when the first Rx range is empty, even if later
            // ranges are not.
            if (state.Rx_kHz.Count > 0 && !state.Rx_kHz.First().IsEmpty)
            {
                var f = string.Join(", ", state.Rx_kHz.Select(r => format.FrequencyUnit.ConvertAndFormat(r, Unit.kHz, GetDecimalPlaces(format.FrequencyUnit, format), s => "", format.Culture, "-", "")));
                labels[Label.ReceiveFrequency] = string.Format("{0} {1}", f, format.T(format.FrequencyUnit.ToString()));
            }

            // The product label depends on ToneFrequencies having been set above, which needs both
            // a setpoint and at least one tone frequency.
            if (state.Product != null && labels.ContainsKey(Label.ToneFrequencies))
                labels[Label.Product] = "" + state.Product;

            if (state.Points.HasValue)
                labels[Label.NumberOfPoints] = "" + state.Points;

            if (state.Step_kHz.HasValue)
            {
                // Step is stored in kHz and formatted through Frequency.FormatPretty rather than
                // the chosen frequency unit's ConvertAndFormat.
                labels[Label.Step] = Frequency.FormatPretty(state.Step_kHz.Value, Unit.kHz, GetDecimalPlaces(format.FrequencyUnit, format), format.T, format.Culture);
            }

            if (state.Distance_m.HasValue)
            {
                labels[Label.Distance] = format.DistanceUnit.ConvertAndFormat(state.Distance_m.Value, Unit.m, GetDecimalPlaces(format.DistanceUnit, format), format.T, format.Culture);
            }

            // Passing a null unit makes the velocity factor use the general DecimalPlaces setting.
            if (state.VF != null)
                labels[Label.VelocityFactor] = "" + state.VF.Value.ToString("N" + GetDecimalPlaces(null, format));

            if (state.Window != null)
                labels[Label.Window] = state.Window;

            // The "0.##" style pattern drops trailing zeros. With two decimal places, 0.5 prints
            // as "0.5 dB/m".
            if (state.CableLoss_dB_per_m.HasValue)
                labels[Label.CableLoss] = string.Format("{0} {1}/{2}",
                    state.CableLoss_dB_per_m.Value.ToString("0." + new string('#', GetDecimalPlaces(Unit.dB, format))),
                    format.T(Unit.dB.ToString()),
                    format.T(Unit.m.ToString()));

            if (state.PowerMeasurements.Count > 0)
            {
                var powerMeasurementStrings = new List<string>();
                // The loop runs over the state's power measurements and indexes
                // PowerMeasurementResults at the same position. There must be at least as many
                // readings as measurements, or the indexer throws ArgumentOutOfRangeException.
                for (var i = 0; i < state.PowerMeasurements.Count; i++)
                {
                    var powerMeasurementResultStringBuilder = new StringBuilder();

                    var powerMeasurementResult = this.PowerMeasurementResults[i];
                    var powerMeasurement = state.PowerMeasurements[i];
                    var freqUnit = format.FrequencyUnit;
                    var inFreqUnit = Bundle.BaseFreqUnit;

                    powerMeasurementResultStringBuilder.Append(i + 1);
                    powerMeasurementResultStringBuilder.Append(": ");
                    // Readings always use two fixed decimals, independent of the format's power
                    // decimal places. An entry reads like "1:  -12.34 dBm", with a doubled space
                    // from the format string.
                    powerMeasurementResultStringBuilder.AppendFormat(@" {0:0.00} {1}", powerMeasurementResult, Unit.dBm);
                    // The frequency range is appended only when the measurement has a non-empty
                    // range. It is converted from the bundle's base frequency unit.
                    if (!Range.IsNullOrEmpty(powerMeasurement.Range))
                    {
                        powerMeasurementResultStringBuilder.Append(", ");
                        powerMeasurementResultStringBuilder.Append(freqUnit.ConvertAndFormat(powerMeasurement.Range, inFreqUnit, GetDecimalPlaces(freqUnit, format), format.T, format.Culture));
                    }

                    powerMeasurementStrings.Add(powerMeasurementResultStringBuilder.ToString());
                }

                labels[Label.ChannelPower] = string.Join("\n", powerMeasurementStrings);
            }

            if (Offset_dB.HasValue && Offset_dB.Value != 0)
            {
                labels[Label.Offset] = $"{Offset_dB.Value} {Unit.dB}";
            }

            if (state.Limits.Count > 0)
            {
                // Limits are paired with Results by index inside GenerateLimitsLabel.
                labels[Label.Limits] = GenerateLimitsLabel(state, state.Limits, Results, format);
            }

            if (Results.Count > 0)
            {
                var strings = new List<string>();
                foreach (var result in Results)
                {
                    // Results without a peak are skipped, and Peak is set only when at least one
                    // result has a peak.
                    if (result.Maximum.HasValue)
                    {
                        Unit unit;
                        switch (result.MeasurementType)
                        {
                            case MeasurementType.Power:
                                // A power result that carries tone powers is treated as PIM and
                                // uses PIMUnit. Otherwise PowerUnit is used unless it is dBc,
                                // because a dBc display needs the tone powers.
                                if (result.P1_dBm.HasValue || result.P2_dBm.HasValue)
                                    unit = format.PIMUnit ?? result.Unit;
                                else if (format.PowerUnit != Unit.dBc)
                                    unit = format.PowerUnit ?? result.Unit;
                                else
                                    unit = result.Unit;
                                break;
                            case MeasurementType.LossGain:
                                unit = format.LossGainUnit ?? result.Unit;
                                break;
                            case MeasurementType.Phase:
                            case MeasurementType.Complex:
                                unit = result.Unit;
                                break;
                            default:
                                throw new NotSupportedException("Unsupported measurement type " + result.MeasurementType);
                        }

                        // dBc on either side needs the reference tone powers P1/P2 to convert to
                        // or from dBc, so that overload is used.
                        if (unit == Unit.dBc || result.Unit == Unit.dBc)
                            strings.Add(unit.ConvertAndFormat(result.Maximum.Value.Y, result.Unit,
                                result.P1_dBm, result.P2_dBm, GetDecimalPlaces(unit, format), format.T, format.Culture));
                        else
                            strings.Add(unit.ConvertAndFormat(result.Maximum.Value.Y, result.Unit, GetDecimalPlaces(unit, format), format.T, format.Culture));
                    }
                }

                if (strings.Count > 0)
                    labels[Label.Peak] = string.Join(", ", strings);
            }

            // Move Comment to the end of the dictionary
            if (labels.ContainsKey(Label.Comment))
            {
                // The value is read first so it can be re-added under the same key after removal.
                // Plain reassignment would update the existing entry in place.
                var comment = labels[Label.Comment];
                labels.Remove(Label.Comment);
                labels.Add(Label.Comment, comment);
            }

            return labels;
        }

        /// <summary>
        /// Produces one line per limit, joined with newlines. Each line holds an optional name, the
        /// limit value, an optional range and a Pass/Fail suffix taken from the result with the
        /// same index.
        /// </summary>
        public static string GenerateLimitsLabel(State state, List<Limit> limits, List<TestResult> results, FormatOptions format)
        {
            var strings = new List<string>();
            for (var i = 0; i < limits.Count; i++)
            {
                // Limits and Results are paired by index. Limit i is reported with the Pass flag
                // of result i, and a limit with no matching result shows no Pass/Fail text.
                var result = i < results.Count ? results[i] : null;
                var limit = limits[i];
                var limitText = new StringBuilder();

                Unit unit;
                switch (limit.MeasurementType)
                {
                    case MeasurementType.Power:
                        // This mirrors the peak unit choice in GenerateLabels, but PIM is
                        // recognised from the state's setpoints instead of the result's tone
                        // powers.
                        if (state.P1SP_dBm.HasValue || state.P2SP_dBm.HasValue)
                            unit = format.PIMUnit ?? limit.Unit;
                        else if (format.PowerUnit != Unit.dBc)
                            unit = format.PowerUnit ?? limit.Unit;
                        else
                            unit = limit.Unit;
                        break;
                    case MeasurementType.LossGain:
                        unit = format.LossGainUnit ?? limit.Unit;
                        break;
                    case MeasurementType.Phase:
                    case MeasurementType.Complex:
                        unit = limit.Unit;
                        break;
                    default:
                        throw new NotSupportedException("Unsupported measurement type " + limit.MeasurementType);
                }

                Unit rangeUnit;
                Unit inRangeUnit;
                // The range unit follows the test type: time in ms for PIM tests, the chosen
                // frequency unit for swept and frequency tests, and the chosen distance unit for
                // distance tests. An unlisted test type throws even when no limit has a range.
                switch (state.TestType)
                {
                    case TestType.PIM:
                    case TestType.PIMFinder:
                        rangeUnit = Unit.ms;
                        inRangeUnit = Bundle.BaseTimeUnit;
                        break;
                    case TestType.SweptPIM:
                    case TestType.Rx:
                    case TestType.RL:
                    case TestType.Tx:
                    case TestType.CableLoss:
                        rangeUnit = format.FrequencyUnit;
                        inRangeUnit = Bundle.BaseFreqUnit;
                        break;
                    case TestType.RTF:
                    case TestType.DTF:
                    case TestType.DTP:
                        rangeUnit = format.DistanceUnit;
                        inRangeUnit = Bundle.BaseDistUnit;
                        break;
                    default:
                        throw new NotSupportedException("Unsupported test type " + state.TestType);
                }

                if (limit.Name != null)
                {
                    limitText.Append(limit.Name);
                    limitText.Append(": ");
                }

                switch (limit.Type)
                {
                    case LimitType.Minimum:
                    case LimitType.Maximum:
                        string value;
                        // A Maximum limit of -110 dBm renders as "Max -110 dBm", with the word
                        // passed through format.T.
                        string typeLabel = limit.Type == LimitType.Minimum ? "Min" : "Max";

                        // Minimum and Maximum limits need a Reference value. Decimal places come
                        // from the limit's own unit, not the display unit.
                        if (limit.Unit == Unit.dBc || unit == Unit.dBc)
                            value = unit.ConvertAndFormat(limit.Reference.Value, limit.Unit,
                                state.P1SP_dBm, state.P2SP_dBm, GetDecimalPlaces(limit.Unit, format), format.T, format.Culture);
                        else
                            value = unit.ConvertAndFormat(limit.Reference.Value, limit.Unit,
                                GetDecimalPlaces(limit.Unit, format), format.T, format.Culture);

                        limitText.AppendFormat("{0} {1}", format.T(typeLabel), value);
                        break;
                    case LimitType.Ripple:
                        // A ripple limit is shown in its own unit, with no conversion to the
                        // display unit, followed by the translated word "Ripple".
                        limitText.AppendFormat("{0} {1}",
                            limit.Unit.ConvertAndFormat(limit.Ripple.Value, limit.Unit, GetDecimalPlaces(limit.Unit, format), format.T, format.Culture),
                            format.T("Ripple"));
                        break;
                    case LimitType.Tolerance:
                        // A tolerance renders as "reference ± tolerance unit", with the unit
                        // written only once. Both Reference and Tolerance must be set.
                        limitText.AppendFormat("{0} ± {1} {2}",
                            limit.Unit.ConvertAndFormat(limit.Reference.Value, limit.Unit, GetDecimalPlaces(limit.Unit, format), s => "", format.Culture, ""),
                            limit.Unit.ConvertAndFormat(limit.Tolerance.Value, limit.Unit, GetDecimalPlaces(limit.Unit, format), s => "", format.Culture, ""),
                            format.T(limit.Unit.ToString()));
                        break;
                    default:
                        throw new NotImplementedException("Unsupported limit type " + limit.Type);
                }

                if (!Range.IsNullOrEmpty(limit.Range))
                {
                    limitText.Append(", ");
                    limitText.Append(rangeUnit.ConvertAndFormat(limit.Range, inRangeUnit, GetDecimalPlaces(rangeUnit, format), format.T, format.Culture));
                }

                // No suffix appears when there is no result at this index or its Pass flag is
                // unset.
                if (result != null && result.Pass.HasValue)
                    limitText.AppendFormat(" ({0})", result.Pass.Value ? format.T("Pass") : format.T("Fail"));

                strings.Add(limitText.ToString());
            }

            return string.Join("\n", strings);
        }

        /// <summary>
        /// Chooses decimal places for a unit: a per-category override if set, otherwise the general
        /// DecimalPlaces. With PowerDecimalPlaces null and DecimalPlaces 2, dBm gets 2 places. A
        /// null unit goes straight to the general setting.
        /// </summary>
        private static int GetDecimalPlaces(Unit? unit, FormatOptions format)
        {
            if (!unit.HasValue)
                return format.DecimalPlaces;

            var category = unit.GetCategory();
            switch (category)
            {
                case UnitCategory.Power:
                    return format.PowerDecimalPlaces ?? format.DecimalPlaces;
                case UnitCategory.Loss:
                    return format.LossDecimalPlaces ?? format.DecimalPlaces;
                case UnitCategory.Distance:
                    return format.DistanceDecimalPlaces ?? format.DecimalPlaces;
                case UnitCategory.Frequency:
                    return format.FrequencyDecimalPlaces ?? format.DecimalPlaces;
                case UnitCategory.Time:
                    return format.TimeDecimalPlaces ?? format.DecimalPlaces;
                case UnitCategory.Phase:
                    return format.PhaseDecimalPlaces ?? format.DecimalPlaces;
                // Unitless, voltage and current values share the complex-value precision setting.
                case UnitCategory.Unitless:
                case UnitCategory.Voltage:
                case UnitCategory.Current:
                    return format.ComplexDecimalPlaces ?? format.DecimalPlaces;
                default:
                    return format.DecimalPlaces;
            }
        }
    }
}
