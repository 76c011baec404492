using System;
using System.Collections.Generic;
using System.IO;
using Mirotix.Platform;

namespace Gardezo.BPIM.FrontEnd
{
    /// <summary>
    /// Finds DAQmx front ends, matches them to configuration by model and option, and attaches
    /// calibration.
    /// </summary>
    public class BPIMFrontEndManager
    {
        #region data
        private ILogger m_logger;
        private string m_optionBPath;
        private string[] m_calibrationPaths;
        
        public Dictionary<string, string> Configurations { get; private set; }
        public Dictionary<string, BPIMFrontEnd> FrontEnds { get; private set; }
        #endregion

        #region ctor
        public BPIMFrontEndManager(string configurationDirectory, string appDataPath, ILogger logger = null)
        {
            m_logger = logger;

            // Calibration folders are searched in this order; the first match wins.
            m_calibrationPaths = new string[]
            {
                Path.Combine(appDataPath, "Calibration", "FrontEnd"),
                "C:\\ProgramData\\Gardezo\\PIM\\Calibration Files\\",
            };

            foreach (string p in m_calibrationPaths)
            {
                if (!Directory.Exists(p))
                {
                    try { Directory.CreateDirectory(p); }
                    catch (Exception e)
                    {
                        this.Log("Could not create folder for instrument calibration files. {0}", e.Message);
                    }
                }
            }
                 
            this.m_optionBPath = Path.Combine(configurationDirectory, "OptionB.xml");

            // all BPIM models (default custom option) will end up here
            this.Configurations = new System.Collections.Generic.Dictionary<string, string>();
            var xml_files = Directory.GetFiles(configurationDirectory, "*.xml");
            foreach (string xml_file in xml_files)
            {
                // cannot load Option setting as its not relevant. only going to load option B as a replacement...
                if (!xml_file.Equals(m_optionBPath))
                {
                    var config = new FrontEndConfiguration(xml_file);

                    // Key is the model ID zero-padded to three digits plus custom option, e.g.
                    // model 7 option 2 gives "007_2"; duplicate keys make Add throw.
                    var key = string.Format("{0:000}_{1}", config.ModelID, config.CustomOption);
                    this.Configurations.Add(key, xml_file);
                }
            }
            
            this.FrontEnds = new Dictionary<string, BPIMFrontEnd>();
			// Any refresh failure here is reported as missing DAQmx drivers.
			try { this.Refresh(); }
            catch (Exception) { this.Log("NIDAQ drivers not installed. To use BPIM (SI-xxxx) instruments, please ensure that the National Instruments NIDAQmx v9.8 or later is installed."); }		    
		}
		#endregion

		#region public functions
		private void Log(string format, params object[] args)
		{
		    if (m_logger != null) m_logger.Log(format, args);
		}
	    #endregion

