using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Globalization;

using Mirotix.Platform;
using Gardezo.Platform.Collections;
using Mirotix.Platform.PIM;
using Gardezo.Platform.Xml;

namespace Mirotix.IQACore {
    public class Calibration {
        public const int LATEST_VERSION = 3;

        public FrontEndLosses FrontEndLosses;
        
        // New in Version 3
        public XmlSerializableDictionary<FrontPort, PortData> Port;
        public DateTime? CalDate;
        public DateTime DueDate = DateTime.Now;
        public double? Offset_dB;
        public int Version = LATEST_VERSION;

        private const int SLOPE_CNT = 2;

        /// <summary>
        /// Initialise constructor.
        /// </summary>
        /// <remarks>
        /// This constructor can be used to initialise a Calibration 
        /// object without any data.
        /// </remarks>
        public Calibration() : this((string)null) { }

        /// <summary>
        /// Initialise the Calibration object with the specified file.
        /// </summary>
        /// <param name="fileName">File to read</param>
        public Calibration(string fileName) : this(fileName, new Configuration()){ }

        public Calibration(string fileName, Configuration config) {
            this.Configuration = config;

            Port = new XmlSerializableDictionary<FrontPort, PortData>();
            foreach (FrontPort p in config.Ports) {
                Port[p] = new PortData(this);
            }

            // Initialise front end losses to all zeroes
            FrontEndLosses = new FrontEndLosses();

            // Read in calibration data if fileName has been provided
            if (!String.IsNullOrEmpty(fileName)) { Read(fileName); }
        }

        /// <summary>
        /// Configuration, detailing the calibration file's expected content
        /// </summary>
        public Configuration Configuration { get; set; }

