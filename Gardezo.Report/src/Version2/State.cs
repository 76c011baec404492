/*
 * Holds the settings of one test point: transmit and receive frequency ranges, power setpoints,
 * ports, band, intermod product, sweep and RTF parameters, cable loss, limits and power
 * measurements. An instance is built from explicit values, from a "State" XML element, or from a
 * legacy Version1 state paired with a test point or a plot image. Serialize writes the fields
 * under the same names the XML constructor reads back, with range lists packed into one text value
 * by SerializeRanges and unpacked by DeserializeRanges. Matches decides whether two instances
 * describe the same test, and UniqueLimitTypes summarises the limits.
 */
using Gardezo.Platform;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Pim;
using Gardezo.Platform.Units;
using Gardezo.Platform.Xml;
using Gardezo.Report.Version1;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Range = Gardezo.Platform.Range;

namespace Gardezo.Report.Version2
{
    public class State
    {

        /// <summary>
        /// Unique identifyier used to identify tests aka. testpoints
        /// </summary>
        public Guid Id;
        public TestType TestType;
        /// <summary>
        /// Each entry is a frequency range in kHz; a single fixed frequency is stored as a range
        /// whose start equals its end, as the legacy constructor does.
        /// </summary>
        public List<Range> F1_kHz = new List<Range>();
        public List<Range> F2_kHz = new List<Range>();

        /// <summary>
        /// Stays null when the tone is not used; the legacy constructor copies a setpoint only when
        /// that transmitter is enabled.
        /// </summary>
        public double? P1SP_dBm; // Power 1 Setpoint
        public double? P2SP_dBm; // Power 2 Setpoint

        public string TxPort;

        public string Band;
        public Product Product;

        /// <summary>
        /// In the legacy swept and Rx conversions these ranges come from the plot traces, so a
        /// swept test can hold several receive ranges.
        /// </summary>
        public List<Range> Rx_kHz = new List<Range>();
        public string RxPort;

        public int? Points; // Swept PIM
        public double? Step_kHz; // Swept PIM

        public double? Distance_m; // RTF
        public double? VF; // RTF
        public string Window; // RTF

        /// <summary>
        /// Cable loss in dB/m used for cable loss compensation in RTF and other tests.
        /// </summary>
        public double? CableLoss_dB_per_m;

        /// <summary>
        /// Order is significant: Matches compares limits and power measurements index by index, so
        /// the same limits in a different order do not match.
        /// </summary>
        public List<Limit> Limits = new List<Limit>();
        public List<PowerMeasurement> PowerMeasurements = new List<PowerMeasurement>();

        #region Constructors
        /// <summary>
        /// Every optional argument may be omitted; a null sequence leaves its list empty, and a
        /// given sequence has its elements copied into the state's own list, so later changes to
        /// the caller's collection are not seen here.
        /// </summary>
        public State(
            TestType type,
            IEnumerable<Range> f1Range_kHz = null,
            IEnumerable<Range> f2Range_kHz = null,
            double? p1SP_dBm = null,
            double? p2SP_dBm = null,
            string txPort = null,
            string band = null,
            Product product = null,
            IEnumerable<Range> rxRange_kHz = null,
            string rxPort = null,
            int? points = null,
            double? step_kHz = null,
            double? distance_m = null,
            double? vf = null,
            string window = null,
            double? cableLoss_dB_per_m = null,
            IEnumerable<Limit> limits = null,
            IEnumerable<PowerMeasurement> powerMeasurements = null)
        {
            // A fresh Id is drawn on every construction, so two states built from identical
            // arguments still differ by Id and Matches has to compare their fields.
            this.Id = Guid.NewGuid();
            this.TestType = type;

            if (f1Range_kHz != null)
                this.F1_kHz.AddRange(f1Range_kHz);

            if (f2Range_kHz != null)
                this.F2_kHz.AddRange(f2Range_kHz);

            this.P1SP_dBm = p1SP_dBm;
            this.P2SP_dBm = p2SP_dBm;

            this.TxPort = txPort;

            this.Band = band;
            this.Product = product;

            if (rxRange_kHz != null)
                this.Rx_kHz.AddRange(rxRange_kHz);

            this.RxPort = rxPort;

            this.Points = points;
            this.Step_kHz = step_kHz;

            this.Distance_m = distance_m;
            this.VF = vf;
            this.Window = window;

            this.CableLoss_dB_per_m = cableLoss_dB_per_m;

            if (limits != null)
                this.Limits.AddRange(limits);

            if (powerMeasurements != null)
                this.PowerMeasurements.AddRange(powerMeasurements);
        }
        /// <summary>
        /// Reads the layout that Serialize writes and throws ArgumentException when the element's
        /// local name is not "State". Optional values that are absent are left to TryConvertValue,
        /// and the Limits and PowerMeasurements children are read only when those elements exist.
        /// </summary>
        public State(XElement element)
        {
            if (element.Name.LocalName != "State")
                throw new ArgumentException();

            this.Id = element.Attribute("ID").Convert<Guid>();
            this.TestType = element.Attribute("TestType").Convert<TestType>();
            // Replaces the initializer's list with a new one; a missing or blank attribute gives
            // an empty list rather than null.
            this.F1_kHz = this.DeserializeRanges(element.Attribute("F1_kHz"));
            this.F2_kHz = this.DeserializeRanges(element.Attribute("F2_kHz"));
            element.TryConvertValue<double?>("P1SP_dBm", out this.P1SP_dBm);
            element.TryConvertValue<double?>("P2SP_dBm", out this.P2SP_dBm);
            element.TryConvertValue<string>("TxPort", out this.TxPort);
            element.TryConvertValue<string>("Band", out this.Band);
            element.TryConvertValue<Product>("Product", out this.Product);
            this.Rx_kHz = this.DeserializeRanges(element.Attribute("Rx_kHz"));
            element.TryConvertValue<string>("RxPort", out this.RxPort);
            element.TryConvertValue<int?>("Points", out this.Points);
            element.TryConvertValue<double?>("Step_kHz", out this.Step_kHz);
            element.TryConvertValue<double?>("Distance_m", out this.Distance_m);
            element.TryConvertValue<double?>("VF", out this.VF);
            element.TryConvertValue<string>("Window", out this.Window);
            element.TryConvertValue<double?>("CableLoss_dB_per_m", out this.CableLoss_dB_per_m);
            // Every child element of Limits is parsed as a Limit whatever its name, in document
            // order, and that order later matters to Matches.
            if (element.Element("Limits") != null)
                this.Limits.AddRange(element.Element("Limits").Elements().Select(el => new Limit(el)));
            if (element.Element("PowerMeasurements") != null)
                this.PowerMeasurements.AddRange(element.Element("PowerMeasurements").Elements().Select(el => new PowerMeasurement(el)));
        }

