/*
 * Holds a measurement report (identity fields, a list of tests and each test's results) and moves
 * it to and from disk. Read tries XML first and, when that fails, the binary form through
 * BinarySerializationBinder and BinaryIQAReportModel. It then brings a version 1 model up to
 * version 2 by dropping empty tests, filling tags and setpoints, and turning dBc values into dBm.
 * AddResult groups results under the last test while its thresholds, frequencies and product stay
 * the same. Write stores only XML, so a binary file that is read and saved comes back in XML form.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using System.IO;
using System.Text;
using Mirotix.Platform;

using Mirotix.Platform.Units;
using Mirotix.Platform.PIM;
using PIMUnitConverter = Gardezo.Platform.Pim.PimUnitConverter;

namespace Mirotix.Shared.Report.Original
{
    /// <summary>
    /// Public properties with setters form the XML layout; Saved is kept out of it.
    /// </summary>
    public class ReportModel
    {
        /// <summary>
        /// Read returns models at this version, and the constructor stamps it on new ones.
        /// XmlSerializer builds through that constructor, so an XML file without a Version element
        /// reads as current and skips the migration.
        /// </summary>
        public const int LATEST_VERSION = 2;

        public ReportModel()
        {
            Version = LATEST_VERSION;
        }
        /// <summary>
        /// Reads and migrates the file through Read, then copies its fields in with LoadReport;
        /// Version stays at LATEST_VERSION from the chained constructor.
        /// </summary>
        public ReportModel(string fileName) : this()
        {
            LoadReport(Read(fileName));
        }

        public static ReportModel Read(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("Report file name cannot be empty or null");
            }
            ReportModel reportModel = null;
            // XML is tried first; any failure, from a missing file to a malformed document, falls
            // through to the binary attempt.
            try
            {
                using (TextReader textReader = new StreamReader(fileName))
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(ReportModel));
                    reportModel = (ReportModel)xmlSerializer.Deserialize(textReader);
                }
            }
            catch (Exception ex)
            {
                // If the binary attempt fails or yields another type, the caller sees the XML
                // exception, not the binary one.
                try
                {
                    object deserializedItem;
                    using (FileStream fs = new FileStream(fileName, FileMode.Open))
                    {
                        // The binder limits which types the file may name and maps the stored
                        // report type onto BinaryIQAReportModel.
                        BinaryFormatter formatter = new BinaryFormatter()
                        {
                            Binder = new BinarySerializationBinder()
                        };
                        deserializedItem = formatter.Deserialize(fs);
                    }

                    if (deserializedItem is BinaryIQAReportModel)
                    {
                        // ToReportModel marks the result version 1, so the migration below runs
                        // for every binary file.
                        reportModel = ((BinaryIQAReportModel)deserializedItem).ToReportModel();
                    }
                    else
                    {
                        throw ex;
                    }
                }
                catch (Exception)
                {
                    throw ex;
                }
            }

            // Migrates version 1 in place; any other version is returned as read.
            if (reportModel.Version == 1)
            {
                // Iterates a copy because tests are removed from the live list inside the loop,
                // which would break a foreach over that list.
                Test[] tests = new Test[reportModel.Tests.Count];
                reportModel.Tests.CopyTo(tests, 0);
                foreach (Test test in tests)
                {
                    // Dropping tests without results also lets the dBc branch below rely on
                    // Results[0].
                    if (test.Results.Count == 0)
                    {
                        reportModel.Tests.Remove(test);
                    }
                    else
                    {
                        foreach (Result result in test.Results)
                        {
                            // convert tags to new format
                            if (!String.IsNullOrEmpty(result.Description) && result.Tags.Count == 0)
                                result.Tags.Add(result.Description);

                            // Version 1 kept no setpoints, so they are filled from the measured
                            // powers.
                            result.P1Setpoint_dBm = result.P1_dBm;
                            result.P2Setpoint_dBm = result.P2_dBm;
                        }

                        // Only the exact string dBc is converted. The threshold uses the first
                        // result's powers while each result uses its own, and the test is then
                        // marked dBm.
                        if (test.PIMUnits == "dBc")
                        {
                            test.PIMThreshold_dBm = PIMUnitConverter.ToDBm(test.PIMThreshold_dBm, test.Results[0].P1_dBm, test.Results[0].P2_dBm);
                            foreach(Result result in test.Results)
                            {
                                result.PIM_dBm = PIMUnitConverter.ToDBm(result.PIM_dBm, result.P1_dBm, result.P2_dBm);
                                result.PIMPeak_dBm = PIMUnitConverter.ToDBm(result.PIMPeak_dBm, result.P1_dBm, result.P2_dBm);
                            }
                            test.PIMUnits = "dBm";
                        }
                    }
                }
                reportModel.Version = 2;
            }
            
            return reportModel;
        }

        /// <summary>
        /// Writes XML of the whole model, Version included, replacing any file of that name; Saved
        /// is not written.
        /// </summary>
        public void Write(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentException("File name must not be null or empty", "fileName");

            XmlSerializer xmlSerializer = new XmlSerializer(typeof(ReportModel));
            TextWriter textWriter = new StreamWriter(fileName);
            xmlSerializer.Serialize(textWriter, this);
            textWriter.Close();
        }

        /// <summary>
        /// Copies everything except Version. The Tests list is shared, not copied, so changes
        /// through either model show in both. Saved from a model that Read returned is false, since
        /// it is never stored.
        /// </summary>
        public void LoadReport(ReportModel model)
        {
            SerialNumber = model.SerialNumber;
            InstrumentName = model.InstrumentName;
            CalibrationDueDate = model.CalibrationDueDate;
            FirmwareVersion = model.FirmwareVersion;
            SoftwareVersion = model.SoftwareVersion;

            Company = model.Company;
            Operator = model.Operator;
            Site = model.Site;
            Sector = model.Sector;
            Feeder = model.Feeder;
            Remarks = model.Remarks;
            ReportNumber = model.ReportNumber;
            Saved = model.Saved;

            Tests = model.Tests;
        }

        /// <summary>
        /// Appends the result to the last test when that test's thresholds, frequencies and product
        /// all match, and otherwise opens a new test first. Example: three calls with the same
        /// settings give one test of three results; changing only the Rx frequency on the fourth
        /// call starts a second test.
        /// </summary>
        public Result AddResult(double? rlThreshold_dB, double pimThreshold_dBm,
                double tx1Frequency_kHz, double tx2Frequency_kHz, double rxFrequency_kHz, int product,
                List<string> tags, DateTime time, double p1Setpoint_dBm, double p2Setpoint_dBm, double p1_dBm, double p2_dBm,
                double? rl1_dB, double? rl2_dB, double pim_dBm, double pimPeak_dBm, bool pass, Gardezo.Platform.Location location, bool tx1Enabled, bool tx2Enabled)
        {
            if (Tests == null)
            {
                Tests = new List<Test>();
            }
            if (!IsLastTestValid(rlThreshold_dB, pimThreshold_dBm, tx1Frequency_kHz, tx2Frequency_kHz, rxFrequency_kHz, product))
            {
                Tests.Add(new Test(rlThreshold_dB, pimThreshold_dBm, tx1Frequency_kHz, tx2Frequency_kHz, rxFrequency_kHz, product));
            }
            Test test = Tests[Tests.Count - 1];
            Result result = new Result(tags, time, p1Setpoint_dBm, p2Setpoint_dBm, p1_dBm, p2_dBm, rl1_dB, rl2_dB, pim_dBm, pimPeak_dBm, pass, location, tx1Enabled, tx2Enabled);
            test.Results.Add(result);
            return result;
        }

        /// <summary>
        /// Compares with exact equality; two null RL thresholds count as equal, but null against a
        /// number does not. Only the last test is checked, so returning to earlier settings opens
        /// another test.
        /// </summary>
        private bool IsLastTestValid(double? rlThreshold_dB, double pimThreshold_dBm, double tx1Frequency_kHz, double tx2Frequency_kHz, double rxFrequency_kHz, int product)
        {
            if(Tests == null || Tests.Count == 0)
            {
                return false;
            }
            Test test = Tests[Tests.Count - 1];
            return test.RLThreshold_dB == rlThreshold_dB && test.PIMThreshold_dBm == pimThreshold_dBm && 
                test.Tx1Frequency_kHz == tx1Frequency_kHz && test.Tx2Frequency_kHz == tx2Frequency_kHz && test.RxFrequency_kHz == rxFrequency_kHz && test.Product == product;
        }

        public int Version { get; set; }

        public string SerialNumber { get; set; }

        public string InstrumentName { get; set; }

        public string CalibrationDueDate { get; set; }

        public string FirmwareVersion { get; set; }

        public string SoftwareVersion { get; set; }

        public string Company { get; set; }

        public string Operator { get; set; }

        public string Site { get; set; }

        public string Sector { get; set; }

        public string Feeder { get; set; }

        public string Remarks { get; set; }

        public int ReportNumber { get; set; }

        [XmlIgnore]
        public bool Saved { get; set; }

        public List<Test> Tests { get; set; }

        /// <summary>
        /// Joins site, sector, feeder, operator, today's date and the report number with
        /// underscores. The date is today's, not that of any result, and the month abbreviation
        /// follows the current culture.
        /// </summary>
        public string GetReportFileName()
        {
            return string.Join("_", new Object[] { Site, Sector, Feeder, Operator, DateTime.Now.ToString("yyyyMMMdd"), ReportNumber});
        }
    }

    public class Result
    {
        string m_description;
        DateTime m_time;

        /// <summary>
        /// XmlSerializer uses this constructor, so a stored result without Tx1Enabled or Tx2Enabled
        /// elements reads with both enabled.
        /// </summary>
        public Result()
        {
            Tx1Enabled = true;
            Tx2Enabled = true;
        }
        public Result(List<string> tags, DateTime time, 
            double p1Setpoint_dBm, double p2Setpoint_dBm, double p1_dBm, double p2_dBm,
            double? rl1_dB, double? rl2_dB, double pim_dBm, double pimPeak_dBm, bool pass, Gardezo.Platform.Location location, bool tx1Enabled, bool tx2Enabled) : this()
        {
            // A null tag list becomes an empty one.
            Tags = tags ?? new List<string>();
            Time = time;
            P1Setpoint_dBm = p1Setpoint_dBm;
            P2Setpoint_dBm = p2Setpoint_dBm;
            P1_dBm = p1_dBm;
            P2_dBm = p2_dBm;
            RL1_dB = rl1_dB;
            RL2_dB = rl2_dB;
            PIM_dBm = pim_dBm;
            PIMPeak_dBm = pimPeak_dBm;
            Pass = pass;
            Location = location;
            Tx1Enabled = tx1Enabled;
            Tx2Enabled = tx2Enabled;
        }

        /// <summary>
        /// Composed on read: with a raw description and no tags it returns the raw text; otherwise
        /// it returns the tags joined by spaces, then the location as (latitude, longitude).
        /// Example: tags A and B at latitude 1.5, longitude 2 give "A B (1.5, 2)". Serializing
        /// writes this composed text.
        /// </summary>
        public string Description {
            get
            {
                // Use the raw description if it's set and there are no tags - it was created by V1
                if (!String.IsNullOrEmpty(m_description) && (Tags == null || Tags.Count == 0))
                    return m_description;

                StringBuilder sb = new StringBuilder();

                sb.Append(String.Join(" ", Tags ?? new List<string>()));

                if (Location != null)
                {
                    if (sb.Length > 0)
                        sb.Append(" ");
                    sb.Append(string.Format("({0}, {1})", Location.Latitude, Location.Longitude));
                }

                return sb.ToString();
            }
            set { m_description = value; }
        }

        /// <summary>
        /// Kind must be Utc or Local, and the value is kept in UTC, so a Local time is shifted when
        /// stored.
        /// </summary>
        public DateTime Time {
            get { return m_time; }
            set {
                if(value.Kind == DateTimeKind.Unspecified)
                    throw new ArgumentException("DateTime kind must be specified.", "value");

                m_time = value.ToUniversalTime();
            }
        }

        public int ID { get; set; }

        public List<string> Tags { get; set; }

        /// <summary>
        /// These element names are the stored names; renaming them changes which files can be read.
        /// </summary>
        [XmlElement("P1Setpoint")]
        public double P1Setpoint_dBm { get; set; }

        [XmlElement("P2Setpoint")]
        public double P2Setpoint_dBm { get; set; }

        [XmlElement("P1")]
        public double P1_dBm { get; set; }

        [XmlElement("P2")]
        public double P2_dBm { get; set; }

        [XmlElement("RL1")]
        public double? RL1_dB { get; set; }

        [XmlElement("RL2")]
        public double? RL2_dB { get; set; }

        [XmlElement("PIM")]
        public double PIM_dBm { get; set; }

        [XmlElement("PIMPeak")]
        public double PIMPeak_dBm { get; set; }

        public bool Pass { get; set; }

        public Gardezo.Platform.Location Location { get; set; }

        public bool Tx1Enabled { get; set; }
        public bool Tx2Enabled { get; set; }
    }

    [Serializable]
    public class Test
    {
        /// <summary>
        /// Results starts as an empty list, so AddResult can add to it without a null check.
        /// </summary>
        public Test()
        {
            Results = new List<Result>();
        }
        public Test(double? rlThreshold_dB, double pimThreshold_dBm,
                double tx1Frequency_kHz, double tx2Frequency_kHz, double rxFrequency_kHz, int product) : this()
        {
            RLThreshold_dB = rlThreshold_dB;
            PIMThreshold_dBm = pimThreshold_dBm;
            Tx1Frequency_kHz = tx1Frequency_kHz;
            Tx2Frequency_kHz = tx2Frequency_kHz;
            RxFrequency_kHz = rxFrequency_kHz;
            Product = product;
        }

        /// <summary>
        /// Stored as RLthreshold, with a lower-case t, unlike the property name.
        /// </summary>
        [XmlElement("RLthreshold")]
        public double? RLThreshold_dB { get; set; }

        [XmlElement("PIMThreshold")]
        public double PIMThreshold_dBm { get; set; }

        /// <summary>
        /// Read converts only the string dBc; after that migration the value is dBm.
        /// </summary>
        public string PIMUnits { get; set; }

        public double Tx1Frequency_kHz { get; set; }
        public double Tx2Frequency_kHz { get; set; }
        public double RxFrequency_kHz { get; set; }
        public int Product { get; set; }

        public List<Result> Results { get; set; }
    }
}
