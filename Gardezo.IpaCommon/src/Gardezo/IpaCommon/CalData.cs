/*
 * Holds calibration tables for named transmitters and receivers, and converts between raw
 * readings, attenuator settings, calibrated power and return loss. Tables are keyed by device
 * name, then calibration name, then (for transmit) power level, then frequency in kHz, and each
 * frequency holds a list of CalPoint rows. The public Get methods walk those keys with TryGetValue
 * and return null when any level is missing. The nested types then call the shared
 * GetValueFromData, which blends across frequency and uses GetValueFromPoints to interpolate
 * within one frequency's rows. Combine merges several instances into one.
 */
using Gardezo.Platform;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Gardezo.IpaCommon
{
    [Preserve(AllMembers = true)]
    public class CalData
    {
        /// <summary>
        /// Used only as the default of Version; nothing in this class compares or upgrades version
        /// numbers.
        /// </summary>
        public const int LATEST_VERSION = 4;

        /// <summary>
        /// Both dates start at construction time in UTC, and the setters convert to UTC, so the
        /// stored Kind is always Utc.
        /// </summary>
        private DateTime m_calDate = DateTime.UtcNow;
        private DateTime m_dueDate = DateTime.UtcNow;

        /// <summary>
        /// TxCal and RlCal are both keyed by the calibration name that the CalData Get methods take
        /// as txCal.
        /// </summary>
        public class Transmitter
        {
            public double FrequencyOffset_ppm { get; set; } = 0;
            public Dictionary<string, TxCalData> TxCal { get; } = new Dictionary<string, TxCalData>();
            public Dictionary<string, RlCalData> RlCal { get; } = new Dictionary<string, RlCalData>();

            public Transmitter()
            {
            }
        }

        /// <summary>
        /// MonitorPortRxCal may be null, which GetCalibratedMonitorPortPower_dBm turns into a null
        /// result.
        /// </summary>
        public class Receiver
        {
            /// <summary>
            /// Contains the calibration of the Monitor Port coupler
            /// </summary>
            public RxCalData MonitorPortRxCal { get; set; }
            public Dictionary<string, double> FreqAdjustment_Hz { get; set; } = new Dictionary<string, double>();
            public Dictionary<string, RxCalData> RxCal { get; set; } = new Dictionary<string, RxCalData>();
            /// <summary>
            /// Contains the Monitor Port Gain in dB for each frequency range
            /// </summary>
            public Dictionary<string, double> MonitorPortGain_dB { get; set; } = new Dictionary<string, double>();

            public Receiver()
            {
            }
        }

        /// <summary>
        /// Tables are keyed by power level and then by frequency; the three lookups differ only in
        /// which CalPoint property is the input and which is the output.
        /// </summary>
        public class TxCalData
        {
            public Dictionary<TxPowerLevel, SortedList<double, List<CalPoint>>> Data { get; set; } = new Dictionary<TxPowerLevel, SortedList<double, List<CalPoint>>>();

            public TxCalData()
            {
            }

            /// <summary>
            /// Maps a wanted power to an attenuator setting. A missing power level makes Data[pwr]
            /// throw KeyNotFoundException, and a null Data throws too; the catch turns both into
            /// null.
            /// </summary>
            internal double? GetAttenuatorTarget_dB(TxPowerLevel pwr, double freq_kHz, double targetPower_dBm)
            {
                try
                {
                    return GetValueFromData(CalPoint.Property.Att, CalPoint.Property.Power_dBm, targetPower_dBm, freq_kHz, Data[pwr]);
                }
                catch { }

                return null;
            }

            /// <summary>
            /// Same lookup as GetAttenuatorTarget_dB, but it returns the Raw value that the rows
            /// pair with the target power.
            /// </summary>
            internal double? GetRawTarget(TxPowerLevel pwr, double freq_kHz, double targetPower_dBm)
            {
                try
                {
                    return GetValueFromData(CalPoint.Property.Raw, CalPoint.Property.Power_dBm, targetPower_dBm, freq_kHz, Data[pwr]);
                }
                catch { }

                return null;
            }

            /// <summary>
            /// Runs the opposite way, with Raw as input and Power_dBm as output, so a reading
            /// becomes calibrated power.
            /// </summary>
            internal double? GetCalibratedPower_dBm(TxPowerLevel pwr, double freq_kHz, double raw)
            {
                try
                {
                    return GetValueFromData(CalPoint.Property.Power_dBm, CalPoint.Property.Raw, raw, freq_kHz, Data[pwr]);
                }
                catch { }

                return null;
            }

            /// <summary>
            /// Adds a calibration point the often complex calibration data
            /// </summary>
            /// <param name="powerLevel">The power level.</param>
            /// <param name="freq_kHz">The frequency kHz.</param>
            /// <param name="point">The calibration point.</param>
            public void AddCalPoint(TxPowerLevel powerLevel, double freq_kHz, CalPoint point)
            {
                // Each level is created on demand, so a point can be added even when Data is null
                // or lacks this power level or frequency.
                if (this.Data == null)
                {
                    this.Data = new Dictionary<TxPowerLevel, SortedList<double, List<CalPoint>>>();
                }

                if (!this.Data.ContainsKey(powerLevel) || this.Data[powerLevel] == null)
                {
                    this.Data[powerLevel] = new SortedList<double, List<CalPoint>>();
                }

                // Frequencies match by exact double equality, so 1000.0 and 1000.0001 kHz become
                // separate keys of the SortedList.
                if (!this.Data[powerLevel].ContainsKey(freq_kHz) || this.Data[powerLevel][freq_kHz] == null)
                {
                    this.Data[powerLevel][freq_kHz] = new List<CalPoint>();                    
                }

                // Points are appended in call order, not sorted. The bracket search in
                // GetValueFromPoints assumes each list runs monotonically in the property used as
                // input, so rows must be added in that order.
                this.Data[powerLevel][freq_kHz].Add(point);
            }
        }

        /// <summary>
        /// Per-frequency rows map Raw to Power_dBm; return loss is derived from that power and the
        /// transmit power.
        /// </summary>
        public class RlCalData
        {
            public SortedList<double, List<CalPoint>> Data { get; set; } = new SortedList<double, List<CalPoint>>();

            public RlCalData()
            {
            }

            /// <summary>
            /// Converts the raw reading to power, then takes the difference from transmit power.
            /// For txPwr_dBm 30 and a calibrated 10 dBm, -(30 - 10) gives -20. A null transmit
            /// power, a failed lookup or a thrown exception all give null.
            /// </summary>
            internal double? GetCalibratedRL_dBm(double? txPwr_dBm, double freq_kHz, double rawRevDet)
            {
                try
                {
                    var rev_dBm = GetValueFromData(CalPoint.Property.Power_dBm, CalPoint.Property.Raw, rawRevDet, freq_kHz, Data);
                    if (rev_dBm != null && txPwr_dBm != null)
                    {
                        return -(txPwr_dBm - rev_dBm);
                    }
                }
                catch { }

                return null;
            }

            /// <summary>
            /// Inverse of GetCalibratedRL_dBm: the target return loss plus transmit power gives the
            /// power to look up, so -20 + 30 = 10 dBm, and the Raw paired with 10 dBm is returned.
            /// A null transmit power returns null without any lookup.
            /// </summary>
            internal double? GetRawTarget(double? txPwr_dBm, double freq_kHz, double targetRL_dB)
            {
                var power_dBm = default(double);
                try
                {
                    if (txPwr_dBm != null)
                    {
                        power_dBm = targetRL_dB + (double)txPwr_dBm;
                        return GetValueFromData(CalPoint.Property.Raw, CalPoint.Property.Power_dBm, power_dBm, freq_kHz, Data);
                    }
                }
                catch { }

                return null;
            }

            /// <summary>
            /// Adds a calibration point the often complex calibration data
            /// </summary>
            /// <param name="freq_kHz">The frequency kHz.</param>
            /// <param name="point">The calibration point.</param>
            public void AddCalPoint(double freq_kHz, CalPoint point)
            {
                // A null Data is recreated, and a missing or null list for the frequency is
                // replaced, so the point always lands in a list.
                if (this.Data == null)
                {
                    this.Data = new SortedList<double, List<CalPoint>>();
                }

                if (!this.Data.ContainsKey(freq_kHz) || this.Data[freq_kHz] == null)
                {
                    this.Data[freq_kHz] = new List<CalPoint>();
                }

                this.Data[freq_kHz].Add(point);
            }
        }

        /// <summary>
        /// Maps Raw to Power_dBm per frequency. CalibrationFreqOffset_Hz is written through the
        /// converter named in its attribute, not through Newtonsoft's default dictionary handling,
        /// since its keys are Range objects.
        /// </summary>
        public class RxCalData
        {
            public SortedList<double, List<CalPoint>> Data { get; set; } = new SortedList<double, List<CalPoint>>();
            [JsonConverter(typeof(CalJsonSerializer.CalibrationFreqOffsetConverter))]
            public Dictionary<Gardezo.Platform.Range, double> CalibrationFreqOffset_Hz { get; set; } = new Dictionary<Gardezo.Platform.Range, double>();
            public RxCalData()
            {
            }

            /// <summary>
            /// Unlike the transmit lookups this has no try/catch, so an exception inside the
            /// interpolation reaches the caller. Empty or null Data still returns null.
            /// </summary>
            internal double? GetCalibratedPower_dBm(double freq_kHz, double raw)
            {
                return GetValueFromData(CalPoint.Property.Power_dBm, CalPoint.Property.Raw, raw, freq_kHz, Data);
            }
        }

        /// <summary>
        /// Holds an attenuator setting, a raw reading and a power in one array, so the helpers can
        /// pick any of the three as input or output by Property.
        /// </summary>
        public class CalPoint
        {
            public enum Property
            {
                Att,
                Raw,
                Power_dBm
            }

            /// <summary>
            /// The array is sized from the enum count, so each Property value (Att 0, Raw 1,
            /// Power_dBm 2) indexes its own slot. Newtonsoft skips this non-public field by
            /// default, so JSON goes through Att, Raw and Power_dBm.
            /// </summary>
            internal double[] m_values = new double[Enum.GetValues(typeof(Property)).Length];

            /// <summary>
            /// Leaves all three values at 0.
            /// </summary>
            public CalPoint()
            {

            }

            public CalPoint(double att, double raw, double power_dBm)
            {
                this.Att = att;
                this.Raw = raw;
                this.Power_dBm = power_dBm;
            }

            public double Att
            {
                get
                {
                    return this.m_values[(int)Property.Att];
                }
                set
                {
                    this.m_values[(int)Property.Att] = value;
                }
            }

            public double Raw
            {
                get
                {
                    return this.m_values[(int)Property.Raw];
                }
                set
                {
                    this.m_values[(int)Property.Raw] = value;
                }
            }

            public double Power_dBm
            {
                get
                {
                    return this.m_values[(int)Property.Power_dBm];
                }
                set
                {
                    this.m_values[(int)Property.Power_dBm] = value;
                }
            }
        }

        /// <summary>
        /// Keyed by transmitter name, which is the txName argument of the Get methods.
        /// </summary>
        public Dictionary<string, Transmitter> Tx { get; } = new Dictionary<string, Transmitter>();

        public Dictionary<string, Receiver> Rx { get; } = new Dictionary<string, Receiver>();

        public string Signature { get; set; } = "";

        /// <summary>
        /// This is a public field, which Newtonsoft serializes by default just like the properties.
        /// </summary>
        public int Version = LATEST_VERSION;

        /// <summary>
        /// True only when at least one transmitter and one receiver exist, so Combine over an empty
        /// sequence yields false. It is derived, so it is kept out of JSON.
        /// </summary>
        [JsonIgnore]
        public bool Loaded { get => Tx.Count > 0 && Rx.Count > 0; }

        public DateTime CalDate
        {
            get
            {
                return m_calDate;
            }
            set
            {
                // An Unspecified kind is rejected because ToUniversalTime would treat it as local
                // time. A Local value is converted, so 10:00 local at UTC+2 is stored as 08:00
                // Utc.
                if (value.Kind == DateTimeKind.Unspecified)
                {
                    throw new ArgumentException("DateTime kind must be specified.", nameof(value));
                }

                m_calDate = value.ToUniversalTime();
            }
        }

        public DateTime DueDate
        {
            get
            {
                return m_dueDate;
            }
            set
            {
                // Same rule as CalDate: Unspecified throws and Local is converted to UTC.
                if (value.Kind == DateTimeKind.Unspecified)
                {
                    throw new ArgumentException("DateTime kind must be specified.", nameof(value));
                }

                m_dueDate = value.ToUniversalTime();
            }
        }

        /// <summary>
        /// Hidden from the debugger's variable view; the CalibrationEventId property shows the same
        /// value.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int? _calibrationEventId = null;
        public int? CalibrationEventId { get => _calibrationEventId; set => _calibrationEventId = value; }

        /// <summary>
        /// Combines the list of calibration datas into a single <see cref="CalData"/> instance
        /// </summary>
        /// <param name="calDatas">List of calibration datas to merge.</param>
        /// <returns>Aggregates a list of <see cref="CalData"/>s into a single instance.</returns>
        public static CalData Combine(IEnumerable<CalData> calDatas)
        {
            // Starts from a fresh instance, so an empty sequence gives current UTC dates, an empty
            // Signature and Loaded false. Version is always LATEST_VERSION and CalibrationEventId
            // is always null, whatever the inputs.
            var calData = new CalData();
            foreach (var allCal in calDatas)
            {
                // Dates and Signature are overwritten on each pass, so the last element wins. Its
                // dates already have Utc kind, so the setters accept them.
                calData.CalDate = allCal.CalDate;
                calData.DueDate = allCal.DueDate;
                calData.Signature = allCal.Signature;
                foreach (var item in allCal.Tx)
                {
                    var name = item.Key;
                    var tx = item.Value;
                    // Entries are copied by reference, so the result shares Transmitter and
                    // Receiver objects with its inputs. A name seen again replaces the earlier
                    // entry rather than merging tables.
                    calData.Tx[name] = tx;
                }
                foreach (var item in allCal.Rx)
                {
                    var name = item.Key;
                    var rx = item.Value;
                    calData.Rx[name] = rx;
                }
            }
            return calData;
        }

        /// <summary>
        /// Walks receiver name, then calibration name; a miss at either level returns null rather
        /// than throwing.
        /// </summary>
        public double? GetCalibratedRxPower_dBm(string rxName, string rxCal, double freq_kHz, double raw)
        {
            if (Rx.TryGetValue(rxName, out var rx))
            {
                if (rx.RxCal.TryGetValue(rxCal, out var rxCalData))
                {
                    return rxCalData.GetCalibratedPower_dBm(freq_kHz, raw);
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the receiver's MonitorPortRxCal instead of the RxCal dictionary; a null
        /// MonitorPortRxCal gives null through ?.
        /// </summary>
        public double? GetCalibratedMonitorPortPower_dBm(string rxName, double freq_kHz, double raw)
        {
            if (Rx.TryGetValue(rxName, out var rx))
            {
                return rx.MonitorPortRxCal?.GetCalibratedPower_dBm(freq_kHz, raw);
            }

            return null;
        }

        /// <summary>
        /// The power level is resolved inside TxCalData, where a missing level becomes null.
        /// </summary>
        public double? GetCalibratedTxPower_dBm(string txName, string txCal, TxPowerLevel pwr, double freq_kHz, double raw)
        {
            if (Tx.TryGetValue(txName, out var tx))
            {
                if (tx.TxCal.TryGetValue(txCal, out var txPwr))
                {
                    return txPwr.GetCalibratedPower_dBm(pwr, freq_kHz, raw);
                }
            }

            return null;
        }

        public double? GetTxAttenuatorTarget_dB(string txName, string txCal, TxPowerLevel pwr, double freq_kHz, double targetPower_dBm)
        {
            if (Tx.TryGetValue(txName, out var tx))
            {
                if (tx.TxCal.TryGetValue(txCal, out var txPwr))
                {
                    return txPwr.GetAttenuatorTarget_dB(pwr, freq_kHz, targetPower_dBm);
                }
            }

            return null;
        }

        public double? GetTxRawTarget(string txName, string txCal, TxPowerLevel pwr, double freq_kHz, double targetPower_dBm)
        {
            if (Tx.TryGetValue(txName, out var tx))
            {
                if (tx.TxCal.TryGetValue(txCal, out var txPwr))
                {
                    return txPwr.GetRawTarget(pwr, freq_kHz, targetPower_dBm);
                }
            }

            return null;
        }

        /// <summary>
        /// Return-loss lookups read RlCal, keyed by the same txCal string that the transmit lookups
        /// use for TxCal.
        /// </summary>
        public double? GetCalibratedRL_dBm(string txName, string txCal, double? txPwr_dBm, double freq_kHz, double rawRevDet)
        {
            if (Tx.TryGetValue(txName, out var tx))
            {
                if (tx.RlCal.TryGetValue(txCal, out var txRl))
                {
                    return txRl.GetCalibratedRL_dBm(txPwr_dBm, freq_kHz, rawRevDet);
                }
            }

            return null;
        }

        public double? GetRLRawTarget(string txName, string txCal, double? txPwr_dBm, double freq_kHz, double targetRL_dB)
        {
            if (Tx.TryGetValue(txName, out var tx))
            {
                if (tx.RlCal.TryGetValue(txCal, out var txRl))
                {
                    return txRl.GetRawTarget(txPwr_dBm, freq_kHz, targetRL_dB);
                }
            }

            return null;
        }

        /// <summary>
        /// Each frequency's rows are reduced to one value by GetValueFromPoints, then the two
        /// bracketing frequencies are blended linearly.
        /// </summary>
        private static double? GetValueFromData(CalPoint.Property outProperty, CalPoint.Property inProperty, double inValue, double freq_kHz, SortedList<double, List<CalPoint>> data)
        {
            if (data == null || data.Count == 0)
            {
                return null;
            }

            // A table with a single frequency is used for every requested frequency, with no
            // frequency correction.
            if (data.Count == 1)
            {
                return GetValueFromPoints(outProperty, inProperty, inValue, data.Values[0]);
            }

            // An exact frequency key skips interpolation across frequency.
            if (data.ContainsKey(freq_kHz))
            {
                return GetValueFromPoints(outProperty, inProperty, inValue, data[freq_kHz]);
            }
            else
            {
                int i;
                // The loop stops at Count - 1, so i ends between 1 and Count - 1 and keys i - 1
                // and i always exist. Frequencies outside the keys extrapolate from the first two
                // or the last two keys. With keys 1000, 2000 and 3000, a request for 2500 kHz
                // stops at i = 2 and uses 2000 and 3000; 3500 kHz uses the same two keys.
                for (i = 1; i < data.Count - 1; i++)
                {
                    if (data.Keys[i] > freq_kHz)
                    {
                        break;
                    }
                }

                double freq1_kHz = data.Keys[i - 1];
                double freq2_kHz = data.Keys[i];

                double? val1 = GetValueFromPoints(outProperty, inProperty, inValue, data.Values[i - 1]);
                double? val2 = GetValueFromPoints(outProperty, inProperty, inValue, data.Values[i]);

                // A null from either frequency makes the lifted nullable arithmetic null. At 2500
                // kHz with values 4 and 6 this gives 4 + (2 / 1000) * 500 = 5.
                return val1 + ((val2 - val1) / (freq2_kHz - freq1_kHz) * (freq_kHz - freq1_kHz));
            }
        }

        /// <summary>
        /// Finds two rows that bracket inValue in the inProperty column and maps linearly to
        /// outProperty. Direction is judged only from the first and last rows.
        /// </summary>
        private static double? GetValueFromPoints(CalPoint.Property outProperty, CalPoint.Property inProperty, double inValue, List<CalPoint> points)
        {
            // An empty list gives null; a single row returns its output whatever the input.
            if (points.Count == 0)
            {
                return null;
            }
            else if (points.Count == 1)
            {
                return points[0].m_values[(int)outProperty];
            }
            else
            {
                int index1;
                int index2;
                // Determine if the data is increasing or decreasing
                if (points[points.Count - 1].m_values[(int)inProperty] < points[0].m_values[(int)inProperty])
                {
                    // Decreasing
                    if (inValue >= points[0].m_values[(int)inProperty])
                    {
                        // Before the first point, use the first and last points
                        index1 = 0;
                        // Outside the range the line through the first and last rows is used,
                        // which extrapolates beyond the end rows.
                        index2 = points.Count - 1;
                    }
                    else if (inValue <= points[points.Count - 1].m_values[(int)inProperty])
                    {
                        // Past the last point, use the last and first points
                        index1 = points.Count - 1;
                        index2 = 0;
                    }
                    else
                    {
                        // Find min and max index
                        int i;
                        // Stops at the first row whose input is below inValue, so rows i - 1 and i
                        // bracket it. A break is certain, because in this branch inValue is above
                        // the last row's input.
                        for (i = 1; i < points.Count; i++)
                        {
                            if (inValue > points[i].m_values[(int)inProperty])
                            {
                                break;
                            }
                        }
                        index1 = i;
                        index2 = i - 1;
                    }
                }
                else
                {
                    // Increasing
                    if (inValue <= points[0].m_values[(int)inProperty])
                    {
                        // Before the first point, use the first and last points
                        index1 = 0;
                        index2 = points.Count - 1;
                    }
                    else if (inValue >= points[points.Count - 1].m_values[(int)inProperty])
                    {
                        // Past the last point, use the last and first points
                        index1 = points.Count - 1;
                        index2 = 0;
                    }
                    else
                    {
                        // Find min and max index
                        int i;
                        // Stops at the first row above inValue; this branch ensures inValue is
                        // below the last row's input, so i stays in range. Example: Raw 100, 200
                        // and 300 with powers -10, 0 and 10, at Raw 250, stops at i = 2 and uses
                        // rows 1 and 2.
                        for (i = 1; i < points.Count; i++)
                        {
                            if (inValue < points[i].m_values[(int)inProperty])
                            {
                                break;
                            }
                        }
                        index1 = i - 1;
                        index2 = i;
                    }
                }

                var inSpan = points[index2].m_values[(int)inProperty] - points[index1].m_values[(int)inProperty];
                // When both chosen rows have equal inputs, for example first and last rows that
                // share an input, the second row's output is returned, which avoids dividing by
                // zero.
                if (inSpan == 0)
                {
                    return points[index2].m_values[(int)outProperty];
                }
                else
                {
                    var outValue1 = points[index1].m_values[(int)outProperty];
                    var outValue2 = points[index2].m_values[(int)outProperty];
                    // Continuing the example: 0 + (10 - 0) / 100 * (250 - 200) = 5 dBm.
                    return outValue1 + ((outValue2 - outValue1) / inSpan * (inValue - points[index1].m_values[(int)inProperty]));
                }
            }
        }
    }
}