        /// <summary>
        /// Handles legacy TestPoint structure
        /// </summary>
        /// <param name="state"></param>
        /// <param name="testPoint"></param>
        public State(Version1.State state, Version1.TestPoint testPoint) : this(state, testPoint, testPoint.Mode, null) { }


        /// <summary>
        /// Handles legacy PlotImage structure
        /// </summary>
        /// <param name="state"></param>
        /// <param name="plotImage"></param>
        public State(Version1.State state, PlotImage plotImage, PlotData plotData) : this(state, plotImage, plotImage.Mode, plotData) { }
        /// <summary>
        /// Maps a legacy mode string onto a test type: "Time" gives single-frequency PIM, "PIM"
        /// gives swept PIM, "Rx" gives Rx and "DTP" gives RTF; any other mode throws
        /// NotSupportedException. The limit reference is read from item.State, not from the state
        /// argument.
        /// </summary>
        private State(Version1.State state, AbstractReportItem item, string mode, PlotData plotData)
        {
            this.Id = Guid.NewGuid();

            switch (mode)
            {
                case "Time":
                    this.TestType = TestType.PIM;
                    this.Band = state.Band;

                    // Fixed tones become zero-span ranges; a Tx1 of 935000 kHz becomes
                    // Range(935000, 935000) and is later serialized as just "935000".
                    this.F1_kHz.Add(new Range(state.Tx1Frequency_kHz, state.Tx1Frequency_kHz));
                    this.F2_kHz.Add(new Range(state.Tx2Frequency_kHz, state.Tx2Frequency_kHz));
                    if (state.Tx1Enabled)
                        this.P1SP_dBm = state.PowerSetpoint1_dBm;
                    if (state.Tx2Enabled)
                        this.P2SP_dBm = state.PowerSetpoint2_dBm;
                    this.Rx_kHz.Add(new Range(state.IMFrequency_kHz, state.IMFrequency_kHz));

                    // The product side follows where the IM frequency lies relative to Tx1: an IM
                    // of 890000 kHz against a Tx1 of 935000 kHz gives Low, and an equal or higher
                    // IM gives High.
                    this.Product = Product.ByOrderAndSide(state.Product,
                        state.IMFrequency_kHz < state.Tx1Frequency_kHz ? ProductSide.Low : ProductSide.High);

                    this.Limits.Add(new Limit(LimitType.Maximum, Unit.dBm) { Reference = item.State.PIMThreshold_dBm });
                    break;
                case "PIM":
                    this.TestType = TestType.SweptPIM;
                    this.Band = state.Band;

                    this.F1_kHz.Add(state.Tx1FrequencyRange_kHz);
                    this.F2_kHz.Add(state.Tx2FrequencyRange_kHz);
                    if (state.Tx1Enabled)
                        this.P1SP_dBm = state.PowerSetpoint1_dBm;
                    if (state.Tx2Enabled)
                        this.P2SP_dBm = state.PowerSetpoint2_dBm;
                    if (plotData != null)
                    {
                        // Takes each trace's data range and skips those that Range.IsNullOrEmpty
                        // rejects, so traces without data add no receive range.
                        this.Rx_kHz.AddRange(plotData.Traces.Select(t => new { t, r = t.Data.Range }).Where(d => !Range.IsNullOrEmpty(d.r)).Select(d => d.r));
                    }
                    // The product is set only when both a transmit and a receive range exist, so a
                    // swept state converted without plot data keeps a null Product. The side is
                    // judged from the first receive range's start against the first F1 range's
                    // start.
                    if (this.F1_kHz.Count > 0 && this.Rx_kHz.Count > 0)
                    {
                        ProductSide side = this.Rx_kHz.First().Start < this.F1_kHz.First().Start ? ProductSide.Low : ProductSide.High;
                        this.Product = Product.ByOrderAndSide(state.Product, side);
                    }

                    this.Limits.Add(new Limit(LimitType.Maximum, Unit.dBm) { Reference = item.State.PIMThreshold_dBm });
                    break;
                // Unlike the other modes, Rx sets neither Band nor Product; the band name goes
                // onto the limit's Name instead.
                case "Rx":
                    this.TestType = TestType.Rx;

                    this.F1_kHz.Add(new Range(state.Tx1Frequency_kHz, state.Tx1Frequency_kHz));
                    this.F2_kHz.Add(new Range(state.Tx2Frequency_kHz, state.Tx2Frequency_kHz));
                    if (state.Tx1Enabled)
                        this.P1SP_dBm = state.PowerSetpoint1_dBm;
                    if (state.Tx2Enabled)
                        this.P2SP_dBm = state.PowerSetpoint2_dBm;
                    if (plotData != null)
                    {
                        this.Rx_kHz.AddRange(plotData.Traces.Select(t => new { t, r = t.Data.Range }).Where(d => !Range.IsNullOrEmpty(d.r)).Select(d => d.r));
                    }

                    this.Limits.Add(new Limit(LimitType.Maximum, Unit.dBm) { Reference = item.State.PIMThreshold_dBm, Name = state.Band });
                    break;
                // RTF conversion copies only frequencies, setpoints, band and distance; it adds no
                // limit and no receive range, so such a state has an empty Limits list.
                case "DTP":
                    this.TestType = TestType.RTF;
                    this.Band = state.Band;

                    this.F1_kHz.Add(state.Tx1FrequencyRange_kHz);
                    this.F2_kHz.Add(state.Tx2FrequencyRange_kHz);
                    if (state.Tx1Enabled)
                        this.P1SP_dBm = state.PowerSetpoint1_dBm;
                    if (state.Tx2Enabled)
                        this.P2SP_dBm = state.PowerSetpoint2_dBm;

                    this.Distance_m = state.RTFRange_m;

                    break;
                default:
                    throw new NotSupportedException("Unsupported test point mode " + mode);
            }
        }
        #endregion

