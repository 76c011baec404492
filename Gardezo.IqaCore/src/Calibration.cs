/*
 * Holds, loads and saves a unit's calibration: per front port, transmitter tables relating raw ADC
 * readings and attenuator settings to dBm, and receiver tables relating raw readings to dBm per
 * attenuator level, plus header fields. Read branches on Version. Formats 1 and 2 hold one
 * Transmitter/Receiver set, which is placed on Port1, and version 1 transmitter points are
 * converted. Format 3 holds per-port elements. Each loaded receiver then goes through Extrapolate.
 * Write emits the per-port layout for version 3 and the single-port layout for version 2. TxData
 * and RxData reach FrontEndLosses through a back reference to the owning Calibration. Their
 * lookups go through static helpers that pick a model table covering the frequency and interpolate
 * between neighbouring frequencies, then along the point arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;
using Gardezo.Platform;
using Gardezo.Platform.Collections;
using Gardezo.Platform.Pim;
using Gardezo.Platform.Xml;
using System.IO;

namespace Gardezo.IqaCore
{
    /// <summary>
    /// The constructors create a PortData for each port in the Configuration before any file is
    /// read, and Read then fills or replaces those entries. Reading a version 1 or 2 file indexes
    /// Port[FrontPort.Port1] directly, so the Configuration is expected to list that port for such
    /// files to load.
    /// </summary>
    public class Calibration
    {
        /// <summary>
        /// This is the highest format number Read accepts and Write will produce, and the starting
        /// value of Version for a new instance.
        /// </summary>
        public const int LATEST_VERSION = 3;

        public string SerialNumber { get; set; }

        /// <summary>
        /// The constructor creates this empty, and neither Read nor Write touches it. TxData and
        /// RxData look up a per-frequency loss in it for every power conversion, so its contents
        /// decide the offset between table power and port power.
        /// </summary>
        public FrontEndLosses FrontEndLosses;

        /// <summary>
        /// Holds one PortData per front port. The constructor adds an entry for each port in
        /// Configuration.Ports. A version 3 file replaces the receiver and listed transmitters of
        /// existing entries, and adds entries for ports the configuration lacks.
        /// </summary>
        public XmlSerializableDictionary<FrontPort,PortData> Port;

        public Configuration Configuration { get; set; }

        /// <summary>
        /// This is null when no CalDate element was read or its text could not be parsed. Write
        /// then stamps the current UTC time, and SignatureIsValid returns false unless DueDate
        /// falls before the signature cutoff.
        /// </summary>
        public DateTime?     CalDate;
        /// <summary>
        /// Defaults to the moment of construction. An object with no file, or a file whose DueDate
        /// is missing or unparseable, therefore carries that time as its due date and uses it in
        /// the signature check.
        /// </summary>
        public DateTime      DueDate = DateTime.Now;
        public String        Signature;
        /// <summary>
        /// This field is optional. Read sets it only when the element exists, and Write emits the
        /// element only when it has a value, so null round-trips as an absent element.
        /// </summary>
        public Double?       Offset_dB;
        /// <summary>
        /// Follows the same optional pattern as Offset_dB, and is parsed and written with the
        /// invariant culture.
        /// </summary>
        public Int32?        CalibrationEventId;

        private const Int32 SLOPE_CNT = 2;
        /// <summary>
        /// Read replaces this with the Version element, then raises it from 1 to 2 once version 1
        /// transmitter data has been converted. Write ignores this field and writes the version
        /// argument it is given.
        /// </summary>
        public Int32 Version            = LATEST_VERSION;

        /// <summary>
        /// The checks run in a fixed order. A DueDate before
        /// SignUtilities.IqaCalibrationDueSignatureCutoff passes with no signature or CalDate at
        /// all. Otherwise a missing CalDate fails. Otherwise the serial number, CalDate, DueDate
        /// and stored Signature are checked against the production public key, so changing any of
        /// those fields after reading changes the outcome.
        /// </summary>
        public Boolean SignatureIsValid
        {
            get 
            {
                // Nothing to validate, we have a record of this unit being calibrated before the signing process was implemented
                if(DueDate < SignUtilities.IqaCalibrationDueSignatureCutoff) // This calibration expires before we began putting signatures on them, let it pass!
                {
                    return true;
                }
                if(this.CalDate == null) // No caldate no signature checkey, can't check
                {
                    return false;
                }
                else
                {
                    return SignUtilities.VerifyCalibrationSignature(this.SerialNumber, CalDate.Value, this.DueDate,
                                                                    SignUtilities.ProductionCalibrationPublicKey,
                                                                    this.Signature);
                }
            }
        }

        /// <summary>
        /// Builds an empty calibration with a default Configuration; the null file name makes the
        /// chained constructor skip Read.
        /// </summary>
        public Calibration() : this((String)null) {}
        /// <summary>
        /// The default Configuration's Ports decide which PortData entries exist before the file is
        /// read.
        /// </summary>
        public Calibration(String fileName) : this(fileName, new Configuration()) {}

        /// <summary>
        /// The body runs after the chained constructor has read the file, so serialNumber replaces
        /// any SerialNumber from the file, even when it is null.
        /// </summary>
        public Calibration(String fileName, Configuration config, String serialNumber) : this(fileName, config)
        {
            this.SerialNumber = serialNumber;
        }

        /// <summary>
        /// Configuration is assigned first because each PortData builds an RxData that reads
        /// parent.Configuration.Rx.MaxAttenuatorLevel_dB. Port and FrontEndLosses exist before
        /// Read, so the loader can index Port and the loaded tables can compute losses later.
        /// </summary>
        public Calibration(String fileName, Configuration config)
        {
            this.Configuration = config;
            this.Port = new XmlSerializableDictionary <FrontPort, PortData>();
            foreach (FrontPort port in config.Ports)
            {
                Port[port] = new PortData(this);
            }

            FrontEndLosses = new FrontEndLosses();

            // A null or empty name leaves the default, empty tables in place.
            if (!String.IsNullOrEmpty(fileName))
            {
                Read(fileName);
            }
        }

        /// <summary>
        /// Fields whose elements are absent keep their current values, so calling Read on an object
        /// that already holds data merges header fields rather than clearing them. The body is then
        /// taken from either the legacy root-level layout or the per-port layout, chosen by
        /// Version.
        /// </summary>
        public void Read(Stream stream)
        {
            // Load XML file
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.Load(stream);

            XmlElement calibration = xmldoc.DocumentElement;

            // Is this document version compatible?
            XmlElement node = (XmlElement) calibration.SelectSingleNode("Version");
            // The Version element is required. When it is missing, node is null and InnerText
            // throws; non-numeric text makes Convert.ToInt32 throw FormatException. Both happen
            // before any other field is read.
            Version = Convert.ToInt32(node.InnerText);
            // Only the upper bound is checked; every value below 3, including 0, takes the legacy
            // single-port branch further down.
            if (Version > Calibration.LATEST_VERSION)
            {
                throw new InvalidOperationException(String.Format("Calibration file is using a newer incompatible format, please update software. (Version found is {0}, Latest version supported is {1})", Version, LATEST_VERSION));
            }

            // Load run date
            node = (XmlElement) calibration.SelectSingleNode("CalDate");
            if (node != null)
            {
                // An unparseable CalDate is ignored through the empty catch, leaving CalDate as it
                // was, which is null for a fresh object.
                try
                {
                    // Text written by Write ends in Z, so Parse already returns local time and
                    // ToLocalTime leaves it unchanged. Text without a zone gives an Unspecified
                    // value, which ToLocalTime treats as UTC.
                    CalDate = DateTime.Parse(node.InnerText, CultureInfo.InvariantCulture).ToLocalTime();
                }
                catch (FormatException)
                {
                }
            }

            
            // Load due date
            node = (XmlElement) calibration.SelectSingleNode("DueDate");
            if (node != null)
            {
                // As with CalDate, a FormatException is swallowed and DueDate keeps its prior
                // value, which is the construction time on a fresh object.
                try
                {
                    DueDate = DateTime.Parse(node.InnerText, CultureInfo.InvariantCulture).ToLocalTime();
                }
                catch (FormatException)
                {
                }
            }
            
            // Load serial number
            node = (XmlElement) calibration.SelectSingleNode("SerialNumber");
            if (node != null)
            {
                // Replaces SerialNumber with the element text, which is an empty string for an
                // empty element; a constructor-supplied serial number is applied after this.
                SerialNumber = node.InnerText;
            }

            node = (XmlElement) calibration.SelectSingleNode("Signature");
            if(node != null)
            {
                // The signature is kept exactly as stored; it is only interpreted by
                // SignatureIsValid.
                Signature = node.InnerText;
            }

            node = (XmlElement) calibration.SelectSingleNode("Offset_dB");
            if(node != null)
            {
                // The invariant culture makes text like 1.5 parse the same under any locale,
                // matching how Write formats it. Malformed text throws and ends Read with the
                // earlier header fields already updated.
                Offset_dB = Convert.ToDouble(node.InnerText, CultureInfo.InvariantCulture);
            }

            node = (XmlElement) calibration.SelectSingleNode("CalibrationEventId");
            if(node != null)
            {
                // Parsed the same way as Offset_dB; a value outside the Int32 range throws
                // OverflowException.
                CalibrationEventId = Convert.ToInt32(node.InnerText, CultureInfo.InvariantCulture);
            }

            // Versions 1 and 2 keep Transmitter and Receiver elements directly under the root and
            // describe one port, which is loaded into Port[FrontPort.Port1].
            if (Version < 3)
            {
                // Load transmitter data
                foreach (XmlElement tx in calibration.SelectNodes("Transmitter"))
                {
                    // The transmitter is chosen by the last character of the ID attribute. An ID
                    // ending in 1 maps to Tx1. Anything else maps to Tx2, including a missing
                    // attribute, which GetAttribute returns as an empty string.
                    TransmitterID transmitter = tx.GetAttribute("ID").EndsWith("1") ? TransmitterID.Tx1 : TransmitterID.Tx2;

                    // The deserialised object carries neither its owning Calibration nor its
                    // transmitter ID, so both are assigned next. TxData's lookups read
                    // FrontEndLosses through that parent and index it by that ID.
                    Port[FrontPort.Port1].Tx[transmitter] = XmlUtilities.Deserialise<TxData>(tx);
                    Port[FrontPort.Port1].Tx[transmitter].ID = transmitter;
                    Port[FrontPort.Port1].Tx[transmitter].Parent = this;

                    // A version 1 element is read a second time as TxDataV1 and converted into a
                    // new TxData; that replacement discards the TxData just deserialised.
                    if (Version == 1)
                    {
                        TxDataV1 v1 = XmlUtilities.Deserialise<TxDataV1>(tx);
                        TxData v2 = new TxData { ID = transmitter, Parent = this };

                        // Converted attenuator tables and bias factors are stored under the
                        // integer key 100, with a factor of 1.0 for every FETID value. Lookups on
                        // converted data therefore need bias mode 100; any other key makes
                        // GetValueFromPoints throw KeyNotFoundException.
                        Int32 max = 100;
                        var max2Fet = new XmlSerializableDictionary<FETID, float>();
                        foreach (FETID fet in Enum.GetValues(typeof(FETID)))
                        {
                            max2Fet.Add(fet, 1.0f);
                        }
                        v2.BiasFactors = new XmlSerializableSortedDictionary<int, XmlSerializableDictionary<FETID, float>>
                        {
                            {max, max2Fet}
                        };
                        // RawToDbmData is replaced, while AttnToDbmData keeps the empty dictionary
                        // from TxData's field initialiser, so the ContainsKey checks below start
                        // from empty tables.
                        v2.RawToDbmData = new XmlSerializableDictionary<string, XmlSerializableSortedList<double, RawToDbmPoint[]>>();
                        foreach (String model in v1.Data.Keys)
                        {
                            if (!v2.RawToDbmData.ContainsKey(model))
                            {
                                v2.RawToDbmData.Add(model, new XmlSerializableSortedList<double, RawToDbmPoint[]>());
                            }
                            if (!v2.AttnToDbmData.ContainsKey(model))
                            {
                                v2.AttnToDbmData.Add(model, new XmlSerializableSortedList<double, XmlSerializableSortedDictionary<int, AttnToDbmPoint[]>>());
                            }
                            foreach (Double frequency in v1.Data[model].Keys)
                            {
                                // Each version 1 point is split by index into two tables, keeping
                                // the original point order. For example, a Point with Att 10, Raw
                                // 1.2 and Power 35 becomes RawToDbmPoint(1.2, 35) and
                                // AttnToDbmPoint(10, 35).
                                Point[]  v1Points  = v1.Data[model][frequency];
                                RawToDbmPoint[]    v2RawPoints = new RawToDbmPoint[v1Points.Length];
                                AttnToDbmPoint[]    v2AttnPoints= new AttnToDbmPoint[v1Points.Length];


                                Int32 i = 0;
                                foreach (Point point in v1Points)
                                {
                                    v2RawPoints[i] = new RawToDbmPoint(v1Points[i].Raw, v1Points[i].Power);
                                    v2AttnPoints[i] = new AttnToDbmPoint(v1Points[i].Att, v1Points[i].Power);
                                    i++;
                                }
                                // Frequencies come from a sorted dictionary, so each is unique per
                                // model and Add cannot meet a duplicate key here.
                                v2.RawToDbmData[model].Add(frequency, v2RawPoints);
                                if (!v2.AttnToDbmData[model].ContainsKey(frequency))
                                {
                                    v2.AttnToDbmData[model].Add(frequency, new XmlSerializableSortedDictionary<int, AttnToDbmPoint[]>());
                                }
                                // The attenuator points for this model and frequency are filed
                                // under bias key max, alongside the BiasFactors entry of the same
                                // key.
                                v2.AttnToDbmData[model][frequency].Add(max, v2AttnPoints);
                            }
                        }

                        Port[FrontPort.Port1].Tx[transmitter] = v2;
                    }
                }

                // Load receiver data
                XmlElement rx = (XmlElement) calibration.SelectSingleNode("Receiver");
                // The single Receiver element is loaded as the port's receiver. Parent is set
                // because RxData.GetPower_dBm reads front-end losses through it.
                Port[FrontPort.Port1].Rx = XmlUtilities.Deserialise<RxData>(rx);
                Port[FrontPort.Port1].Rx.Parent = this;
                // Extrapolate changes only the in-memory receiver tables, and a later Write saves
                // the extended tables. Because the point it inserts has Raw 0, extrapolating an
                // already extended table does nothing.
                Extrapolate(Port[FrontPort.Port1].Rx);

                // After conversion the data is in version 2 layout, so Version is raised to 2. A
                // version 2 file stays at 2, even though its data now sits in the Port dictionary.
                if (Version == 1)
                {
                    Version++;
                }
            }
            else
            {
                // Version 3 has one Port element per front port, each with its own Transmitter and
                // Receiver children.
                foreach (XmlElement portnode in calibration.SelectNodes("Port"))      
                {
                    // The ID attribute is parsed case-insensitively as a FrontPort name; an
                    // unknown or empty name makes Enum.Parse throw ArgumentException.
                    FrontPort port = Enum.Parse<FrontPort>(portnode.GetAttribute("ID"), true);

                    // An existing entry is reused, so transmitters missing from the file keep
                    // whatever the entry held. A port the configuration did not list gets a fresh
                    // PortData with default transmitters and receiver.
                    if (!Port.TryGetValue(port, out var portdata))
                        portdata = new PortData(this);

                    // Load transmitter data
                    foreach (XmlElement tx in portnode.SelectNodes("Transmitter"))
                    {
                        TransmitterID transmitter = tx.GetAttribute("ID").EndsWith("1") ? TransmitterID.Tx1 : TransmitterID.Tx2;

                        // The transmitter selection and the parent and ID assignment follow the
                        // legacy branch, and are needed for the loss lookups.
                        portdata.Tx[transmitter] = XmlUtilities.Deserialise<TxData>(tx);
                        portdata.Tx[transmitter].ID = transmitter;
                        portdata.Tx[transmitter].Parent = this;
                    }

                    // Load receiver data
                    XmlElement rx = (XmlElement)portnode.SelectSingleNode("Receiver");
                    portdata.Rx = XmlUtilities.Deserialise<RxData>(rx);
                    portdata.Rx.Parent = this;
                    // Each port's receiver is extended by Extrapolate right after loading, as in
                    // the legacy branch.
                    Extrapolate(portdata.Rx);

                    // This assignment is needed for ports that had no entry; for existing ones it
                    // stores the same object back.
                    Port[port] = portdata;
                }
            }
        }
        /// <summary>
        /// Checks the name and the file's existence before opening it, throwing ArgumentException
        /// or FileNotFoundException. The using block closes the stream whether Read returns or
        /// throws.
        /// </summary>
        private void Read(String fileName)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("File name must not be null or empty", "fileName");
            }
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("Calibration File not found", fileName);
            }

            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                Read(stream);
            }
        }

        /// <summary>
        /// Extrapolate calibration data to fix linearities in the logarithmic detector response
        /// </summary>
        /// <param name="rx"></param>
        private void Extrapolate(RxData rx)
        {
            // Only the tables for receiver attenuator level 0 are changed, and rx.Data must
            // contain key 0 or the indexer throws KeyNotFoundException. Each value is one model's
            // frequency table.
            foreach (SortedList<Double,Point[]> frequencies in rx.Data[0].Values) //Only done for att=0
            {
                // Iterates over a copy of the keys because the loop assigns frequencies[freq];
                // setting a SortedList value invalidates an enumerator over its live Keys.
                foreach (Double freq in new List<Double>(frequencies.Keys))
                {
                    Point[] points = frequencies[freq];
                    // Tables of two points or fewer have no i, i+2 pair to test, and a table
                    // starting at Raw 0 has already been extended, so both are left alone.
                    if (points.Length <= 2 || points[0].Raw == 0) continue;   //Nothing to do
                    Int32 i = 0;
                    Boolean found = false;
                    // Finds the first i where either its power reaches FixedSlopeStart or the
                    // raw-per-dB slope to point i+2 reaches MinValidSlope. For example, with
                    // MinValidSlope 0.03 and FixedSlopeStart -35, take powers -60, -50, -40, -30
                    // and raw 0.1, 0.15, 0.5, 0.9. The slope is 0.4/20 = 0.02 at i = 0 and 0.75/20
                    // = 0.0375 at i = 1, so i = 1. Equal powers give an infinite or NaN slope, not
                    // an exception.
                    for (i = 0; i + 2 < points.Length; i++)
                    {
                        Point current = points[i];
                        Point after   = points[i + 2];
                        Double slope = (after.Raw - current.Raw) / (after.Power - current.Power);
                        if ((current.Power >= Configuration.Rx.FixedSlopeStart) || (slope >= Configuration.Rx.MinValidSlope))
                        {
                            found = true;
                            break;
                        }
                    }
                    // When no point qualifies, the table is left as read.
                    if (found)
                    {
                        // The points before i are dropped and one new point is placed in front.
                        // With four points and i = 1, the new array holds four entries: the new
                        // point followed by original points 1 to 3.
                        Point[] newPoints = new Point[points.Length - i + 1];
                        Array.Copy(points, i, newPoints, 1, points.Length - i);
                        // The new point has Att 0 and Raw 0, at the power where a line of slope
                        // FixedSlope through points[i] reaches Raw 0. With points[i] at -50 dBm
                        // and raw 0.15, and FixedSlope 0.03, that is -50 - 0.15 / 0.03 = -55 dBm.
                        newPoints[0] = new Point(0, 0, points[i].Power - points[i].Raw / Configuration.Rx.FixedSlope);
                        frequencies[freq] = newPoints;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the current UTC time as the calibration date and the existing DueDate. With
        /// updateCalDates true, CalDate becomes now and DueDate is reassigned its own value.
        /// </summary>
        public void Write(String fileName, Int32 version, Boolean updateCalDates = true)
        {
            Write(fileName, version, DateTime.UtcNow, DueDate, updateCalDates);
        }

        /// <summary>
        /// The file name and version are validated before any field changes or the file is opened.
        /// FileMode.Create replaces an existing file of that name.
        /// </summary>
        public void Write(String fileName, Int32 version, DateTime calDate, DateTime dueDate, Boolean updateCalDates = true)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("File name must not be null or empty", "fileName");
            }

            if (version < 1 || version > LATEST_VERSION)
            {
                throw new ArgumentException(String.Format("Invalid version number. Version must be between 1 and {0}", LATEST_VERSION), "version");
            }

            // The dates are stored on the object before writing, so the file and the in-memory
            // object carry the same CalDate and DueDate afterwards. Signature is written as it
            // stands.
            if (updateCalDates == true)
            {
                this.CalDate = calDate;
                this.DueDate = dueDate;
            }

            using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                Write(stream, version);
            }
        }

        /// <summary>
        /// Builds the whole document in memory and saves it to the stream at the end. Header
        /// elements come first. The body layout depends on version: Port elements for 3, and
        /// root-level Transmitter and Receiver elements for 2.
        /// </summary>
        public void Write(Stream stream, Int32 version)
        {
            if (version < 1 || version > LATEST_VERSION)
            {
                throw new ArgumentException(String.Format("Invalid version number. Version must be between 1 and {0}", LATEST_VERSION), "version");
            }

            XmlDocument xmldoc = new XmlDocument();

            // The declaration names no encoding; the XmlTextWriter below is also created without
            // one.
            xmldoc.AppendChild(xmldoc.CreateXmlDeclaration("1.0", null, null));

            XmlElement calibration = xmldoc.CreateElement("Calibration");
            xmldoc.AppendChild(calibration);

            // Save version
            XmlElement node = xmldoc.CreateElement("Version");
            // The version argument is written, not the Version field, so a later Read sets Version
            // to this value.
            node.InnerText = Convert.ToString(version);
            calibration.AppendChild(node);

            // Save calibration date
            node = xmldoc.CreateElement("CalDate");
            // A null CalDate is written as the current UTC time. The u format is yyyy-MM-dd
            // HH:mm:ssZ, so fractions of a second are lost and Read gets back a whole-second time.
            node.InnerText = (CalDate == null ? DateTime.UtcNow : CalDate.Value.ToUniversalTime()).ToString("u");
            calibration.AppendChild(node);

            // Save due date
            node = xmldoc.CreateElement("DueDate");
            // ToUniversalTime treats a Local or Unspecified DueDate as local time, so both the
            // constructor default and values from Read are converted from local time.
            node.InnerText = DueDate.ToUniversalTime().ToString("u");
            calibration.AppendChild(node);

            // Save serial number
            node = xmldoc.CreateElement("SerialNumber");
            // SerialNumber and Signature are written unconditionally, unlike Offset_dB and
            // CalibrationEventId, so Read finds both elements in any file written here.
            node.InnerText = SerialNumber;
            calibration.AppendChild(node);

            // Save Signature
            node = xmldoc.CreateElement("Signature");
            node.InnerText = this.Signature;
            calibration.AppendChild(node);

            //Save Offset_dB
            if(this.Offset_dB != null)
            {
                node = xmldoc.CreateElement("Offset_dB");
                // The nullable is boxed as its Double value and formatted with the invariant
                // culture, so Read's invariant parse gets the same number back.
                node.InnerText = Convert.ToString(this.Offset_dB, CultureInfo.InvariantCulture);
                calibration.AppendChild(node);
            }

            //Save CalibrationEventID
            if(this.CalibrationEventId != null)
            {
                node = xmldoc.CreateElement("CalibrationEventId");
                node.InnerText = this.CalibrationEventId.Value.ToString(CultureInfo.InvariantCulture);
                calibration.AppendChild(node);
            }

            if (version == 3)
            {
                // Writes one Port element per dictionary key, in the dictionary's enumeration
                // order. The ID is the enum name, which Read parses back with Enum.Parse.
                foreach (FrontPort port in Port.Keys)
                {
                    XmlElement portnode = xmldoc.CreateElement("Port");
                    portnode.SetAttribute("ID", port.ToString());

                    // Save transmitter data
                    foreach (TransmitterID tx in Port[port].Tx.Keys)
                    {
                        XmlElement txNode = xmldoc.CreateElement("Transmitter");
                        // The ID is the TransmitterID name, and Read maps it back by its last
                        // character. Tx1 therefore returns as Tx1, and any name not ending in 1
                        // returns as Tx2.
                        txNode.SetAttribute("ID", tx.ToString());
                        XmlUtilities.Serialise(Port[port].Tx[tx], txNode);
                        portnode.AppendChild(txNode);
                    }

                    // Save receiver data
                    XmlElement rx = xmldoc.CreateElement("Receiver");
                    XmlUtilities.Serialise(Port[port].Rx, rx);
                    portnode.AppendChild(rx);

                    calibration.AppendChild(portnode);
                }
            }
            else if (version == 2)
            {
                // The version 2 layout has no port element, so only a single-port calibration can
                // be written, and that port must be FrontPort.Port1 for the lookups below.
                if (Port.Count > 1)
                    throw new ArgumentException("Cannot save a calibration file with more than one port in the v2 Cal file format");

                // Save transmitter data
                foreach (TransmitterID tx in Port[FrontPort.Port1].Tx.Keys)
                {
                    XmlElement txNode = xmldoc.CreateElement("Transmitter");
                    txNode.SetAttribute("ID", tx.ToString());
                    XmlUtilities.Serialise(Port[FrontPort.Port1].Tx[tx], txNode);
                    calibration.AppendChild(txNode);
                }

                // Save receiver data
                XmlElement rx = xmldoc.CreateElement("Receiver");
                XmlUtilities.Serialise(Port[FrontPort.Port1].Rx, rx);
                calibration.AppendChild(rx);
            }

            // Save document
            var xmlTextWriter = new XmlTextWriter(stream, null) { Formatting = Formatting.Indented };
            xmldoc.Save(xmlTextWriter);
        }

        #region GetValueFromData

        /// <summary>
        /// Retreive a value
        /// </summary>
        /// <param name="outProperty">Output parameter</param>
        /// <param name="inProperty">Input parameter</param>
        /// <param name="inValue">value of <code>inProperty</code> to use as search criteria</param>
        /// <param name="freq_kHz">frequency</param>
        /// <param name="data">Calibration data</param>
        /// <returns>the corresponding value of the requested output parameter</returns>
        private static Double? GetValueFromData(Point.Property outProperty, Point.Property inProperty, Double inValue, Double freq_kHz, XmlSerializableDictionary<String, XmlSerializableSortedList<Double, Point[]>> data)
        {
            // Data is keyed by model name, then by frequency in kHz. The first model table, in the
            // dictionary's enumeration order, whose frequency span contains freq_kHz is used. Its
            // two neighbouring frequencies are each searched with GetValueFromPoints, and the
            // results are interpolated linearly in frequency.
            XmlSerializableSortedList<Double, Point[]> dataForModel = null;

            // Try to find which model this data is nearest to
            foreach (XmlSerializableSortedList<Double, Point[]> dataForFrequency in data.Values)
            {
                // Keys of a sorted list ascend, so the first and last keys bound the table's span;
                // empty tables are skipped.
                if (dataForFrequency.Count > 0 && dataForFrequency.Keys[0] <= freq_kHz && freq_kHz <= dataForFrequency.Keys[dataForFrequency.Count - 1])
                {
                    dataForModel = dataForFrequency;
                    break;
                }
            }

            // No model table covers the frequency, so there is nothing to interpolate.
            if (dataForModel == null) return null;

            // A one-frequency table has no neighbour to interpolate with, so only an exact
            // frequency match gives a value.
            if (dataForModel.Count == 1)
            {
                if (dataForModel.Keys[0] != freq_kHz)
                {
                    return null;
                }
                Point[] points = dataForModel.Values[0];
                return GetValueFromPoints(outProperty, inProperty, inValue, points);
            }

            // Find position
            Int32 k;
            // k stops at the first key above freq_kHz, or at the last index when none is found
            // among 1 to Count - 2. With keys 100, 200, 300: freq 150 gives k = 1, freq 250 or 300
            // gives k = 2, and freq 200 also gives k = 2, interpolating from 200 itself.
            for (k = 1; k < dataForModel.Count - 1; k++)
            {
                if (dataForModel.Keys[k] > freq_kHz)
                {
                    break;
                }
            }

            Double below = dataForModel.Keys[k - 1];
            Double above = dataForModel.Keys[k];

            Double? valueBelow = GetValueFromPoints(outProperty, inProperty, inValue, dataForModel.Values[k - 1]);
            Double? valueAbove = GetValueFromPoints(outProperty, inProperty, inValue, dataForModel.Values[k]);

            // If either neighbour has no value, the whole lookup yields null; there is no fallback
            // to the other side.
            if (valueBelow == null || valueAbove == null)
            {
                return null;
            }

            // The interpolation is linear in frequency: with 10 at 200 kHz and 14 at 300 kHz, freq
            // 250 gives 10 + (4 / 100) * 50 = 12.
            return valueBelow + ((valueAbove - valueBelow) / (above - below)) * (freq_kHz - below);
        }

        /// <summary>
        /// Uses the same frequency search and interpolation as the Point overload, for tables that
        /// hold attenuator points per bias key. maxPower selects the bias key at both neighbouring
        /// frequencies. A key missing at either one throws KeyNotFoundException instead of
        /// returning null.
        /// </summary>
        private static Double? GetValueFromData(AttnToDbmPoint.Property outProperty, AttnToDbmPoint.Property inProperty, Double inValue, Double freq_kHz, XmlSerializableDictionary<String, XmlSerializableSortedList<Double, XmlSerializableSortedDictionary<Int32, AttnToDbmPoint[]>>> data, Int32 maxPower)
        {
            XmlSerializableSortedList<Double, XmlSerializableSortedDictionary<Int32, AttnToDbmPoint[]>> dataForModel = null;

            // Try to find which model this data is nearest to
            foreach (XmlSerializableSortedList<Double, XmlSerializableSortedDictionary<Int32, AttnToDbmPoint[]>> dataForFrequency in data.Values)
            {
                if (dataForFrequency.Count > 0 && dataForFrequency.Keys[0] <= freq_kHz && freq_kHz <= dataForFrequency.Keys[dataForFrequency.Count - 1])
                {
                    dataForModel = dataForFrequency;
                    break;
                }
            }

            if (dataForModel == null) return null;

            // As in the Point overload, a single-frequency table needs an exact frequency match.
            if (dataForModel.Count == 1)
            {
                if (dataForModel.Keys[0] != freq_kHz)
                {
                    return null;
                }
                XmlSerializableSortedDictionary<Int32, AttnToDbmPoint[]> points = dataForModel.Values[0];
                return GetValueFromPoints(outProperty, inProperty, inValue, points, maxPower);
            }

            // Find position
            Int32 k;
            for (k = 1; k < dataForModel.Count - 1; k++)
            {
                if (dataForModel.Keys[k] > freq_kHz)
                {
                    break;
                }
            }

            Double below = dataForModel.Keys[k - 1];
            Double above = dataForModel.Keys[k];

            Double? valueBelow = GetValueFromPoints(outProperty, inProperty, inValue, dataForModel.Values[k - 1], maxPower);
            Double? valueAbove = GetValueFromPoints(outProperty, inProperty, inValue, dataForModel.Values[k], maxPower);

            if (valueBelow == null || valueAbove == null)
            {
                return null;
            }

            return valueBelow + ((valueAbove - valueBelow) / (above - below)) * (freq_kHz - below);
        }

        /// <summary>
        /// Gives the span of outProperty values available at freq_kHz and bias key maxPower,
        /// picking the model table as GetValueFromData does. It returns null when no table covers
        /// the frequency or a single-frequency table does not match exactly. Otherwise it takes the
        /// ranges at the two neighbouring frequencies and combines them with Range.Intersect,
        /// without interpolating.
        /// </summary>
        private static Range GetRangeFromData(AttnToDbmPoint.Property outProperty, Double freq_kHz, XmlSerializableDictionary<String, XmlSerializableSortedList<Double, XmlSerializableSortedDictionary<Int32, AttnToDbmPoint[]>>> data, Int32 maxPower)
        {
            XmlSerializableSortedList<Double, XmlSerializableSortedDictionary<Int32, AttnToDbmPoint[]>> dataForModel = null;

            // Try to find which model this data is nearest to
            foreach (XmlSerializableSortedList<Double, XmlSerializableSortedDictionary<Int32, AttnToDbmPoint[]>> dataForFrequency in data.Values)
            {
                if (dataForFrequency.Count > 0 && dataForFrequency.Keys[0] <= freq_kHz && freq_kHz <= dataForFrequency.Keys[dataForFrequency.Count - 1])
                {
                    dataForModel = dataForFrequency;
                    break;
                }
            }

            if (dataForModel == null) return null;

            if (dataForModel.Count == 1)
            {
                if (dataForModel.Keys[0] != freq_kHz)
                {
                    return null;
                }
                XmlSerializableSortedDictionary<Int32, AttnToDbmPoint[]> points = dataForModel.Values[0];
                return GetRangeFromPoints(outProperty, points, maxPower);
            }

            // Find position
            Int32 k;
            // The neighbour search is identical to GetValueFromData's, so the same frequency picks
            // the same two tables as a value lookup.
            for (k = 1; k < dataForModel.Count - 1; k++)
            {
                if (dataForModel.Keys[k] > freq_kHz)
                {
                    break;
                }
            }

            Double below = dataForModel.Keys[k - 1];
            Double above = dataForModel.Keys[k];

            Range rangeBelow = GetRangeFromPoints(outProperty, dataForModel.Values[k - 1], maxPower);
            Range rangeAbove = GetRangeFromPoints(outProperty, dataForModel.Values[k], maxPower);

            return new Range(rangeBelow.Intersect(rangeAbove));
        }

        /// <summary>
        /// Raw-to-dBm variant of the same search. Data is keyed by model, then by frequency, and
        /// holds plain point arrays with no bias key.
        /// </summary>
        private static Double? GetValueFromData(RawToDbmPoint.Property outProperty, RawToDbmPoint.Property inProperty, Double inValue, Double freq_kHz, XmlSerializableDictionary<String, XmlSerializableSortedList<Double, RawToDbmPoint[]>> data)
        {
            XmlSerializableSortedList<Double, RawToDbmPoint[]> dataForModel = null;

            // Try to find which model this data is nearest to
            foreach (XmlSerializableSortedList<Double, RawToDbmPoint[]> dataForFrequency in data.Values)
            {
                if (dataForFrequency.Count > 0 && dataForFrequency.Keys[0] <= freq_kHz && freq_kHz <= dataForFrequency.Keys[dataForFrequency.Count - 1])
                {
                    dataForModel = dataForFrequency;
                    break;
                }
            }

            if (dataForModel == null) return null;

            if (dataForModel.Count == 1)
            {
                if (dataForModel.Keys[0] != freq_kHz)
                {
                    return null;
                }
                RawToDbmPoint[] points = dataForModel.Values[0];
                return GetValueFromPoints(outProperty, inProperty, inValue, points);
            }

            // Find position
            Int32 k;
            for (k = 1; k < dataForModel.Count - 1; k++)
            {
                if (dataForModel.Keys[k] > freq_kHz)
                {
                    break;
                }
            }

            Double below = dataForModel.Keys[k - 1];
            Double above = dataForModel.Keys[k];

            Double? valueBelow = GetValueFromPoints(outProperty, inProperty, inValue, dataForModel.Values[k - 1]);
            Double? valueAbove = GetValueFromPoints(outProperty, inProperty, inValue, dataForModel.Values[k]);

            if (valueBelow == null || valueAbove == null)
            {
                return null;
            }

            return valueBelow + ((valueAbove - valueBelow) / (above - below)) * (freq_kHz - below);
        }

        /// <summary>
        /// Points for the bias key must ascend by inProperty, since the end tests compare with the
        /// first and last points. Inputs outside them extrapolate from the two end points without
        /// clipping. Example: Power 30, 35, 40 with Att 20, 10, 0 and inValue 32 picks points 0 and
        /// 1, returning 20 + (10 - 20) / 5 * 2 = 16; inValue 45 returns -10.
        /// </summary>
        private static Double? GetValueFromPoints(AttnToDbmPoint.Property outProperty, AttnToDbmPoint.Property inProperty, Double inValue, XmlSerializableSortedDictionary<Int32, AttnToDbmPoint[]> points, Int32 maxPower)
        {
            // A missing bias key throws with the list of available keys rather than returning
            // null.
            if (!points.ContainsKey(maxPower))
                throw new KeyNotFoundException($"Calibration data not available for bias mode {maxPower}. Available modes: {string.Join(", ", points.Keys)}");
            if (points[maxPower].Length == 0) return null;
            // A single point gives a value only for an exact input match.
            if (points[maxPower].Length == 1)
            {
                if (points[maxPower][0].m_values[(Int32)inProperty] != inValue) return null;
                return points[maxPower][0].m_values[(Int32)outProperty];
            }

            Int32 first, second;

            if (inValue <= points[maxPower][0].m_values[(Int32)inProperty])
            {
                first = 0;
                second = 1;
            }
            else if (inValue >= points[maxPower][points[maxPower].Length - 1].m_values[(Int32)inProperty])
            {
                first = points[maxPower].Length - 2;
                second = points[maxPower].Length - 1;
            }
            else
            {
                Int32 i; // search for 2 surrounding points
                for (i = 1; i < points[maxPower].Length; i++)
                {
                    if (inValue < points[maxPower][i].m_values[(Int32)inProperty])
                    {
                        break;
                    }
                }
                first = i - 1;
                second = i;
            }

            Double denominator = (points[maxPower][second].m_values[(Int32)inProperty] - points[maxPower][first].m_values[(Int32)inProperty]);

            // Denominators below 0.01 return the second point's output instead of dividing. This
            // includes zero, and negative values from repeated or descending inputs.
            if (denominator < 0.01)
            {
                return points[maxPower][second].m_values[(Int32)outProperty];
            }
            else
            {
                Double lowOutVal = points[maxPower][first].m_values[(Int32)outProperty];
                Double highOutVal = points[maxPower][second].m_values[(Int32)outProperty];
                return lowOutVal + (highOutVal - lowOutVal) / denominator * (inValue - points[maxPower][first].m_values[(Int32)inProperty]);
            }
        }

        /// <summary>
        /// Returns the output values of the first and last points as the range ends; for points
        /// ascending by power, this is the lowest and highest calibrated power. An empty array
        /// gives new Range(), which GetCalibratedAttenPowerRange_dBm tests with IsEmpty.
        /// </summary>
        private static Range GetRangeFromPoints(AttnToDbmPoint.Property outProperty, XmlSerializableSortedDictionary<Int32, AttnToDbmPoint[]> points, Int32 maxPower)
        {
            if (!points.ContainsKey(maxPower))
                throw new KeyNotFoundException($"Calibration data not available for bias mode {maxPower}. Available modes: {string.Join(", ", points.Keys)}");
            if (points[maxPower].Length == 0) return new Range();
            return new Range(points[maxPower][0].m_values[(Int32)outProperty], points[maxPower][points[maxPower].Length - 1].m_values[(Int32)outProperty]);
        }

        /// <summary>
        /// Used for receiver tables. Unlike the attenuator overload, only an exact zero denominator
        /// is a shortcut. The interpolated value is clipped to the outputs of the two chosen
        /// points, so inputs beyond the table return the nearest end output. Example: Raw 1.0 and
        /// 2.0 with Power -40 and -20, and inValue 3.0, computes -40 + 20 * 2 = 0, which is clipped
        /// to -20.
        /// </summary>
        private static Double? GetValueFromPoints(Point.Property outProperty, Point.Property inProperty, Double inValue, Point[] points)
        {
            if (points.Length == 0) return null;
            if (points.Length == 1)
            {
                if (points[0].m_values[(Int32)inProperty] != inValue) return null;
                return points[0].m_values[(Int32)outProperty];
            }

            Int32 first, second;

            // Inputs at or below the first point use the first two points, and those at or above
            // the last use the last two. Points must ascend by inProperty for this and the search
            // below.
            if (inValue <= points[0].m_values[(Int32)inProperty])
            {
                first = 0;
                second = 1;
            }
            else if (inValue >= points[points.Length - 1].m_values[(Int32)inProperty])
            {
                first = points.Length - 2;
                second = points.Length - 1;
            }
            else
            {
                Int32 i; // search for 2 surrounding points
                for (i = 1; i < points.Length; i++)
                {
                    if (inValue < points[i].m_values[(Int32)inProperty])
                    {
                        break;
                    }
                }
                first = i - 1;
                second = i;
            }

            var denominator = (points[second].m_values[(Int32)inProperty] - points[first].m_values[(Int32)inProperty]);
            if (denominator == 0)
            {
                return points[second].m_values[(Int32)outProperty];
            }
            else
            {
                var min = points[first].m_values[(Int32)outProperty];
                var max = points[second].m_values[(Int32)outProperty];

                var slopeValue = (min + (max - min)/denominator*(inValue - points[first].m_values[(Int32)inProperty]));

                if (slopeValue >= min && slopeValue <= max || slopeValue >= max && slopeValue <= min)
                {
                    //Requested point is within the range described by our calibration point available
                    return slopeValue;
                }
                else
                {
                    //Requested point is outside the range described. Clip at the boundaries.
                    if (max > min)
                    {
                        // When outputs rise, results above max clip to max and those below clip to
                        // min; the else branch handles falling outputs the other way round.
                        return slopeValue >= max ? max : min;
                    }
                    else
                    {
                        return slopeValue >= min ? min : max;
                    }
                }
            }
        }

        /// <summary>
        /// Used by TxData.GetPower_dBm and GetPower_raw. Inputs outside the table are first moved
        /// onto the nearest end point, so they return that point's output. Example: Raw 1.0 and 2.0
        /// with Power 30 and 40, and inValue 0.5, is moved to 1.0 and returns 30.
        /// </summary>
        private static Double? GetValueFromPoints(RawToDbmPoint.Property outProperty, RawToDbmPoint.Property inProperty, Double inValue, RawToDbmPoint[] points)
        {
            if (points.Length == 0) return null;
            if (points.Length == 1)
            {
                if (points[0].m_values[(Int32)inProperty] != inValue) return null;
                return points[0].m_values[(Int32)outProperty];
            }

            Int32 first, second;

            if (inValue <= points[0].m_values[(Int32)inProperty])
            {
                first = 0;
                second = 1;
                inValue = points[0].m_values[(Int32)inProperty];
            }
            else if (inValue >= points[points.Length - 1].m_values[(Int32)inProperty])
            {
                first = points.Length - 2;
                second = points.Length - 1;
                inValue = points[points.Length - 1].m_values[(Int32)inProperty];
            }
            else
            {
                Int32 i; // search for 2 surrounding points
                for (i = 1; i < points.Length; i++)
                {
                    if (inValue < points[i].m_values[(Int32)inProperty])
                    {
                        break;
                    }
                }
                first = i - 1;
                second = i;
            }


            var denominator = points[second].m_values[(Int32) inProperty] - points[first].m_values[(Int32) inProperty];

            if (denominator == 0)
                return points[second].m_values[(Int32)outProperty];

            var lowOutVal = points[first].m_values[(Int32) outProperty];
            var highOutVal = points[second].m_values[(Int32) outProperty];

            var slopeValue = lowOutVal + (highOutVal - lowOutVal)/denominator*(inValue - points[first].m_values[(Int32) inProperty]);

            if (slopeValue >= lowOutVal && slopeValue <= highOutVal || slopeValue >= highOutVal && slopeValue <= lowOutVal)
            {
                //Requested point is within the range described by our calibration point available
                return slopeValue;
            }
            else
            {
                //Requested point is outside the range described. Clip at the boundaries.
                if (highOutVal > lowOutVal)
                {
                    return slopeValue >= highOutVal ? highOutVal : lowOutVal;
                }
                else
                {
                    return slopeValue >= lowOutVal ? lowOutVal : highOutVal;
                }
            }
        }

        #endregion

        /// <summary>
        /// Holds one port's calibration: a TxData for every TransmitterID value and one RxData,
        /// each built with a back reference to the owning Calibration. The constructor is internal,
        /// so instances come from Calibration's constructor and Read.
        /// </summary>
        public class PortData
        {
            public XmlSerializableDictionary<TransmitterID,TxData> Tx;
            public RxData Rx;

            internal PortData(Calibration parent)
            {
                Tx = new XmlSerializableDictionary<TransmitterID, TxData>();
                foreach (TransmitterID tx in Enum.GetValues(typeof(TransmitterID)))
                {
                    Tx[tx] = new TxData(parent, tx);
                }
                Rx = new RxData(parent);

            }
        }

        /// <summary>
        /// Holds one transmitter's tables. m_parent and m_id come from the public constructor or,
        /// after XML deserialisation, from the Parent and ID setters. Every lookup method reads
        /// m_parent.FrontEndLosses.Tx[m_id], so both must be set first.
        /// </summary>
        [XmlRoot("TxData")]
        public class TxData
        {
            /// <summary>
            /// Set automatically by Calibration.cs
            /// </summary>
            private   Calibration m_parent;

            /// <summary>
            /// Reference back to parent for which TX this belongs to
            /// </summary>
            private TransmitterID m_id;

            /// <summary>
            /// Default span of 33.0 to 43.0, which GetAverageSlope intersects with the power range
            /// found in the tables.
            /// </summary>
            public Range CalibratedRange = new Range(33.0, 43.0);

            /// <summary>
            /// Keyed by integer bias key and then by FETID; version 1 conversion fills key 100 with
            /// a factor of 1.0 for every FETID.
            /// </summary>
            public XmlSerializableSortedDictionary<int, XmlSerializableDictionary<FETID, float>> BiasFactors = new XmlSerializableSortedDictionary<int, XmlSerializableDictionary<FETID, float>>();
            public XmlSerializableSortedDictionary<Int32, Int32> HpaAttenuationLevels = new XmlSerializableSortedDictionary<int, int>();

            /// <summary>
            /// Maps model name to frequency to raw/power points; used by GetPower_dBm and
            /// GetPower_raw.
            /// </summary>
            public XmlSerializableDictionary<String, XmlSerializableSortedList<Double, RawToDbmPoint[]>> RawToDbmData = new XmlSerializableDictionary<string, XmlSerializableSortedList<Double, RawToDbmPoint[]>>();
            /// <summary>
            /// Maps model name to frequency to bias key to attenuator/power points; used by
            /// GetAttenuatorValue, GetSlope and the calibrated power range.
            /// </summary>
            public XmlSerializableDictionary<String, XmlSerializableSortedList<Double, XmlSerializableSortedDictionary<Int32, AttnToDbmPoint[]>>> AttnToDbmData = new XmlSerializableDictionary<String, XmlSerializableSortedList<Double, XmlSerializableSortedDictionary<Int32, AttnToDbmPoint[]>>>();

            /// <summary>
            /// Leaves m_parent and m_id unset; Parent and ID have to be assigned before any lookup.
            /// </summary>
            internal TxData()
            {
            }

            public TxData(Calibration parent, TransmitterID id)
            {
                m_parent = parent;
                m_id = id;
            }

            internal Calibration Parent
            {
                set
                {
                    m_parent = value;
                }
            }
            internal TransmitterID ID
            {
                set
                {
                    m_id = value;
                }
            }

            /// <summary>
            /// Calculate the attenuator value corresponding to the given parameters.
            /// </summary>
            /// <param name="freq_kHz">Frequency in kilohertz</param>
            /// <param name="power_dBm">Target output power at IQA port</param>
            /// <returns>Value to write to the attenuator</returns>
            public Double? GetAttenuatorValue(Double freq_kHz, Double power_dBm, Int32 maxPower)
            {
                // The target port power is raised by this transmitter's front-end loss at the
                // frequency before the table search, the same shift GetInternalPower_dBm applies.
                // For example, 40 dBm with 1.5 dB of loss looks up 41.5 dBm.
                Double losses = m_parent.FrontEndLosses.Tx[m_id].GetLoss_dB(freq_kHz);

                Double? value = Calibration.GetValueFromData(AttnToDbmPoint.Property.Att, AttnToDbmPoint.Property.Power, (power_dBm + losses), freq_kHz, AttnToDbmData, maxPower);

                // Null passes through, and negative results become 0. Because the attenuator
                // lookup extrapolates past the table ends, powers outside the table can produce
                // negative values that end up as 0.
                return (value == null || value > 0) ? value : 0; // Negative attenuation is impossible
            }

            /// <summary>
            /// Adds the loss to a port power; null in gives null out. RxData's method of the same
            /// name subtracts instead.
            /// </summary>
            internal Double? GetInternalPower_dBm(Double freq_kHz, Double? power_dBm)
            {
                Double? output = power_dBm;
                Double losses = m_parent.FrontEndLosses.Tx[m_id].GetLoss_dB(freq_kHz);

                if (output == null) return null;

                return output + losses;
            }
            /// <summary>
            /// Get the power corresponding to the given parameters.
            /// </summary>
            /// <param name="freq_kHz">Frequency in kilohertz</param>
            /// <param name="rawPower_mV">ADC reading taken at the PIM port with the generator output set to the highest power available</param>
            /// <returns>Power output at the PIM port</returns>
            public Double? GetPower_dBm(Double freq_kHz, Double rawPower_mV)
            {
                // The table power has this transmitter's loss subtracted, the reverse of the shift
                // GetAttenuatorValue applies. For example, 41.5 dBm from the table with 1.5 dB of
                // loss returns 40 dBm.
                Double losses = m_parent.FrontEndLosses.Tx[m_id].GetLoss_dB(freq_kHz);
                Double? value = Calibration.GetValueFromData(RawToDbmPoint.Property.Power, 
                                                             RawToDbmPoint.Property.Raw, 
                                                             rawPower_mV, 
                                                             freq_kHz, 
                                                             this.RawToDbmData);

                if (value == null)
                {
                    return null;
                }
                else
                {
                    return value - losses;
                }
            }

            /// <summary>
            /// Get the approximate ADC raw value for a given frequency and power in dBm
            /// </summary>
            /// <param name="freq_kHz">Frequency in kilohertz</param>
            /// <param name="power_dBm">Power output at the PIM port</param>
            /// <returns>ADC reading taken at the PIM port with the generator output set to the highest power available</returns>
            public Double? GetPower_raw(Double freq_kHz, Double power_dBm)
            {
                Double losses = m_parent.FrontEndLosses.Tx[m_id].GetLoss_dB(freq_kHz);
                // The inverse of GetPower_dBm: the port power plus the loss is looked up for Raw.
                // Powers beyond the table ends return the end points' raw values, because the
                // raw-to-dBm lookup clamps its input.
                return Calibration.GetValueFromData(RawToDbmPoint.Property.Raw, 
                                                    RawToDbmPoint.Property.Power, 
                                                    power_dBm + losses, 
                                                    freq_kHz, 
                                                    this.RawToDbmData);
            }

            /// <summary>
            /// Get the Generator to PIM port's slope in dBm/dB between two given powers.
            /// </summary>
            /// <param name="freq_kHz">Frequency in kilohertz</param>
            /// <param name="currentPower_dBm">Output power before the change</param>
            /// <param name="targetPower_dBm">Target output power</param>
            /// <returns></returns>
            public Double? GetSlope(Double freq_kHz, Double currentPower_dBm, Double targetPower_dBm, Int32 biasMode)
            {
                // Equal powers return null straight away. Otherwise the slope is power change over
                // attenuator change at the given bias mode. A null attenuation at either power,
                // equal attenuations, or a result of zero or below all give null.
                if (currentPower_dBm == targetPower_dBm)
                {
                    return null;
                }

                Double? currentAttenuation = GetAttenuatorValue(freq_kHz, currentPower_dBm, biasMode);
                Double? targetAttenuation = GetAttenuatorValue(freq_kHz, targetPower_dBm, biasMode);

                if (targetAttenuation != null && currentAttenuation != null && targetAttenuation.Value != currentAttenuation.Value)
                {
                    // Example: 35 dBm at attenuation 12 and 40 dBm at attenuation 14 give (35 -
                    // 40) / (12 - 14) = 2.5.
                    Double slope = (currentPower_dBm - targetPower_dBm) / (currentAttenuation.Value - targetAttenuation.Value);
                    if(slope <= 0)
                    {
                        return null; //Don't want to return a negative slope, not valid for our calibration
                    }
                    return slope;
                }
                return null;
            }

            /// <summary>
            /// Get the average slope on the supplied freq or the whole range of valid powers for this unit
            /// </summary>
            /// <param name="freq_kHz"></param>
            /// <param name="biasMode"></param>
            /// <returns></returns>
            public Double? GetAverageSlope(Double freq_kHz, Int32 biasMode)
            {
                //Calculate average slope over the calibrated area
                Range validRange     = this.GetCalibratedAttenPowerRange_dBm(freq_kHz, biasMode);
                // The range is null when no model table covers the frequency.
                if (validRange == null) return null;
                // The slope is taken between the ends of the tables' power range clipped to
                // CalibratedRange; if those ends coincide, GetSlope returns null.
                Range requiredRange  = validRange.Intersect(this.CalibratedRange);
                return this.GetSlope(freq_kHz, requiredRange.Start, requiredRange.End, biasMode);
            }

            public Range GetCalibratedAttenPowerRange_dBm(Double freq_kHz, Int32 biasMode)
            {
                // The table's power span at this bias key is shifted down by the front-end loss,
                // putting it in the same port-power terms as GetAttenuatorValue's argument. For
                // example, a table span of 34.5 to 44.5 with 1.5 dB of loss becomes 33 to 43.
                Double losses = m_parent.FrontEndLosses.Tx[m_id].GetLoss_dB(freq_kHz);

                Range result     = Calibration.GetRangeFromData(AttnToDbmPoint.Property.Power, freq_kHz, this.AttnToDbmData, biasMode);
                // Null and empty ranges are passed back unshifted.
                return (result == null || result.IsEmpty) ? result : new Range(result.Start - losses, result.End - losses);
            }

        }

        /// <summary>
        /// Layout of version 1 transmitter elements, read only during conversion in Read: model
        /// name to frequency to three-value Points.
        /// </summary>
        public class TxDataV1 
        {
            public XmlSerializableDictionary<String, XmlSerializableSortedDictionary<Double, Point[]>> Data = new XmlSerializableDictionary<String, XmlSerializableSortedDictionary<Double, Point[]>>();

            internal TxDataV1()
            {
            }
        }

        /// <summary>
        /// Holds one receiver's tables, keyed by attenuator level, then model name, then frequency,
        /// holding Points with Att, Raw and Power. m_parent comes from the constructor or from the
        /// Parent setter after deserialisation.
        /// </summary>
        [XmlRoot("RxData")]
        public class RxData
        {
            private Calibration m_parent;

            public XmlSerializableDictionary<Byte, XmlSerializableDictionary<String, XmlSerializableSortedList<Double, Point[]>>> Data = new XmlSerializableDictionary<Byte, XmlSerializableDictionary<String, XmlSerializableSortedList<Double, Point[]>>>();

            internal RxData()
            {
            }

            public RxData(Calibration parent)
            {
                m_parent = parent;
                // Creates empty tables for level 0 and for Configuration.Rx.MaxAttenuatorLevel_dB.
                // If that level is 0, the second assignment replaces the first and only one key
                // exists.
                foreach (Byte att in new Byte[] { 0, parent.Configuration.Rx.MaxAttenuatorLevel_dB })
                {
                    Data[att] = new XmlSerializableDictionary<String, XmlSerializableSortedList<Double, Point[]>>();
                }
            }

            internal Calibration Parent
            {
                set
                {
                    m_parent = value;
                }
            }
            /// <summary>
            /// Subtracts the receiver loss from a port power, the reverse sign of TxData's method;
            /// null in gives null out.
            /// </summary>
            internal Double? GetInternalPower_dBm(Double freq_kHz, Double? power_dBm)
            {
                Double? output = power_dBm;
                Double losses = m_parent.FrontEndLosses.Rx.GetLoss_dB(freq_kHz);

                if (output == null) return null;

                return output - losses;
            }
            /// <summary>
            /// Get the power corresponding to the given parameters.
            /// </summary>
            /// <param name="freq_kHz">Frequency in kilohertz</param>
            /// <param name="att">Value read from the attenuator</param>
            /// <param name="rawPower_mV">ADC reading taken at the PIM port with the generator output set to the highest power available</param>
            /// <returns>Power output at the PIM port</returns>
            public Double? GetPower_dBm(Double freq_kHz, Byte att, Double rawPower_mV)
            {
                // The loss is read outside the try, so its failures propagate. The method returns
                // table power plus loss: -60 dBm from the table with 2 dB of loss gives -58 dBm.
                Double losses = m_parent.FrontEndLosses.Rx.GetLoss_dB(freq_kHz);
                Double? value;
                try
                {
                    // An attenuator level without a table makes Data[att] throw
                    // KeyNotFoundException, which the catch turns into null. A null table value
                    // stays null after adding losses.
                    value = Calibration.GetValueFromData(Point.Property.Power, Point.Property.Raw, rawPower_mV, freq_kHz, this.Data[att]);
                    value = value + losses;
                }
                catch (KeyNotFoundException)
                {
                    value = null;
                }

                return value;
            }
        }
        /// <summary>
        /// Something to serialise a point in XML or a binary data stream.
        /// This point has two data values, raw and power.
        /// </summary>
        [XmlRoot("RawToDbmPoint")]
        public class RawToDbmPoint
        {
            /// <summary>
            /// Each member's number is an index into m_values, which lets GetValueFromPoints pick
            /// input and output columns by property instead of by accessor.
            /// </summary>
            public enum Property
            {
                Raw = 0,
                Power = 1
            }

            /// <summary>
            /// Sized from the enum's member count, which is two here. XmlSerializer serialises only
            /// public members, so with it the values travel as the Raw and Power attributes rather
            /// than as this internal array.
            /// </summary>
            internal double[] m_values = new double[Enum.GetValues(typeof(Property)).Length];

            public RawToDbmPoint(Double raw, Double power)
            {
                this.Raw = raw;
                this.Power = power;
            }

            private RawToDbmPoint()
            {
            }

            /// <summary>
            /// Value from ADC
            /// </summary>
            [XmlAttribute("Raw")]
            public Double Raw
            {
                get
                {
                    return m_values[(Int32)Property.Raw];
                }
                set
                {
                    m_values[(Int32)Property.Raw] = value;
                }
            }

            /// <summary>
            /// Value in dBm
            /// </summary>
            [XmlAttribute("Power")]
            public Double Power
            {
                get
                {
                    return m_values[(Int32)Property.Power];
                }
                set
                {
                    m_values[(Int32)Property.Power] = value;
                }
            }
        }

        /// <summary>
        /// Used to serialize an attenuator to power (dBm) calibration point in XML or a binary data stream.
        /// </summary>
        [XmlRoot("AttnToDbmPoint")]
        public class AttnToDbmPoint
        {
            /// <summary>
            /// Attenuator/power point used by TxData's attenuator tables, with the same indexed
            /// storage as RawToDbmPoint.
            /// </summary>
            public enum Property
            {
                Att = 0,
                Power = 1
            }

            /// <summary>
            /// Index 0 holds Att and index 1 holds Power, as the enum values give.
            /// </summary>
            internal double[] m_values = new double[Enum.GetValues(typeof(Property)).Length];

            public AttnToDbmPoint(Double att, Double power)
            {
                this.Att = att;
                this.Power = power;
            }

            private AttnToDbmPoint()
            {
            }

            /// <summary>
            /// Attenuator value in dB
            /// </summary>
            [XmlAttribute("Att")]
            public Double Att
            {
                get
                {
                    return m_values[(Int32)Property.Att];
                }
                set
                {
                    m_values[(Int32)Property.Att] = value;
                }
            }

            /// <summary>
            /// Power in dBm
            /// </summary>
            [XmlAttribute("Power")]
            public Double Power
            {
                get
                {
                    return m_values[(Int32)Property.Power];
                }
                set
                {
                    m_values[(Int32)Property.Power] = value;
                }
            }
        }

        /// <summary>
        /// Something to serialise a point in XML or a binary data stream.
        /// This point has three data values, att, raw and power.
        /// </summary>
        [XmlRoot("Point")]
        public class Point
        {
            /// <summary>
            /// Three-column point used by receiver tables and version 1 transmitter data;
            /// Extrapolate creates them with Att 0 and Raw 0.
            /// </summary>
            public enum Property
            {
                Att = 0,
                Raw = 1,
                Power = 2
            }

            /// <summary>
            /// Three slots, indexed by Att 0, Raw 1 and Power 2, so GetValueFromPoints can read any
            /// column through a Property value.
            /// </summary>
            internal double[] m_values = new double[Enum.GetValues(typeof(Property)).Length];

            public Point(Double att, Double raw, Double power)
            {
                this.Att = att;
                this.Raw = raw;
                this.Power = power;
            }

            private Point()
            {
            }

            /// <summary>
            /// Attenuation value
            /// </summary>
            [XmlAttribute("Att")]
            public Double Att
            {
                get
                {
                    return m_values[(Int32)Property.Att];
                }
                set
                {
                    m_values[(Int32)Property.Att] = value;
                }
            }

            /// <summary>
            /// Raw value
            /// </summary>
            [XmlAttribute("Raw")]
            public Double Raw
            {
                get
                {
                    return m_values[(Int32)Property.Raw];
                }
                set
                {
                    m_values[(Int32)Property.Raw] = value;
                }
            }

            /// <summary>
            /// Power value
            /// </summary>
            [XmlAttribute("Power")]
            public Double Power
            {
                get
                {
                    return m_values[(Int32)Property.Power];
                }
                set
                {
                    m_values[(Int32)Property.Power] = value;
                }
            }
        }
    }
}
