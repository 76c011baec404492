/*
 * Finds BPIM transceivers attached over FTDI USB and keeps one BpimTransceiver per serial number
 * in Transceivers. The constructor indexes the model configuration files once. Refresh then
 * matches each listed device's description to a model with a configuration, looks up its
 * calibration file, and creates or reuses the transceiver, replacing the whole map under m_lock.
 * Separately, a one-shot power-check timer raises BpimCheckPowerTimerExpired 2 seconds after it is
 * enabled.
 */
using Gardezo.FtdiSharp;
using Gardezo.Platform;
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using static Gardezo.FtdiSharp.FTDIDevices;
using LogLevel = NLog.LogLevel;

namespace Gardezo.BpimCore.Transceiver;

public class BpimTransceiverManager
{
    private readonly ILevelledLogger? m_logger;
    /// <summary>
    /// Maps a configuration's Model value to its file path; Refresh only builds transceivers for
    /// models found here.
    /// </summary>
    private readonly Dictionary<string, string> m_configurations;
    private readonly string[] m_calibrationPaths;
    private readonly string m_configPath;
    private readonly string m_logPath;
    private readonly LogLevel m_transceiverLogLevel;
    private System.Timers.Timer? m_checkBPIMPowerTimer;
    private readonly FTDIMonitor m_ftdiMonitor;

    public Dictionary<string, BpimTransceiver> Transceivers { get; private set; }

    public event EventHandler<EventArgs<ElapsedEventArgs>>? BpimCheckPowerTimerExpired;

    private readonly object m_lock = new object();

