using System;
using System.Collections.Generic;
using System.IO;
using Gardezo.Platform;
using Gardezo.FtdiSharp;
using Gardezo.NimbusCommon.Models;
using NLog;
using System.Threading;
using System.Timers;

namespace Gardezo.BpimCore.Transceiver
{
    /// <summary>
    /// Tracks USB-attached iBA transceivers keyed by serial number, copying each unit's
    /// calibration, instrument and licence files from its removable drive into local application
    /// data before building the transceiver instance.
    /// </summary>
    public class IbaTransceiverManager
    {
        private readonly ILevelledLogger m_logger;

        /// <summary>
        /// Local path to transceiver calibration files.
        /// </summary>
        private readonly string m_calibrationPath;

        /// <summary>
        /// Local path to transceiver instrument files.
        /// </summary>
        private readonly string m_instrumentPath;

        /// <summary>
        /// Local path to transceiver configuration files.
        /// </summary>
        private readonly string m_configPath;

        /// <summary>
        /// Local path to RTF calibration files.
        /// </summary>
        private readonly string m_rtfCalibrationPath;

        /// <summary>
        /// Local path to transceiver log files.
        /// </summary>
        private readonly string m_logPath;

        /// <summary>
        /// Local path to Feature Licensing files.
        /// </summary>
        private readonly string m_signedFeaturesPath;

        /// <summary>
        /// Logging level for the Transceivers.
        /// </summary>
        private readonly LogLevel m_transceiverLogLevel;

        /// <summary>
        /// Serialises Refresh so two concurrent scans cannot interleave the drive search and the
        /// swap of the Transceivers dictionary.
        /// </summary>
        private readonly object m_lock = new object();

        private readonly FTDIMonitor m_ftdiMonitor;

        // Countdown timer for checking iBA power
        private System.Timers.Timer m_checkIbaPowerTimer;

        /// <summary>
        /// All supported IBA Configurations.
        /// </summary>
        public Dictionary<string, string> Configurations { get; private set; }

        /// <summary>
        /// Transceiver dictionary. The key is the serial number.
        /// </summary>
        public Dictionary<string, IbaTransceiver> Transceivers { get; private set; }