        #region Serialization
        /// <summary>
        /// ID and TestType are always written; every other value goes through TryAdd, and the
        /// Limits and PowerMeasurements elements appear only when their lists are non-empty,
        /// matching the XML constructor's null checks.
        /// </summary>
        public XElement Serialize()
        {
            var element = new XElement("State",
                new XAttribute("ID", this.Id),
                new XAttribute("TestType", this.TestType));

            element.TryAdd("F1_kHz", this.SerializeRanges(this.F1_kHz));
            element.TryAdd("F2_kHz", this.SerializeRanges(this.F2_kHz));

            element.TryAdd("P1SP_dBm", this.P1SP_dBm);
            element.TryAdd("P2SP_dBm", this.P2SP_dBm);

            element.TryAdd("TxPort", this.TxPort);

            element.TryAdd("Band", this.Band);
            element.TryAdd("Product", this.Product);

            element.TryAdd("Rx_kHz", this.SerializeRanges(this.Rx_kHz));
            element.TryAdd("RxPort", this.RxPort);

            element.TryAdd("Points", this.Points);
            element.TryAdd("Step_kHz", this.Step_kHz);

            element.TryAdd("Distance_m", this.Distance_m);
            element.TryAdd("VF", this.VF);
            element.TryAdd("Window", this.Window);

            element.TryAdd("CableLoss_dB_per_m", this.CableLoss_dB_per_m);

            if (this.Limits.Count > 0)
                element.Add(new XElement("Limits", this.Limits.Select(limit => limit.Serialize())));
            if (this.PowerMeasurements.Count > 0)
                element.Add(new XElement("PowerMeasurements", this.PowerMeasurements.Select(powerMeasurement => powerMeasurement.Serialize())));

            return element;
        }

