/*
 * Keeps the list of detected BPIM front ends and builds the configuration and calibration each one
 * needs. The constructor makes sure the calibration folders exist, indexes every configuration XML
 * by a "model_customOption" key, and then runs Refresh. Refresh walks the DAQmx device list under
 * m_lock, keeps front ends it already knows, and for each new device finds a calibration file by
 * hex serial number, reads model and options from the hardware, looks up the matching
 * configuration, applies the option overlays and default ports, and loads the calibration.
 * GetFrontEndConfiguration builds the same kind of configuration from a model string instead of
 * from hardware, using the same default rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using NationalInstruments.DAQmx;
using Range = Gardezo.Platform.Range;

namespace Gardezo.BpimCore.FrontEnd
{
    /// <summary>
    /// Finds DAQmx front ends, matches each to a configuration file by model and custom option, and
    /// loads its calibration file.
    /// </summary>
    public class BpimFrontEndManager
    {
        #region Private Members
        /// <summary>
        /// Only Refresh takes this lock; GetCalFilePath and GetFrontEndConfiguration run without
        /// it.
        /// </summary>
        object m_lock = new object();
        ILevelledLogger m_logger;
        /// <summary>
        /// Used twice: to leave the overlay out of the model index, and as the file read on top of
        /// a base configuration when option B is present.
        /// </summary>
        string m_optionBPath;

        /// <summary>
        /// The order of this array is the search order in GetCalFilePath.
        /// </summary>
        string[] m_calibrationPaths = null;
        /// <summary>
        /// Maps keys such as "007_2" to XML paths; it stays empty if the folder cannot be listed,
        /// and it holds only the files before the failing one if a file fails partway through.
        /// </summary>
        Dictionary<string, string> m_configurations = null;
        /// <summary>
        /// False by default, so a device needs a calibration file before it is created.
        /// </summary>
        bool m_detectAllDevices;
        #endregion

        #region Properties
        /// <summary>
        /// Keyed by DAQmx device name as returned by BpimFrontEnd.Devices, not by serial number.
        /// </summary>
        public Dictionary<string, BpimFrontEnd> FrontEnds { get; private set; }

        /// <summary>
        /// Read only while Refresh handles devices it has not seen before; a change has no effect
        /// until the next Refresh and never removes a front end that is already known.
        /// </summary>
        public bool DetectAllDevices
        {
            get { return m_detectAllDevices; }
            set { m_detectAllDevices = value; }
        }
        #endregion

        #region Methods
        public BpimFrontEndManager(string configurationDirectory, string appDataPath, ILevelledLogger logger = null)
        {
            // May be null, so every log call below checks it first.
            m_logger = logger;
            // Calibration files are searched in this order; the first match wins.
            m_calibrationPaths = new string[]
            {
                Path.Combine(appDataPath, "Calibration", "FrontEnd"),
                @"C:\ProgramData\Gardezo\PIM\Calibration Files\"
            };

            // A folder that cannot be created is only logged, and lookups in it fail later and are
            // also logged.
            foreach (string path in m_calibrationPaths)
            {
                try
                {
                    // Does nothing when the folder already exists.
                    Directory.CreateDirectory(path);
                }
                catch (Exception ex)
                {
                    if (m_logger != null)
                    {
                        m_logger.LogError("Could not create folder for instrument calibration files.", ex);
                    }
                }
            }

            // The skip below compares this path to the GetFiles results with Equals, so the
            // overlay is left out only when its file name has exactly this case.
            m_optionBPath = Path.Combine(configurationDirectory, "OptionB.xml");

            m_configurations = new Dictionary<string, string>();
            try
            {
                // A missing or unreadable folder throws here, which the catch below logs, leaving
                // the index empty.
                string[] xmlPaths = Directory.GetFiles(configurationDirectory, "*.xml");
                foreach (string xmlPath in xmlPaths)
                {
                    // OptionB.xml is an overlay read on top of a base configuration, not a model
                    // file.
                    if (xmlPath.Equals(m_optionBPath))
                        continue;  // ignore
                    // Each file is fully parsed here only to get its model and custom option; the
                    // path is what is stored, and it is parsed again for each matching device.
                    FrontEndConfiguration config = new FrontEndConfiguration(xmlPath);
                    // Key is the three digit model and the custom option, e.g. model 7 option 2
                    // gives "007_2"; a duplicate key throws and the remaining files are not read.
                    string key = string.Format("{0:000}_{1}", config.ModelID, config.CustomOption);
                    m_configurations.Add(key, xmlPath);
                }
            }
            catch (Exception ex)
            {
                if (m_logger != null)
                {
                    m_logger.LogError("Error reading BPIM FrontEnd Configuration files.", ex);
                }
            }
            // Must exist before Refresh runs, because Refresh calls TryGetValue on it.
            FrontEnds = new Dictionary<string, BpimFrontEnd>();

            try
            {
                // Refresh is tried here so a missing DAQmx driver leaves FrontEnds empty instead
                // of failing construction.
                Refresh();
            }
            catch (Exception ex)
            {
                // The debug entry carries the full exception, and the warning gives the short
                // reason.
                m_logger?.LogDebug($"Failed to refresh list of BPIM frontends. {ex}");
                m_logger?.LogWarning("NIDAQmx drivers not detected.");
            }
        }

        /// <summary>
        /// Returns the first .ini or .xml file whose name contains the device id, or null; a folder
        /// that cannot be read is skipped.
        /// </summary>
        public string GetCalFilePath(string deviceId)
        {
            foreach (string path in m_calibrationPaths)
            {
                try
                {
                    // The pattern matches any file name that contains the id anywhere, so the id
                    // "1A" also matches a file named for "1A2B".
                    string[] files = Directory.GetFiles(path, string.Format("*{0}*", deviceId));
                    foreach (string file in files)
                    {
                        // ToUpper makes the extension check case insensitive, and other files
                        // caught by the pattern are passed over.
                        if (file.ToUpper().EndsWith(".INI") || file.ToUpper().EndsWith(".XML"))
                        {
                            // The count includes files with other extensions, so this message can
                            // appear even when only one file is usable.
                            if (files.Length > 1)
                            {
                                m_logger?.LogDebug($"Multiple calibration files detected for BPIM FrontEnd {deviceId}. Using {file}");
                            }

                            // When several files match, the one returned depends on the order
                            // GetFiles lists them.
                            return file;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failing folder is logged at debug level only, and the search goes on in
                    // the next folder.
                    m_logger?.LogDebug($"Error detecting calibration file for NI DAQ device {deviceId}. {ex}");
                }
            }

            // Refresh reads null as "no calibration file".
            return null;
        }

        /// <summary>
        /// Builds a configuration from a model string such as "X B2": the first token names the
        /// file, and the second holds option letters and a digit.
        /// </summary>
        public FrontEndConfiguration GetFrontEndConfiguration(string instrumentModel)
        {
            int customOption = 0;
            bool optionB = false;
            bool optionD = false;
            bool optionF = false;
            string key = "";
            string options = "";
            // Split on single spaces, e.g. "X B2" gives the file name "X-FE" and the options "B2";
            // a null model string throws here.
            string[] tokens = instrumentModel.Split(' ');
            string fileName = tokens[0] + "-FE";
            if (tokens.Length > 1)
            {
                options = tokens[1];
            }

            if (!string.IsNullOrEmpty(options))
            {
                foreach (char option in options.ToCharArray())
                {
                    if (option == 'B')
                    {
                        optionB = true;
                    }
                    else if (option == 'D')
                    {
                        optionD = true;
                    }
                    else if (option == 'F')
                    {
                        optionF = true;
                    }
                    else if (char.IsDigit(option))
                    {
                        // Only the last digit in the option token counts, e.g. "B23" gives custom
                        // option 3.
                        customOption = (int)char.GetNumericValue(option);
                    }
                }
            }

            // A custom option of 0 is not told apart from no digit, so neither adds a suffix; "X
            // B2" gives "X-FE_2".
            if (customOption != 0)
            {
                fileName = fileName + "_" + customOption.ToString();
            }

            // The last path whose file name ends with the name wins; with no match the key stays
            // empty and is passed as the file path.
            foreach (string configurationPath in m_configurations.Values)
            {
                // EndsWith also matches longer names, so "X-FE" matches a file named "AX-FE" as
                // well.
                if (Path.GetFileNameWithoutExtension(configurationPath).EndsWith(fileName, StringComparison.Ordinal))
                {
                    key = configurationPath;
                }
            }

            FrontEndConfiguration result = new FrontEndConfiguration(key);
            if (optionB)
            {
                // Called on the configuration already loaded from the base file, so the overlay is
                // read after it.
                result.Read(m_optionBPath);
            }
            if (optionD || optionF)
            {
                // Either D or F turns on forward PIM support.
                result.ForwardPimSupported = true;
            }

            // Bands without ports or a switch get defaults; F or D adds the rear port and the BPIM
            // switch.
            foreach (FrontEndConfiguration.RxBand rxBand in result.RxBands.Values)
            {
                // Only bands whose port list is empty get defaults; ports listed in the file are
                // kept.
                if (rxBand.Ports.Count == 0)
                {
                    rxBand.Ports.Add(FrontPort.Port1);
                    if (optionF || optionD)
                    {
                        rxBand.Ports.Add(FrontPort.Port2);
                    }
                }
                if (rxBand.Switch == RxSwitch.Unspecified)
                {
                    if (optionF || optionD)
                    {
                        rxBand.Switch = RxSwitch.Switch1;
                    }
                    else
                    {
                        rxBand.Switch = RxSwitch.RearPort;
                    }
                }
            }

            // Unlike the receive bands, transmit bands get Port2 only for option D, not for option
            // F.
            foreach (FrontEndConfiguration.TxBand txBand in result.TxBands.Values)
            {
                if (optionB)
                {
                    // With option B both branches share one range, from branch 1 start to branch 2
                    // end.
                    Range range = new Range(txBand.FrequencyRange_kHz[TransmitterID.Tx1].Start, txBand.FrequencyRange_kHz[TransmitterID.Tx2].End);
                    // E.g. Tx1 of 700000 to 800000 kHz and Tx2 of 850000 to 900000 kHz both become
                    // 700000 to 900000 kHz.
                    txBand.FrequencyRange_kHz[TransmitterID.Tx1] = range;
                    txBand.FrequencyRange_kHz[TransmitterID.Tx2] = range;
                }
                if (txBand.Ports.Count == 0)
                {
                    txBand.Ports.Add(FrontPort.Port1);
                    if (optionD)
                    {
                        txBand.Ports.Add(FrontPort.Port2);
                    }
                }
            }

            // Called last, after the option B ranges and band defaults are in place.
            result.UpdateSupportedProducts();
            return result;
        }

        /// <summary>
        /// Rebuilds the device list under the lock, reusing known front ends and keeping only
        /// devices that are still present.
        /// </summary>
        public void Refresh()
        {
            lock (m_lock)
            {
                // Built on the side and only assigned to FrontEnds at the end.
                Dictionary<string, BpimFrontEnd> frontEnds = new Dictionary<string, BpimFrontEnd>();


                // Devices gives an empty list when the driver cannot be queried, which leaves
                // FrontEnds empty after this refresh.
                foreach (string device in BpimFrontEnd.Devices)
                {
                    BpimFrontEnd frontEnd;
                    // A known front end is reused as it is: its configuration, calibration and
                    // options are not read again.
                    if (!FrontEnds.TryGetValue(device, out frontEnd))
                    {
                        string deviceId = "";
                        try
                        {
                            // The same hex serial form that BpimFrontEnd stores in DeviceID, so it
                            // matches calibration file names built from that id.
                            deviceId = DaqSystem.Local.LoadDevice(device).SerialNumber.ToString("X");
                        }
                        catch (Exception ex)
                        {
                            m_logger?.LogDebug($"[BpimFrontEnd] Failed to read DeviceId for {device}. Exception: {ex}");
                            continue;
                        }
                        if (string.IsNullOrWhiteSpace(deviceId))
                        {
                            m_logger?.LogDebug($"[BpimFrontEnd] DeviceId for {device} is null");
                            continue;
                        }

                        // The path is used twice, first to decide whether the device is admitted
                        // and later to choose how the calibration is read.
                        string calFilePath = GetCalFilePath(deviceId);
                        // Unless DetectAllDevices is set, devices without a calibration file are
                        // skipped.
                        if (!m_detectAllDevices)
                        {
                            // GetCalFilePath returns only .ini or .xml files, so in practice this
                            // test rejects only a null path.
                            if ( string.IsNullOrWhiteSpace(calFilePath) ||
                                (!calFilePath.ToUpper().EndsWith("XML") && !calFilePath.ToUpper().EndsWith("INI")))
                            {
                                m_logger?.LogDebug($"No calibration file was found for NI DAQ device {deviceId}");
                                continue;
                            }
                        }

                        try
                        {
                            // Reads the hardware ID lines; a device that fails here is left out of
                            // this refresh.
                            frontEnd = new BpimFrontEnd(device, m_logger);
                        }
                        catch (Exception ex)
                        {
                            if (m_logger != null)
                            {
                                m_logger.LogError("BPIMFrontEndManager: Error creating BPIM FrontEnd for device " + device + ".", ex);
                            }
                            continue;
                        }
                        // Same key format as the configuration files read in the constructor.
                        string key = string.Format("{0:000}_{1}", frontEnd.ModelID, frontEnd.CustomOption);
                        string configPath;
                        // Without a match, the front end is built but dropped in the else branch
                        // below.
                        if (m_configurations.TryGetValue(key, out configPath))
                        {
                            // These defaults repeat those in GetFrontEndConfiguration and must
                            // change together.
                            frontEnd.Configuration = new FrontEndConfiguration(configPath);
                            if (frontEnd.OptionB)
                            {
                                frontEnd.Configuration.Read(m_optionBPath);
                            }
                            if (frontEnd.OptionD || frontEnd.OptionF)
                            {
                                frontEnd.Configuration.ForwardPimSupported = true;
                            }

                            foreach (FrontEndConfiguration.RxBand rxBand in frontEnd.Configuration.RxBands.Values)
                            {
                                if (rxBand.Ports.Count == 0)
                                {
                                    rxBand.Ports.Add(FrontPort.Port1);
                                    if (frontEnd.OptionF || frontEnd.OptionD)
                                    {
                                        rxBand.Ports.Add(FrontPort.Port2);
                                    }
                                }
                                if (rxBand.Switch == RxSwitch.Unspecified)
                                {
                                    if (frontEnd.OptionF || frontEnd.OptionD)
                                    {
                                        rxBand.Switch = RxSwitch.Switch1;
                                    }
                                    else
                                    {
                                        rxBand.Switch = RxSwitch.RearPort;
                                    }
                                }
                            }

                            foreach (FrontEndConfiguration.TxBand txBand in frontEnd.Configuration.TxBands.Values)
                            {
                                if (frontEnd.OptionB)
                                {
                                    Range range = new Range(txBand.FrequencyRange_kHz[TransmitterID.Tx1].Start, txBand.FrequencyRange_kHz[TransmitterID.Tx2].End);
                                    txBand.FrequencyRange_kHz[TransmitterID.Tx1] = range;
                                    txBand.FrequencyRange_kHz[TransmitterID.Tx2] = range;
                                }
                                if (txBand.Ports.Count == 0)
                                {
                                    txBand.Ports.Add(FrontPort.Port1);
                                    if (frontEnd.OptionD)
                                    {
                                        txBand.Ports.Add(FrontPort.Port2);
                                    }
                                }
                            }

                            frontEnd.Configuration.UpdateSupportedProducts();

                            // look for calibration file
                            if (calFilePath != null && calFilePath.ToUpper().EndsWith("XML"))
                            {
                                // A calibration that fails to load is only logged; the front end
                                // is still added, and with this XML branch its Calibration stays
                                // unset.
                                try
                                {
                                    frontEnd.Calibration = new FrontEndCalibration(calFilePath);
                                    // SerialNumber comes from the calibration file, while the
                                    // hardware serial is in DeviceID.
                                    frontEnd.SerialNumber = frontEnd.Calibration.SerialNumber;
                                    if (m_logger != null)
                                    {
                                        m_logger.LogInfo("Detected BPIM Front End - Model: " + frontEnd.Calibration.Model + ", Serial: " + frontEnd.SerialNumber);

                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (m_logger != null) {
                                        m_logger.LogError("BPIMFrontEndManager: Error reading FrontEndCalibration " + calFilePath, ex);
                                    }
                                }

                            }
                            else if (calFilePath != null && calFilePath.ToUpper().EndsWith("INI"))
                            {
                                try
                                {
                                    // Calibration is set before ReadIni, so if ReadIni throws, the
                                    // front end keeps a partly filled calibration object.
                                    frontEnd.Calibration = new FrontEndCalibration();
                                    // Needs the configuration, so it must come after the
                                    // configuration and its defaults are in place.
                                    frontEnd.Calibration.ReadIni(calFilePath, frontEnd.Configuration);
                                    frontEnd.SerialNumber = frontEnd.Calibration.SerialNumber;
                                    if (m_logger != null)
                                    {
                                        m_logger.LogInfo("Detected BPIM Front End - Model: " + frontEnd.Calibration.Model + ", Serial: " + frontEnd.SerialNumber);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (m_logger != null) {
                                        m_logger.LogError("BPIMFrontEndManager: Error reading FrontEndCalibration " + calFilePath, ex);
                                    }
                                }
                            }
                            else
                            {
                                // Reached when DetectAllDevices let in a device with no
                                // calibration file.
                                if (m_logger != null) {
                                    m_logger.LogWarning("BPIMFrontEndManager: Unable to find FrontEndCalibration file for '" + frontEnd.DeviceID + "'");
                                }
                            }
                        }
                        else
                        {
                            if (m_logger != null)
                            {
                                m_logger.LogWarning("BPIMFrontEndManager: Unable to find FrontEnd Configuration file '" + key + "'");
                            }
                            // A front end without a configuration is dropped, so it is tried again
                            // on the next refresh.
                            frontEnd = null;
                        }
                    }
                    // Reused front ends also reach this point, so they are carried into the new
                    // list.
                    if (frontEnd != null)
                    {
                        frontEnds.Add(device, frontEnd);
                    }
                }

                // Replaced as a whole, so readers see either the old list or the new one.
                FrontEnds = frontEnds;
            }
        }
        #endregion
    }
}