		#region Refresh
		public void Refresh()
		{
			Dictionary<string, BPIMFrontEnd> new_frontEnds = new Dictionary<string, BPIMFrontEnd>();
			string[] devices = BPIMFrontEnd.Devices;
			
			foreach (string device in devices)
			{
				BPIMFrontEnd fe;
				if (!this.FrontEnds.TryGetValue(device, out fe))
				{
					// The key built here must use the same format as in the constructor.
					fe = new BPIMFrontEnd(device, m_logger);
					string key = string.Format("{0:000}_{1}", fe.ModelID, fe.CustomOption);

					string config_file;
					if (this.Configurations.TryGetValue(key, out config_file))
					{
						fe.Configuration = new FrontEndConfiguration(config_file);
						if (fe.OptionB)
						{
							// reads 'Option B' configuration so overrides key onboard option settings (i.e. single switch path).
							// override defaults with what is in Option B (if are in one of these they will be in the other)
							// this is a bit screwy to achieve but works
							fe.Configuration.Read(m_optionBPath);
						}

						// Defaults apply only where the configuration gave no ports or switch, so
						// explicit settings are kept.
						foreach (var rx_band in fe.Configuration.RxBands.Values)
						{
							if (rx_band.Ports.Count == 0)
							{
								rx_band.Ports.Add(FrontPort.Port1);

								// if filter connected via 'option f' then its an option applied to ports 1 & 2.
								// with option d applied only rx band 2 paths need to go via P2
								if (fe.OptionF || fe.OptionD)
								{
									// default to dual port support
									rx_band.Ports.Add(FrontPort.Port2);
								}
							}

							// no switch will only be set if not option set
							if (rx_band.Switch == RxSwitch.Unspecified)
							{
								// if has RX switch (as well as RX switch line), then its a custom option 'd' for a single rx switch paths to P1
								// Additional option 'f' installed for rx band two to filter via P1
								if (fe.OptionF || fe.OptionD)
								{
									rx_band.Switch = RxSwitch.B;
								}
								else
								{
									rx_band.Switch = RxSwitch.A;
								}
							}
						}
						foreach (var tx_band in fe.Configuration.TxBands.Values)
						{
                            //BPIM-110-09 is in standard config incorrectly, the following fixes this.
							if (fe.OptionB)
							{
								// With option B both transmitters share one range from A's start
								// to B's end.
								Range rtr = new Range(tx_band.FrequencyRange_kHz[TransmitterID.Tx1].Start, tx_band.FrequencyRange_kHz[TransmitterID.Tx2].End);
								tx_band.FrequencyRange_kHz[TransmitterID.Tx1] = rtr;
								tx_band.FrequencyRange_kHz[TransmitterID.Tx2] = rtr;
							}

							if (tx_band.Ports.Count == 0)
							{
								tx_band.Ports.Add(FrontPort.Port1);
								if (fe.OptionD)
								{
									tx_band.Ports.Add(FrontPort.Port2);
								}
							}
						}

						// Supported products are derived after all band adjustments so they see
						// the final layout.
						fe.GetSupportedProducts();

						// add calibration
						string cal_file = null;
						foreach (string p in m_calibrationPaths)
						{
							// Calibration file names are matched by containing the hex device ID.
							string[] cal_file_candidates = Directory.GetFiles(p, string.Format("*{0}*", fe.DeviceID));
							if (cal_file_candidates.Length > 0)
							{
								cal_file = cal_file_candidates[0];
								break;
							}
						}

						// The extension decides the reader; any other extension counts as no
						// calibration.
						if (cal_file != null && cal_file.ToUpper().EndsWith("XML"))
						{
							try 
							{ 
								fe.Calibration = new FrontEndCalibration(cal_file);
								fe.SerialNumber = fe.Calibration.SerialNumber;
							} 
							catch (Exception ex)
							{
								this.Log("BPIMFrontEndManager: Unable to open FrontEndCalibration '{0}'\r\n{1}", cal_file, ex);
							}
						}
						else if (cal_file != null && cal_file.ToUpper().EndsWith("INI"))
						{
							try
							{
								fe.Calibration = new FrontEndCalibration();
								fe.Calibration.ReadINI(cal_file, fe.Configuration);
								fe.SerialNumber = fe.Calibration.SerialNumber;
							}
							catch (Exception ex)
							{
								this.Log("BPIMFrontEndManager: Unable to open FrontEndCalibration '{0}'\r\n{1}", cal_file, ex);
							} 
						}
						else
						{
							this.Log("BPIMTransceiverManager: Unable to find FrontEndCalibration file for '{0}'", fe.DeviceID);
						}
					}
					else
					{
						this.Log("BPIMFrontEndManager: Unable to find FrontEnd Configuration file '{0}'", key);
						// Devices without a matching configuration are left out of the list.
						fe = null;
					}
				}

				if (fe != null)
				{
					new_frontEnds.Add(device, fe);
				}
			}

			this.FrontEnds = new_frontEnds;
		}
		#endregion
	}
}
