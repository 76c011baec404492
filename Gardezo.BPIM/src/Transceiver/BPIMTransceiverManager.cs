/*
 * Tracks transceiver models, each read from an XML configuration file, and the transceivers
 * attached over USB, and provides a one-shot two second timer that raises an event. The
 * constructor creates the calibration folders, indexes configuration files by model, then calls
 * Refresh. Refresh lists FTDI devices and reuses transceivers it already knows by serial number.
 * It builds a new one only for a device whose model starts with "SI-" and has a configuration. The
 * Transceivers dictionary is replaced as a whole, so unplugged devices drop out.
 * EnableCheckPowerTimer arms the timer, and after DisposeCheckPowerTimer the enable and disable
 * calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;

using Gardezo.BPIM.Transceiver;
using Gardezo.FTDISharp;

using Mirotix.Platform;

namespace Gardezo.BPIM.Transceiver
{
    public class BPIMTransceiverManager
    {
        private ILogger m_logger;

        private string[] m_calibrationPaths;

        private string m_configPath;
        private string m_logPath;

        public Dictionary<string, string> Configurations { get; private set; }

		public Dictionary<string, BPIMTransceiver> Transceivers { get; private set; }

		private System.Timers.Timer m_checkBPIMPowerTimer;

		public event EventHandler<EventArgs<ElapsedEventArgs>> BPIMCheckPowerTimerExpired;

        public BPIMTransceiverManager(string configurationDirectory, string appDataPath, ILogger logger = null)
        {
			//Initialise 2 second one off timer.
			m_checkBPIMPowerTimer = new System.Timers.Timer();
			m_checkBPIMPowerTimer.Interval = 2000;
			m_checkBPIMPowerTimer.AutoReset = false;
			m_checkBPIMPowerTimer.Elapsed += OnBPIMPowerCheckTime;
			m_checkBPIMPowerTimer.Enabled = false;

            m_configPath = configurationDirectory;
            m_calibrationPaths = new string[] 
            {
                Path.Combine(appDataPath, "Calibration", "Transceiver"),
                @"C:\ProgramData\Gardezo\PIM\Calibration Files\"
            };

            // Both folders are created up front so the calibration search in Refresh can call
            // Directory.GetFiles on them.
            foreach (string path in m_calibrationPaths)
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }

            m_logPath = Path.Combine(appDataPath, "Logs", "Transceiver");
            m_logger = logger;

			Configurations = new Dictionary<string, string>();

			foreach (string file in Directory.GetFiles(configurationDirectory, "*.xml"))
			{
				// The test runs on the upper-cased full path, so a lowercase "si-" also matches.
				if (file.ToUpper().Contains("SI-"))
				{
					TransceiverConfiguration config = new TransceiverConfiguration(file);

					if (!string.IsNullOrEmpty(config.Model))
					{
						// A model declared in two files makes Add throw, and that exception leaves
						// the constructor because it sits outside the try below.
						Configurations.Add(config.Model, file);
					}
				}
			}

            Transceivers = new Dictionary<string, BPIMTransceiver>();

            // A failed first scan goes only to the console, so the manager is still built with an
            // empty Transceivers.
            try
            {
                Refresh();
			}
			catch (Exception e)
			{
				Console.WriteLine("BPIMTransceiverManager Refresh exception: {0}", e);
			}
        }

		/// <summary>
		/// The timer has no synchronizing object, so this handler, and the event it raises, run on
		/// a thread-pool thread.
		/// </summary>
		private void OnBPIMPowerCheckTime(object state, ElapsedEventArgs e)
		{
			DisableCheckPowerTimer();

			if(BPIMCheckPowerTimerExpired != null)
				BPIMCheckPowerTimerExpired(this, new EventArgs<ElapsedEventArgs>(e));
		}

		public void EnableCheckPowerTimer()
		{
			if (m_checkBPIMPowerTimer != null)
				m_checkBPIMPowerTimer.Enabled = true;
		}

		public void DisableCheckPowerTimer()
		{
			if (m_checkBPIMPowerTimer != null)
				m_checkBPIMPowerTimer.Enabled = false;
		}

		public void DisposeCheckPowerTimer()
		{
			if (m_checkBPIMPowerTimer != null)
			{
				m_checkBPIMPowerTimer.Dispose();
				m_checkBPIMPowerTimer = null;
			}
		}

		private void Log(string format, params object[] args)
		{
			if (m_logger != null)
			{
				m_logger.Log(format, args);
			}
		}

        public void Refresh()
        {
            Dictionary<string, BPIMTransceiver> transceivers = new Dictionary<string, BPIMTransceiver>();

            foreach (FTDIUtil.DeviceInfo device in FTDIUtil.GetDeviceList())
            {
                if (String.IsNullOrEmpty(device.SerialNumber))
                {
					Log("USB device with no serial number was detected.");
                    continue;
                }
                if (String.IsNullOrEmpty(device.Description))
                {
					Log("USB device with no description number was detected.");
                    continue;
                }

                // Only the part before the first colon is the key: "ABC123:1" gives "ABC123",
                // while the full string is still passed to the transceiver.
                string serialNumber = device.SerialNumber.Split(':')[0];

                BPIMTransceiver transceiver;
                if (!Transceivers.TryGetValue(serialNumber, out transceiver))
                {
                    string[] description = device.Description.Split(':');
                    if (description.Length > 0)
                    {
                        string model = description[0];
						string configFile;
						// The model lookup in Configurations is case-sensitive, unlike the "SI-"
						// prefix test.
						if (model.ToUpper().StartsWith("SI-") &&
							Configurations.TryGetValue(model, out configFile))
                        {
							// For a model "SI-100" this yields the configuration directory joined
							// with "SI-100.xml".
							string fileName = Path.Combine(m_configPath, model + ".xml");
								// Look for calibration file
								string calFile = null;
                                foreach (string path in m_calibrationPaths)
                                {
								    // The app data folder is searched first, and the first file
								    // whose name contains the serial number wins.
								    string[] entries = Directory.GetFiles(path, string.Format("*{0}*", serialNumber));
								    if (entries.Length > 0)
								    {
									    calFile = entries[0];
									    break;
								    }
                                }

								// A missing calibration file is only logged, and the transceiver
								// is still created with a null calibration path.
								if (calFile == null)
								{
									Log("BPIMTransceiverManager: Unable to find TransceiverCalibration file for '{0}'", serialNumber);
								}

								Directory.GetParent(m_configPath);
								try
								{
									transceiver = new BPIMTransceiver(serialNumber, device.SerialNumber, fileName, calFile, m_logPath);
									Log("Detected BPIM Transceiver - Model: {0}, Serial: {1}", device.Description, serialNumber);
								}
								catch (Exception e)
								{
									// After a failure the transceiver stays null, so the device is
									// left out of this pass and is tried again on the next
									// Refresh.
									Log("BPIMTransceiverManager: Unable to create BPIMTransceiver '{0}'\r\n{1}", serialNumber, e);
								}
						}
                    }
                }

                // if transceiver is not null, either it existed already or we just created a new one
                if (transceiver != null)
                {
                    transceivers.Add(transceiver.SerialNumber, transceiver);
                }
            }

            // The new dictionary replaces the old one in one assignment, so readers never see a
            // half-built set.
            this.Transceivers = transceivers;
        }

    }
}