        /// <summary>
        /// Event raised when check power timer expires.
        /// </summary>
        public event EventHandler<EventArgs<ElapsedEventArgs>> IbaCheckPowerTimerExpired;

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="configurationDirectory">Configurations directory.</param>
        /// <param name="appDataPath">Local application data path.</param>
        /// <param name="ftdiMonitor">FTDI Monitor to check if USB device found.</param>
        /// <param name="transceiverLogLevel">iBA Transceiver log level.</param>
        /// <param name="logger">logger</param>
        public IbaTransceiverManager(string configurationDirectory, string appDataPath, FTDIMonitor ftdiMonitor, LogLevel transceiverLogLevel, ILevelledLogger logger = null)
        {

            // One-shot timer: with AutoReset false it fires once, 2000 ms after being enabled, and
            // must be re-enabled for each further power check.
            m_checkIbaPowerTimer = new System.Timers.Timer()
            {
                Interval = 2000,
                AutoReset = false
            };
            m_checkIbaPowerTimer.Elapsed += OnIbaPowerCheckTime;
            m_checkIbaPowerTimer.Enabled = false;

            m_configPath = configurationDirectory;
            // Instrument and calibration copies are stored as "<serial>.xml" under these folders,
            // so one folder holds files for every unit seen.
            m_instrumentPath = Path.Combine(appDataPath, "iBA", "Instruments");
            m_calibrationPath = Path.Combine(appDataPath, "Calibration", "Transceiver");
            m_rtfCalibrationPath = Path.Combine(appDataPath, "Calibration", "RTF");
            m_signedFeaturesPath = Path.Combine(appDataPath, "Features");

            try
            {
                // Folders are created before any copy in Refresh; a failure here is only logged,
                // and later copies into a missing folder fail and are logged per file.
                Directory.CreateDirectory(m_instrumentPath);
                Directory.CreateDirectory(m_calibrationPath);
                Directory.CreateDirectory(m_rtfCalibrationPath);
                Directory.CreateDirectory(m_signedFeaturesPath);
            }
            catch (Exception e)
            {
                logger?.LogError("Failed to create iBA folders.", e);
            }

            m_logPath = Path.Combine(appDataPath, "Logs", "Transceiver");
            m_logger = logger;
            m_transceiverLogLevel = transceiverLogLevel;
            m_ftdiMonitor = ftdiMonitor;
            
            // Read all full configuration iBA files from the Configurations folder.
            Configurations = new Dictionary<string, string>();

            try
            {
                // Only files whose path contains "IBA-" (case-insensitive) and whose parsed Model
                // is non-empty are registered; a file that fails to parse aborts the rest of the
                // scan through the catch below.
                foreach (string filePath in Directory.GetFiles(configurationDirectory, "*.xml"))
                {
                    // Check the filePath, if not containing "iBA-" - don't read the file, continue.
                    if(filePath.ToUpper().Contains("IBA-"))
                    {
                        TransceiverConfiguration transceiverConfig = new TransceiverConfiguration(filePath);
                        if(!String.IsNullOrEmpty(transceiverConfig.Model))
                        {
                            // Keyed by file name without extension, so a key can be a bare model
                            // ("IBA-X") or a model with build ("IBA-X-3"); a duplicate name throws
                            // and stops the scan.
                            Configurations.Add(Path.GetFileNameWithoutExtension(filePath), filePath);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                m_logger?.LogError("Error reading iBA Configuration files.", e);
            }

            // Create instances of transceivers available via the USB port. 
            Transceivers = new Dictionary<string, IbaTransceiver>();

            try
            {
                // Refresh can throw (for example when the FTDI scan fails); the manager is still
                // usable with an empty Transceivers dictionary.
                Refresh();
            }
            catch(Exception e)
            {
                m_logger?.LogDebug($"IBATransceiverManager.Refresh exception: {e}");
            }
        }

        /// <summary>
        /// Check Power Timer Expired Event Handler
        /// </summary>
        /// <param name="state">Timer object sender</param>
        /// <param name="e">Timer Elapsed Event args</param>
        private void OnIbaPowerCheckTime(Object state, ElapsedEventArgs e)
        {
            // Disabled first so the raised event always sees the timer stopped and subscribers can
            // re-arm it with EnableCheckPowerTimer.
            DisableCheckPowerTimer();
            IbaCheckPowerTimerExpired?.Invoke(this, new EventArgs<ElapsedEventArgs>(e));
        }

        /// <summary>
        /// Enables the Transceivers CheckPowerTimer
        /// </summary>
        public void EnableCheckPowerTimer()
        {
            // The null check keeps these methods harmless after DisposeCheckPowerTimer has cleared
            // the field.
            if (m_checkIbaPowerTimer != null)
            {
                m_checkIbaPowerTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Disables the Transceivers CheckPowerTimer
        /// </summary>
        public void DisableCheckPowerTimer()
        {
            if (m_checkIbaPowerTimer != null)
            {
                m_checkIbaPowerTimer.Enabled = false;
            }
        }

        /// <summary>
        /// Disposes the Transceivers CheckPowerTimer
        /// </summary>
        public void DisposeCheckPowerTimer()
        {
            if (m_checkIbaPowerTimer != null)
            {
                m_checkIbaPowerTimer.Dispose();
                m_checkIbaPowerTimer = null;
            }
        }

        /// <summary>
        /// Returns the file path to the configuration for the given model.
        /// </summary>
        /// <param name="model">Transceiver model.</param>
        /// <param name="build">Transceiver build.</param>
        public string GetConfigFilePath(string model, uint build)
        {
            // Prefers a build-specific configuration over the generic model one, e.g. model
            // "IBA-X" build 3 tries "IBA-X-3" first, then "IBA-X"; returns null when neither
            // exists.
            if (Configurations.TryGetValue(model + "-" + build, out string path)) return path;

            if (Configurations.TryGetValue(model, out path)) return path;
            
            return null;
        }

        /// <summary>
        /// Search for iBAs available via the USB port and create/destroy instances to match.
        /// </summary>
        public void Refresh()
        {
            // Builds a fresh dictionary of the devices present now and swaps it in at the end, so
            // units no longer attached drop out and already-known units keep their existing
            // instance.
            lock (m_lock)
            {
                Dictionary<string, IbaTransceiver> currentTransceivers = new Dictionary<string, IbaTransceiver>();

                List<FTDIUtil.DeviceInfo> devices = new List<FTDIUtil.DeviceInfo>();
                // Uses the monitor's cached scan when one has run; otherwise queries the FTDI
                // driver directly for the iBA device id.
                if (m_ftdiMonitor.ScanPerformed)
                {
                    foreach (KeyValuePair<string, FTDIDeviceInfo> entry in m_ftdiMonitor.UsbInstruments)
                    {
                        if (entry.Value.DeviceType == FTDIDevices.DEVICE_TYPE.IBA)
                        {
                            var deviceInfo = new FTDIUtil.DeviceInfo
                            {
                                SerialNumber = entry.Value.SerialNumber,
                                Description = entry.Value.ProductDescription
                            };
                            devices.Add(deviceInfo);
                        }
                    }
                }
                else
                {
                    // Do a quick search for FTDI device
                    devices = FTDIUtil.GetDeviceList(0x21590006);
                }

                foreach (FTDIUtil.DeviceInfo deviceInfo in devices)
                {
                    // Entries without a serial or description cannot be matched to a configuration
                    // or a drive, so they are skipped.
                    if (string.IsNullOrEmpty(deviceInfo.SerialNumber) || string.IsNullOrEmpty(deviceInfo.Description)) continue;

                    m_logger?.LogDebug($"Refreshing IBA USB device {deviceInfo.Description} ({deviceInfo.SerialNumber})");

                    // iBA serial numbers are formatted SerialNumber:InterfaceNumber. Strip off the interface number (we don't need it).
                    string serial = deviceInfo.SerialNumber.Split(':')[0];

                    // A serial already present reuses its instance and skips the slow drive search
                    // below.
                    if (!Transceivers.TryGetValue(serial, out IbaTransceiver transceiver))
                    {
                        // This transceiver was not previously detected so create a new instance.

                        // iBA descriptions are formatted Model:Channel
                        string[] values = deviceInfo.Description.Split(':');

                        // Get the model from the iBA description and match that with the configuration file that is in the Configurations folder.
                        if (values.Length > 0)
                        {
                            string model = values[0];

                            // Model must start with "IBA-" and exactly match a registered
                            // configuration key; a model with only build-specific configurations
                            // is not matched here.
                            if (model.ToUpper().StartsWith("IBA-") &&
                                Configurations.TryGetValue(model, out string configFilename))
                            {
                                // This is the section where things happen with the expected mounting drive volume with the iBA XML configs, if it 
                                // doesn't mount (e.g. headless) then Calibration.xml and Instrument.xml will be read from the local directories.
                                string usbVolumeName = serial.Substring(2);
                                string localInstrumentFileName = Path.GetFullPath(Path.Combine(m_instrumentPath, serial + ".xml"));
                                string localTransceiverCalibFileName = Path.GetFullPath(Path.Combine(m_calibrationPath, serial + ".xml"));

                                bool supportsRtf = false;
                                bool supportsAisg = false;
                                string aisgSerialNumber = null;

                                bool localTransceiverCalibFound = File.Exists(localTransceiverCalibFileName);
                                bool localInstrumentFound = File.Exists(localInstrumentFileName);

                                bool finishedCopying = false;
                                int tryCount = 0;

                                // Make sure the maximum time spent searching for the files is reasonable.
                                int tryAttemptsMax;
                                // Each attempt sleeps 200 ms when unfinished: 5 attempts ≈ 1 s
                                // when a local calibration copy already exists, 100 attempts ≈ 20
                                // s when the unit must supply one.
                                if (localTransceiverCalibFound)
                                    tryAttemptsMax = 5; // 1 second
                                else
                                    tryAttemptsMax = 100; // 20 seconds

                                // The loop ends only once the instrument file is settled (copied
                                // or already current); a found calibration file alone does not
                                // stop the search.
                                while (!finishedCopying && tryCount < tryAttemptsMax)
                                {
                                    tryCount++;
                                    // Check if any of the mounted drives is the iBA drive with Volume Label of Unit
                                    foreach (DriveInfo d in DriveInfo.GetDrives())
                                    {
                                        try
                                        {
                                            if (d.DriveType == DriveType.Removable && d.IsReady)
                                            {
                                                m_logger?.LogDebug("Drive Found: " + d.VolumeLabel);
                                            }
                                            if (d.DriveType == DriveType.Removable && d.IsReady && d.VolumeLabel == usbVolumeName)
                                            {
                                                //See if we have a newer Transceiver Calibration file 
                                                string usbTransceiverCalibFileName = Path.Combine(d.RootDirectory.ToString(), "Calibration.xml");
                                                if (File.Exists(usbTransceiverCalibFileName))
                                                {
                                                    // Copies only when the drive's file is newer than
                                                    // the local one, so a stale drive cannot overwrite a
                                                    // newer local copy.
                                                    if (!File.Exists(localTransceiverCalibFileName) ||
                                                        File.GetLastWriteTime(usbTransceiverCalibFileName) > File.GetLastWriteTime(localTransceiverCalibFileName))
                                                    {
                                                        try
                                                        {
                                                            File.Copy(usbTransceiverCalibFileName, localTransceiverCalibFileName, true);
                                                            localTransceiverCalibFound = true;
                                                            m_logger?.LogInfo("Calibration file copied to local storage (iBA Serial: " + serial + ")");
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            m_logger?.LogDebug($"Failed to copy calibration file from {usbTransceiverCalibFileName} to {localTransceiverCalibFileName}. {e}");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        localTransceiverCalibFound = true;
                                                    }
                                                }
                                                
                                                string usbInstrumentFileName = Path.Combine(d.RootDirectory.ToString(), "Instrument.xml");
                                                if (File.Exists(usbInstrumentFileName))
                                                {
                                                    if (!File.Exists(localInstrumentFileName) ||
                                                        File.GetLastWriteTime(usbInstrumentFileName) > File.GetLastWriteTime(localInstrumentFileName))
                                                    {
                                                        try
                                                        {
                                                            File.Copy(usbInstrumentFileName, localInstrumentFileName, true);
                                                            m_logger?.LogInfo("Instrument file copied to local storage (iBA Serial: " + serial + ")");
                                                            localInstrumentFound = true;
                                                            finishedCopying = true;
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            m_logger?.LogDebug($"Failed to copy instrument file from {usbInstrumentFileName} to {localInstrumentFileName}. {e}");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        localInstrumentFound = true;
                                                        finishedCopying = true;
                                                    }
                                                }
                                                
                                                // Get the Feature Licence file to copy to the feature file folder
                                                // Try to find the standard name with the iBA serial number
                                                string usbFeatureSignedFileName = Path.Combine(d.RootDirectory.ToString(), serial + "-License.xml");
                                                // Falls back to the "<serial>_<Feature.Lead>.xml"
                                                // name; either source is stored locally as
                                                // "<serial>-License.xml".
                                                if (!File.Exists(usbFeatureSignedFileName))
                                                {
                                                    // Try using the feature name pattern for Lead
                                                    usbFeatureSignedFileName = Path.Combine(d.RootDirectory.ToString(), $@"{serial}_" + $"{Feature.MultiIbaTesting}.xml");
                                                }

                                                if (File.Exists(usbFeatureSignedFileName))
                                                {
                                                    string localFeatureSignedFileName = Path.Combine(m_signedFeaturesPath, serial + "-License.xml");
                                                    if (!File.Exists(localFeatureSignedFileName) ||
                                                        File.GetLastWriteTime(usbFeatureSignedFileName) > File.GetLastWriteTime(localFeatureSignedFileName))
                                                    {
                                                        try
                                                        {
                                                            File.Copy(usbFeatureSignedFileName, localFeatureSignedFileName, true);
                                                            m_logger?.LogInfo("Feature file copied to local storage (iBA Serial: " + serial + ")");
                                                        }
                                                        catch(Exception e)
                                                        {
                                                            m_logger?.LogDebug($"Failed to copy feature file from {usbFeatureSignedFileName} to {localFeatureSignedFileName}. {e}");
                                                        }
                                                    }
                                                }
                                                
                                                // Stops the drive scan for this attempt once the
                                                // labelled drive has been processed, whether or not
                                                // the copies succeeded.
                                                break; // We only need to search the correctly named drive!
                                            }
                                        }
                                        catch(Exception e)
                                        {
                                            m_logger?.LogDebug($"[IBATransceiverManager] Error reading drive: {e}");
                                        }
                                    }
                                    
                                    if (!finishedCopying) // if USB drive not found, slow the rate of searching to also slow CPU usage
                                    {
                                        m_logger?.LogDebug("Waiting for USB drive to mount");
                                        Thread.Sleep(200);                                       
                                    }
                                }
                                
                                if (!localTransceiverCalibFound)
                                {
                                    m_logger?.LogWarning("IBATransceiverManager: Unable to find TransceiverCalibration file '" + localTransceiverCalibFileName + "'");
                                    // A null calibration path is passed to IbaTransceiver when no
                                    // calibration file could be obtained.
                                    localTransceiverCalibFileName = null;
                                }

                                if (localInstrumentFound)
                                {
                                    PropertyBag iba = new PropertyBag(localInstrumentFileName);

                                    // The returned build value is discarded.
                                    iba.Get<string>("Build", "A");

                                    supportsRtf = iba.Get<bool>("RtfSupported", false);
                                    supportsAisg = iba.Get<bool>("AisgSupported", false);
                                    // Without a local instrument file, RTF and AISG support stay
                                    // false and the AISG serial stays null.
                                    aisgSerialNumber = iba.Get<string>("AisgSerialNumber", "");
                                }
                                else
                                {
                                    m_logger?.LogDebug("[IBATransceiverManager] Instrument.xml file was not found for iBA with Serial " + serial);
                                }

                                try
                                {
                                    // The RTF default file lives in a sibling "RTF" folder next to
                                    // the configuration directory, not inside it.
                                    string rtfPath = Path.Combine(Directory.GetParent(m_configPath).ToString(), "RTF", "Default.xml");

                                    transceiver = new IbaTransceiver(serial, configFilename, localTransceiverCalibFileName, rtfPath, m_rtfCalibrationPath, m_ftdiMonitor, m_logPath, supportsRtf, supportsAisg, aisgSerialNumber, m_transceiverLogLevel);
                                    m_logger?.LogInfo($"Detected IBA - Model: {deviceInfo.Description}, Serial: {serial}");
                                }
                                catch (Exception e)
                                {
                                    m_logger?.LogError("IBATransceiverManager: Unable to create IBATransceiver '" + serial + "'", e);
                                }
                            }
                        }
                    }

                    // Add this transceiver to the current list.
                    if (transceiver != null)
                    {
                        // Add throws if two devices resolve to the same serial (for example two
                        // interfaces "SN:0" and "SN:1"), aborting the refresh before the swap.
                        currentTransceivers.Add(transceiver.SerialNumber, transceiver);
                    }
                }

                Transceivers = currentTransceivers;
            }
        }
    }
}
