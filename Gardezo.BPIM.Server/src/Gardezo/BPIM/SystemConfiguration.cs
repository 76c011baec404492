/*
 * Keeps the station settings in memory and maps them to and from one XML document. The constructor
 * sets defaults, loads the custom features and creates the supervisor password file if it is
 * missing, then calls Read when the settings file exists; failures in these steps are caught
 * rather than thrown. Read lays the values in the file over the current ones, and Write replaces
 * the file with the stored values. Read, Write and NextInstrumentId share one lock. The module
 * maps are keyed by device id or serial number and the instrument map by numeric id, and Read
 * marks every entry NotConnected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Gardezo.Platform;

namespace Gardezo.BPIM
{
    /// <summary>
    /// The station settings of the older server, read from and written to SystemConfiguration.xml
    /// under the app data folder: ports, report and logging options, the modules seen and the
    /// instrument definitions. It also holds the custom features (read from the signed
    /// ServerCustomFeatures.xml) and the supervisor password file (SM.dat).
    /// </summary>
    public class SystemConfiguration
    {
        /// <summary>
        /// Highest format version Read accepts, and the version Write puts in every file; a file
        /// with a larger Version makes Read throw.
        /// </summary>
        public static int LATEST_VERSION = 4;

        /// <summary>
        /// Listening ports of the three servers; Read replaces a port only when the file has its
        /// element, so a missing one keeps its default here.
        /// </summary>
        public class PortConfiguration
        {
            public int WebServer { get; set; } = 80;

            public int WebSocketServer { get; set; } = 8093;

            public int FastCgiServer { get; set; } = 9000;
        }

        /// <summary>
        /// A front end, keyed in FrontEnds by device id. Options and Status are not written to the
        /// file; Read sets Options to empty and Status to NotConnected.
        /// </summary>
        public class FrontEnd
        {
            public string SerialNumber { get; set; }

            public string Model { get; set; }

            public string Options { get; set; }

            public InstrumentType InstrumentType { get; set; }

            public ModuleStatus Status { get; set; }
        }

        /// <summary>
        /// Keyed in Transceivers by serial number; Status is not stored, and Read resets it to
        /// NotConnected.
        /// </summary>
        public class Transceiver
        {
            public string Model { get; set; }

            public InstrumentType InstrumentType { get; set; }

            public ModuleStatus Status { get; set; }
        }

        /// <summary>
        /// Keyed in RTFs by serial number; only Model is stored in the file.
        /// </summary>
        public class RTF
        {
            public string Model { get; set; }

            public ModuleStatus Status { get; set; }
        }

        /// <summary>
        /// An instrument definition, keyed in Instruments by numeric id, that refers to its modules
        /// by front end device id and by transceiver and RTF serial number. SupportedRTFModels,
        /// Tests and Status are not written to the file.
        /// </summary>
        public class Instrument
        {
            public string Name { get; set; }

            public string Model { get; set; }

            public InstrumentType InstrumentType { get; set; }

            public string FrontEndDeviceID { get; set; }

            public string TransceiverSerialNumber { get; set; }

            public string RTFSerialNumber { get; set; }

            public List<string> SupportedRTFModels { get; set; } = new List<string>();

            /// <summary>
            /// The production tests found for the instrument (rescanned, not stored in the file).
            /// </summary>
            public List<string> Tests { get; set; } = new List<string>();

            public ModuleStatus Status { get; set; }
        }

        /// <summary>
        /// Stays null when appDataPath is blank, and then both password methods return false.
        /// </summary>
        private readonly string m_supervisorPasswordFile;
        private readonly ILogger m_logger;
        /// <summary>
        /// Serializes Read, Write and NextInstrumentId; the property setters are not guarded by it.
        /// </summary>
        private readonly object m_fileLock = new object();
        /// <summary>
        /// Starts at zero, so the first call to NextInstrumentId returns 1 and the second returns
        /// 2.
        /// </summary>
        private int m_lastInstrumentId;

        /// <summary>
        /// Defaults apply first; a configuration file (when fileName is given and exists) replaces
        /// them. The custom features are read from ServerCustomFeatures.xml in appDataPath: a file
        /// that fails its signature check grants none.
        /// </summary>
        public SystemConfiguration(string appDataPath, string fileName, ILogger logger = null)
        {
            m_logger = logger;

            // The default reports folder is Gardezo\PIM Server\Reports under the user's Documents
            // folder; Read replaces it only when the file names a folder.
            ReportsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Gardezo", "PIM Server", "Reports");
            ReportsUseInstrumentFolders = true;
            EnableLogging = false;
            LowNoiseStandby = false;
            MinimizeSystemTray = true;
            SupervisorMode = false;
            TxTimeout_s = 300;

            // Starts as an empty feature set, so CustomFeatures is never null, even when
            // appDataPath is blank or the features file cannot be read.
            CustomFeatures = new ServerCustomFeatures();

            if (!String.IsNullOrWhiteSpace(appDataPath))
            {
                try
                {
                    // Replaces the empty set only if the constructor returns; a file that cannot
                    // be read is logged and the empty set stays.
                    CustomFeatures = new ServerCustomFeatures(Path.Combine(appDataPath, "ServerCustomFeatures.xml"));
                }
                catch (Exception exception)
                {
                    m_logger?.Log("Failed to read custom features file. {0}", exception.Message);
                }

                // When the file is missing, it is created once with an encrypted initial password
                // and marked read-only, so any later write must clear that flag first.
                m_supervisorPasswordFile = Path.Combine(appDataPath, "SM.dat");
                if (!File.Exists(m_supervisorPasswordFile))
                {
                    try
                    {
                        File.WriteAllText(m_supervisorPasswordFile, EncryptionUtils.Encrypt("DEFAULT_PASSWORD_PLACEHOLDER", "ENCRYPTION_KEY_PLACEHOLDER"));
                        new FileInfo(m_supervisorPasswordFile).Attributes = FileAttributes.ReadOnly;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Unable to create supervisor password file. {0}", e);
                    }
                }
            }

            // Read runs after every default is set, so any element missing from the file keeps its
            // default. If Read throws, the error is logged and the values Read had already applied
            // stay.
            if (!String.IsNullOrEmpty(fileName) && File.Exists(fileName))
            {
                try
                {
                    Read(fileName);
                }
                catch (Exception exception)
                {
                    m_logger?.Log("Error reading system configuration file. {0}", exception.Message);
                }
            }
        }

        public string ReportsFolder { get; set; }

        public bool ReportsUseInstrumentFolders { get; set; }

        public bool EnableLogging { get; set; }

        public bool LowNoiseStandby { get; set; }

        public bool MinimizeSystemTray { get; set; }

        public bool SupervisorMode { get; set; }

        public int TxTimeout_s { get; set; }

        public PortConfiguration Ports { get; set; } = new PortConfiguration();

        public Dictionary<string, FrontEnd> FrontEnds { get; set; } = new Dictionary<string, FrontEnd>();

        public Dictionary<string, Transceiver> Transceivers { get; set; } = new Dictionary<string, Transceiver>();

        public Dictionary<string, RTF> RTFs { get; set; } = new Dictionary<string, RTF>();

        public Dictionary<int, Instrument> Instruments { get; set; } = new Dictionary<int, Instrument>();

        public ServerCustomFeatures CustomFeatures { get; private set; }

        /// <summary>
        /// Each call gives a higher id than the one before; the caller skips ids still in use.
        /// </summary>
        public int NextInstrumentId()
        {
            // The lock makes the increment and the read a single step, so two threads calling at
            // the same time get different ids.
            lock (m_fileLock)
            {
                return ++m_lastInstrumentId;
            }
        }

        public bool SaveSupervisorPassword(string password)
        {
            // No path means no appDataPath was given, so there is nowhere to save.
            if (String.IsNullOrWhiteSpace(m_supervisorPasswordFile))
            {
                return false;
            }

            try
            {
                // The file is kept read-only between saves, and File.WriteAllText fails on a
                // read-only file, so the flag is cleared first and set again after writing.
                if (File.Exists(m_supervisorPasswordFile))
                {
                    new FileInfo(m_supervisorPasswordFile).Attributes = FileAttributes.Normal;
                }
                File.WriteAllText(m_supervisorPasswordFile, EncryptionUtils.Encrypt(password, "ENCRYPTION_KEY_PLACEHOLDER"));
                new FileInfo(m_supervisorPasswordFile).Attributes = FileAttributes.ReadOnly;
            }
            catch (Exception e)
            {
                // Any I/O failure is printed and reported as false; a failed write can leave the
                // file without its read-only flag.
                Console.WriteLine("Unable to save supervisor password. {0}", e);
                return false;
            }

            return true;
        }

        public bool CheckSupervisorPassword(string password)
        {
            // A null candidate or a missing path gives false without touching the disk.
            if (String.IsNullOrWhiteSpace(m_supervisorPasswordFile) || password == null)
            {
                return false;
            }

            try
            {
                // The stored text is compared with the candidate encrypted under the same key, so
                // the stored value is never decrypted here. A missing or unreadable file is caught
                // and gives false.
                string encodedPassword = File.ReadAllText(m_supervisorPasswordFile);
                return encodedPassword == EncryptionUtils.Encrypt(password, "ENCRYPTION_KEY_PLACEHOLDER");
            }
            catch (Exception exception)
            {
                Console.WriteLine("Unable to check supervisor password. {0}", exception.Message);
                return false;
            }
        }

        public void Read(string fileName)
        {
            lock (m_fileLock)
            {
                // XDocument.Load throws on a missing or malformed file, and that exception reaches
                // the caller.
                XElement root = XDocument.Load(fileName).Root;

                // A file with no Version element counts as version 1, and a non-numeric Version
                // throws from Convert.ToInt32. Example: with LATEST_VERSION at 4, version 5 is
                // rejected and versions 1 to 4 are read the same way.
                int version = root.Element("Version") == null ? 1 : Convert.ToInt32(root.Element("Version").Value);
                if (version > LATEST_VERSION)
                {
                    throw new Exception(string.Format("System configuration file is using a newer incompatible format (version {0}, latest supported {1}).", version, LATEST_VERSION));
                }

                // Each nullable cast gives null for a missing element, and ?? then keeps the
                // current value. An element whose text is not a valid bool or int throws
                // FormatException, and the fields set before it stay changed. SupervisorMode is
                // neither read nor written.
                ReportsFolder = (string)root.Element("ReportsFolder") ?? ReportsFolder;
                ReportsUseInstrumentFolders = (bool?)root.Element("ReportsUseInstrumentFolders") ?? ReportsUseInstrumentFolders;
                EnableLogging = (bool?)root.Element("EnableLogging") ?? EnableLogging;
                MinimizeSystemTray = (bool?)root.Element("MinimizeSystemTray") ?? MinimizeSystemTray;
                LowNoiseStandby = (bool?)root.Element("LowNoiseStandby") ?? LowNoiseStandby;
                TxTimeout_s = (int?)root.Element("TxTimeout_s") ?? TxTimeout_s;

                XElement element = root.Element("Ports");
                if (element != null)
                {
                    Ports.WebServer = (int?)element.Element("WebServer") ?? Ports.WebServer;
                    Ports.WebSocketServer = (int?)element.Element("WebSocketServer") ?? Ports.WebSocketServer;
                    Ports.FastCgiServer = (int?)element.Element("FastCgiServer") ?? Ports.FastCgiServer;
                }

                // Entries are added or replaced by key and never removed, so modules already in
                // the maps but absent from the file stay. A later element with the same key
                // overwrites an earlier one. A missing key attribute gives a null key, which the
                // dictionary rejects with an exception.
                element = root.Element("Modules");
                if (element != null)
                {
                    foreach (XElement fe in element.Elements("FrontEnd"))
                    {
                        // Options is not stored, so Read resets it to empty, and every module read
                        // is marked NotConnected.
                        FrontEnds[(string)fe.Attribute("DeviceID")] = new FrontEnd()
                        {
                            SerialNumber = (string)fe.Attribute("SerialNumber"),
                            Model = (string)fe.Attribute("Model"),
                            InstrumentType = ParseType((string)fe.Attribute("InstrumentType")),
                            Options = "",
                            Status = ModuleStatus.NotConnected
                        };
                    }
                    foreach (XElement tr in element.Elements("Transceiver"))
                    {
                        Transceivers[(string)tr.Attribute("SerialNumber")] = new Transceiver()
                        {
                            Model = (string)tr.Attribute("Model"),
                            InstrumentType = ParseType((string)tr.Attribute("InstrumentType")),
                            Status = ModuleStatus.NotConnected
                        };
                    }
                    foreach (XElement rtf in element.Elements("RTF"))
                    {
                        RTFs[(string)rtf.Attribute("SerialNumber")] = new RTF()
                        {
                            Model = (string)rtf.Attribute("Model"),
                            Status = ModuleStatus.NotConnected
                        };
                    }
                }

                element = root.Element("Instruments");
                if (element != null)
                {
                    foreach (XElement instrument in element.Elements("Instrument"))
                    {
                        // The int cast throws when the ID attribute is missing or not a number. A
                        // missing RTFSerialNumber becomes empty, while a missing front end or
                        // transceiver reference stays null. Tests is left empty here.
                        Instruments[(int)instrument.Attribute("ID")] = new Instrument()
                        {
                            Name = (string)instrument.Attribute("Name"),
                            Model = (string)instrument.Attribute("Model"),
                            InstrumentType = ParseType((string)instrument.Attribute("InstrumentType")),
                            FrontEndDeviceID = (string)instrument.Attribute("FrontEndDeviceID"),
                            TransceiverSerialNumber = (string)instrument.Attribute("TransceiverSerialNumber"),
                            RTFSerialNumber = (string)instrument.Attribute("RTFSerialNumber") ?? "",
                            Status = ModuleStatus.NotConnected
                        };
                    }
                }
            }
        }

        public void Write(string fileName)
        {
            // A null or empty name throws at once, before the lock is taken.
            if (String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException(nameof(fileName), "Configuration file name cannot be empty or null");
            }

            lock (m_fileLock)
            {
                // Builds the whole document in memory and saves it over the file in one call. Null
                // strings are written as empty attributes, and enum values are written by name,
                // which ParseType reads back ignoring case. Module Options and Status, instrument
                // Tests, SupportedRTFModels and Status, and SupervisorMode are not written.
                new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                    new XElement("SystemConfiguration",
                        new XElement("Version", LATEST_VERSION),
                        new XElement("ReportsFolder", ReportsFolder),
                        new XElement("ReportsUseInstrumentFolders", ReportsUseInstrumentFolders),
                        new XElement("EnableLogging", EnableLogging),
                        new XElement("MinimizeSystemTray", MinimizeSystemTray),
                        new XElement("LowNoiseStandby", LowNoiseStandby),
                        new XElement("TxTimeout_s", TxTimeout_s),
                        new XElement("Ports",
                            new XElement("WebServer", Ports.WebServer),
                            new XElement("WebSocketServer", Ports.WebSocketServer),
                            new XElement("FastCgiServer", Ports.FastCgiServer)),
                        new XElement("Modules",
                            FrontEnds.Select(pair => new XElement("FrontEnd",
                                new XAttribute("DeviceID", pair.Key),
                                new XAttribute("SerialNumber", pair.Value.SerialNumber ?? ""),
                                new XAttribute("Model", pair.Value.Model ?? ""),
                                new XAttribute("InstrumentType", pair.Value.InstrumentType))),
                            Transceivers.Select(pair => new XElement("Transceiver",
                                new XAttribute("SerialNumber", pair.Key),
                                new XAttribute("Model", pair.Value.Model ?? ""),
                                new XAttribute("InstrumentType", pair.Value.InstrumentType))),
                            RTFs.Select(pair => new XElement("RTF",
                                new XAttribute("SerialNumber", pair.Key),
                                new XAttribute("Model", pair.Value.Model ?? "")))),
                        new XElement("Instruments", Instruments.Select(pair => new XElement("Instrument",
                            new XAttribute("ID", pair.Key),
                            new XAttribute("Name", pair.Value.Name ?? ""),
                            new XAttribute("Model", pair.Value.Model ?? ""),
                            new XAttribute("InstrumentType", pair.Value.InstrumentType),
                            new XAttribute("FrontEndDeviceID", pair.Value.FrontEndDeviceID ?? ""),
                            new XAttribute("TransceiverSerialNumber", pair.Value.TransceiverSerialNumber ?? ""),
                            new XAttribute("RTFSerialNumber", pair.Value.RTFSerialNumber ?? "")))))
                ).Save(fileName);
            }
        }

        private static InstrumentType ParseType(string value)
        {
            // A null or empty value gives BPIM, so entries without the attribute load as BPIM.
            // Otherwise the name is matched ignoring case ("bpim" gives BPIM). An unknown name
            // throws ArgumentException, which makes the whole Read fail.
            return String.IsNullOrEmpty(value) ? InstrumentType.BPIM : (InstrumentType)Enum.Parse(typeof(InstrumentType), value, true);
        }
    }
}
