/*
 * Finds IBA USB instruments and keeps one IBATransceiver per serial number. The constructor maps
 * model names to configuration XML files and then runs Refresh. Refresh lists the FTDI devices and
 * reuses transceivers it already holds. For each new device it reads calibration and instrument
 * settings from the removable drive whose label matches the serial, then builds a transceiver. The
 * Transceivers dictionary is then replaced with the devices found in this pass. The manager also
 * owns a one-shot power-check timer that raises IBACheckPowerTimerExpired.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using System.Threading;
using Gardezo.FTDISharp;
using Mirotix.Platform;
using Mirotix.Platform.PIM;

namespace Gardezo.BPIM.Transceiver
{
    public class IBATransceiverManager
    {
        /// <summary>
        /// Maps each configuration's Model to the path of its XML file.
        /// </summary>
        public Dictionary<string, string> Configurations { get; private set; }
        /// <summary>
        /// Keyed by the part of the USB serial before the first ':'.
        /// </summary>
        public Dictionary<string, IBATransceiver> Transceivers { get; private set; }

        private ILogger m_logger;
        private string m_calibrationPath = null;
        private string m_configPath = null;
        private string m_rtfCalibrationPath = null;
        private string m_logPath = null;

        private FTDIMonitor m_ftdiMonitor = null;
        /// <summary>
        /// One-shot timer, armed by EnableCheckPowerTimer.
        /// </summary>
        private System.Timers.Timer m_checkIBAPowerTimer = null;
        public event EventHandler<EventArgs<ElapsedEventArgs>> IBACheckPowerTimerExpired;

        public IBATransceiverManager(string configurationDirectory, string appDataPath, FTDIMonitor ftdiMonitor, ILogger logger = null)
        {
            // With a 2000 ms interval and AutoReset false, each enable produces at most one
            // Elapsed, 2 s later, on a thread-pool thread.
            m_checkIBAPowerTimer = new System.Timers.Timer();
            m_checkIBAPowerTimer.Interval = 2000;
            m_checkIBAPowerTimer.AutoReset = false;
            m_checkIBAPowerTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnIBAPowerCheckTime);
            m_checkIBAPowerTimer.Enabled = false;
            m_configPath = configurationDirectory;
            // Only the transceiver calibration folder is created here; each IBATransceiver creates
            // its own per-serial log folder.
            m_calibrationPath  = Path.Combine(appDataPath, "Calibration", "Transceiver");
            m_rtfCalibrationPath = Path.Combine(appDataPath, "Calibration", "RTF");

            if (!Directory.Exists(m_calibrationPath ))
                Directory.CreateDirectory(m_calibrationPath );

            m_logPath = Path.Combine(appDataPath, "Logs", "Transceiver");
            m_logger = logger;
            m_ftdiMonitor = ftdiMonitor;
            Configurations = new Dictionary<string, string>();

            // Files are selected by "IBA-" anywhere in the upper-cased full path. Two files with
            // the same Model make Add throw, and since this is outside the try, the constructor
            // fails.
            foreach (string file in Directory.GetFiles(configurationDirectory, "*.xml"))
            {
                if (file.ToUpper().Contains("IBA-"))
                {
                    TransceiverConfiguration configuration = new TransceiverConfiguration(file);

                    if (!String.IsNullOrEmpty(configuration.Model))
                        Configurations.Add(configuration.Model, file);
                }
            }
            Transceivers = new Dictionary<string, IBATransceiver>();
            // A failing first Refresh is only printed and leaves Transceivers empty.
            try
            {
                this.Refresh();
            }
            catch (Exception ex)
            {
                Console.WriteLine("IBATransceiverManager.Refresh exception: {0}", ex);
            }
        }
        /// <summary>
        /// Disables the timer before raising the event, so a handler may call EnableCheckPowerTimer
        /// to arm the next check.
        /// </summary>
        private void OnIBAPowerCheckTime(object state, ElapsedEventArgs e)
        {
            DisableCheckPowerTimer();
            IBACheckPowerTimerExpired?.Invoke(this, new EventArgs<ElapsedEventArgs>(e));
        }
        public void EnableCheckPowerTimer()
        {
            if (m_checkIBAPowerTimer != null)
                m_checkIBAPowerTimer.Enabled = true;
        }
        public void DisableCheckPowerTimer()
        {
            if (m_checkIBAPowerTimer != null)
                m_checkIBAPowerTimer.Enabled = false;
        }
        /// <summary>
        /// After disposal the field is null, so Enable and Disable become no-ops.
        /// </summary>
        public void DisposeCheckPowerTimer()
        {
            if (m_checkIBAPowerTimer != null)
            {
                m_checkIBAPowerTimer.Dispose();
                m_checkIBAPowerTimer = null;
            }
        }
        /// <summary>
        /// Messages are dropped when no logger was supplied.
        /// </summary>
        private void Log(string format, params object[] args)
        {
            if (m_logger != null)
                m_logger.Log(format, args);
        }

        /// <summary>
        /// Rebuilds Transceivers from the FTDI devices now attached. Known serials keep their
        /// existing object. Unknown ones with a matching model configuration get a new
        /// IBATransceiver. Devices missing a serial or description are skipped.
        /// </summary>
        public void Refresh()
        {
            Dictionary<string, IBATransceiver> newTransceivers = new Dictionary<string, IBATransceiver>();

            foreach (FTDIUtil.DeviceInfo deviceInfo in FTDIUtil.GetDeviceList(0x21590006))
            {
                if (String.IsNullOrEmpty(deviceInfo.SerialNumber))
                    Log("IBA USB device with no serial number was detected.");
                else if (String.IsNullOrEmpty(deviceInfo.Description))
                    Log("IBA USB device with no description number was detected.");
                else
                {
                    // The serial is the text before the first ':', e.g. "AB1234:0" gives "AB1234".
                    string serialNumber = deviceInfo.SerialNumber.Split(':')[0];
                    IBATransceiver transceiver;

                    // An existing transceiver is reused as-is, so its drive settings and
                    // calibration are not read again.
                    if (!this.Transceivers.TryGetValue(serialNumber, out transceiver))
                    {
                        string[] description = deviceInfo.Description.Split(':');

                        if (description.Length > 0)
                        {
                            string model = description[0];
                            string configuration;

                            // The model must start with "IBA-" and exactly match a configuration's
                            // Model key (the dictionary lookup is case-sensitive).
                            if (model.ToUpper().StartsWith("IBA-") && this.Configurations.TryGetValue(model, out configuration))
                            {
                                // The drive label is the serial minus its first two characters,
                                // e.g. "AB1234" gives "1234"; a serial shorter than two characters
                                // makes Substring throw.
                                string volumeLabel = serialNumber.Substring(2);
                                string calibrationFile = Path.GetFullPath(Path.Combine(m_calibrationPath , serialNumber + ".xml"));
                                bool rtfSupported = false;
                                bool aisgSupported = false;
                                string aisgSerial = null;
                                string calFile;
                                string instrFile;
                                bool calFileExists = false;
                              
                                if (File.Exists(calibrationFile))
                                    calFileExists = true;

                                bool usbDriveFound = false;
                                int foundcounter = 0;
                                // Each pass scans all drives and stops at the first ready
                                // removable drive with the matching label. Only finding
                                // Instrument.xml there ends the outer loop; otherwise it sleeps
                                // 100 ms and retries, for up to 50 passes.
                                while (!usbDriveFound && foundcounter < 50)  //iterate for maximum of 5 seconds
                                {
                                    foundcounter++;
                                    foreach (DriveInfo drive in DriveInfo.GetDrives())
                                    {
                                        try
                                        {
                                            if (drive.DriveType == DriveType.Removable && drive.IsReady)
                                                Console.WriteLine("Drive Found: {0}", drive.VolumeLabel);

                                            if (drive.DriveType == DriveType.Removable && drive.IsReady && drive.VolumeLabel == volumeLabel)
                                            {
                                                calFile = Path.Combine(drive.RootDirectory.ToString(), "Calibration.xml");

                                                if (File.Exists(calFile))
                                                {
                                                    // The drive copy replaces the local one when no
                                                    // local file exists or the drive file was written
                                                    // later.
                                                    if (!File.Exists(calibrationFile) || File.GetLastWriteTime(calFile) > File.GetLastWriteTime(calibrationFile))
                                                    {
                                                        File.Copy(calFile, calibrationFile, true);
                                                        Log("Calibration file copied to local storage (iBA Serial: {0}", serialNumber);
                                                    }
                                                    calFileExists = true;
                                                }

                                                instrFile = Path.Combine(drive.RootDirectory.ToString(), "Instrument.xml");

                                                if (File.Exists(instrFile))
                                                {
                                                    // Missing keys fall back to false or an empty AISG
                                                    // serial, and an empty serial makes IBATransceiver
                                                    // store no linked modem.
                                                    PropertyBag instrumentSettings = new PropertyBag(instrFile);
                                                    instrumentSettings.Get<string>("Build", "A");
                                                    rtfSupported = instrumentSettings.Get<bool>("RtfSupported", false);
                                                    aisgSupported = instrumentSettings.Get<bool>("AisgSupported", false);
                                                    aisgSerial = instrumentSettings.Get<string>("AisgSerialNumber", "");
                                                    usbDriveFound = true;
                                                }
                                                break;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // A drive that throws is logged, and scanning
                                            // continues with the next drive.
                                            Log("[IBATransceiverManager] Error reading drive: {0}", ex);
                                        }
                                    }
                                    if (!usbDriveFound)
                                    {
                                        Console.WriteLine("Waiting for USB drive to mount");
                                        Thread.Sleep(100);
                                    }
                                }
                                
                                if (!calFileExists)
                                {
                                    Log("IBATransceiverManager: Unable to find TransceiverCalibration file '{0}'", calibrationFile);
                                    // A null calibration path is passed on to IBATransceiver when
                                    // neither a local nor a drive calibration file was found.
                                    calibrationFile = null;
                                }
                                if (!usbDriveFound)
                                {
                                    Log("[IBATransceiverManager] Instrument.xml file was not found for iBA with Serial {0}", serialNumber);
                                }

                                // The RTF configuration is taken from beside the configuration
                                // folder, e.g. "C:\App\Config" gives "C:\App\RTF\Default.xml".
                                string rtfConfiguration = Path.Combine(System.IO.Directory.GetParent(m_configPath).ToString(), "RTF", "Default.xml");
                                try
                                {
                                    transceiver = new IBATransceiver(serialNumber, configuration, calibrationFile, rtfConfiguration, m_rtfCalibrationPath, m_ftdiMonitor, m_logPath, rtfSupported, aisgSupported, aisgSerial);
                                    Log("Detected IBA - Model: {0}, Serial: {1}", deviceInfo.Description, serialNumber);
                                }
                                catch (Exception ex)
                                {
                                    // On failure, transceiver stays null, so the device is left
                                    // out of this pass and retried on the next Refresh.
                                    Log("IBATransceiverManager: Unable to create IBATransceiver '{0}'\r\n{1}", serialNumber, ex);
                                }
                            }
                        }
                    }
                    // Both reused and new transceivers go in; Add throws if two devices share a
                    // serial before ':'.
                    if (transceiver != null)
                        newTransceivers.Add(transceiver.SerialNumber, transceiver);
                }
            }

            // Replacing the whole dictionary drops transceivers whose device is no longer listed;
            // they are not stopped here.
            this.Transceivers = newTransceivers;
        }
    }
}