        /// <summary>
        /// Reads in calibration data from the specified file.
        /// </summary>
        /// <param name="fileName">File to read</param>
        private void Read(string fileName) {
            XmlDocument document = new XmlDocument();
            // No resolver is set, so the file's DTDs or external entities are not fetched while it
            // loads.
            document.XmlResolver = null;
            document.Load(fileName);

            XmlElement el_calibration = document.DocumentElement;
            XmlElement el;
            // A file without a Version element makes el null, and the next line then throws.
            el = (XmlElement)el_calibration.SelectSingleNode("Version");
            int version = Convert.ToInt32(el.InnerText);
            // Files newer than LATEST_VERSION are rejected; any older version is accepted and
            // converted to the version 3 layout below.
            if (version != LATEST_VERSION && version > LATEST_VERSION) {
                throw new Exception(string.Format("Calibration file is using a newer incompatible format, please update software. (Version found is {0}, Latest version supported is {1}, File is '{2}')", version, LATEST_VERSION, fileName));
            }

            // Parameters existing only in version 3 calibration files
            el = (XmlElement)el_calibration.SelectSingleNode("CalDate");
            if (el != null) {
                // CalDate is written in the "u" (UTC) format, so it is turned back into local time
                // here. Text that cannot be parsed leaves CalDate null and does not fail the load.
                try{CalDate = DateTime.Parse(el.InnerText).ToLocalTime();}
                catch (FormatException) { }
            }

            el = (XmlElement)el_calibration.SelectSingleNode("DueDate");
            if (el != null) {
                // An unreadable DueDate keeps the default DueDate, which is the time this object
                // was built.
                try{DueDate = DateTime.Parse(el.InnerText).ToLocalTime();}
                catch (FormatException) { }
            }

            el = (XmlElement)el_calibration.SelectSingleNode("Offset_dB");
            if (el != null) {
                // Read with the invariant culture to match Write, so a decimal point is parsed the
                // same way whatever the machine's locale.
                Offset_dB = Convert.ToDouble(el.InnerText, CultureInfo.InvariantCulture);
            }


            // Older files have no Port elements. All their transmitter and receiver data goes to
            // FrontPort.RF1, so the configuration must contain RF1 or the indexer throws.
            if (version < LATEST_VERSION) { 
                // Read the cal file in an older format to current system as V3...

                foreach (XmlElement el_tx in el_calibration.SelectNodes("Transmitter")) {
                    // Any ID ending in "1" maps to Tx1 and every other ID maps to Tx2. Two
                    // elements that map to the same ID leave only the last one.
                    TransmitterID id = el_tx.GetAttribute("ID").EndsWith("1") ? TransmitterID.Tx1 : TransmitterID.Tx2;

                    // Parent and ID are not part of the serialised data. They must be set after
                    // every deserialise, or the loss lookups on this TxData have no owner.
                    Port[FrontPort.Port1].Tx[id] = XmlUtilities.Deserialise<TxData>(el_tx);
                    Port[FrontPort.Port1].Tx[id].ID = id;
                    Port[FrontPort.Port1].Tx[id].Parent = this;

                    // A version 1 transmitter is read a second time as TxDataV1. The TxData read
                    // above is then replaced by the converted txv2 at the end of this block.
                    if (version == (byte)1) {
                        TxDataV1 tx = XmlUtilities.Deserialise<TxDataV1>(el_tx);
                        TxData txv2 = new TxData();

                        txv2.ID = id;
                        txv2.Parent = this;

                        // Version 1 has no bias data, so each table is filed under bias mode 100.
                        // Every FET gets a factor of 1.0 for that mode.
                        int DEFAULT_BIAS_MODE = 100; // use 100%
                        XmlSerializableDictionary<FETID, float> defaultBiasVoltages;
                        defaultBiasVoltages = new XmlSerializableDictionary<FETID, float>();
                        foreach (FETID fet in Enum.GetValues(typeof(FETID))) { defaultBiasVoltages.Add(fet, 1.0f); }
                        txv2.BiasFactors = new XmlSerializableSortedDictionary<int, XmlSerializableDictionary<FETID, float>>();
                        txv2.BiasFactors.Add(DEFAULT_BIAS_MODE, defaultBiasVoltages);

                        txv2.RawToDbmData = new XmlSerializableDictionary<string, XmlSerializableSortedList<double, RawToDbmPoint[]>>();
                        foreach (string key in tx.Data.Keys) {
                            if (!txv2.RawToDbmData.ContainsKey(key)) { txv2.RawToDbmData.Add(key, new XmlSerializableSortedList<double, RawToDbmPoint[]>()); }
                            // AttnToDbmData is created by the TxData field initialiser, so only
                            // the key needs adding here.
                            if (txv2.AttnToDbmData.ContainsKey(key) == false) { txv2.AttnToDbmData.Add(key, new XmlSerializableSortedList<double, XmlSerializableSortedDictionary<int, AttnToDbmPoint[]>>()); }
                            foreach (double freq_kHz in tx.Data[key].Keys) {
                                Point[] old_points = tx.Data[key][freq_kHz];
                                RawToDbmPoint[] new_points = new RawToDbmPoint[old_points.Length];
                                AttnToDbmPoint[] atten_points = new AttnToDbmPoint[old_points.Length];
                                int i = 0;
                                // Each old point (Att, Raw, Power) is split into two tables that
                                // share the same Power. Raw to Power goes into RawToDbmData and
                                // Att to Power goes into AttnToDbmData.
                                foreach (Point p in old_points) {
                                    new_points[i] = new RawToDbmPoint(old_points[i].Raw, old_points[i].Power);
                                    atten_points[i] = new AttnToDbmPoint(old_points[i].Att, old_points[i].Power);
                                    i++;
                                }
                                // Add throws if the same frequency appears twice under one key.
                                txv2.RawToDbmData[key].Add(freq_kHz, new_points);

                                if (txv2.AttnToDbmData[key].ContainsKey(freq_kHz) == false) { txv2.AttnToDbmData[key].Add(freq_kHz, new XmlSerializableSortedDictionary<int, AttnToDbmPoint[]>()); }
                                txv2.AttnToDbmData[key][freq_kHz].Add(DEFAULT_BIAS_MODE, atten_points);

                            }
                        }
                        Port[FrontPort.Port1].Tx[id] = txv2;
                    }
                }

                XmlElement el_rx = (XmlElement)el_calibration.SelectSingleNode("Receiver");
                Port[FrontPort.Port1].Rx = XmlUtilities.Deserialise<RxData>(el_rx);
                Port[FrontPort.Port1].Rx.Parent = this;
                // Receiver tables are extrapolated on every load. The zero point added in memory
                // is therefore also written back by Write.
                Extrapolate(Port[FrontPort.Port1].Rx);

            } else {
                // Version 3
                foreach (XmlElement el_port in el_calibration.SelectNodes("Port")) {
                    // The port name is matched without regard to case. A name that is not a
                    // FrontPort member makes Enum.Parse throw and stops the load.
                    FrontPort id = (FrontPort)Enum.Parse(typeof(FrontPort), el_port.GetAttribute("ID"), true);
                    
                    PortData portData;
                    // A port in the file but not in the configuration still gets data, and it is
                    // added to Port below.
                    if (!Port.TryGetValue(id, out portData)) {
                        portData = new PortData(this);
                    }
                    
                    foreach (XmlElement el_tx in el_port.SelectNodes("Transmitter")) {
                        TransmitterID id_tx = el_tx.GetAttribute("ID").EndsWith("1") ? TransmitterID.Tx1 : TransmitterID.Tx2;

                        portData.Tx[id_tx] = XmlUtilities.Deserialise<TxData>(el_tx);
                        portData.Tx[id_tx].ID = id_tx;
                        portData.Tx[id_tx].Parent = this;
                    }

                    // Each port must have a Receiver element. Only the first one is used.
                    XmlElement el_rx = (XmlElement)el_port.SelectSingleNode("Receiver");
                    portData.Rx = XmlUtilities.Deserialise<RxData>(el_rx);
                    portData.Rx.Parent = this;
                    Extrapolate(portData.Rx);

                    // Replacing the entry here keeps a port from the configuration, when the file
                    // does not mention it, at its empty default data.
                    Port[id] = portData;

                }
            }
        }