        /// <summary>
        /// Joins the ranges with commas, writing a zero-span range as its start and any other range
        /// as "start:end". For example, [935000–935000, 925000–960000] becomes
        /// "935000,925000:960000". Invariant culture keeps the decimal separator a point, so it
        /// cannot clash with the comma list separator. An empty list returns null.
        /// </summary>
        private string SerializeRanges(List<Range> ranges)
        {
            if (ranges.Count == 0)
                return null;

            List<string> values = new List<string>();
            foreach (var range in ranges)
            {
                if (range.Span == 0.0)
                    values.Add(range.Start.ToString(CultureInfo.InvariantCulture));
                else
                    values.Add(string.Format(CultureInfo.InvariantCulture, "{0}:{1}", range.Start, range.End));
            }
            return string.Join(",", values);
        }

        /// <summary>
        /// Reverses SerializeRanges: "935000,925000:960000" yields Range(935000, 935000) and
        /// Range(925000, 960000). A null, empty or whitespace value gives an empty list, and empty
        /// pieces such as the middle of "1,,2" are skipped. A piece without a colon becomes a
        /// zero-span range, and parts after a second colon are ignored. A non-numeric piece makes
        /// double.Parse throw FormatException.
        /// </summary>
        private List<Range> DeserializeRanges(XAttribute attribute)
        {
            List<Range> ranges = new List<Range>();
            if (attribute != null && !string.IsNullOrWhiteSpace(attribute.Value))
            {
                var values = attribute.Value.Split(',');
                foreach (var value in values)
                {
                    if (value.Length == 0)
                        continue;
                    var sides = value.Split(':');
                    if (sides.Length == 1)
                        ranges.Add(new Range(double.Parse(sides[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(sides[0], CultureInfo.InvariantCulture)));
                    else
                        ranges.Add(new Range(double.Parse(sides[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(sides[1], CultureInfo.InvariantCulture)));
                }
            }
            return ranges;
        }
        #endregion

        /// <summary>
        /// Compare state parameters. Only parameters which impact result are compared.
        /// </summary>
        /// <param name="state">State object to compare</param>
        /// <param name="convertLimits">Converts instrument limits to internal limits if instrument limits are defined</param>
        /// <param name="decimalPlaces">Rounds limits to defined amount of decimal places if defined</param>
        /// <returns>true for matching state</returns>
        public bool Matches(State state, bool convertLimits = false, int? decimalPlaces = default)
        {
            if (state == null)
                return false;

            if (ReferenceEquals(this, state) || this.Id == state.Id)
                return true;

            if (this.TestType == state.TestType &&
                this.F1_kHz.Count == state.F1_kHz.Count &&
                this.F2_kHz.Count == state.F2_kHz.Count &&
                this.F1_kHz.Except(state.F1_kHz).Count() == 0 &&
                this.F2_kHz.Except(state.F2_kHz).Count() == 0 &&
                this.P1SP_dBm == state.P1SP_dBm &&
                this.P2SP_dBm == state.P2SP_dBm &&
                this.TxPort == state.TxPort &&
                this.Band == state.Band &&
                this.Product == state.Product &&
                this.Rx_kHz.Count == state.Rx_kHz.Count &&
                this.Rx_kHz.Except(state.Rx_kHz).Count() == 0 &&
                this.RxPort == state.RxPort &&
                this.Points == state.Points &&
                this.Step_kHz == state.Step_kHz &&
                this.Distance_m == state.Distance_m &&
                this.VF == state.VF &&
                this.Window == state.Window &&
                this.CableLoss_dB_per_m == state.CableLoss_dB_per_m &&
                this.Limits.Count == state.Limits.Count &&
                this.PowerMeasurements.Count == state.PowerMeasurements.Count)
            {
                // Limits are paired by position and compared with the caller's convertLimits and
                // decimalPlaces. Power measurements, also paired by position, are compared without
                // options, and the first mismatch returns false.
                for (int i = 0; i < this.Limits.Count; i++)
                {
                    if (!this.Limits[i].Matches(state.Limits[i], convertLimits, decimalPlaces))
                        return false;
                }
                for (int i = 0; i < this.PowerMeasurements.Count; i++)
                {
                    if (!this.PowerMeasurements[i].Matches(state.PowerMeasurements[i]))
                        return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a new list on every read, holding each limit type once, so changing the returned
        /// list does not affect Limits.
        /// </summary>
        public List<LimitType> UniqueLimitTypes => new List<LimitType>(this.Limits.Select(l => l.Type).Distinct());
    }
}
