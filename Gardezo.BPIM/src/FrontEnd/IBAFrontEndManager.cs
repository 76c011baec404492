/*
 * Keeps a set of IBAFrontEnd objects keyed by FTDI serial number and rebuilds it on each Refresh
 * from the devices currently listed. Each newly seen device gets the cable configuration file
 * named after the model in its description.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Gardezo.FTDISharp;
using Mirotix.Platform;

namespace Gardezo.BPIM.FrontEnd
{
	public class IBAFrontEndManager
	{
	    #region data
		Dictionary<string, IBAFrontEnd> m_frontEnds;
	    private ILogger m_logger;
	    private string m_configPath;

		public Dictionary<string, IBAFrontEnd> FrontEnds { get { return m_frontEnds; } }
		#endregion

		#region ctor
		public IBAFrontEndManager(string configurationDirectory, string appDataPath, ILogger logger = null)
		{
		    m_configPath = configurationDirectory;
		    m_logger = logger;
            m_frontEnds = new Dictionary<string, IBAFrontEnd>();
            // An exception from the first Refresh is printed to the console and leaves FrontEnds
            // empty.
            try { this.Refresh(); }
            catch(Exception e) { Console.WriteLine("IBAFrontEndManager.Refresh exception: {0}", e); }
        }
		#endregion

		#region public functions
		private void Log(string format, params object[] args)
		{
		    if(m_logger != null) m_logger.Log(format, args);
		}
	    #endregion

		#region Refresh
		public void Refresh()
		{
			Dictionary<string, IBAFrontEnd> new_frontEnds = new Dictionary<string, IBAFrontEnd>();
			var ftdi_devices = FTDIUtil.GetDeviceList(0x21590006);
			
			foreach (FTDIUtil.DeviceInfo device in ftdi_devices)
			{
				// Devices that lack either a serial number or a description are skipped.
				if (!String.IsNullOrEmpty(device.SerialNumber) && !String.IsNullOrEmpty(device.Description))
				{
					IBAFrontEnd fe = null;
					// Front ends already known are reused unchanged, and only new serial numbers
					// build an IBAFrontEnd.
					if (!m_frontEnds.TryGetValue(device.SerialNumber, out fe))
					{
						// iba cable model is in the description
						var desc_parts = device.Description.Split(':');
						if (desc_parts.Length > 0)
						{
							// The model is the text before the first ':'; for example, the
							// description "M1:A" loads "M1.xml" from the configuration directory.
							var model = desc_parts[0];
							// override the iBA config path with BPIM
                            var iba_config_path = Path.Combine(m_configPath, model + ".xml");

							try
							{
								fe = new IBAFrontEnd(iba_config_path, device.SerialNumber, m_logger);
                                Console.WriteLine("[IBAFrontEndManager] Created iBA FrontEnd (SN: {0}). configPath: {1}", device.SerialNumber, iba_config_path);
                            }
							catch (Exception ex)
							{
								// A device whose front end cannot be built is left out of this
								// refresh and is tried again on the next one.
								this.Log("IBAFrontEndManager: Unable to create IBA FrontEnd '{0}'\r\n{1}", device.SerialNumber, ex);
							} 
						}
					}

					if (fe != null)
					{
						new_frontEnds.Add(device.SerialNumber, fe);
					}
				}
			}

			// Replacing the dictionary drops front ends whose devices were not listed this time.
			m_frontEnds = new_frontEnds;
		}
		#endregion
	}
}
