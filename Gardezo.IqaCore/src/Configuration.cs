/*
 * Holds the IQ core settings as a tree of nested data classes, each of whose constructors seeds
 * defaults, and fills that tree from XML configuration files. The file-name constructor first
 * builds the defaults, checks that the file exists, calls Read and then takes the build standard
 * from the file name. Read calls ReadFile, which follows an Include chain by recursion so that the
 * outermost parent is applied first and each later file overwrites only the elements it contains.
 * After the whole chain is merged, Read checks one cross-field rule. Write serialises the whole
 * object with XmlSerializer instead of using the element paths that ReadFile looks up.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Globalization;
using Gardezo.Platform;
using System.Resources;
using Gardezo.Platform.Pim;
using Gardezo.Platform.Xml;
using Gardezo.Platform.Collections;

namespace Gardezo.IqaCore
{
    #region Configuration

    /// <summary>
    /// Configuration class used to manage the xml configuration files for the IQ core
    /// </summary>
    [Serializable]
    public class Configuration
    {
        /// <summary>
        /// The latest version of the configuration file this DLL will load, or write
        /// </summary>
        public const int LATEST_VERSION = 2;

        #region Properties

        /// <summary>
        /// Configuration file format version
        /// </summary>
        public int Version { get; set; }

        /// <summary>
        /// The product model this configuration is valid for
        /// </summary>
        public string Model { get; set; }

        /// <summary>
        /// The build standard for this configuration file
        /// </summary>
        public UInt32 BuildStandard { get; set; }

        /// <summary>
        /// The available SMA ports for PIM measurement
        /// </summary>
        public List<FrontPort> Ports { get; set; }

        /// <summary>
        /// Set if the analyser supports PIM measurement in the forward direction
        /// </summary>
        public bool ForwardPimSupported { get; set; }

        /// <summary>
        /// IBA Interface board version, 1 if not set (meaning V2.x)
        /// </summary>
        public UInt32 IbaInterfaceboardVersion { get; set; } = 1;

        /// <summary>
        /// The synthesizer related configuration
        /// </summary>
        public SynthData Synth { get; set; }

        /// <summary>
        /// The transmitter related configuration
        /// </summary>
        public TxData Tx { get; set; }

        /// <summary>
        /// The receiver related configuration
        /// </summary>
        public RxData Rx { get; set; }

        /// <summary>
        /// The sweep related configuration
        /// </summary>
        public SweepData Sweep { get; set; }

        /// <summary>
        /// RTF/DTP related configuration
        /// </summary>
        public XmlSerializableDictionary<string, RTFData> RTF { get; set; }

        #endregion

        #region Initialisation

        /// <summary>
        /// Initialises the configuration object with default values
        /// </summary>
        public Configuration()
        {
            // ReadFile never assigns Version, and it rejects any file whose Version differs from
            // LATEST_VERSION, so after a load this value still matches the files read.
            Version = LATEST_VERSION;
            Model = "";
            // The default is one port, Port1. A Ports element in any file of the chain clears this
            // list and refills it, so the last such element wins outright.
            Ports = new List<FrontPort> { FrontPort.Port1 };
            Synth = new SynthData();
            Tx = new TxData();
            Rx = new RxData();
            Sweep = new SweepData();
            // Starts empty. An RTF element replaces the whole dictionary instead of merging
            // entries into it.
            RTF = new XmlSerializableDictionary<string, RTFData>();
        }

        /// <summary>
        /// Initialises the configuration object reading the specified configuration XML file
        /// </summary>
        /// <param name="fileName">Name of the configuration file to initialise from</param>
        public Configuration(string fileName)
            : this()
        {
            // Because of the call to this(), every property already holds its default here. File
            // values overwrite only the properties whose elements are present.
            if (String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("Configuration file name cannot be empty or null");
            }

            // Only the top-level file is checked here. Files named by Include elements are opened
            // by XmlDocument.Load, which throws its own IO exception when a path is missing.
            FileInfo fileInfo = new FileInfo(fileName);
            if (!fileInfo.Exists)
            {
                throw new FileNotFoundException("Configuration file not found", fileName);
            }

            // ReadFile never sets BuildStandard. It stays 0 unless the file name below supplies
            // it, so running Read first does not affect that value.
            Read(fileName);

            // BuildStandard comes from filename
            string[] split = Path.GetFileNameWithoutExtension(fileName).Split('-');
            // The last dash-separated part of the bare file name is the candidate. For example,
            // "a-b-17.xml" gives "a-b-17", which splits into ["a","b","17"], so BuildStandard
            // becomes 17. "a-17.xml" has only two parts and "a-b-x.xml" fails TryParse, so both
            // leave 0.
            uint buildStandard;
            // split[^1] is the last element of the array. The length test requires at least three
            // parts before a number is taken.
            if ((split.Length > 2) && uint.TryParse(split[^1], out buildStandard))
            {
                BuildStandard = buildStandard;
            }
        }

        #endregion

        #region Read/Write Operations

        /// <summary>
        /// Initialises the configuration object using the supplied configuration XML file
        /// </summary>
        /// <param name="fileName">Configuration file to use</param>
        public void Read(string fileName)
        {
            // The validation below runs once, on the merged result of the whole Include chain, so
            // a child file may correct a value that a parent set. Calling Read on an object that
            // is already loaded merges into its current values and does not reset them to
            // defaults.
            ReadFile(fileName);

            // With the defaults, a dead zone of 0.1 against a variance of 0.3 passes. A file that
            // sets the dead zone to 0.5 while keeping a variance of 0.3 throws. Equal values pass.
            if (Tx.PowerDeadZone_dB > Tx.PowerVariance_dB)
            {
                throw new Exception(string.Format("Tx.PowerDeadZone_dB ({0}) is larger than Tx.PowerVariance_dB ({1})", Tx.PowerDeadZone_dB, Tx.PowerVariance_dB));
            }
        }

        /// <summary>
        /// Merges one file of an include chain, after its parents, into this object
        /// </summary>
        private void ReadFile(string fileName)
        {
            // ReadFile is also called recursively for include files, so this check applies to each
            // path in the chain.
            if (String.IsNullOrEmpty(fileName))
            {
                // Each path in the Include chain passes through this check, including the combined
                // paths built for included files.
                throw new ArgumentNullException("Configuration file name cannot be empty or null");
            }

            // Open the XML document
            XmlDocument doc = new XmlDocument();
            // Load throws an XmlException on malformed XML before any value from this file is
            // applied. Values from parents that were already merged stay in place.
            doc.Load(fileName);

            // All lookups are relative paths from the document element, so the root element's own
            // name is never checked.
            XmlElement snTemp, rootNode = doc.DocumentElement;

            // See if we have a parent include file
            snTemp = (XmlElement)rootNode.SelectSingleNode("Include");
            // The recursion happens before this file's own elements are applied. A parent's values
            // are therefore set first, and this file overwrites them. The include path is resolved
            // against the including file's directory: "cfg/child.xml" that includes "base.xml"
            // reads "cfg/base.xml". An empty Include element is ignored.
            if (snTemp != null && !String.IsNullOrEmpty(snTemp.InnerText))
            {
                ReadFile(Path.Combine(Path.GetDirectoryName(fileName), snTemp.InnerText));
            }

            // The Version element is read without a null check, so every file in the chain,
            // parents included, must contain one. Convert.ToInt32 throws a FormatException on
            // non-numeric text.
            snTemp = (XmlElement)rootNode.SelectSingleNode("Version");
            int fileFormat = Convert.ToInt32(snTemp.InnerText);
            // An exact match is required. With LATEST_VERSION at 2, a file at 3 gets the "newer"
            // message and a file at 1 gets the "older" message. Parents are checked first because
            // of the recursion above, so a mismatched parent fails before its child's version is
            // examined.
            if (fileFormat != Configuration.LATEST_VERSION)
            {
                if (fileFormat > Configuration.LATEST_VERSION)
                {
                    throw new Exception(string.Format("Core configuration file is using a newer incompatible format, please update software. (Version found is {0}, version supported is {1}, file is '{2}')", fileFormat, Configuration.LATEST_VERSION, fileName));
                }
                else
                {
                    throw new Exception(string.Format("Core configuration file is using an older incompatible format. (Version found is {0}, version supported is {1}, file is '{2}')", fileFormat, Configuration.LATEST_VERSION, fileName));
                }
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Model");
            if (snTemp != null)
            {
                // An empty Model element sets Model to an empty string. Only a missing element
                // keeps the earlier value.
                Model = snTemp.InnerText;
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Ports");
            if (snTemp != null)
            {
                // Clearing before refilling means an empty Ports element leaves the list empty,
                // not at the default Port1.
                Ports.Clear();
                // An empty separator array splits on whitespace, and RemoveEmptyEntries drops the
                // gaps between runs of it. For example, "Port1  Port2\n" yields ["Port1","Port2"].
                // Duplicate names are kept.
                foreach (string port in snTemp.InnerText.Split(new char[] { }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Enum.Parse matches member names case-sensitively and also accepts numeric
                    // strings. Any other text throws an ArgumentException and stops the load.
                    Ports.Add((FrontPort)Enum.Parse(typeof(FrontPort), port));
                }
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("ForwardPimSupported");
            if (snTemp != null)
            {
                // Convert.ToBoolean on a string accepts only "true" or "false", in any case. Text
                // such as "1" throws a FormatException.
                ForwardPimSupported = Convert.ToBoolean(snTemp.InnerText);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("IbaInterfaceboardVersion");
            if (snTemp != null)
            {
                // The text must parse as an unsigned 16-bit number, from 0 to 65535. Anything
                // outside that range throws an OverflowException.
                IbaInterfaceboardVersion = Convert.ToUInt16(snTemp.InnerText);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Synth/LockDetectLevel_mV");
            if (snTemp != null)
            {
                Synth.LockDetectLevel_mV = Convert.ToUInt16(snTemp.InnerText);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Synth/LockTimeout_ms");
            if (snTemp != null)
            {
                Synth.LockTimeout_ms = Convert.ToInt32(snTemp.InnerText);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Synth/UseSynthHack");
            if (snTemp != null)
            {
                Synth.UseSynthHack = Convert.ToBoolean(snTemp.InnerText);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Synth/LO2Settable");
            if (snTemp != null)
            {
                Synth.LO2Settable = Convert.ToBoolean(snTemp.InnerText);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Synth/FrequencyResolution_kHz");
            if (snTemp != null)
            {
                // Doubles are parsed with the invariant culture, so "0.5" reads the same on
                // machines whose locale uses a comma decimal separator. The integer conversions
                // here pass no culture.
                Synth.FrequencyResolution_kHz = Convert.ToDouble(snTemp.InnerText, CultureInfo.InvariantCulture);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Synth/Alarms/BiasVoltageRange_mV");
            if (snTemp != null)
            {
                // Range.Deserialize is handed the element itself, not its text, so the inner
                // layout of a range element is whatever Range reads.
                Synth.Alarms.BiasVoltageRange_mV = Range.Deserialize(snTemp);
                Range.Deserialize(snTemp);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Synth/Alarms/OutputVoltageRange_mV");
            if (snTemp != null)
            {
                Synth.Alarms.OutputVoltageRange_mV = Range.Deserialize(snTemp);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Tx/AlternateFETConfiguration");
            if (snTemp != null)
            {
                Tx.AlternateFETConfiguration = Convert.ToBoolean(snTemp.InnerText);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Tx/OemHpa");
            if (snTemp != null)
            {
                Tx.OemHpa = Convert.ToBoolean(snTemp.InnerText);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Tx/LowBandName");
            if (snTemp != null)
            {
                Tx.LowBandName = snTemp.InnerText;
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Tx/HighBandName");
            if (snTemp != null)
            {
                Tx.HighBandName = snTemp.InnerText;
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Tx/LowBand_kHz");
            if (snTemp != null)
            {
                // The assignment replaces the default dictionary. Its entries then come only from
                // this element, not from the per-transmitter Range.Empty defaults or from a parent
                // file's values.
                Tx.LowBand_kHz = XmlUtilities.Deserialise<XmlSerializableDictionary<TransmitterID, Range>>(snTemp);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Tx/HighBand_kHz");
            if (snTemp != null)
            {
                Tx.HighBand_kHz = XmlUtilities.Deserialise<XmlSerializableDictionary<TransmitterID, Range>>(snTemp);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Tx/ParkFrequency_kHz");
            if (snTemp != null)
            {
                Tx.ParkFrequency_kHz = Convert.ToDouble(snTemp.InnerText, CultureInfo.InvariantCulture);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Tx/AttenuatorSlope");
            if (snTemp != null)
            {
                Tx.AttenuatorSlope = Convert.ToDouble(snTemp.InnerText, CultureInfo.InvariantCulture);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Tx/UseCalAttenuatorSlope");
            if (snTemp != null)
            {
                Tx.UseCalAttenuatorSlope = Convert.ToBoolean(snTemp.InnerText);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Tx/AttenuatorRange_mV");
            if (snTemp != null)
            {
                Tx.AttenuatorRange_mV = Range.Deserialize(snTemp);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Tx/PowerRange_dBm");
            if (snTemp != null)
            {
                Tx.PowerRange_dBm = Range.Deserialize(snTemp);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Tx/PowerDelay_ms");
            if (snTemp != null)
            {
                // A non-integer value throws a FormatException and stops the load at this point.
                Tx.PowerDelay_ms = Convert.ToInt32(snTemp.InnerText);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Tx/PowerDeadZone_dB");
            if (snTemp != null)
            {
                // The dead zone and variance are read independently. Their relation is enforced
                // only in Read, after the whole chain has been applied.
                Tx.PowerDeadZone_dB = Convert.ToDouble(snTemp.InnerText, CultureInfo.InvariantCulture);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Tx/PowerVariance_dB");
            if (snTemp != null)
            {
                Tx.PowerVariance_dB = Convert.ToDouble(snTemp.InnerText, CultureInfo.InvariantCulture);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Tx/PowerProportionalGain");
            if (snTemp != null)
            {
                Tx.PowerProportionalGain = Convert.ToDouble(snTemp.InnerText, CultureInfo.InvariantCulture);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Tx/MaxOnTime_s");
            if (snTemp != null)
            {
                // Parsed as a 64-bit integer, matching the long property.
                Tx.MaxOnTime_s = Convert.ToInt64(snTemp.InnerText);
            }

            // Looks up one set of elements per FETID member. For a member named X, the paths take
            // the form "Tx/Alarms/X/RFOnIDS1Range_mA". The FET dictionary is read-only, but its
            // FETAlarmData values are mutable, so the ranges are assigned in place. The indexer
            // always finds a key because TxAlarmData's constructor adds every FETID.
            foreach (FETID fet in Enum.GetValues(typeof(FETID)))
            {
                string name = fet.ToString();
                snTemp = (XmlElement)rootNode.SelectSingleNode("Tx/Alarms/" + name + "/RFOnIDS1Range_mA");
                if (snTemp != null)
                {
                    Tx.Alarms.FET[fet].RFOnIDS1Range_mA = Range.Deserialize(snTemp);
                }

                snTemp = (XmlElement)rootNode.SelectSingleNode("Tx/Alarms/" + name + "/RFOnIDS2Range_mA");
                if (snTemp != null)
                {
                    Tx.Alarms.FET[fet].RFOnIDS2Range_mA = Range.Deserialize(snTemp);
                }

                snTemp = (XmlElement)rootNode.SelectSingleNode("Tx/Alarms/" + name + "/RFOffIDS1Range_mA");
                if (snTemp != null)
                {
                    Tx.Alarms.FET[fet].RFOffIDS1Range_mA = Range.Deserialize(snTemp);
                }

                snTemp = (XmlElement)rootNode.SelectSingleNode("Tx/Alarms/" + name + "/RFOffIDS2Range_mA");
                if (snTemp != null)
                {
                    Tx.Alarms.FET[fet].RFOffIDS2Range_mA = Range.Deserialize(snTemp);
                }
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Tx/Alarms/PreAmpLevelRange_mV");
            if (snTemp != null)
            {
                Tx.Alarms.PreAmpLevelRange_mV = Range.Deserialize(snTemp);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Tx/Alarms/PreAmp1BiasRange_mV");
            if (snTemp != null)
            {
                Tx.Alarms.PreAmp1BiasRange_mV = Range.Deserialize(snTemp);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Tx/Alarms/PreAmp2BiasRange_mV");
            if (snTemp != null)
            {
                Tx.Alarms.PreAmp2BiasRange_mV = Range.Deserialize(snTemp);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Rx/LowBandName");
            if (snTemp != null)
            {
                Rx.LowBandName = snTemp.InnerText;
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Rx/HighBandName");
            if (snTemp != null)
            {
                Rx.HighBandName = snTemp.InnerText;
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Rx/LowBand_kHz");
            if (snTemp != null)
            {
                // Unlike Tx, the receiver bands are single ranges, not per-transmitter
                // dictionaries.
                Rx.LowBand_kHz = Range.Deserialize(snTemp);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Rx/HighBand_kHz");
            if (snTemp != null)
            {
                Rx.HighBand_kHz = Range.Deserialize(snTemp);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Rx/ParkFrequency_kHz");
            if (snTemp != null)
            {
                Rx.ParkFrequency_kHz = Convert.ToDouble(snTemp.InnerText, CultureInfo.InvariantCulture);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Rx/AttenuatorFitted");
            if (snTemp != null)
            {
                // The XML element is named AttenuatorFitted, while the property is
                // AttenatorFitted. Renaming either one needs the other side kept in step.
                Rx.AttenatorFitted = Convert.ToBoolean(snTemp.InnerText);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Rx/Switchable10MHz");
            if (snTemp != null)
            {
                Rx.Switchable10MHz = Convert.ToBoolean(snTemp.InnerText);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Rx/AttSwitchPower_dBm");
            if (snTemp != null)
            {
                Rx.AttSwitchPower_dBm = Convert.ToDouble(snTemp.InnerText, CultureInfo.InvariantCulture);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Rx/AttSwitchHyst_dBm");
            if (snTemp != null)
            {
                Rx.AttSwitchHyst_dBm = Convert.ToDouble(snTemp.InnerText, CultureInfo.InvariantCulture);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Rx/MaxAttenuatorLevel_dB");
            if (snTemp != null)
            {
                // The value must fit a byte, from 0 to 255, or Convert throws an
                // OverflowException.
                Rx.MaxAttenuatorLevel_dB = Convert.ToByte(snTemp.InnerText, CultureInfo.InvariantCulture);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Rx/ProductSide");
            if (snTemp != null)
            {
                // Parsed by member name, with the same rules as Ports. An unknown name throws an
                // ArgumentException.
                Rx.ProductSide = (ProductSide)Enum.Parse(typeof(ProductSide), snTemp.InnerText);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Rx/HighBandIFSign");
            if (snTemp != null)
            {
                // Receiver.Sign is parsed by name. When no file sets it, the property keeps the
                // member whose value is zero, because RxData's constructor does not assign it.
                Rx.HighBandIFSign = (Receiver.Sign)Enum.Parse(typeof(Receiver.Sign), snTemp.InnerText);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Rx/LowBandIFSign");
            if (snTemp != null)
            {
                Rx.LowBandIFSign = (Receiver.Sign)Enum.Parse(typeof(Receiver.Sign), snTemp.InnerText);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Rx/SweepDamping_dB");
            if (snTemp != null)
            {
                Rx.SweepDamping_dB = Convert.ToDouble(snTemp.InnerText, CultureInfo.InvariantCulture);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Rx/AttSettlingTime_ms");
            if (snTemp != null)
            {
                Rx.AttSettlingTime_ms = Convert.ToInt32(snTemp.InnerText);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Rx/MonitorPortRange_kHz");
            if (snTemp != null)
            {
                Rx.MonitorPortRange_kHz = Range.Deserialize(snTemp);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Rx/FixedSlope");
            if (snTemp != null)
            {
                Rx.FixedSlope = Convert.ToDouble(snTemp.InnerText, CultureInfo.InvariantCulture);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Rx/FixedSlopeStart");
            if (snTemp != null)
            {
                // Once any file in the chain sets FixedSlopeStart, no later file can return it to
                // null, because a present element always yields a number.
                Rx.FixedSlopeStart = Convert.ToDouble(snTemp.InnerText, CultureInfo.InvariantCulture);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Rx/MinValidSlope");
            if (snTemp != null)
            {
                Rx.MinValidSlope = Convert.ToDouble(snTemp.InnerText, CultureInfo.InvariantCulture);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Rx/Alarms/BiasVoltageRange_mV");
            if (snTemp != null)
            {
                Rx.Alarms.BiasVoltageRange_mV = Range.Deserialize(snTemp);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Sweep/SettleDelay_ms");
            if (snTemp != null)
            {
                // The text must be a non-negative 32-bit integer. A negative value throws an
                // OverflowException.
                Sweep.SettleDelay_ms = Convert.ToUInt32(snTemp.InnerText);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Sweep/SettleDelayRx_ms");
            if (snTemp != null)
            {
                Sweep.SettleDelayRx_ms = Convert.ToUInt32(snTemp.InnerText);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("Sweep/PointTimeout_ms");
            if (snTemp != null)
            {
                Sweep.PointTimeout_ms = Convert.ToUInt32(snTemp.InnerText);
            }

            snTemp = (XmlElement)rootNode.SelectSingleNode("RTF");
            if (snTemp != null)
            {
                // Like Tx bands, the RTF dictionary is replaced as a whole, so the entries named
                // by a parent file's RTF element are dropped if a child also has one.
                RTF = XmlUtilities.Deserialise<XmlSerializableDictionary<string, RTFData>>(snTemp);
            }
        }

        /// <summary>
        /// Writes the configuration object to the specified XML file
        /// </summary>
        /// <param name="fileName">Configuration file to use</param>
        public void Write(string fileName)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                // Unlike the read path, an empty name here throws an ArgumentException that names
                // the fileName parameter.
                throw new ArgumentException("File name must not be null or empty", "fileName");
            }

            // Open the XML document
            XmlSerializer writer = new XmlSerializer(this.GetType());

            // Open a streamwriter to the new location
            using (StreamWriter stream = new StreamWriter(fileName))
            {
                // Write the XML
                writer.Serialize(stream, this);
            }
        }
        #endregion

        #region Synth Data

        /// <summary>
        /// Synthesizer configuration class - used for loading the synthesizer 
        /// specific parts from the XML configuration file.
        /// </summary>
        public class SynthData
        {
            /// <summary>
            /// The constructor is internal, so these objects are created inside this assembly,
            /// normally by Configuration's constructor, before any file values overwrite the
            /// defaults.
            /// </summary>
            internal SynthData()
            {
                // Alarms is allocated up front so that ReadFile can assign Synth.Alarms ranges
                // without checking for null.
                Alarms = new SynthAlarmData();
                // Defaults: a 400 ms lock timeout, a 4000 mV lock-detect level and a 100 kHz
                // frequency resolution. A file element for a value replaces only that value.
                LockTimeout_ms = 400;
                LockDetectLevel_mV = 4000;
                UseSynthHack = false;
                LO2Settable = false;
                FrequencyResolution_kHz = 100.0;
            }

            public SynthAlarmData Alarms { get; set; }
            public UInt16 LockDetectLevel_mV { get; set; }
            public int LockTimeout_ms { get; set; }
            public bool UseSynthHack { get; set; }
            public bool LO2Settable { get; set; }
            public double FrequencyResolution_kHz { get; set; }
        }

        #endregion

        #region Synth alarm data

        /// <summary>
        /// Synthesizer alarm configuration
        /// </summary>
        public class SynthAlarmData
        {
            internal SynthAlarmData()
            {
                // Both alarm ranges hold Range.Empty until a file supplies an element for them.
                BiasVoltageRange_mV = Range.Empty;
                OutputVoltageRange_mV = Range.Empty;
            }

            public Range BiasVoltageRange_mV { get; set; }
            public Range OutputVoltageRange_mV { get; set; }
        }

        #endregion

        #region Transmitter Data

        /// <summary>
        /// Transmitter configuration class - used for loading the 
        /// transmitter specific parts from the XML configuration file.
        /// </summary>
        public class TxData
        {
            internal TxData()
            {
                Alarms = new TxAlarmData();

                // Each band dictionary gets one entry for every TransmitterID member, each holding
                // Range.Empty. A lookup by any transmitter therefore finds a key until a file's
                // band element replaces the dictionary.
                LowBand_kHz = new XmlSerializableDictionary<TransmitterID, Range>();
                HighBand_kHz = new XmlSerializableDictionary<TransmitterID, Range>();
                foreach (TransmitterID transmitter in Enum.GetValues(typeof(TransmitterID)))
                {
                    LowBand_kHz.Add(transmitter, Range.Empty);
                    HighBand_kHz.Add(transmitter, Range.Empty);
                }

                ParkFrequency_kHz = 1.0;
                AlternateFETConfiguration = false;
                OemHpa = false;
                // An attenuator slope of 0.016 applies by default, with UseCalAttenuatorSlope set
                // to true.
                AttenuatorSlope = 0.016;
                UseCalAttenuatorSlope = true;
                // The attenuator range defaults to 0–2600 mV and the power range to 15–43 dBm.
                AttenuatorRange_mV = new Range(0, 2600);

                PowerRange_dBm = new Range(15, 43);
                // The default variance of 0.3 dB is not smaller than the 0.1 dB dead zone, so an
                // object that keeps its defaults passes Read's check.
                PowerVariance_dB = 0.3;
                PowerDelay_ms = 200;
                PowerDeadZone_dB = 0.1;
                PowerProportionalGain = 0.8;

                // Defaults to 500 seconds, held as a long.
                MaxOnTime_s = 500;
            }

            public TxAlarmData Alarms { get; set; }
            public string LowBandName { get; set; }
            public string HighBandName { get; set; }
            public XmlSerializableDictionary<TransmitterID, Range> LowBand_kHz { get; set; }
            public XmlSerializableDictionary<TransmitterID, Range> HighBand_kHz { get; set; }
            public double ParkFrequency_kHz { get; set; }
            public bool AlternateFETConfiguration { get; set; }
            public bool OemHpa { get; set; }
            public double AttenuatorSlope { get; set; }
            public bool UseCalAttenuatorSlope { get; set; }
            public Range AttenuatorRange_mV { get; set; }
            public Range PowerRange_dBm { get; set; }
            public double PowerVariance_dB { get; set; }
            public int PowerDelay_ms { get; set; }
            public double PowerDeadZone_dB { get; set; }
            public double PowerProportionalGain { get; set; }
            public long MaxOnTime_s { get; set; }
        }

        #endregion

        #region Transmitter Alarm Data

        /// <summary>
        /// Transmitter alarm configuration
        /// </summary>
        public class TxAlarmData
        {
            internal TxAlarmData()
            {
                // One FETAlarmData is built for each FETID, and the dictionary is wrapped
                // read-only. Callers cannot add or remove keys, but they can still set each
                // entry's ranges, and ReadFile relies on that.
                var dict = new Dictionary<FETID, FETAlarmData>();
                foreach (FETID fet in Enum.GetValues(typeof(FETID)))
                {
                    dict.Add(fet, new FETAlarmData());
                }
                FET = new ReadOnlyDictionary<FETID, FETAlarmData>(dict);

                PreAmpLevelRange_mV = Range.Empty;
                PreAmp1BiasRange_mV = Range.Empty;
                PreAmp2BiasRange_mV = Range.Empty;
            }

            /// <summary>
            /// This copy constructor builds new FETAlarmData and Range objects from the source's
            /// values instead of sharing the source's objects. It indexes the source by every
            /// FETID, so the source must hold all of them, as objects built by these constructors
            /// do.
            /// </summary>
            internal TxAlarmData(TxAlarmData alarmData)
            {
                var dict = new Dictionary<FETID, FETAlarmData>();
                foreach (FETID fet in Enum.GetValues(typeof(FETID)))
                {
                    dict.Add(fet, new FETAlarmData(alarmData.FET[fet]));
                }
                FET = new ReadOnlyDictionary<FETID, FETAlarmData>(dict);

                PreAmpLevelRange_mV = new Range(alarmData.PreAmpLevelRange_mV);
                PreAmp1BiasRange_mV = new Range(alarmData.PreAmp1BiasRange_mV);
                PreAmp2BiasRange_mV = new Range(alarmData.PreAmp2BiasRange_mV);
            }

            /// <summary>
            /// The setter is private, so after construction the dictionary object itself is never
            /// swapped. Only the ranges inside its entries change.
            /// </summary>
            public ReadOnlyDictionary<FETID, FETAlarmData> FET { get; private set; }
            public Range PreAmpLevelRange_mV { get; set; }
            public Range PreAmp1BiasRange_mV { get; set; }
            public Range PreAmp2BiasRange_mV { get; set; }
        }

        #endregion

        #region FET Alarm Data

        /// <summary>
        /// FET alarm configuration
        /// </summary>
        public class FETAlarmData
        {
            internal FETAlarmData()
            {
                RFOnIDS1Range_mA = Range.Empty;
                RFOnIDS2Range_mA = Range.Empty;
                RFOffIDS1Range_mA = Range.Empty;
                RFOffIDS2Range_mA = Range.Empty;
            }

            /// <summary>
            /// Each range is passed to Range's copy constructor, so this object holds its own Range
            /// instances.
            /// </summary>
            internal FETAlarmData(FETAlarmData alarmData)
            {
                RFOnIDS1Range_mA = new Range(alarmData.RFOnIDS1Range_mA);
                RFOnIDS2Range_mA = new Range(alarmData.RFOnIDS2Range_mA);
                RFOffIDS1Range_mA = new Range(alarmData.RFOffIDS1Range_mA);
                RFOffIDS2Range_mA = new Range(alarmData.RFOffIDS2Range_mA);
            }

            public Range RFOnIDS1Range_mA { get; set; }
            public Range RFOnIDS2Range_mA { get; set; }
            public Range RFOffIDS1Range_mA { get; set; }
            public Range RFOffIDS2Range_mA { get; set; }
        }

        #endregion

        #region Receiver Data

        /// <summary>
        /// Receiver configuration class - used for loading the 
        /// receiver specific parts from the XML configuration file.
        /// </summary>
        public class RxData
        {
            /// <summary>
            /// Alarms is a public field, while the other members are properties. XmlSerializer
            /// writes public fields as well, so it is still included by Write.
            /// </summary>
            public RxAlarmData Alarms;

            internal RxData()
            {
                Alarms = new RxAlarmData();

                // Band names start as empty strings here, whereas TxData leaves its band names
                // null.
                LowBandName = "";
                HighBandName = "";
                LowBand_kHz = Range.Empty;
                HighBand_kHz = Range.Empty;
                ParkFrequency_kHz = 1.0;
                // The receiver attenuator defaults to fitted. Switching occurs around −70 dBm with
                // 2 dB hysteresis, and the attenuator allows at most 23 dB.
                AttenatorFitted = true;
                AttSwitchPower_dBm = -70.0;
                AttSwitchHyst_dBm = 2.0;
                MaxAttenuatorLevel_dB = 23;
                ProductSide = ProductSide.High;
                SweepDamping_dB = 5.0;
                AttSettlingTime_ms = 40;
                MonitorPortRange_kHz = Range.Empty;
                FixedSlope = 10.0;
                // Null means no fixed slope start is configured, and no XML element can set it
                // back to null.
                FixedSlopeStart = null;
                MinValidSlope = 2.0;
            }

            public string LowBandName { get; set; }
            public string HighBandName { get; set; }
            public Range LowBand_kHz { get; set; }
            public Range HighBand_kHz { get; set; }
            public double ParkFrequency_kHz { get; set; }
            public bool AttenatorFitted { get; set; }
            public bool Switchable10MHz { get; set; }
            public double AttSwitchPower_dBm { get; set; }
            public double AttSwitchHyst_dBm { get; set; }
            public byte MaxAttenuatorLevel_dB { get; set; }
            public ProductSide ProductSide { get; set; }
            public Receiver.Sign HighBandIFSign { get; set; }
            public Receiver.Sign LowBandIFSign { get; set; }
            public double SweepDamping_dB { get; set; }
            public int AttSettlingTime_ms { get; set; }
            public Range MonitorPortRange_kHz { get; set; }
            public double FixedSlope { get; set; }
            public double? FixedSlopeStart { get; set; }
            public double MinValidSlope { get; set; }
        }

        #endregion

        #region Receiver Alarm Data

        /// <summary>
        /// Receiver alarm configuration
        /// </summary>
        public class RxAlarmData
        {
            internal RxAlarmData()
            {
                BiasVoltageRange_mV = Range.Empty;
            }

            public Range BiasVoltageRange_mV { get; set; }
        }

        #endregion

        #region Sweep Data

        /// <summary>
        /// Sweep configuration class - used for loading the 
        /// sweep specific parts from the XML configuration file.
        /// </summary>
        public class SweepData
        {
            internal SweepData()
            {
                // Both settle delays default to 10 ms and the point timeout to 2000 ms, all
                // unsigned.
                SettleDelay_ms = 10;
                SettleDelayRx_ms = 10;
                PointTimeout_ms = 2000;
            }

            /// <summary>
            /// Time to wait for synth to settle after frequency change
            /// </summary>
            public uint SettleDelay_ms { get; set; }

            /// <summary>
            /// Time to wait for receiver to settle after frequency change (if specified on sweep, overrides sweep SettleDelay_ms for that sweep)
            /// </summary>
            public uint SettleDelayRx_ms { get; set; }

            /// <summary>
            /// Time to wait for measurement at frequency (if measurement has not completed in this time, point will timeout)
            /// </summary>
            public uint PointTimeout_ms { get; set; }
        }

        #endregion

        #region RTF Data

        /// <summary>
        /// RTF configuration class - used for loading the 
        /// RTF specific parts from the XML configuration file.
        /// </summary>
        public class RTFData
        {
            /// <summary>
            /// RTFData objects are created here with these defaults. Entries that come from an RTF
            /// element are built by XmlUtilities.Deserialise instead.
            /// </summary>
            internal RTFData()
            {
                Alarms = new RTFAlarmData();
                DTPCalDuration_hrs = 24;
                DTPTxHighBand = false;
                RLRxHighBand = false;
                // DTPAveraging is a ushort, so the default of 1000 sits well within its 0–65535
                // range.
                DTPAveraging = 1000;
                DTPSweepResolution_kHz = 100;
                // Products starts as an empty list, not null, so callers can enumerate it without
                // a check.
                Products = new List<string>();
            }

            public RTFAlarmData Alarms { get; set; }
            public double DTPCalDuration_hrs { get; set; }
            public bool DTPTxHighBand { get; set; }
            public bool RLRxHighBand { get; set; }
            public ushort DTPAveraging { get; set; }
            public List<string> Products { get; set; }
            public double DTPSweepResolution_kHz { get; set; }
        }

        #endregion

        #region RTF Additional Data

        /// <summary>
        /// RTF alarm configuration class - used for loading the 
        /// RTF alarm limits from the XML configuration file.
        /// </summary>
        public class RTFAlarmData
        {
            internal RTFAlarmData()
            {
                // The maximum temperature defaults to 70 °C and the power offset range to 20–42
                // dB.
                MaxTemperature_degC = 70;
                PowerOffsetRange_dB = new Range(20, 42);
                // The per-key PIM range dictionaries start empty. Keys exist only where
                // configuration data supplies them.
                PIMReferenceRange_dBm = new XmlSerializableDictionary<string, Range>();
                PIMPrimaryRange_dBm = new XmlSerializableDictionary<string, Range>();
            }

            public double MaxTemperature_degC { get; set; }
            public Range PowerOffsetRange_dB { get; set; }
            public XmlSerializableDictionary<string, Range> PIMReferenceRange_dBm { get; set; }
            public XmlSerializableDictionary<string, Range> PIMPrimaryRange_dBm { get; set; }
        }

        #endregion
    }

    #endregion
}