        /// <summary>
        /// Prepends a zero point to each table of the Rx cal data, starting from the first range with a significant slope and enforcing a fixed slope below it.
        /// </summary>
        private void Extrapolate(RxData rx) {
            foreach (IDictionary<double, Point[]> points_of_freq in rx.Data[0b0000].Values) {
                // For each frequency slope...
                foreach (double freq_kHz in new List<double>(points_of_freq.Keys)) {
                    // For each frequency...

                    // Change significant data in the current calibration file, which is attenuation (att), RAW and power.
                    Point[] points = points_of_freq[freq_kHz];

                    // There is no need for extrapolation if the calibration table is too short.
                    if (points.Length > 2 && points[0].Raw != 0) {
                        int i;

                        // Look for the first range having a significant slope.
                        bool found = false;
                        // Slope is Raw per dB, taken over points two apart. With Raw 100 and 400
                        // at -40 and -30 dBm the slope is 30.
                        for (i = 0; i + 2 < points.Length; i++) {
                            Point p1 = points[i], p2 = points[i + 2];
                            double slope = (p2.Raw - p1.Raw) / (p2.Power - p1.Power);
                            // The search stops at the first point at or above FixedSlopeStart,
                            // when that is set, even if the slope there is below MinValidSlope.
                            if ((Configuration.Rx.FixedSlopeStart.HasValue == true && p1.Power >= Configuration.Rx.FixedSlopeStart) || (slope >= Configuration.Rx.MinValidSlope)) {
                                found = true; break;
                            }
                        }

                        // When no range qualifies, the table is kept unchanged and gets no zero
                        // point.
                        if (found) {
                            // Add a point to the range and replace the calibration table.
                            Point[] new_points = new Point[points.Length - i + 1];
                            Array.Copy(points, i, new_points, 1, points.Length - i);
                            // The new first point has Raw 0, with power taken down from points[i]
                            // at FixedSlope. With Power -30, Raw 200 and FixedSlope 20 it lands at
                            // -30 - 200/20 = -40 dBm. Points before index i are dropped.
                            new_points[0] = new Point(0, 0, points[i].Power - points[i].Raw / Configuration.Rx.FixedSlope);
                            points_of_freq[freq_kHz] = new_points;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes out the calibration data to the specified file.
        /// </summary>
        /// <param name="fileName">File name</param>
        /// <param name="version">Calibration file version</param>
        public void Write(string fileName, int version) {
            if (String.IsNullOrEmpty(fileName)) { throw new ArgumentException("File name must not be null or empty", "fileName"); }
            // Only versions 1 to LATEST_VERSION pass this check, but only versions 3 and 2 write
            // any data. Version 1 produces a file with just the empty root element.
            if (version < 1 || version > Calibration.LATEST_VERSION) { throw new ArgumentException(string.Format("Invalid version number. Version must be between 1 and {0}", Calibration.LATEST_VERSION), "version"); }

            XmlDocument document = new XmlDocument();
            document.AppendChild(document.CreateXmlDeclaration("1.0", null, null));

            XmlElement el_calibration = document.CreateElement("Calibration");
            document.AppendChild(el_calibration);

            if (version == 3) {
                XmlElement el = document.CreateElement("Version");
                // This writes the Version field and not the version argument, unlike the version 2
                // branch.
                el.InnerText = Convert.ToString(Version);
                el_calibration.AppendChild(el);

                el = document.CreateElement("CalDate");
                // CalDate is always stamped with the time of writing, not with the CalDate field.
                el.InnerText = DateTime.Now.ToUniversalTime().ToString("u");
                el_calibration.AppendChild(el);

                el = document.CreateElement("DueDate");
                // Stored in UTC with the "u" format. Read converts it back to local time.
                el.InnerText = this.DueDate.ToUniversalTime().ToString("u");
                el_calibration.AppendChild(el);

                if (Offset_dB != null) {
                    el = document.CreateElement("Offset_dB");
                    el.InnerText = Convert.ToString(Offset_dB, CultureInfo.InvariantCulture);
                    el_calibration.AppendChild(el);
                }

                // Each port is written with all of its transmitters and its receiver. Read expects
                // this same Port, Transmitter and Receiver layout.
                foreach (FrontPort port in Port.Keys) {
                    XmlElement el_port = document.CreateElement("Port");
                    el_port.SetAttribute("ID", port.ToString());

                    foreach (TransmitterID id in Port[port].Tx.Keys) {
                        XmlElement el_tx = document.CreateElement("Transmitter");
                        el_tx.SetAttribute("ID", id.ToString());
                        XmlUtilities.Serialise(Port[port].Tx[id], el_tx);
                        el_port.AppendChild(el_tx);
                    }
                    
                    XmlElement el_rx = document.CreateElement("Receiver");
                    XmlUtilities.Serialise(Port[port].Rx, el_rx);
                    el_port.AppendChild(el_rx);

                    el_calibration.AppendChild(el_port);
                }
            } else if (version == 2) {
                // The version 2 format has no Port element, so only RF1 is written, without a port
                // wrapper. The configuration must contain RF1.
                if (Port.Count > 1) { throw new ArgumentException("Cannot save a calibration file with more than one port in the v2 Cal file format"); }

                XmlElement el = document.CreateElement("Version");
                el.InnerText = Convert.ToString(version);
                el_calibration.AppendChild(el);

                el = document.CreateElement("CalDate");
                el.InnerText = DateTime.Now.ToUniversalTime().ToString("u");
                el_calibration.AppendChild(el);

                el = document.CreateElement("DueDate");
                el.InnerText = this.DueDate.ToUniversalTime().ToString("u");
                el_calibration.AppendChild(el);

                if (Offset_dB != null) {
                    el = document.CreateElement("Offset_dB");
                    el.InnerText = Convert.ToString(Offset_dB, CultureInfo.InvariantCulture);
                    el_calibration.AppendChild(el);
                }

                foreach (TransmitterID id in Port[FrontPort.Port1].Tx.Keys) {
                    XmlElement el_tx = document.CreateElement("Transmitter");
                    el_tx.SetAttribute("ID", id.ToString());
                    XmlUtilities.Serialise(Port[FrontPort.Port1].Tx[id], el_tx);
                    el_calibration.AppendChild(el_tx);
                }

                XmlElement el_rx = document.CreateElement("Receiver");
                XmlUtilities.Serialise(Port[FrontPort.Port1].Rx, el_rx);
                el_calibration.AppendChild(el_rx);
            }

            // A null encoding here writes the file as UTF-8.
            XmlTextWriter writer = new XmlTextWriter(fileName, null);
            writer.Formatting = Formatting.Indented;
            document.Save(writer);

            // If saving throws, this Close is not reached and the file handle stays open.
            writer.Close();
        }

        /// <summary>
        /// Interpolate and extrapolate raw value, power or attenuation from calibration data.
        /// </summary>
        /// <param name="outProperty">Attenuation, RAW or power.</param>
        /// <param name="inProperty">The input used to find an output attenuation, RAW or power.</param>
        /// <param name="inValue">Value which is associated with a type of input</param>
        /// <param name="freq_kHz">Interpolated values are only picked from the first frequency range containing this frequency</param>
        /// <param name="data">Calibration data, whose content can or cannot be the same as the Data field inside this object itself</param>
        /// <returns>Returns an output value requested by outProperty</returns>
        private static double? GetValueFromData(Point.Property outProperty, Point.Property inProperty, double inValue, double freq_kHz, XmlSerializableDictionary<string, XmlSerializableSortedList<double, Point[]>> data) {
            // Used for receiver tables. The three GetValueFromData overloads share the same
            // frequency search and interpolation and differ only in point type.
            XmlSerializableSortedList<double, Point[]> points = null;

            // Select the first frequency range containing the frequency of an RF wave.
            int index;
            // Ranges are tried in dictionary order and the first one whose span covers the
            // frequency wins. Overlapping ranges never blend.
            foreach (XmlSerializableSortedList<double, Point[]> frequency in data.Values) {
                if (frequency.Count > 0 && frequency.Keys[0] <= freq_kHz && freq_kHz <= frequency.Keys[frequency.Count - 1]) {
                    points = frequency;
                    break;
                }
            }
            if (points == null) {
                // A frequency outside every range gives null; nothing is extrapolated across
                // frequency.
                return default(double?);
            }

            // Only one frequency in the range: use it if it matches exactly.
            if (points.Count == 1) {
                // With a single frequency, nothing can be interpolated across frequency, so only
                // an exact match gives a value.
                if (points.Keys[0] == freq_kHz) {
                    return GetValueFromPoints(outProperty, inProperty, inValue, points.Values[0]);
                } else {
                    return default(double?);
                }
            }

            // Select a pair of lower and upper frequencies from the range.
            for (index = 1; index < points.Count - 1; index++) {
                // The loop stops at Count-1 at the latest, so index is always a valid upper
                // neighbour. Example: for keys 100, 200 and 300 and frequency 250, index is 2, low
                // is 200 and high is 300.
                if (points.Keys[index] > freq_kHz) {
                    break;
                }
            }

            // Perform a linear interpolation and return resultant output value.
            double low_frequency = points.Keys[index - 1];
            double high_frequency = points.Keys[index];

            double? low_frequency_output = GetValueFromPoints(outProperty, inProperty, inValue, points.Values[index - 1]);
            double? high_frequency_output = GetValueFromPoints(outProperty, inProperty, inValue, points.Values[index]);

            // If the input cannot be looked up at either neighbouring frequency, no value is
            // returned.
            if (low_frequency_output == null || high_frequency_output == null) {
                return default(double?);
            }

            // This interpolates linearly in frequency. With outputs -10 at 200 and -12 at 300,
            // frequency 250 gives -11.
            return low_frequency_output + (high_frequency_output - low_frequency_output) / (high_frequency - low_frequency) * (freq_kHz - low_frequency);
        }

        /// <summary>
        /// maxPower picks the bias mode table inside each frequency. Every frequency used must have
        /// that mode, or the dictionary lookup throws.
        /// </summary>
        private static double? GetValueFromData(AttnToDbmPoint.Property outProperty, AttnToDbmPoint.Property inProperty, double inValue, double freq_kHz, XmlSerializableDictionary<string, XmlSerializableSortedList<double, XmlSerializableSortedDictionary<int, AttnToDbmPoint[]>>> data, int maxPower) {
            XmlSerializableSortedList<double, XmlSerializableSortedDictionary<int, AttnToDbmPoint[]>> points = null;

            // Select the first frequency range containing the frequency of an RF wave.
            int index;
            foreach (XmlSerializableSortedList<double, XmlSerializableSortedDictionary<int, AttnToDbmPoint[]>> frequency in data.Values) {
                if (frequency.Count > 0 && frequency.Keys[0] <= freq_kHz && freq_kHz <= frequency.Keys[frequency.Count - 1]) {
                    points = frequency;
                    break;
                }
            }
            if (points == null) {
                return default(double?);
            }

            // Only one frequency in the range: use it if it matches exactly.
            if (points.Count == 1) {
                if (points.Keys[0] == freq_kHz) {
                    return GetValueFromPoints(outProperty, inProperty, inValue, points.Values[0], maxPower);
                } else {
                    return default(double?);
                }
            }

            // Select a pair of lower and upper frequencies from the range.
            for (index = 1; index < points.Count - 1; index++) {
                if (points.Keys[index] > freq_kHz) {
                    break;
                }
            }

            // Perform a linear interpolation and return resultant output value.
            double low_frequency = points.Keys[index - 1];
            double high_frequency = points.Keys[index];

            double? low_frequency_output = GetValueFromPoints(outProperty, inProperty, inValue, points.Values[index - 1], maxPower);
            double? high_frequency_output = GetValueFromPoints(outProperty, inProperty, inValue, points.Values[index], maxPower);

            if (low_frequency_output == null || high_frequency_output == null) {
                return default(double?);
            }

            return low_frequency_output + (high_frequency_output - low_frequency_output) / (high_frequency - low_frequency) * (freq_kHz - low_frequency);
        }

        private static double? GetValueFromData(RawToDbmPoint.Property outProperty, RawToDbmPoint.Property inProperty, double inValue, double freq_kHz, XmlSerializableDictionary<string, XmlSerializableSortedList<double, RawToDbmPoint[]>> data) {
            XmlSerializableSortedList<double, RawToDbmPoint[]> points = null;

            // Select the first frequency range containing the frequency of an RF wave.
            int index;
            foreach (XmlSerializableSortedList<double, RawToDbmPoint[]> frequency in data.Values) {
                if (frequency.Count > 0 && frequency.Keys[0] <= freq_kHz && freq_kHz <= frequency.Keys[frequency.Count - 1]) {
                    points = frequency;
                    break;
                }
            }
            if (points == null) {
                return default(double?);
            }

            // Only one frequency in the range: use it if it matches exactly.
            if (points.Count == 1) {
                if (points.Keys[0] == freq_kHz) {
                    return GetValueFromPoints(outProperty, inProperty, inValue, points.Values[0]);
                } else {
                    return default(double?);
                }
            }

            // Select a pair of lower and upper frequencies from the range.
            for (index = 1; index < points.Count - 1; index++) {
                if (points.Keys[index] > freq_kHz) {
                    break;
                }
            }

            // Perform a linear interpolation and return resultant output value.
            double low_frequency = points.Keys[index - 1];
            double high_frequency = points.Keys[index];

            double? low_frequency_output = GetValueFromPoints(outProperty, inProperty, inValue, points.Values[index - 1]);
            double? high_frequency_output = GetValueFromPoints(outProperty, inProperty, inValue, points.Values[index]);

            if (low_frequency_output == null || high_frequency_output == null) {
                return default(double?);
            }

            return low_frequency_output + (high_frequency_output - low_frequency_output) / (high_frequency - low_frequency) * (freq_kHz - low_frequency);
        }

        /// <summary>
        /// Points must be sorted ascending by inProperty. An input outside the table is
        /// extrapolated from the two end points instead of being clamped.
        /// </summary>
        private static double? GetValueFromPoints(AttnToDbmPoint.Property outProperty, AttnToDbmPoint.Property inProperty, double inValue, XmlSerializableSortedDictionary<int, AttnToDbmPoint[]> points, int maxPower) {
            // Special case where there is only one item.
            if (points[maxPower].Length == 0) {
                // An empty table for this mode gives null. A mode that is missing altogether makes
                // the indexer throw.
                return default(double?);
            }

            if (points[maxPower].Length == 1) {
                // A single point gives a value only on an exact match of inValue.
                if (points[maxPower][0].m_values[(int)inProperty] != inValue) {
                    return default(double?);
                } else {
                    return points[maxPower][0].m_values[(int)outProperty];
                }
            }

            // Find the two points to interpolate between.
            int lowIndex;
            int highIndex;
            // Below the first point, the first two points are used to extrapolate downwards.
            if (inValue <= points[maxPower][0].m_values[(int)inProperty]) {
                lowIndex = 0;
                highIndex = 1;
            } else if (inValue >= points[maxPower][points[maxPower].Length - 1].m_values[(int)inProperty]) {
                // At or above the last point, the last two points are used to extrapolate upwards.
                lowIndex = points[maxPower].Length - 2;
                highIndex = points[maxPower].Length - 1;
            } else {
                // Working from the bottom up, as the data is usually closer to the bottom than the top.
                int position;
                for (position = 1; position < points[maxPower].Length; position++) {
                    if (inValue < points[maxPower][position].m_values[(int)inProperty]) {
                        break;
                    }
                }

                lowIndex = position - 1;
                highIndex = position;
            }

            // Interpolate between the points.
            double denominator = points[maxPower][highIndex].m_values[(int)inProperty] - points[maxPower][lowIndex].m_values[(int)inProperty];
            // Equal inputs would divide by zero, so the output of the higher index is returned.
            if (denominator == 0) {
                // Not sure why, but some cal files have duplicate non-zero Attenuation values, so use higher value
                return points[maxPower][highIndex].m_values[(int)outProperty];
            } else {
                double lowOutVal = points[maxPower][lowIndex].m_values[(int)outProperty];
                double highOutVal = points[maxPower][highIndex].m_values[(int)outProperty];

                // Example: points (Att 10, -20 dBm) and (Att 20, -30 dBm) with input -25 dBm give
                // Att 10 + (10 / -10) * (-5) = 15.
                return lowOutVal + (highOutVal - lowOutVal) / denominator * (inValue - points[maxPower][lowIndex].m_values[(int)inProperty]);
            }
        }

        /// <summary>
        /// Same search and interpolation as the AttnToDbmPoint overload, on one table with no bias
        /// modes.
        /// </summary>
        private static double? GetValueFromPoints(Point.Property outProperty, Point.Property inProperty, double inValue, Point[] points) {
            // Special case where there is only one item.
            if (points.Length == 0) { return default(double?); }

            if (points.Length == 1) {
                if (points[0].m_values[(int)inProperty] != inValue) {
                    return default(double?);
                } else {
                    return points[0].m_values[(int)outProperty];
                }
            }

            // Find the two points to interpolate between.
            int lowIndex;
            int highIndex;
            if (inValue <= points[0].m_values[(int)inProperty]) {
                lowIndex = 0;
                highIndex = 1;
            } else if (inValue >= points[points.Length - 1].m_values[(int)inProperty]) {
                lowIndex = points.Length - 2;
                highIndex = points.Length - 1;
            } else {
                // Working from the bottom up, as the data is usually closer to the bottom than the top.
                int position;
                for (position = 1; position < points.Length; position++) {
                    if (inValue < points[position].m_values[(int)inProperty]) {
                        break;
                    }
                }

                lowIndex = position - 1;
                highIndex = position;
            }

            // Interpolate between the points.
            double denominator = points[highIndex].m_values[(int)inProperty] - points[lowIndex].m_values[(int)inProperty];
            if (denominator == 0) {
                // Not sure why, but some cal files have duplicate non-zero Attenuation values, so use higher value
                return points[highIndex].m_values[(int)outProperty];
            } else {
                double lowOutVal = points[lowIndex].m_values[(int)outProperty];
                double highOutVal = points[highIndex].m_values[(int)outProperty];

                return lowOutVal + (highOutVal - lowOutVal) / denominator * (inValue - points[lowIndex].m_values[(int)inProperty]);
            }
        }

        /// <summary>
        /// Same search and interpolation as the Point overload, for the Raw to Power tables.
        /// </summary>
        private static double? GetValueFromPoints(RawToDbmPoint.Property outProperty, RawToDbmPoint.Property inProperty, double inValue, RawToDbmPoint[] points) {
            // Special case where there is only one item.
            if (points.Length == 0) { return default(double?); }

            if (points.Length == 1) {
                if (points[0].m_values[(int)inProperty] != inValue) {
                    return default(double?);
                } else {
                    return points[0].m_values[(int)outProperty];
                }
            }

            // Find the two points to interpolate between.
            int lowIndex;
            int highIndex;
            if (inValue <= points[0].m_values[(int)inProperty]) {
                lowIndex = 0;
                highIndex = 1;
            } else if (inValue >= points[points.Length - 1].m_values[(int)inProperty]) {
                lowIndex = points.Length - 2;
                highIndex = points.Length - 1;
            } else {
                // Working from the bottom up, as the data is usually closer to the bottom than the top.
                int position;
                for (position = 1; position < points.Length; position++) {
                    if (inValue < points[position].m_values[(int)inProperty]) {
                        break;
                    }
                }

                lowIndex = position - 1;
                highIndex = position;
            }

            // Interpolate between the points.
            double denominator = points[highIndex].m_values[(int)inProperty] - points[lowIndex].m_values[(int)inProperty];
            if (denominator == 0) {
                // Not sure why, but some cal files have duplicate non-zero Attenuation values, so use higher value
                return points[highIndex].m_values[(int)outProperty];
            } else {
                double lowOutVal = points[lowIndex].m_values[(int)outProperty];
                double highOutVal = points[highIndex].m_values[(int)outProperty];

                return lowOutVal + (highOutVal - lowOutVal) / denominator * (inValue - points[lowIndex].m_values[(int)inProperty]);
            }
        }

        public class PortData {
            public XmlSerializableDictionary<TransmitterID, TxData> Tx;
            public RxData Rx;
            /// <summary>
            /// Every TransmitterID gets a TxData and the receiver gets an RxData, so lookups on a
            /// new port never find a missing key.
            /// </summary>
            internal PortData(Calibration parent) {
                Tx = new XmlSerializableDictionary<TransmitterID, TxData>();
                foreach (TransmitterID id in Enum.GetValues(typeof(TransmitterID))) {
                    Tx[id] = new TxData(parent, id);
                }
                Rx = new RxData(parent);
            }
        }

        /// <summary>
        /// Calibration data for the transmitter.
        /// </summary>
        [XmlRoot("TxData")]
        public class TxData {
            /// <summary>
            /// Parent and ID are not serialised. Read sets them after each deserialise, and the
            /// loss lookups need them.
            /// </summary>
            private Calibration m_parent;
            private TransmitterID m_id;

            /// <summary>
            /// The default is 33 to 43. Units are not given here.
            /// </summary>
            public Range CalibratedRange = new Range(33.0, 43.0);
            public XmlSerializableSortedDictionary<int, XmlSerializableDictionary<FETID, float>> BiasFactors = new XmlSerializableSortedDictionary<int, XmlSerializableDictionary<FETID, float>>();

            public XmlSerializableDictionary<string, XmlSerializableSortedList<double, RawToDbmPoint[]>> RawToDbmData = new XmlSerializableDictionary<string, XmlSerializableSortedList<double, RawToDbmPoint[]>>();
            public XmlSerializableDictionary<string, XmlSerializableSortedList<double, XmlSerializableSortedDictionary<int, AttnToDbmPoint[]>>> AttnToDbmData = new XmlSerializableDictionary<string, XmlSerializableSortedList<double, XmlSerializableSortedDictionary<int, AttnToDbmPoint[]>>>();

            internal TxData() { }
            
            public TxData(Calibration parent, TransmitterID id) {
                m_parent = parent;
                m_id = id;
            }

            internal Calibration Parent { set { m_parent = value; } }
            internal TransmitterID ID { set { m_id = value; } }

            /// <summary>
            /// Gets the attenuation (in dB) required to output the specified power.
            /// </summary>
            /// <param name="freq_kHz">Frequency of the signal</param>
            /// <param name="power_dBm">Power required (in dBm)</param>
            /// <returns>Returns the calculated attenuation in dB, never below 0.</returns>
            internal double? GetAttenuatorValue(double freq_kHz, double power_dBm, int maxPower) {
                // Adjust the requested dBm for any internal losses.
                double loss = m_parent.FrontEndLosses.Tx[m_id].GetLoss_dB(freq_kHz);

                // The losses are added to the requested power because the table is in internal
                // power. For example, 40 dBm with a 1.5 dB loss looks up 41.5 dBm.
                double? att = Calibration.GetValueFromData(AttnToDbmPoint.Property.Att, AttnToDbmPoint.Property.Power, power_dBm + loss, freq_kHz, AttnToDbmData, maxPower);
                // A negative result is clamped to 0. A null result (no calibration data) stays null.
                return (att == null || att > 0) ? att : 0;
            }

            /// <summary>
            /// Gets the internal power in dBm corresponding to a given frequency.
            /// </summary>
            /// <remarks>
            /// This removes the internal power losses for the given frequency.
            /// </remarks>
            /// <param name="freq_kHz">Frequency of the signal</param>
            /// <param name="power_dBm">Power at the RF connector (in dBm)</param>
            internal double? GetInternalPower_dBm(double freq_kHz, double? power_dBm) {
                // The transmitter loss is added here, while the receiver version subtracts it.
                return power_dBm + m_parent.FrontEndLosses.Tx[m_id].GetLoss_dB(freq_kHz);
            }

            /// <summary>
            /// Gets the power in dBm corresponding to a given frequency and raw value.
            /// </summary>
            /// <remarks>
            /// This includes the internal power losses for the given frequency.
            /// </remarks>
            /// <param name="freq_kHz">Frequency of the signal</param>
            /// <param name="rawPower_mV">Power measured, in mV</param>
            public double? GetPower_dBm(double freq_kHz, double rawPower_mV) {
                double loss = m_parent.FrontEndLosses.Tx[m_id].GetLoss_dB(freq_kHz);
                // A null lookup stays null after the loss is subtracted.
                return Calibration.GetValueFromData(RawToDbmPoint.Property.Power, RawToDbmPoint.Property.Raw, rawPower_mV, freq_kHz, RawToDbmData) - loss;
            }

            /// <summary>
            /// Gets the slope of the power between two output levels (gain), taking into account the attenuator.
            /// </summary>
            /// <remarks>
            /// This is actually the inverse of the gain - the required slope is 1 / gain.
            /// </remarks>
            /// <param name="freq_kHz">Frequency of the signal</param>
            /// <param name="currentPower_dBm">The current power (in dBm)</param>
            /// <param name="targetPower_dBm">The target power (in dBm)</param>
            internal double? GetSlope(double freq_kHz, double currentPower_dBm, double targetPower_dBm, int biasMode) {
                // Equal powers would divide by zero, so no slope is given.
                if (currentPower_dBm == targetPower_dBm) {
                    return default(double?);
                }

                // Calculate the attenuator value needed for the current / target power
                double? currentAtten = GetAttenuatorValue(freq_kHz, currentPower_dBm, biasMode);
                double? targetAtten = GetAttenuatorValue(freq_kHz, targetPower_dBm, biasMode);

                // Calculate the slope here (inverse of the gain)
                if ((targetAtten != null) && (currentAtten != null) && (targetAtten != currentAtten)) {
                    // This is the change in dB of power per dB of attenuation. Going from 40 dBm
                    // at Att 10 to 43 dBm at Att 7 gives 3/3 = 1... with the signs, (40-43)/(10-7)
                    // = -1.
                    return (currentPower_dBm - targetPower_dBm) / (currentAtten.Value - targetAtten.Value);
                }
                else {
                    return default(double?);
                }
            }
        }

        public class TxDataV1 {
            public XmlSerializableDictionary<string, XmlSerializableSortedDictionary<double, Point[]>> Data =
               new XmlSerializableDictionary<string, XmlSerializableSortedDictionary<double, Point[]>>();
            internal TxDataV1() { }
        }

        /// <summary>
        /// Calibration data for the receiver.
        /// </summary>
        [XmlRoot("RxData")]
        public class RxData {
            private Calibration m_parent;

            /// <summary>
            /// The byte key is the attenuation passed to GetPower_dBm.
            /// </summary>
            public XmlSerializableDictionary<byte, XmlSerializableDictionary<string, XmlSerializableSortedList<double, Point[]>>> Data =
                new XmlSerializableDictionary<byte, XmlSerializableDictionary<string, XmlSerializableSortedList<double, Point[]>>>();

            internal RxData() { }

            public RxData(Calibration parent) {
                m_parent = parent;

                // Filters are always ON and PreAttn is for calibration mode only which we don't use.
                byte[] keys = new byte[] { 0b0000, 0b10111 };
                foreach (byte key in keys) { Data[key] = new XmlSerializableDictionary<string, XmlSerializableSortedList<double, Point[]>>(); }
            }

            internal Calibration Parent { set { m_parent = value; } }

            /// <summary>
            /// Gets the internal power in dBm corresponding to a given frequency.
            /// </summary>
            /// <remarks>
            /// This removes the internal power losses for the given frequency.
            /// </remarks>
            /// <param name="freq_kHz">Frequency of the signal</param>
            /// <param name="power_dBm">Power recorded at the RF connector (in dBm)</param>
            internal double? GetInternalPower_dBm(double freq_kHz, double? power_dBm) {
                // The receiver loss is subtracted here, the opposite of the transmitter.
                return power_dBm - m_parent.FrontEndLosses.Rx.GetLoss_dB(freq_kHz);
            }

            /// <summary>
            /// Gets the power in dBm corresponding to a given frequency and attenuation and raw value.
            /// </summary>
            /// <remarks>
            /// Returns null if there is no calibration data for the given attenuation.
            /// </remarks>
            /// <param name="freq_kHz">Frequency of the signal</param>
            /// <param name="att">Attenuation applied (in dB)</param>
            /// <param name="rawPower_mV">Power measured, in mV</param>
            public double? GetPower_dBm(double freq_kHz, byte att, double rawPower_mV) {
                double loss = m_parent.FrontEndLosses.Rx.GetLoss_dB(freq_kHz);
                try {
                    // An attenuation with no table gives null instead of an exception.
                    return Calibration.GetValueFromData(Point.Property.Power, Point.Property.Raw, rawPower_mV, freq_kHz, Data[att]) + loss;
                } catch (KeyNotFoundException) { return default(double?); }
            }
        }

        [XmlRoot("RawToDbmPoint")]
        public class RawToDbmPoint {
            /// <summary>
            /// The array is sized from the enum, so the Property member order sets each value's
            /// index. Adding or reordering members changes which slot each property uses.
            /// </summary>
            internal double[] m_values = new double[Enum.GetValues(typeof(RawToDbmPoint.Property)).Length];

            public enum Property {
                Raw, Power
            }

            public RawToDbmPoint(double raw, double power) {
                Raw = raw;
                Power = power;
            }

            /// <summary>
            /// Parameterless constructor kept for XML deserialisation.
            /// </summary>
            private RawToDbmPoint() { }

            [XmlAttribute("Raw")]
            public double Raw {
                get { return m_values[(int)Property.Raw]; }
                set { m_values[(int)Property.Raw] = value; }
            }

            [XmlAttribute("Power")]
            public double Power {
                get { return m_values[(int)Property.Power]; }
                set { m_values[(int)Property.Power] = value; }
            }
        }

        [XmlRoot("AttnToDbmPoint")]
        public class AttnToDbmPoint {
            /// <summary>
            /// Indexed by AttnToDbmPoint.Property. Member order must stay matched to m_values.
            /// </summary>
            internal double[] m_values = new double[Enum.GetValues(typeof(AttnToDbmPoint.Property)).Length];

            public enum Property {
                Att, Power
            }

            public AttnToDbmPoint(double att, double power) {
                Att = att;
                Power = power;
            }

            private AttnToDbmPoint() { }

            [XmlAttribute("Att")]
            public double Att {
                get { return m_values[(int)Property.Att]; }
                set { m_values[(int)Property.Att] = value; }
            }

            [XmlAttribute("Power")]
            public double Power {
                get { return m_values[(int)Property.Power]; }
                set { m_values[(int)Property.Power] = value; }
            }
        }

        [XmlRoot("Point")]
        public class Point {
            /// <summary>
            /// Indexed by Point.Property, so the lookups can pick Att, Raw or Power as input or
            /// output through the same index.
            /// </summary>
            internal double[] m_values = new double[Enum.GetValues(typeof(Point.Property)).Length];

            public enum Property {
                Att, Raw, Power
            }

            public Point(double att, double raw, double power) {
                Att = att;
                Raw = raw;
                Power = power;
            }

            private Point() { }

            [XmlAttribute("Att")]
            public double Att {
                get { return m_values[(int)Property.Att]; }
                set { m_values[(int)Property.Att] = value; }
            }

            [XmlAttribute("Raw")]
            public double Raw {
                get { return m_values[(int)Property.Raw]; }
                set { m_values[(int)Property.Raw] = value; }
            }

            [XmlAttribute("Power")]
            public double Power {
                get { return m_values[(int)Property.Power]; }
                set { m_values[(int)Property.Power] = value; }
            }
        }
    }
}
