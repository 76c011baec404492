/*
 * Keeps a table of analyser front ends keyed by serial number, built from
 * "Instrument_<address>.xml" files in an application-data folder. Each instrument file gives a
 * serial, a model and a build. The build picks a model configuration file from the configuration
 * directory. Refresh rebuilds the table from the files on disk, reusing front ends whose serial is
 * already known. AddDevice reads one instrument file and adds its front end to the table.
 * RemoveDevice deletes that address's file and then calls Refresh, which drops the front end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mirotix.Platform;

namespace Gardezo.BPIM.FrontEnd
{
    /// <summary>
    /// Tracks networked analysers registered by per-address instrument files.
    /// </summary>
    public class IQAFrontEndManager
    {
        #region data
        /// <summary>
        /// Refresh swaps in a new dictionary rather than editing this one, so a reference taken
        /// from FrontEnds earlier can go stale.
        /// </summary>
        Dictionary<string, IQAFrontEnd> m_frontEnds;
        private ILogger m_logger;
        private string m_instrumentsPath;
        private string m_configPath;
        public Dictionary<string, IQAFrontEnd> FrontEnds { get { return m_frontEnds; } }
        #endregion

        #region ctor
        public IQAFrontEndManager(string configurationDirectory, string appDataPath, ILogger logger = null)
        {
            m_configPath = configurationDirectory;
            m_instrumentsPath = Path.Combine(appDataPath, "iQA", "Instruments");
            m_logger = logger;
            
            if (!Directory.Exists(m_instrumentsPath))
                Directory.CreateDirectory(m_instrumentsPath);
            
            m_frontEnds = new Dictionary<string, IQAFrontEnd>();

            // The table is created before Refresh, so a failed Refresh leaves it empty rather than
            // null, and the error goes only to the console.
            try { this.Refresh(); }
            catch(Exception e) { Console.WriteLine("iQAFrontEndManager Refresh exeption: {0}", e); }
        }

        #endregion

        #region public functions
        private void Log(string format, params object[] args)
        {
            if (m_logger != null) m_logger.Log(format, args);
        }

        /// <summary>
        /// For example, model "M" and build "B" try "M-B.xml" first, then "M.xml"; the fallback
        /// path is used without checking that it exists.
        /// </summary>
        public IQAFrontEnd CreateFrontEnd(string serialNumber, string model, string build)
        {
            // A build-specific config file wins; otherwise the plain model file is used.
            var iqa_model_config_path = Path.Combine(m_configPath, model + "-" + build + ".xml");
            if (!File.Exists(iqa_model_config_path))
            {
                iqa_model_config_path = Path.Combine(m_configPath, model + ".xml");
            }

            return new IQAFrontEnd(iqa_model_config_path, serialNumber, m_logger);
        }

        public string AddDevice(string ipaddress)
        {
            try
            {
                // Missing SerialNumber or Model values come back as empty strings, so the front
                // end can end up keyed by "".
                PropertyBag pb = new PropertyBag(Path.Combine(m_instrumentsPath, "Instrument_" + ipaddress + ".xml"));
                string serial = pb.Get("SerialNumber", "");
                string model = pb.Get("Model", "");
                // Build defaults to "A" when the instrument file has none.
                string build = pb.Get("Build", "A");

                var frontend = CreateFrontEnd(serial, model, build);

                if (frontend != null)
                {
                    // Re-adding a serial replaces the previous front end instead of throwing.
                    if (m_frontEnds.ContainsKey(serial))
                    {
                        m_frontEnds.Remove(serial);
                    }
                    m_frontEnds.Add(serial, frontend);
                    Log("IQAFrontEndManager: Added IQA FrontEnd {0} ", serial);
                    return serial;
                }
            }
            catch(Exception exception)
            {
				Log("[IQAFrontEndManager.AddDevice] Exception: {0}", exception);
                // Empty string signals failure to the caller.
                return "";
            }
            
            return "";
        }

        /// <summary>
        /// Refresh runs even when no file exists for the address.
        /// </summary>
        public void RemoveDevice(string ipaddress)
        {
            if (File.Exists(Path.Combine(m_instrumentsPath, "Instrument_" + ipaddress + ".xml")))
                File.Delete(Path.Combine(m_instrumentsPath, "Instrument_" + ipaddress + ".xml"));
            Refresh();
        }

        /// <summary>
        /// Builds the new table aside, so FrontEnds keeps its old contents until the final
        /// assignment.
        /// </summary>
        public void Refresh()
        {
			Dictionary<string, IQAFrontEnd> new_frontEnds = new Dictionary<string, IQAFrontEnd>();

			// Read gen2 Generators
            var files = Directory.GetFiles(m_instrumentsPath, "Instrument_*.xml");
            foreach (string f in files)
            {
                var file = new FileInfo(f).Name;
                string ipAddress = file.Remove(file.IndexOf("Instrument_"), "Instrument_".Length);
                ipAddress.Remove(ipAddress.IndexOf(".xml"));
                
                PropertyBag pb = new PropertyBag(f);
                string serial = pb.Get("SerialNumber", "");
                string model = pb.Get("Model", "");
                string build = pb.Get("Build", "A");

                // Picks the configuration path the same way as CreateFrontEnd, but the front end
                // below is built without a logger.
                string iqa_model_config_path = Path.Combine(m_configPath, model + "-" + build + ".xml");
                if (!File.Exists(iqa_model_config_path))
                    iqa_model_config_path = Path.Combine(m_configPath, model + ".xml");

				IQAFrontEnd fe;
				// Front ends already known by serial are reused; only new serials are built.
				if (!m_frontEnds.TryGetValue(serial, out fe))
				{
					try
					{
                        fe = new IQAFrontEnd(iqa_model_config_path, serial, null);
                        Console.WriteLine("[IQAFrontEndManager] Created iQA FrontEnd (SN: {0}). configPath: {1}", serial, iqa_model_config_path);
                    }
					catch (Exception ex)
					{
						// A failed file is skipped and the others still load; its serial is left
						// out of the new table, so any earlier front end for it is dropped.
						this.Log("IQAFrontEndManager: Unable to create IQA FrontEnd '{0}'\r\n{1}", serial, ex);
					} 
				}

				if (fe != null)
				{
					// Two instrument files with the same serial keep the last one read.
					new_frontEnds[serial] = fe;
				}
			}
			
			// Serials with no instrument file on disk disappear here, including ones added by
			// AddDevice whose file has since gone.
			m_frontEnds = new_frontEnds;
        }
        #endregion
    }
}
