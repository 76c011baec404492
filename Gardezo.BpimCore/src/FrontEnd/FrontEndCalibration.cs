/*
 * Holds a front end's calibration record and moves it between memory and two file formats: an XML
 * layout through Read and Write, and an INI layout through ReadIni and WriteIni. The record has
 * identity fields, option flags, calibration and due dates, a signature and per-route loss tables
 * keyed by back port and front port. Every reader and writer sets the dates through the CalDate
 * and DueDate setters, which store UTC. Each Data entry maps a Path to PathData, whose named bands
 * hold points of frequency in kHz and loss in dB. SetCalibrationInfo checks a new signature,
 * renames the current CalFile to a timestamped backup and rewrites it in the format its extension
 * selects, so a Read call must set CalFile first.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using static Gardezo.Platform.Pim.FrontEndLosses;
using Microsoft.VisualBasic;

namespace Gardezo.BpimCore.FrontEnd
{
    public class FrontEndCalibration
    {
        /// <summary>
        /// Write serialises this value; Read checks the file's version against LATEST_VERSION but
        /// does not copy it here.
        /// </summary>
        public int Version = LATEST_VERSION;
        public const int LATEST_VERSION = 1;

        /// <summary>
        /// Key for Data, naming one back port to front port route. Equality compares both ports,
        /// and the hash is built from the same two port names, so equal paths hash alike.
        /// </summary>
        public class Path
        {
            public readonly BackPort BackPort;
            public readonly FrontPort FrontPort;

            public Path(BackPort backPort, FrontPort frontPort)
            {
                this.BackPort = backPort;
                this.FrontPort = frontPort;
            }

            public override bool Equals(object obj)
            {
                if (!(obj is Path))
                    return false;

                Path other = (Path)obj;
                return BackPort == other.BackPort && FrontPort == other.FrontPort;
            }

            public override int GetHashCode()
            {
                return (BackPort.ToString() + FrontPort.ToString()).GetHashCode();
            }

            public override string ToString()
            {
                return BackPort.ToString() + " " + FrontPort.ToString();
            }
        }

        public string DeviceID;

        public string Model;
        public int CustomOption;
        public string SerialNumber;
        public bool OptionD;
        public bool OptionF;
        public bool OptionB;
        public string Operator;

        /// <summary>
        /// Defaults to the construction time. The setter rejects an Unspecified kind and stores
        /// UTC, so a Local 10:00 at UTC+2 is kept as 08:00 UTC.
        /// </summary>
        private DateTime m_dueDate = DateTime.UtcNow;
        public DateTime DueDate
        {
            get { return m_dueDate; }
            set
            {
                if (value.Kind == DateTimeKind.Unspecified)
                    throw new ArgumentException("DateTime kind must be specified.", nameof(value));

                // Convert to UTC (universal) time for storage
                m_dueDate = value.ToUniversalTime();
            }
        }

        /// <summary>
        /// Null until a reader, a writer or SetCalibrationInfo assigns it. Assign only non-null
        /// values, because the setter reads value.Value.
        /// </summary>
        private DateTime? m_calDate;
        public DateTime? CalDate
        {
            get { return m_calDate; }
            set
            {
                if (value.Value.Kind == DateTimeKind.Unspecified)
                    throw new ArgumentException("DateTime kind must be specified.", nameof(value));

                // Convert to UTC (universal) time for storage
                m_calDate = value.Value.ToUniversalTime();
            }
        }
        public string CalFile { get; set; }

        public string Signature;

        public int? CalibrationEventId;

        /// <summary>
        /// Checks the signature of the date info in the calibration file.
        /// We let the signature be invalid before the iqa cutoff revision, to allow existing systems with no signatures to calibrate
        /// </summary>
        public bool SignatureIsValid
        {
            get
            {
                // Files due before the cutoff pass with no check, so an empty Signature is
                // accepted for them. Later due dates need a CalDate and a signature that verifies
                // over the serial number, CalDate and DueDate.
                if (DueDate < SignUtilities.IqaCalibrationDueSignatureCutoff)
                    return true;

                if (!CalDate.HasValue)
                    return false;

                return SignUtilities.VerifyCalibrationSignature(SerialNumber, CalDate.Value, DueDate, SignUtilities.ProductionCalibrationPublicKey, Signature);
            }
        }

        /// <summary>
        /// Read and ReadIni fill this with Dictionary.Add, so reading into an object that already
        /// holds the same Path throws ArgumentException.
        /// </summary>
        public Dictionary<Path, PathData> Data = new Dictionary<Path, PathData>();

        /// <summary>
        /// constructor
        /// </summary>
        public FrontEndCalibration()
            : this(null)
        { }

        /// <summary>
        /// constructor with filename argument
        /// </summary>
        public FrontEndCalibration(string fileName)
        {
            // A null or empty name gives an empty calibration with DueDate set to now and CalDate
            // null. Any other name is parsed as XML, not INI.
            if (!string.IsNullOrEmpty(fileName))
                Read(fileName);
        }

        /// <summary>
        /// Read the front end calibration
        /// </summary>
        public void Read(Stream stream)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(stream);

            XmlElement root = doc.DocumentElement;

            XmlElement elem;

            //  read version
            elem = (XmlElement)root.SelectSingleNode("Version");
            int version = Convert.ToInt32(elem.InnerText);
            // The file must carry a Version element. Versions at or below LATEST_VERSION are
            // accepted; only a higher number is refused.
            if (version != LATEST_VERSION && version > LATEST_VERSION)
                throw new Exception(string.Format("Calibration file is using a newer incompatible format, please update software. " +
                    "(Version found is {0}, Latest version supported is {1})", version, LATEST_VERSION));

            // Read Device ID
            elem = (XmlElement)root.SelectSingleNode("DeviceID");
            // A missing identity element leaves the field's current value in place rather than
            // clearing it.
            if (elem != null)
            {
                DeviceID = elem.InnerText;
            }

            // read model
            elem = (XmlElement)root.SelectSingleNode("Model");
            if (elem != null)
            {
                Model = elem.InnerText;
            }

            // read the custom option
            elem = (XmlElement)root.SelectSingleNode("CustomOption");
            if (elem != null)
            {
                CustomOption = Convert.ToInt32(elem.InnerText);
            }

            // read the serial number
            elem = (XmlElement)root.SelectSingleNode("SerialNumber");
            if (elem != null)
            {
                SerialNumber = elem.InnerText;
            }

            // read options
            XmlElement options = (XmlElement)root.SelectSingleNode("Options");

            // Convert.ToBoolean accepts the True/False text that Write produces with
            // bool.ToString.
            elem = (XmlElement)options.SelectSingleNode("OptionD");
            if (elem != null)
            {
                OptionD = Convert.ToBoolean(elem.InnerText);
            }
            elem = (XmlElement)options.SelectSingleNode("OptionB");
            if (elem != null)
            {
                OptionB = Convert.ToBoolean(elem.InnerText);
            }
            elem = (XmlElement)options.SelectSingleNode("OptionF");
            if (elem != null)
            {
                OptionF = Convert.ToBoolean(elem.InnerText);
            }

            // Read the operator
            elem = (XmlElement)root.SelectSingleNode("Operator");
            if (elem != null)
            {
                Operator = elem.InnerText;
            }

            elem = (XmlElement)root.SelectSingleNode("CalDate");
            if (elem != null)
            {
                // XmlSerializer converts local-timezone date/time to UTC.  XmlDoucment does not.
                // so its assumed that the string is in UTC.
                DateTime dt = Convert.ToDateTime(elem.InnerText);
                // ToLocalTime treats an Unspecified parse result as UTC and returns a Local value,
                // which the setter accepts and turns back into UTC. The text 2021-03-05 00:00:00
                // therefore ends up stored as 2021-03-05 00:00 UTC.
                this.CalDate = dt.ToLocalTime();

            }
            elem = (XmlElement)root.SelectSingleNode("DueDate");
            if (elem != null)
            {
                // XmlSerializer converts local-timezone date/time to UTC.  XmlDoucment does not.
                // so its assumed that the string is in UTC.
                DateTime dt = Convert.ToDateTime(elem.InnerText);
                // This takes the same round trip as CalDate, so the DueDate setter never sees an
                // Unspecified kind here.
                DueDate = dt.ToLocalTime();

            }
            elem = (XmlElement)root.SelectSingleNode("Signature");
            if (elem != null)
            {
                Signature = elem.InnerText;
            }

            elem = (XmlElement)root.SelectSingleNode("CalibrationEventId");
            if (elem != null)
            {
                // The event ID is optional; when it is absent, the existing value stays, which is
                // null for a fresh object.
                CalibrationEventId = Convert.ToInt32(elem.InnerText, CultureInfo.InvariantCulture);
            }

            // signal routing - recurring nodes
            XmlNodeList list = root.SelectNodes("Path");
            // Each Path element becomes one Data entry, and its Band children become named
            // BandData tables. Each child of a band is read as a point with Freq_kHz and Loss_dB
            // attributes in invariant culture, which matches what Write emits.
            foreach (XmlElement child in list)
            {
                // Port names must match the enum member names as ToString writes them; otherwise
                // Enum.Parse throws.
                BackPort backPort = (BackPort)Enum.Parse(typeof(BackPort), child.GetAttribute("BackPort"));
                FrontPort frontPort = (FrontPort)Enum.Parse(typeof(FrontPort), child.GetAttribute("FrontPort"));

                Path path = new Path(backPort, frontPort);

                PathData pathData = new PathData();

                foreach (XmlElement node in child.SelectNodes("Band"))
                {
                    string band = node.GetAttribute("Name");
                    BandData bandData = new BandData();

                    foreach (XmlElement point in node.ChildNodes)
                    {
                        double frequency = Convert.ToDouble(point.GetAttribute("Freq_kHz"), CultureInfo.InvariantCulture);
                        double loss = Convert.ToDouble(point.GetAttribute("Loss_dB"), CultureInfo.InvariantCulture);
                        bandData.SetLoss(frequency, loss);
                    }

                    // A duplicate band name within one path, or a repeated BackPort/FrontPort
                    // pair, makes Add throw and stops the read part-way.
                    pathData.Bands.Add(band, bandData);
                }
                this.Data.Add(path, pathData);
            }

        }

        /// <summary>
        /// Read the front end calibration
        /// </summary>
        public void Read(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentException("File name must not be null or empty", nameof(fileName));

            if (!File.Exists(fileName))
                throw new FileNotFoundException("Calibration File not found", fileName);

            // CalFile is recorded before parsing, so it names this file even if parsing then
            // throws. SetCalibrationInfo later rewrites this path.
            CalFile = fileName;

            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                Read(stream);
        }

        /// <summary>
        /// Write the front end calibration
        /// </summary>
        public void Write(Stream stream)
        {
            XmlDocument doc = new XmlDocument();

            doc.AppendChild(doc.CreateXmlDeclaration("1.0", null, null));

            XmlElement root = doc.CreateElement("FrontEndCalibration");

            doc.AppendChild(root);

            XmlElement verNode = doc.CreateElement("Version");
            verNode.InnerText = Convert.ToString(this.Version);
            root.AppendChild(verNode);

            // add in the model name
            XmlElement modelNode = doc.CreateElement("Model");
            modelNode.InnerText = Model;
            root.AppendChild(modelNode);
            XmlElement customNode = doc.CreateElement("CustomOption");
            customNode.InnerText = CustomOption.ToString();
            root.AppendChild(customNode);


            // Device ID
            XmlElement deviceIDNode = doc.CreateElement("DeviceID");
            deviceIDNode.InnerText = DeviceID;
            root.AppendChild(deviceIDNode);

            // add in the serial number
            XmlElement serialNumberNode = doc.CreateElement("SerialNumber");
            serialNumberNode.InnerText = SerialNumber;
            root.AppendChild(serialNumberNode);

            // add in options
            XmlElement optionsNode = doc.CreateElement("Options");
            root.AppendChild(optionsNode);

            XmlElement optionDNode = doc.CreateElement("OptionD");
            optionDNode.InnerText = OptionD.ToString();
            optionsNode.AppendChild(optionDNode);

            XmlElement optionBNode = doc.CreateElement("OptionB");
            optionBNode.InnerText = OptionB.ToString();
            optionsNode.AppendChild(optionBNode);

            XmlElement optionFNode = doc.CreateElement("OptionF");
            optionFNode.InnerText = OptionF.ToString();
            optionsNode.AppendChild(optionFNode);

            //Store in UTC for XmlSerializer compatibilty. XmlSerializer uses "u" and UTC to convert DateTime to string
            
            XmlElement calDateNode = doc.CreateElement("CalDate");
            // CalDate must hold a value here, and both file-name Write overloads assign it first.
            // The u format writes text such as 2021-03-05 08:00:00Z, which Read turns back into
            // the same UTC instant.
            calDateNode.InnerText = CalDate.Value.ToUniversalTime().ToString("u");
            root.AppendChild(calDateNode);

            XmlElement dueDateModey = doc.CreateElement("DueDate");
            // DueDate is already UTC, so the u format prints it without any shift.
            dueDateModey.InnerText = DueDate.ToString("u");
            root.AppendChild(dueDateModey);

            // add in the operator
            XmlElement operatorNode = doc.CreateElement("Operator");
            operatorNode.InnerText = Operator;
            root.AppendChild(operatorNode);

            XmlElement signatureNode = doc.CreateElement("Signature");
            signatureNode.InnerText = Signature;
            root.AppendChild(signatureNode);

            // The element is written only when an ID exists, which is why Read treats it as
            // optional.
            if (CalibrationEventId.HasValue)
            {
                XmlElement eventId = doc.CreateElement("CalibrationEventId");
                eventId.InnerText = CalibrationEventId.Value.ToString(CultureInfo.InvariantCulture);
                root.AppendChild(eventId);
            }


            // add in signal routing data
            foreach (KeyValuePair<Path,
                PathData> entry in Data)
            {
                XmlElement pathNode = doc.CreateElement("Path");
                pathNode.SetAttribute("BackPort", entry.Key.BackPort.ToString());
                pathNode.SetAttribute("FrontPort", entry.Key.FrontPort.ToString());

                foreach (KeyValuePair<string, BandData> band in entry.Value.Bands)
                {
                    XmlElement bandNode = doc.CreateElement("Band");
                    bandNode.SetAttribute("Name", band.Key);

                    // Points are written in the order BandData enumerates them, one Point element
                    // each. Invariant culture means a decimal point is always used.
                    foreach (KeyValuePair<double, double> point in band.Value)
                    {
                        XmlElement theData = doc.CreateElement("Point");
                        theData.SetAttribute("Freq_kHz", point.Key.ToString(CultureInfo.InvariantCulture));
                        theData.SetAttribute("Loss_dB", point.Value.ToString(CultureInfo.InvariantCulture));
                        bandNode.AppendChild(theData);
                    }

                    pathNode.AppendChild(bandNode);
                }
                root.AppendChild(pathNode);
            }


            // A null encoding makes XmlTextWriter write UTF-8.
            XmlTextWriter writer = new XmlTextWriter(stream, null);
            writer.Formatting = Formatting.Indented;
            doc.Save(writer);
        }

        /// <summary>
        /// Write the front end calibration
        /// </summary>
        public void Write(string fileName, IFrontEnd frontEnd)
        {
            // Stamps the calibration date with the current UTC time and keeps the existing due
            // date.
            Write(fileName, frontEnd, DateTime.UtcNow, DueDate);
        }

        public void Write(string fileName, IFrontEnd frontEnd, DateTime calDate, DateTime dueDate)
        {
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentException("File name must not be null or empty", nameof(fileName));

            // ToLocalTime treats an Unspecified argument as UTC and yields a Local value, so these
            // setters do not throw here. The stored result is UTC.
            this.CalDate = calDate.ToLocalTime();
            DueDate = dueDate.ToLocalTime();
            // With a front end given, its model, options and custom option replace the stored
            // fields, as does its DeviceID for a BpimFrontEnd. The object keeps these values
            // afterwards. A null front end writes the current fields.
            if (frontEnd != null)
            {
                // save the building blocks

                if (frontEnd is BpimFrontEnd)
                    DeviceID = (frontEnd as BpimFrontEnd).DeviceID;

                Model = frontEnd.Configuration.Model;
                CustomOption = frontEnd.CustomOption;
                OptionB = frontEnd.OptionB;
                OptionD = frontEnd.OptionD;
                OptionF = frontEnd.OptionF;
            }

            // FileMode.Create truncates an existing file.
            using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                Write(stream);
        }

        /// <summary>
        /// Read INI style file
        /// </summary>
        /// <param name="fileName">file to read</param>
        /// <param name="frontEndConfiguration">used to determine unit options</param>
        public void ReadIni(string fileName, FrontEndConfiguration frontEndConfiguration)
        {

            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentException("File name must not be null or empty", nameof(fileName));

            if (!File.Exists(fileName))
                throw new FileNotFoundException("Calibration File not found", fileName);
            CalFile = fileName;

            //populate the dictionary.
            Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>();
            // section starts null, so key lines before the first [header] are skipped. Section
            // names and keys are upper-cased, a repeated header replaces the earlier section, and
            // a repeated key keeps the last value.
            Dictionary<string, string> section = null;
            foreach (var line in File.ReadLines(fileName))
            {
                string text = line.Trim();
                if (text.StartsWith("[") && text.EndsWith("]"))
                {
                    // It's a section header.
                    string sectionName = text.Substring(1, text.Length - 2).ToUpper();
                    section = new Dictionary<string, string>();
                    sections[sectionName] = section;
                }
                else if (text.Length > 0 && section != null)
                {
                    // It's a setting within a section.
                    string[] parts = text.Split(new[] { '=' }, 2);
                    string key = parts[0].ToUpper();
                    string value = parts.Length > 1 ? parts[1] : null;
                    // Signature text is kept exactly as written. Every other value is upper-cased,
                    // so later lookups and letter checks see upper case only.
                    if (key == "SIGNATURE")
                    {
                        section[key] = value;
                    }
                    else
                    {
                        section[key] = value?.ToUpper();
                    }
                }
            }

            Dictionary<string, string> section1;
            if (sections.TryGetValue("GENERAL INFORMATION", out section1))
            {
                // TryGetValue writes its out argument even on a miss, so a missing key sets Model,
                // SerialNumber, DeviceID or Operator to null.
                section1.TryGetValue("MODEL", out Model);
                section1.TryGetValue("SERIAL NUMBER", out SerialNumber);
                section1.TryGetValue("USB SERIAL NUMBER", out DeviceID);
                section1.TryGetValue("OPERATOR", out Operator);

                string modularBlockOptions;
                section1.TryGetValue("OPTIONS", out modularBlockOptions);
                // Options are matched by letter anywhere in the value, so OPTIONS=BF sets B and F
                // and clears D. A missing or empty value clears all three.
                OptionB = !string.IsNullOrEmpty(modularBlockOptions) && modularBlockOptions.Contains("B");
                OptionD = !string.IsNullOrEmpty(modularBlockOptions) && modularBlockOptions.Contains("D");
                OptionF = !string.IsNullOrEmpty(modularBlockOptions) && modularBlockOptions.Contains("F");

                string custom;
                if (section1.TryGetValue("CUSTOM OPTION", out custom))
                {
                    // An unparseable value sets CustomOption to 0, because TryParse assigns its
                    // out argument on failure. A missing key leaves the old value.
                    Int32.TryParse(custom, out CustomOption);
                }

                // Get the Cal Date
                var cultures = CultureInfo.GetCultures(CultureTypes.SpecificCultures);
                var good = false;


                string calDateStr;
                if (section1.TryGetValue("CALIBRATION DATE", out calDateStr))
                {
                    DateTime calDateOut = new DateTime();
                    foreach (var culture in cultures)
                    {
                        good = DateTime.TryParseExact(calDateStr, "d-MMM-yyyy", culture, DateTimeStyles.AllowWhiteSpaces, out calDateOut);
                        if (good)
                        {
                            // The parsed date is marked UTC and passed through ToLocalTime, and
                            // the setter converts it back. As a result, 5-MAR-2021 is stored as
                            // 2021-03-05 00:00 UTC.
                            var calDateUtc = DateTime.SpecifyKind(calDateOut, DateTimeKind.Utc);
                            this.CalDate = calDateUtc.ToLocalTime();
                            break;
                        }
                    }
                    //if not parseable w/ specific culture, try to parse again w/ InvariantCulture
                    if (!good)
                    {
                        // Values in other layouts, such as the u format WriteIni emits, fail the
                        // exact pattern and land here. A failure is only logged, and CalDate keeps
                        // its earlier value.
                        try
                        {
                            var calDateUtc = Convert.ToDateTime(calDateStr);
                            this.CalDate = calDateUtc.ToLocalTime();
                            good = true;
                        }
                        catch (Exception itsJustAnotherString)
                        {
                            Console.WriteLine("Error reading FE calibration date. {0}", itsJustAnotherString.ToString());
                            good = false;
                        }
                    }

                }
                // good is reset so that the fallback below depends only on the due date, not on
                // whether the calibration date parsed.
                good = false;
                string calDueDateStr;
                if (section1.TryGetValue("CALIBRATION DUE DATE", out calDueDateStr))
                {
                    DateTime calDueDateOut = new DateTime();
                    foreach (var culture in cultures)
                    {
                        good = DateTime.TryParseExact(calDueDateStr, "d-MMM-yyyy", culture, DateTimeStyles.AllowWhiteSpaces, out calDueDateOut);
                        if (good)
                        {
                            var calDueUtc = DateTime.SpecifyKind(calDueDateOut, DateTimeKind.Utc);
                            this.DueDate = calDueUtc.ToLocalTime();
                            break;
                        }
                    }
                    //if not parseable w/ specific culture, try to parse again w/ InvariantCulture
                    if (!good)
                    {
                        try
                        {
                            var calDueUtc = Convert.ToDateTime(calDueDateStr);
                            this.DueDate = calDueUtc.ToLocalTime();
                            good = true;
                        }
                        catch (Exception itsJustAnotherString)
                        {
                            Console.WriteLine("Error reading FE calibration due date. {0}", itsJustAnotherString.ToString());
                            good = false;
                        }
                    }

                }

                //report an error with what we have and set a deafult value
                if (good == false)
                {
                    // A missing or unreadable due date sets DueDate to the moment of reading.
                    this.DueDate = DateTime.Now;
                    Console.WriteLine("[BPIM.FrontEndCalibration] Error reading frontend calibration due date. Format not recognized: {0}", calDueDateStr);
                }

                // Datecode is an added check that may be useful. Also for legacy bpim frontendcals
                string datecodeStr;
                if (section1.TryGetValue("DATECODE", out datecodeStr))
                {
                    // DATECODE holds whole seconds since 1904 for the calibration date.
                    // Double.Parse uses the current culture and throws on malformed text. A
                    // mismatch with the value computed from CalDate is only logged.
                    var datecode = Double.Parse(datecodeStr);
                    if (CalDate != null)
                    {
                        var calMatchDate = ConvertToLabViewTimestamp((DateTime)CalDate);
                        if (datecode != calMatchDate)
                        {
                            Console.WriteLine("Error in Date Code. Calculated code does not match code in file");
                        }

                    }
                }

                // Signature becomes null when the key is absent.
                section1.TryGetValue("SIGNATURE", out Signature);

                string eventIDStr;
                if (section1.TryGetValue("CALIBRATION EVENT ID", out eventIDStr))
                {
                    Int32 eventId;
                    // An event ID that is not an integer leaves CalibrationEventId unchanged.
                    if (Int32.TryParse(eventIDStr, out eventId))
                        CalibrationEventId = eventId;
                }
            }
            else
            {
                Console.WriteLine("Error reading FE Cal File. No General Information section found");
                // Without this section no loss data is read, although CalFile already names the
                // file.
                throw new KeyNotFoundException("General Information section not found in calibration file");
            }

            // Every failure in the loss tables, including a missing section or a malformed number,
            // is rethrown as ApplicationException with the cause as its inner exception. Paths
            // added before the failure stay in Data.
            try
            {
                // Band
                var txBand = frontEndConfiguration.TxBands.First();
                FrontPort[] txFrontPorts = txBand.Value.Ports.ToArray();

                foreach (BackPort backPort in new[] { BackPort.Tx1, BackPort.Tx2 })
                {
                    // One Path is created for each front port first, so the loss lines below can
                    // fill the per-port tables by column index.
                    BandData[] bandDataArray = new BandData[txFrontPorts.Length];

                    for (int i = 0; i < txFrontPorts.Length; i++)
                    {
                        PathData pathData = new PathData();

                        Data.Add(new Path(backPort, txFrontPorts[i]), pathData);

                        bandDataArray[i] = new BandData();
                        pathData.Bands.Add(txBand.Key, bandDataArray[i]);
                    }

                    // Tx1 reads the D1 section and Tx2 reads D2.
                    string sectionName = string.Format("{0} LOSS VS FREQUENCY", backPort == BackPort.Tx1 ? "D1" : "D2");
                    // Read Data
                    foreach (var entry in sections[sectionName])
                    {
                        double frequency = Convert.ToDouble(entry.Key.Substring(3, entry.Key.Length - 6).Replace(',', '.'), CultureInfo.InvariantCulture);
                        string[] loss = entry.Value.Split(',');

                        // check for revision B and up files in IQ Artist before A4
                        // I think this existed before A5, A6
                        if (loss.Length == txFrontPorts.Length * 2)
                        {
                            for (int i = 0; i < txFrontPorts.Length; i++)
                            {
                                loss[i] = loss[2 * i] + "." + loss[2 * i + 1];
                            }
                        }

                        // A port beyond the number of values on the line gets a loss of 0.
                        // Frequency is scaled from MHz to kHz for SetLoss.
                        for (int i = 0; i < txFrontPorts.Length; i++)
                        {
                            double lossValue = loss.Length > i
                                ? Convert.ToDouble(loss[i], CultureInfo.InvariantCulture)
                                : 0;
                            bandDataArray[i].SetLoss(frequency * 1000, lossValue);
                        }
                    }
                }

                // Receive
                var rxBand = frontEndConfiguration.RxBands.First();
                foreach (FrontPort port in rxBand.Value.Ports)
                {
                    PathData pathData = new PathData();
                    Data.Add(new Path(BackPort.Rx, port), pathData);

                    BandData bandData = new BandData();
                    pathData.Bands.Add(rxBand.Key, bandData);


                    // Read Data
                    string sectionName = string.Format("RX {0}", port == FrontPort.Port1 ? "REVERSE" : "FORWARD");
                    foreach (var entry in sections[sectionName])
                    {
                        double frequency = Convert.ToDouble(entry.Key.Substring(6, entry.Key.Length - 9).Replace(',', '.'), CultureInfo.InvariantCulture);
                        double loss = Convert.ToDouble((entry.Value).Replace(',', '.'), CultureInfo.InvariantCulture);
                        bandData.SetLoss(frequency * 1000, loss);
                    }
                }
            }
            catch (Exception e)
            {
                throw new ApplicationException("Error reading FE calibration data", e);
            }
        }


        /// <summary>
        /// Write the front end calibration light
        /// </summary>
        public void WriteIni(string fileName, IFrontEnd frontEnd)
        {
            // Stamps the calibration date with the current UTC time and keeps the existing due
            // date.
            WriteIni(fileName, frontEnd, DateTime.UtcNow, DueDate);
        }

        public void WriteIni(string fileName, IFrontEnd frontEnd, DateTime calDate, DateTime dueDate)
        {
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentException("File name must not be null or empty", nameof(fileName));

            // Dates are stored as in Write. Unlike Write, values taken from frontEnd go only to
            // the file and do not replace this object's fields.
            this.CalDate = calDate.ToLocalTime();
            DueDate = dueDate.ToLocalTime();
            using (var writer = new StreamWriter(fileName))
            {
                writer.WriteLine("[GENERAL INFORMATION]");
                writer.WriteLine("MODEL={0}", frontEnd != null ? frontEnd.Configuration.Model : Model);
                writer.WriteLine("SERIAL NUMBER={0}", SerialNumber);
                writer.WriteLine("USB SERIAL NUMBER={0}", frontEnd != null && frontEnd is BpimFrontEnd ? (frontEnd as BpimFrontEnd).DeviceID : DeviceID);
                // Letters are written in B, D, F order, and ReadIni detects them by containment.
                string options = "";
                if (frontEnd != null ? frontEnd.OptionB : OptionB)
                {
                    options += "B";
                }
                if (frontEnd != null ? frontEnd.OptionD : OptionD)
                {
                    options += "D";
                }
                if (frontEnd != null ? frontEnd.OptionF : OptionF)
                {
                    options += "F";
                }
                writer.WriteLine("OPTIONS={0}", options);
                writer.WriteLine("CUSTOM OPTION={0}", frontEnd != null ? frontEnd.CustomOption : CustomOption);
                writer.WriteLine("OPERATOR={0}", Operator);
                // DATECODE is derived from CalDate so that ReadIni can cross-check it. The dates
                // are written in u format, which ReadIni reads through its fallback parse rather
                // than the d-MMM-yyyy pattern.
                writer.WriteLine("DATECODE={0}", ConvertToLabViewTimestamp((DateTime)CalDate).ToString(CultureInfo.InvariantCulture));
                writer.WriteLine("CALIBRATION DATE={0}", ((DateTime)CalDate).ToUniversalTime().ToString("u"));
                writer.WriteLine("CALIBRATION DUE DATE={0}", DueDate.ToUniversalTime().ToString("u"));
                writer.WriteLine("SIGNATURE={0}", Signature);
                if (CalibrationEventId.HasValue)
                {
                    writer.WriteLine($"CALIBRATION EVENT ID={CalibrationEventId.Value}");
                }

                // Forward and Reverse
                foreach (BackPort port in new[] { BackPort.Tx1, BackPort.Tx2 })
                {
                    writer.WriteLine();
                    writer.WriteLine("[{0} LOSS VS FREQUENCY]", port == BackPort.Tx1 ? "D1" : "D2");

                    PathData pathData;
                    // The D section header is always written, but its lines appear only when a
                    // Port1 path exists for that back port. Port2 data becomes a second column
                    // when present.
                    if (Data.TryGetValue(new Path(port, FrontPort.Port1), out pathData))
                    {
                        BandData band1 = pathData.Bands.Values.First();
                        BandData band2 = Data.TryGetValue(new Path(port, FrontPort.Port2), out pathData) ? pathData.Bands.Values.First() : null;

                        for (int i = 0; i < band1.Count; i++)
                        {
                            writer.Write("dB@{0}MHz=", (band1.Frequencies_kHz[i] / 1000).ToString("0.00", CultureInfo.InvariantCulture));
                            if (band2 == null)
                            {
                                writer.WriteLine("{0}", band1.Losses_dB[i].ToString("0.000", CultureInfo.InvariantCulture));
                            }
                            else
                            {
                                // Both columns share one frequency per line, so the two ports must
                                // list the same frequencies in the same order. Otherwise writing
                                // stops with InvalidOperationException.
                                if (band1.Count != band2.Count || band1.Frequencies_kHz[i] != band2.Frequencies_kHz[i])
                                {
                                    throw new InvalidOperationException(
                                        string.Format("{0} FE calibration has different frequencies for port one and two", port));
                                }

                                writer.WriteLine("{0},{1}",
                                    band1.Losses_dB[i].ToString("0.000", CultureInfo.InvariantCulture),
                                    band2.Losses_dB[i].ToString("0.000", CultureInfo.InvariantCulture));
                            }
                        }
                    }
                }

                // Receive
                foreach (FrontPort port in Enum.GetValues(typeof(FrontPort)))
                {
                    PathData pathData;
                    if (Data.TryGetValue(new Path(BackPort.Rx, port), out pathData))
                    {
                        BandData band = pathData.Bands.Values.First();
                        writer.WriteLine();
                        writer.WriteLine("[RX {0}]", port == FrontPort.Port1 ? "REVERSE" : "FORWARD");

                        foreach (var point in band)
                        {
                            writer.WriteLine("dBdBm@{0}MHz={1}", (point.Key / 1000d).ToString("0.00", CultureInfo.InvariantCulture), point.Value.ToString("0.000", CultureInfo.InvariantCulture));
                        }
                    }
                }
            }
        }

        public void SetCalibrationInfo(DateTime calDate, DateTime calDueDate, string signature, int? calibrationEventId, IFrontEnd frontEnd)
        {
            // Validate Signature
            bool signatureValid;
            // Any exception thrown during verification counts as an invalid signature.
            try
            {
                signatureValid = SignUtilities.VerifyCalibrationSignature(SerialNumber, calDate, calDueDate, SignUtilities.ProductionCalibrationPublicKey, signature);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error checking FE calibration signature - {ex}");
                signatureValid = false;
            }		    

            // An invalid signature is refused only when the due date is after the cutoff; an
            // earlier due date is accepted.
            if (!signatureValid && calDueDate > SignUtilities.IqaCalibrationDueSignatureCutoff)
                throw new System.ArgumentException("FE Calibration signature is not valid");

            // CalFile must name an existing file, normally set by Read or ReadIni. The new data is
            // written back to that same path.
            if (!File.Exists(CalFile))
                throw new System.IO.FileNotFoundException("FrontEnd Calibration file not found", CalFile);

            // The CalDate and DueDate setters refuse an Unspecified kind; refuse it here, before
            // the original file is moved away.
            if (calDate.Kind == DateTimeKind.Unspecified || calDueDate.Kind == DateTimeKind.Unspecified)
                throw new System.ArgumentException("DateTime kind must be specified.");

            // Rename the old file for backup
            var filename = CalFile.Contains(".") ? CalFile.Substring(0, CalFile.LastIndexOf('.')) : CalFile;
            filename = filename + "." + DateTime.Now.ToString("yyyy-MM-dd_hh-mm-sstt") + ".bak";

            // From this point the original content exists only under the backup name until the
            // rewrite below completes.
            File.Move(CalFile, filename);

            // An Unspecified kind was refused before the move, so these setters do not throw.
            this.CalDate = calDate;
            DueDate = calDueDate;
            Signature = signature;
            CalibrationEventId = calibrationEventId;
            var fileInfo = new FileInfo(CalFile);

            // The extension picks the format without regard to case: .ini files are rewritten as
            // INI and anything else as XML. Both writers set CalDate and DueDate again from the
            // same arguments.
            if (fileInfo.Extension.ToUpper() == ".INI")
            {
                WriteIni(CalFile, frontEnd, calDate, calDueDate);
            }
            else
            {
                Write(CalFile, frontEnd, calDate, calDueDate);
            }

        }

        /// <summary>
        /// the timestamp used in the front end Labview formatted files
        /// </summary>
        /// <param name="timestamp"></param>
        /// <returns></returns>
        public static DateTime ConvertFromLabViewTimestamp(double timestamp)
        {
            // The base has Unspecified kind, so the result is Unspecified too. An input of 86400
            // gives 2 January 1904 00:00.
            DateTime baseDate = new DateTime(1904, 1, 1, 0, 0, 0, 0);
            return baseDate.AddSeconds(timestamp);
        }

        /// <summary>
        /// Lab view Timestamp is the number of seconds from midnight on January 1, 1904. lv file format spec so not UTC time
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public static double ConvertToLabViewTimestamp(DateTime date)
        {
            // Jan 1 1904 used by front end files
            DateTime baseDate = new DateTime(1904, 1, 1, 0, 0, 0, 0);
            // The date is converted to UTC first, with an Unspecified value treated as local, and
            // any fraction of a second is dropped. So 1904-01-02 00:00:30.7 UTC gives 86430.
            return Math.Floor((date.ToUniversalTime() - baseDate).TotalSeconds);
        }
    }
}
