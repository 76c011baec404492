/*
 * Keeps the back end's system settings, hardware modules (front ends, transceivers, RTFs),
 * instruments and instrument groups in one shared SystemConfiguration object, and saves and loads
 * them as an XML file. The constructor works in a fixed order: it sets defaults, loads custom
 * features and creates the supervisor password file under the app data path, reads the
 * configuration file if it exists, and then drops every module that no instrument refers to. Read
 * and Write share m_fileLock, and GetNextInstrumentId uses m_idLock. The supervisor password is
 * checked by encrypting the candidate with the same fixed key used to store it and comparing the
 * two strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Gardezo.BpimCommon;
using Gardezo.Platform;
using System.IO;

namespace Gardezo.BpimBackEnd
{
    // ReSharper disable once InconsistentNaming
    // ReSharper disable once ClassNeverInstantiated.Global
    public class SystemConfigurationManager
    {
        // ReSharper disable once NotAccessedField.Global
        public static int LATEST_VERSION = 4;
        /// <summary>
        /// Write always stores this value, and Read never changes it, so a file loaded at an older
        /// version (for example 3) is written back as version LATEST_VERSION with every newer
        /// attribute filled in.
        /// </summary>
        public int Version = LATEST_VERSION;

        /// <summary>
        /// These properties have no storage of their own. They read and write Configuration, so
        /// Configuration must be assigned before any of them is used, which the constructor does
        /// first.
        /// </summary>
        public string ReportsFolder { get => Configuration.ReportsFolder; set => Configuration.ReportsFolder = value; }
        public bool ReportsUseInstrumentFolders { get => Configuration.ReportsUseInstrumentFolders; set => Configuration.ReportsUseInstrumentFolders = value; }
        public bool EnableLogging { get => Configuration.EnableLogging; set => Configuration.EnableLogging = value; }
        public bool SendCrashReports { get => Configuration.SendCrashReports; set => Configuration.SendCrashReports = value; }
        public bool LowNoiseStandby { get => Configuration.LowNoiseStandby; set => Configuration.LowNoiseStandby = value; }
        public bool AutoStartInstrument { get => Configuration.AutoStartInstrument; set => Configuration.AutoStartInstrument = value; }
        public bool MinimizeSystemTray { get => Configuration.MinimizeSystemTray; set => Configuration.MinimizeSystemTray = value; }
        public bool SupervisorMode { get => Configuration.SupervisorMode; set => Configuration.SupervisorMode = value; }
        /// <summary>
        /// The constructor sets this to 300. Read parses it with Convert.ToInt32, so a non-numeric
        /// value in the file throws and ends the read.
        /// </summary>
        public int TxTimeout_s { get => Configuration.TxTimeout_s; set => Configuration.TxTimeout_s = value; }
        public bool EnableSimulatedInstruments { get => Configuration.EnableSimulatedInstruments; set => Configuration.EnableSimulatedInstruments = value; }

        /// <summary>
        /// Starts as a default instance. It is replaced by a file-bound instance only when the
        /// ServerCustomFeatures(fullName) constructor succeeds, so if reading that file fails
        /// afterwards, this field holds the new instance while Configuration.CustomFeatures is left
        /// unset.
        /// </summary>
        public ServerCustomFeatures CustomFeatures;
        public SystemConfiguration Configuration;

        /// <summary>
        /// GetNextInstrumentId passes this to Path.Combine, which rejects null, so that method
        /// needs a non-null app data path.
        /// </summary>
        private readonly string m_appDataPath;
        /// <summary>
        /// Stays null when the app data path is blank, and then SaveSupervisorPassword and
        /// CheckSupervisorPassword both print a message and return false.
        /// </summary>
        private readonly string m_supervisorPasswordFile;
        private readonly ILevelledLogger m_logger;

        /// <summary>
        /// m_fileLock makes Read and Write run one at a time. m_idLock makes id searches run one at
        /// a time. The two are separate, so an id search does not wait for a file read or write.
        /// </summary>
        private readonly object m_fileLock = new();
        private readonly object m_idLock = new();

        /// <summary>
        /// Settings read from the file override the defaults set here. Pruning runs last so that it
        /// sees the instruments that were loaded. The logger is optional, and every use of it goes
        /// through ?. so a null logger just skips logging.
        /// </summary>
        public SystemConfigurationManager(string appDataPath, string fileName, ILevelledLogger logger = null)
        {
            m_appDataPath = appDataPath;
            m_logger = logger;
            Configuration = new SystemConfiguration();

            // The default reports folder is a Reports path under the current user's Documents
            // folder.
            ReportsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Gardezo", "PIM Server", "Reports");
            ReportsUseInstrumentFolders = true;
            EnableLogging = false;
            SendCrashReports = true;
            LowNoiseStandby = false;
            AutoStartInstrument = true;
            MinimizeSystemTray = true;
            SupervisorMode = false;
            EnableSimulatedInstruments = false;
            TxTimeout_s = 300;

            CustomFeatures = new ServerCustomFeatures();

            // With a blank app data path, custom features keep their defaults and no password file
            // is set up.
            if (!String.IsNullOrWhiteSpace(appDataPath))
            {
                string fullName = Path.Combine(appDataPath, @"ServerCustomFeatures.xml");
                try
                {
                    CustomFeatures = new ServerCustomFeatures(fullName);
                    // If this fails, the error is logged and construction continues with the
                    // features that are already in place.
                    Configuration.CustomFeatures = CustomFeatures.Read();
                }
                catch (Exception exception)
                {
                    m_logger?.LogError("Failed to read custom features file", exception);
                }

                m_supervisorPasswordFile = Path.Combine(appDataPath, @"SM.dat");
                // The file is created only when it is missing, so a password saved earlier is
                // never overwritten by the initial one.
                if (!File.Exists(m_supervisorPasswordFile))
                {
                    try
                    {
                        // This uses the same key as SaveSupervisorPassword and
                        // CheckSupervisorPassword, so the stored initial value can match a later
                        // check.
                        string encodedPassword = EncryptionUtils.Encrypt("DEFAULT_PASSWORD_PLACEHOLDER", "ENCRYPTION_KEY_PLACEHOLDER");
                        using (StreamWriter outputFile = new StreamWriter(new FileStream(m_supervisorPasswordFile, FileMode.Create)))
                        {
                            outputFile.Write(encodedPassword);
                            outputFile.Close();
                        }

                        // Setting Attributes through the initializer applies it to the file on
                        // disk. The file is now read-only, which is why SaveSupervisorPassword
                        // must clear the flag before it rewrites the file.
                        FileInfo fileInfo = new FileInfo(m_supervisorPasswordFile)
                        {
                            Attributes = FileAttributes.ReadOnly
                        };
                    }
                    catch (Exception e)
                    {
                        // Errors here go to the console, not the logger, and the constructor
                        // carries on without a password file.
                        Console.WriteLine($"Unable to create supervisor password file. {e}");
                    }
                }
            }

            // A missing file is not an error, and the defaults stay in place. Read changes values
            // as it goes, so if it throws partway through, the settings it had already applied
            // remain alongside the defaults.
            if (!String.IsNullOrEmpty(fileName))
            {
                try
                {
                    if (File.Exists(fileName))
                    {
                        Read(fileName);
                    }
                }
                catch (Exception exception)
                {
                    m_logger?.LogError("Error reading system configuration file", exception);
                }
            }

            // check that we refer to all front ends - remove any we don't
            List<string> removeIds = new List<string>();
            // A front end is kept only when some instrument's FrontEndDeviceId equals its key. The
            // comparison is ordinal and case-sensitive. Example: front ends "A" and "B" with one
            // instrument referring to "A" leaves only "A". With no instruments at all, every front
            // end is removed.
            foreach (KeyValuePair<string, SystemConfiguration.FrontEnd> pair in Configuration.FrontEnds)
            {
                bool refers = false;
                foreach (KeyValuePair<int, SystemConfiguration.Instrument> instrumentPair in Configuration.Instruments)
                {
                    if (instrumentPair.Value.FrontEndDeviceId == pair.Key)
                    {
                        refers = true;
                        break;
                    }
                }

                if (!refers)
                {
                    removeIds.Add(pair.Key);
                }
            }
            // Removal runs in a second pass, after the scan has finished building the list of
            // unused keys.
            foreach (string frontEndId in removeIds)
            {
                Configuration.FrontEnds.TryRemove(frontEndId, out _);
            }

            // check that we refer to all transceivers - remove any we don't
            List<string> removeSerials = new List<string>();
            // Transceivers are pruned the same way, matching each key against the instruments'
            // TransceiverSerialNumber values.
            foreach (KeyValuePair<string, SystemConfiguration.Transceiver> pair in Configuration.Transceivers)
            {
                bool refers = false;
                foreach (KeyValuePair<int, SystemConfiguration.Instrument> instrumentPair in Configuration.Instruments)
                {
                    if (instrumentPair.Value.TransceiverSerialNumber == pair.Key)
                    {
                        refers = true;
                        break;
                    }
                }

                if (!refers)
                {
                    removeSerials.Add(pair.Key);
                }
            }
            foreach (string s in removeSerials)
            {
                Configuration.Transceivers.TryRemove(s, out _);
            }

            // check that we refer to all RTFs - remove any we don't
            List<string> removeRtfSerials = new List<string>();
            // Instruments read from files of version 3 or lower get an empty RtfSerialNumber, so
            // after such a load only an RTF keyed by an empty string could survive this pruning.
            foreach (KeyValuePair<string, SystemConfiguration.Rtf> pair in Configuration.Rtfs)
            {
                bool refers = false;
                foreach (KeyValuePair<int, SystemConfiguration.Instrument> instrumentPair in Configuration.Instruments)
                {
                    if (instrumentPair.Value.RtfSerialNumber == pair.Key)
                    {
                        refers = true;
                        break;
                    }
                }

                if (!refers)
                {
                    removeRtfSerials.Add(pair.Key);
                }
            }
            foreach (string rtfSerial in removeRtfSerials)
            {
                Configuration.Rtfs.TryRemove(rtfSerial, out _);
            }
        }

        /// <summary>
        /// Returns the lowest id of 1 or more that is not used by an instrument, not used by an
        /// instrument group, and has no State/{id}.xml file. Example: instruments {1, 2}, group 3
        /// and an existing State/4.xml give 5. The id is not reserved, so repeated calls return the
        /// same value until something takes it.
        /// </summary>
        public int GetNextInstrumentId()
        {
            lock (m_idLock)
            {
                int id = 1;
                while (Configuration.Instruments.ContainsKey(id) ||
                        Configuration.InstrumentGroups.ContainsKey(id) ||
                        File.Exists(Path.Combine(m_appDataPath, "State", $"{id}.xml")))
                {
                    ++id;
                }

                return id;
            }
        }

        /// <summary>
        /// Needs the password file to exist already, which the constructor arranges. Setting
        /// attributes on a missing file throws, and that exception is caught and reported as false.
        /// </summary>
        public bool SaveSupervisorPassword(string password)
        {
            if (String.IsNullOrWhiteSpace(m_supervisorPasswordFile))
            {
                Console.WriteLine("Unable to save supervisor password - no file specified");
                return false;
            }

            try
            {
                string encodedPassword = EncryptionUtils.Encrypt(password, "ENCRYPTION_KEY_PLACEHOLDER");

                // The read-only flag set when the file was created must be cleared first, or
                // opening the file with FileMode.Create fails.
                FileInfo readOnlyFileInfo = new FileInfo(m_supervisorPasswordFile)
                {
                    Attributes = FileAttributes.Normal
                };

                // FileMode.Create truncates the file, so only the new encoded password remains in
                // it.
                using (StreamWriter outputFile = new StreamWriter(new FileStream(m_supervisorPasswordFile, FileMode.Create)))
                {
                    outputFile.Write(encodedPassword);
                    outputFile.Close();
                }

                // The read-only flag is restored only after a successful write. If the write
                // throws, the file is left writable.
                readOnlyFileInfo.Attributes = FileAttributes.ReadOnly;
            }
            catch (Exception e)
            {
                Console.WriteLine($"Unable to save supervisor password. {e}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only when encrypting the candidate gives exactly the stored string. A match
        /// therefore depends on Encrypt returning the same output for the same password and key.
        /// </summary>
        public bool CheckSupervisorPassword(string password)
        {
            if (String.IsNullOrWhiteSpace(m_supervisorPasswordFile))
            {
                Console.WriteLine("Unable to check supervisor password - no file specified");
                return false;
            }

            string encodedPassword;
            try
            {
                // FileShare.ReadWrite lets the read go ahead even if another handle has the file
                // open for writing.
                using (StreamReader inputFile = new StreamReader(new FileStream(m_supervisorPasswordFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    encodedPassword = inputFile.ReadToEnd();
                    inputFile.Close();
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine("Unable to check supervisor password. {0}", exception.Message);
                return false;
            }

            // A null candidate is rejected only after the file has been read, so a missing or
            // unreadable file is reported first.
            if (password == null)
            {
                return false;
            }

            try
            {
                // Any exception from Encrypt is printed and treated as a failed check, not passed
                // to the caller.
                string encodedTryPassword = EncryptionUtils.Encrypt(password, "ENCRYPTION_KEY_PLACEHOLDER");
                if (encodedPassword == encodedTryPassword)
                {
                    return true;
                }

                return false;
            }
            catch (Exception exception)
            {
                Console.WriteLine("Unable to check supervisor password. {0}", exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Merges the file into the current state instead of replacing it. Scalar settings change
        /// only where their element is present. Modules and instruments are added with TryAdd, so
        /// keys already present keep their existing values and a later duplicate in the file is
        /// ignored. Instrument groups are cleared first and fully replaced.
        /// </summary>
        public void Read(string fileName)
        {
            lock (m_fileLock)
            {
                if (String.IsNullOrEmpty(fileName))
                {
                    throw new ArgumentNullException(nameof(fileName), @"Configuration file name cannot be empty or null");
                }

                XDocument doc = XDocument.Load(fileName, LoadOptions.None);
                XElement systemConfigurationElement = doc.Root;

                XElement element = systemConfigurationElement.Element("Version");
                // The Version element is required. If it is missing, element is null and reading
                // Value throws. A non-numeric version also throws.
                int version = Convert.ToInt32(element.Value);
                if (version > LATEST_VERSION)
                {
                    throw new Exception($"System configuration file is using a newer incompatible format, please update software. " +
                                        $"(Version found is {version}, Latest version supported is {LATEST_VERSION}, File is '{fileName}')");
                }

                // For a version 1 file, nothing beyond the version number is read, so all current
                // values and defaults stay in place.
                if (version == 1)
                {
                    return;
                }

                element = systemConfigurationElement.Element("ReportsFolder");
                if (element != null)
                {
                    ReportsFolder = element.Value;
                }

                element = systemConfigurationElement.Element("ReportsUseInstrumentFolders");
                if (element != null)
                {
                    // Convert.ToBoolean accepts "true" or "false" in any letter case, which
                    // matches the text that XElement writes for a bool in Write.
                    ReportsUseInstrumentFolders = Convert.ToBoolean(element.Value);
                }

                element = systemConfigurationElement.Element("EnableLogging");
                if (element != null)
                {
                    EnableLogging = Convert.ToBoolean(element.Value);
                }

                element = systemConfigurationElement.Element("SendCrashReports");
                if (element != null)
                {
                    SendCrashReports = Convert.ToBoolean(element.Value);
                }

                element = systemConfigurationElement.Element("MinimizeSystemTray");
                if (element != null)
                {
                    MinimizeSystemTray = Convert.ToBoolean(element.Value);
                }

                element = systemConfigurationElement.Element("LowNoiseStandby");
                if (element != null)
                {
                    LowNoiseStandby = Convert.ToBoolean(element.Value);
                }

                element = systemConfigurationElement.Element("AutoStartInstrument");
                if (element != null)
                {
                    AutoStartInstrument = Convert.ToBoolean(element.Value);
                }

                element = systemConfigurationElement.Element("TxTimeout_s");
                if (element != null)
                {
                    TxTimeout_s = Convert.ToInt32(element.Value);
                }

                element = systemConfigurationElement.Element("EnableSimulatedInstruments");
                if (element != null)
                {
                    EnableSimulatedInstruments = Convert.ToBoolean(element.Value);
                }

                element = systemConfigurationElement.Element("Ports");
                if (element != null)
                {
                    // When Ports is present, all three child elements are required, since a
                    // missing one gives a null element and the read throws.
                    Configuration.ServerPorts.WebServer = Convert.ToInt32(element.Element("WebServer").Value);
                    Configuration.ServerPorts.WebSocketServer = Convert.ToInt32(element.Element("WebSocketServer").Value);
                    Configuration.ServerPorts.FastCgiServer = Convert.ToInt32(element.Element("FastCgiServer").Value);
                }

                element = systemConfigurationElement.Element("Modules");
                if (element != null)
                {
                    foreach (XElement frontEndElement in element.Elements("FrontEnd"))
                    {
                        // In files of version 2 or lower, front ends carry no InstrumentType
                        // attribute and default to PimTrace. From version 3 the attribute is
                        // required and parsed case-insensitively. A missing BuildStandard becomes
                        // 0, and a present one is parsed through XAttribute's uint conversion.
                        Configuration.FrontEnds.TryAdd(frontEndElement.Attribute("DeviceID").Value, new SystemConfiguration.FrontEnd()
                        {
                            SerialNumber = frontEndElement.Attribute("SerialNumber").Value,
                            Model = frontEndElement.Attribute("Model").Value,
                            BuildStandard = frontEndElement.Attribute("BuildStandard") == null ? 0 : (uint)frontEndElement.Attribute("BuildStandard"),
                            InstrumentType = version <= 2 ? InstrumentType.PimTrace : (InstrumentType)Enum.Parse(typeof(InstrumentType), frontEndElement.Attribute("InstrumentType").Value, true),
                        });
                    }

                    foreach (XElement transceiverElement in element.Elements("Transceiver"))
                    {
                        // Transceivers follow the same version rule for InstrumentType and the
                        // same default of 0 for BuildStandard as front ends.
                        Configuration.Transceivers.TryAdd(transceiverElement.Attribute("SerialNumber").Value, new SystemConfiguration.Transceiver()
                        {
                            Model = transceiverElement.Attribute("Model").Value,
                            BuildStandard = transceiverElement.Attribute("BuildStandard") == null ? 0 : (uint)transceiverElement.Attribute("BuildStandard"),
                            InstrumentType = version <= 2 ? InstrumentType.PimTrace : (InstrumentType)Enum.Parse(typeof(InstrumentType), transceiverElement.Attribute("InstrumentType").Value, true),
                        });
                    }

                    // RTF entries keep only their model, keyed by serial number, and have no
                    // version-dependent fields.
                    foreach (XElement rtfElement in element.Elements("RTF"))
                    {
                        Configuration.Rtfs.TryAdd(rtfElement.Attribute("SerialNumber").Value, new SystemConfiguration.Rtf()
                        {
                            Model = rtfElement.Attribute("Model").Value
                        });
                    }
                }

                element = systemConfigurationElement.Element("Instruments");
                if (element != null)
                {
                    foreach (XElement instrumentElement in element.Elements("Instrument"))
                    {
                        // InstrumentType is required on instruments in every version.
                        // RTFSerialNumber is read only from version 4 onwards, and older files get
                        // an empty string. A non-numeric ID attribute throws.
                        Configuration.Instruments.TryAdd(Convert.ToInt32(instrumentElement.Attribute("ID").Value), new SystemConfiguration.Instrument()
                        {
                            Name = instrumentElement.Attribute("Name").Value,
                            Model = instrumentElement.Attribute("Model").Value,
                            InstrumentType = (InstrumentType)Enum.Parse(typeof(InstrumentType), instrumentElement.Attribute("InstrumentType").Value, true),
                            FrontEndDeviceId = instrumentElement.Attribute("FrontEndDeviceID").Value,
                            TransceiverSerialNumber = instrumentElement.Attribute("TransceiverSerialNumber").Value,
                            RtfSerialNumber = version <= 3 ? "" : instrumentElement.Attribute("RTFSerialNumber").Value,
                        });
                    }
                }

                // read instrument groups
                element = systemConfigurationElement.Element("InstrumentGroups");
                if (element != null)
                {
                    // Groups are cleared only when the element exists, so a file without
                    // InstrumentGroups keeps the groups already held in memory.
                    Configuration.InstrumentGroups.Clear();
                    foreach (XElement instrumentGroupElement in element.Elements("InstrumentGroup"))
                    {
                        List<int> instruments = new List<int>();
                        XElement instElement = instrumentGroupElement.Element("Instruments");
                        // Each group must have an Instruments child, because without one
                        // instElement is null and the whole read throws.
                        foreach (XElement instrumentElement in instElement.Elements("Instrument"))
                        {
                            instruments.Add(Convert.ToInt32(instrumentElement.Attribute("ID").Value));
                        }

                        // The group mode is parsed case-insensitively from its enum name, which is
                        // how Write stores it.
                        Configuration.InstrumentGroups.TryAdd(Convert.ToInt32(instrumentGroupElement.Attribute("ID").Value), new SystemConfiguration.InstrumentGroup()
                        {
                            Name = instrumentGroupElement.Attribute("Name").Value,
                            GroupMode = (InstrumentGroupMode)Enum.Parse(typeof(InstrumentGroupMode), instrumentGroupElement.Attribute("GroupMode").Value, true),
                            InstrumentIds = instruments,
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Serializes the whole current state in the same layout that Read expects, with every
        /// optional attribute written. A file written here therefore reads back completely at the
        /// current version. Every attribute value must be non-null, since XAttribute rejects null
        /// (for example, an instrument with a null Name). Modules are written exactly as they are
        /// held, without pruning.
        /// </summary>
        public void Write(string fileName)
        {
            lock (m_fileLock)
            {
                if (String.IsNullOrEmpty(fileName))
                {
                    throw new ArgumentNullException(nameof(fileName), @"Configuration file name cannot be empty or null");
                }

                XDeclaration declaration = new XDeclaration("1.0", "utf-8", "yes");
                // Enum values are written by their names and bools as "true" or "false", both of
                // which Read parses back.
                XDocument doc = new XDocument(
                    declaration,
                    new XElement("SystemConfiguration",
                        new XElement("Version", Version),
                        new XElement("ReportsFolder", ReportsFolder),
                        new XElement("ReportsUseInstrumentFolders", ReportsUseInstrumentFolders),
                        new XElement("EnableLogging", EnableLogging),
                        new XElement("SendCrashReports", SendCrashReports),
                        new XElement("MinimizeSystemTray", MinimizeSystemTray),
                        new XElement("LowNoiseStandby", LowNoiseStandby),
                        new XElement("AutoStartInstrument", AutoStartInstrument),
                        new XElement("TxTimeout_s", TxTimeout_s),
                        new XElement("EnableSimulatedInstruments", EnableSimulatedInstruments),
                        new XElement("Ports",
                            new XElement("WebServer", Configuration.ServerPorts.WebServer),
                            new XElement("WebSocketServer", Configuration.ServerPorts.WebSocketServer),
                            new XElement("FastCgiServer", Configuration.ServerPorts.FastCgiServer)),
                        new XElement("Modules",
                            Configuration.FrontEnds.Select(pair => new XElement("FrontEnd",
                                new XAttribute("DeviceID", pair.Key),
                                new XAttribute("SerialNumber", pair.Value.SerialNumber),
                                new XAttribute("Model", pair.Value.Model),
                                new XAttribute("BuildStandard", pair.Value.BuildStandard),
                                new XAttribute("InstrumentType", pair.Value.InstrumentType)
                            )),
                            Configuration.Transceivers.Select(pair => new XElement("Transceiver",
                                new XAttribute("SerialNumber", pair.Key),
                                new XAttribute("Model", pair.Value.Model),
                                new XAttribute("BuildStandard", pair.Value.BuildStandard),
                                new XAttribute("InstrumentType", pair.Value.InstrumentType)
                            )),
                            Configuration.Rtfs.Select(pair => new XElement("RTF",
                                new XAttribute("SerialNumber", pair.Key),
                                new XAttribute("Model", pair.Value.Model)
                            ))
                        ),
                        // ReSharper disable once PossibleNullReferenceException
                        new XElement("Instruments", Configuration.Instruments.Select(pair => new XElement("Instrument", new XAttribute("ID", pair.Key), new XAttribute("Name", pair.Value.Name),
                            new XAttribute("Model", pair.Value.Model), new XAttribute("InstrumentType", pair.Value.InstrumentType), new XAttribute("FrontEndDeviceID", pair.Value.FrontEndDeviceId),
                            new XAttribute("TransceiverSerialNumber", pair.Value.TransceiverSerialNumber), new XAttribute("RTFSerialNumber", pair.Value.RtfSerialNumber)))),
                        new XElement("InstrumentGroups", Configuration.InstrumentGroups.Select(pair => new XElement("InstrumentGroup",
                            new XAttribute("ID", pair.Key),
                            new XAttribute("Name", pair.Value.Name),
                            new XAttribute("GroupMode", pair.Value.GroupMode),
                            new XElement("Instruments", pair.Value.InstrumentIds.Select(instr => new XElement("Instrument", new XAttribute("ID", instr)))))))
                    )
                );

                // Save overwrites any existing file at fileName.
                doc.Save(fileName);
            }
        }
    }
}