    public BpimTransceiverManager(string configurationDirectory, string appDataPath, FTDIMonitor ftdiMonitor, LogLevel transceiverLogLevel, ILevelledLogger? logger = null)
    {
        m_ftdiMonitor = ftdiMonitor;
        // AutoReset false makes the timer fire once per enabling; it stays off until
        // EnableCheckPowerTimer is called.
        m_checkBPIMPowerTimer = new System.Timers.Timer { Interval = 2000, AutoReset = false };
        m_checkBPIMPowerTimer.Elapsed += OnBPIMPowerCheckTime;
        m_checkBPIMPowerTimer.Enabled = false;
        m_configPath = configurationDirectory;
        // GetCalFilePath searches these folders in this order, application data folder first.
        m_calibrationPaths = new[]
        {
            Path.Combine(appDataPath, "Calibration", "Transceiver"),
            "C:\\ProgramData\\Gardezo\\PIM\\Calibration Files\\"
        };
        foreach (string calibrationPath in m_calibrationPaths)
        {
            try
            {
                Directory.CreateDirectory(calibrationPath);
            }
            catch (Exception ex)
            {
                logger?.LogDebug($"[BPIMTransceiverManager] Failed to create calibration directory. {ex}");
            }
        }
        m_logPath = Path.Combine(appDataPath, "Logs", "Transceiver");
        m_logger = logger;
        m_transceiverLogLevel = transceiverLogLevel;
        m_configurations = new Dictionary<string, string>();
        try
        {
            foreach (string file in Directory.GetFiles(configurationDirectory, "*.xml"))
            {
                // The "SI-" test is made on the whole returned path in upper case, and files whose
                // configuration has no Model are skipped.
                if (file.ToUpper().Contains("SI-"))
                {
                    var configuration = new TransceiverConfiguration(file);
                    if (!string.IsNullOrEmpty(configuration.Model))
                    {
                        // A duplicate Model makes Add throw. Because the catch is outside the
                        // loop, that error, like any unreadable file, ends the scan and leaves the
                        // remaining files unindexed.
                        m_configurations.Add(configuration.Model, file);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError("Error reading BPIM Transceiver Configuration files.", ex);
        }

        Transceivers = new Dictionary<string, BpimTransceiver>();
        try
        {
            // A failing first scan is only logged at debug level and leaves Transceivers empty.
            Refresh();
        }
        catch (Exception ex)
        {
            m_logger?.LogDebug($"BPIMTransceiverManager Refresh exception: {ex}");
        }
    }

    private void OnBPIMPowerCheckTime(object? state, ElapsedEventArgs e)
    {
        // The timer is left disabled before subscribers run, so another check needs a fresh
        // EnableCheckPowerTimer call, which a subscriber may make.
        DisableCheckPowerTimer();
        BpimCheckPowerTimerExpired?.Invoke(this, new EventArgs<ElapsedEventArgs>(e));
    }

    public void EnableCheckPowerTimer()
    {
        if (m_checkBPIMPowerTimer != null)
        {
            m_checkBPIMPowerTimer.Enabled = true;
        }
    }

    public void DisableCheckPowerTimer()
    {
        if (m_checkBPIMPowerTimer != null)
        {
            m_checkBPIMPowerTimer.Enabled = false;
        }
    }

    public void DisposeCheckPowerTimer()
    {
        if (m_checkBPIMPowerTimer != null)
        {
            m_checkBPIMPowerTimer.Dispose();
            // Clearing the reference turns later Enable and Disable calls into no-ops.
            m_checkBPIMPowerTimer = null;
        }
    }

    public string? GetCalFilePath(string serialNumber)
    {
        foreach (string calibrationPath in m_calibrationPaths)
        {
            try
            {
                // Matches any file whose name contains the serial and returns the first one ending
                // in .xml in any letter case; for example, serial 1234 matches Cal_1234.XML.
                // Errors in one folder are logged and the next folder is tried, and null means
                // neither folder had a match.
                string[] files = Directory.GetFiles(calibrationPath, $"*{serialNumber}*");
                if (files.Length != 0)
                {
                    foreach (string file in files)
                    {
                        if (file.ToUpper().EndsWith(".XML"))
                        {
                            return file;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger?.LogError($"Error detecting calibration file for BPIM Transceiver {serialNumber}.", ex);
            }
        }
        return null;
    }

    public string? GetConfigFilePath(string model)
    {
        string path = Path.Combine(m_configPath, model + ".xml");
        if (File.Exists(path))
        {
            return path;
        }
        return null;
    }

    public void Refresh()
    {
        lock (m_lock)
        {
            var transceivers = new Dictionary<string, BpimTransceiver>();
            var devices = new List<FTDIUtil.DeviceInfo>();
            // After a monitor scan, only the two BPIM transceiver device types are taken from its
            // results. Otherwise every FTDI device is listed, and the SI- model check below does
            // the filtering.
            if (m_ftdiMonitor.ScanPerformed)
            {
                foreach (var instrument in m_ftdiMonitor.UsbInstruments)
                {
                    if (instrument.Value.DeviceType == DEVICE_TYPE.BPIM_F_TR || instrument.Value.DeviceType == DEVICE_TYPE.BPIM_E_TR)
                    {
                        var device = new FTDIUtil.DeviceInfo
                        {
                            SerialNumber = instrument.Value.SerialNumber,
                            Description = instrument.Value.ProductDescription
                        };
                        devices.Add(device);
                    }
                }
            }
            else
            {
                devices = FTDIUtil.GetDeviceList();
            }

            foreach (var device in devices)
            {
                if (string.IsNullOrEmpty(device.SerialNumber) || string.IsNullOrEmpty(device.Description))
                {
                    continue;
                }

                // Only the part before the first ':' keys the map (for example, "1234:A" becomes
                // "1234"), while the full serial is passed on for the USB connection.
                string serialNumber = device.SerialNumber.Split(':')[0];
                // A transceiver already present from an earlier Refresh is reused as is, so its
                // model and files are not checked again.
                if (!Transceivers.TryGetValue(serialNumber, out BpimTransceiver? transceiver))
                {
                    string[] descriptionParts = device.Description.Split(':');
                    if (descriptionParts.Length != 0)
                    {
                        string model = descriptionParts[0];
                        // A new transceiver needs a description starting with SI- (any case) whose
                        // model text exactly matches a key in m_configurations; the configuration
                        // path is then formed as that model name plus .xml.
                        if (model.ToUpper().StartsWith("SI-") && m_configurations.TryGetValue(model, out _))
                        {
                            string configFile = Path.Combine(m_configPath, model + ".xml");
                            string? calFile = GetCalFilePath(serialNumber);
                            // A missing calibration file only produces a warning, and construction
                            // goes ahead with a null calibration path.
                            if (calFile == null)
                            {
                                m_logger?.LogWarning($"BPIMTransceiverManager: Unable to find TransceiverCalibration file for '{serialNumber}'");
                            }
                            try
                            {
                                Directory.GetParent(m_configPath);
                                transceiver = new BpimTransceiver(serialNumber, device.SerialNumber, configFile, calFile, m_logPath, m_transceiverLogLevel);
                                m_logger?.LogInfo($"Detected BPIM Transceiver - Model: {device.Description}, Serial: {serialNumber}");
                            }
                            catch (Exception ex)
                            {
                                m_logger?.LogError($"BPIMTransceiverManager: Unable to create BPIMTransceiver '{serialNumber})", ex);
                            }
                        }
                    }
                }

                // A device whose transceiver could not be found or created is left out, so the
                // next Refresh tries it again.
                if (transceiver != null)
                {
                    transceivers.Add(transceiver.SerialNumber, transceiver);
                }
            }

            // Swapping in the new map drops transceivers whose devices were not listed this time.
            Transceivers = transceivers;
        }
    }
}
