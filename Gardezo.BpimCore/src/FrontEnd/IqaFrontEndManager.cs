/*
 * Builds iQA front ends from per-instrument XML files named "Instrument_" plus an IP address plus
 * ".xml" in the app data iQA/Instruments folder. Each file supplies SerialNumber, Model and Build,
 * where Build defaults to "A". These pick a configuration file in the configuration directory, and
 * the front end is keyed by serial number. Refresh rebuilds FrontEnds from every such file under a
 * lock, reuses existing front ends by serial, then swaps the reference. AddDevice adds a single
 * front end from one file, RemoveDevice deletes a file and then refreshes, and
 * GetFrontEndConfiguration builds a front end only to return its configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Gardezo.Platform;
using Gardezo.Platform.Pim;

namespace Gardezo.BpimCore.FrontEnd
{
    /// <summary>
    /// Manages iQA forward instruments and provides an <see cref="IqaFrontEnd"/> for a particular instrument.
    /// </summary>
    public class IqaFrontEndManager
    {
        /// <summary>
        /// Keyed by serial number. Refresh replaces the whole dictionary, while AddDevice changes
        /// the current one in place.
        /// </summary>
        public Dictionary<string, IqaFrontEnd> FrontEnds { get; private set; }

        ILevelledLogger m_logger;
        string m_configPath = null;
        private readonly string m_instrumentsPath;
        object m_lock = new();

        public IqaFrontEndManager(string configurationDirectory, string appDataPath, ILevelledLogger logger = null)
        {
            m_configPath = configurationDirectory;
            m_instrumentsPath = Path.Combine(appDataPath, "iQA", "Instruments");
            m_logger = logger;

            try
            {
                Directory.CreateDirectory(m_instrumentsPath);
            }
            catch (Exception x)
            {
                m_logger?.LogError("Error creating iQA Instruments directory.", x);
            }

            FrontEnds = new Dictionary<string, IqaFrontEnd>();
            try
            {
                Refresh();
            }
            catch (Exception e)
            {
                m_logger?.LogDebug($"iQAFrontEndManager Refresh exeption: {e}");
            }
        }

        public FrontEndConfiguration GetFrontEndConfiguration(string ipaddress)
        {
            // The file name is built the same way in AddDevice, RemoveDevice and Refresh, so all
            // four agree on which file belongs to an address.
            var xmlFilename = Path.Combine(m_instrumentsPath, "Instrument_" + ipaddress + ".xml");

            PropertyBag instrument = new PropertyBag(xmlFilename);
            string serialNumber = instrument.Get<string>("SerialNumber", "");
            string model = instrument.Get<string>("Model", "");
            // A missing SerialNumber or Model reads as an empty string, and a missing Build reads
            // as "A".
            string build = instrument.Get<string>("Build", "A");

            // A new front end is made on every call and is not added to FrontEnds.
            var result = CreateFrontEnd(serialNumber, model, build);
            return result.Configuration;
        }

        public IqaFrontEnd CreateFrontEnd(string serialNumber, string model, string build)
        {
            // For a model M with build B, M-B.xml is tried first. If it doesn't exist, M.xml is
            // used, and that fallback path is passed on without its own existence check.
            var configFilename = Path.Combine(m_configPath, model + "-" + build + ".xml");
            if (!File.Exists(configFilename))
            {
                configFilename = Path.Combine(m_configPath, model + ".xml");
            }

            // Unlike the construction inside Refresh, this passes the logger to the front end.
            return new IqaFrontEnd(configFilename, serialNumber, m_logger);
        }

        public string AddDevice(string ipaddress)
        {
            var xmlFilename = Path.Combine(m_instrumentsPath, "Instrument_" + ipaddress + ".xml");

            try
            {
                PropertyBag instrument = new PropertyBag(xmlFilename);
                string serialNumber = instrument.Get<string>("SerialNumber", "");
                string model = instrument.Get<string>("Model", "");
                string build = instrument.Get<string>("Build", "A");

                // Errors from reading the file or building the front end are caught below and turn
                // into an empty-string return.
                IqaFrontEnd iqaFrontEnd = CreateFrontEnd(serialNumber, model, build);

                if (iqaFrontEnd != null)
                {
                    // It's possible that an old device has been removed and a new one with the same serialnumber has been connected.
                    // In that case we should replace the old front end with the new one.
                    if (FrontEnds.ContainsKey(serialNumber))
                    {
                        FrontEnds.Remove(serialNumber);
                    }

                    FrontEnds.Add(serialNumber, iqaFrontEnd);

                    // An empty return means failure. A file without a SerialNumber also returns an
                    // empty string, even though its front end was stored under that empty key.
                    return serialNumber;
                }
            }
            catch (Exception x)
            {
                m_logger?.LogError("[IQAFrontEndManager.AddDevice] Exception", x);
                return "";
            }

            return "";
        }

        public void RemoveDevice(string ipaddress)
        {
            // A failed delete is only logged. Refresh still runs, and while the file remains the
            // device stays listed.
            if (File.Exists(Path.Combine(m_instrumentsPath, "Instrument_" + ipaddress + ".xml")))
            {
                try
                {
                    File.Delete(Path.Combine(m_instrumentsPath, "Instrument_" + ipaddress + ".xml"));
                }
                catch (Exception e)
                {
                    m_logger?.LogDebug($"Unable to delete iQA Instrument file. {e}");
                }
            }

            try
            {
                Refresh();
            }
            catch (Exception e)
            {
                m_logger?.LogDebug($"iQAFrontEndManager Refresh exeption: {e}");
            }
        }

        public void Refresh()
        {
            lock (m_lock)
            {
                // Create a new dictionary with the new configuration.
                // By doing it this way we don't need to lock the dictionary from within the UI thread.
                var sFrontEnds = new Dictionary<string, IqaFrontEnd>();

                // Only files in this folder that match the pattern are read, so the file set on
                // disk fully defines the result.
                var files = Directory.GetFiles(m_instrumentsPath, "Instrument_*.xml");
                foreach (var file in files)
                {
                    string filename = (new FileInfo(file)).Name;
                    // For a file named "Instrument_abc.xml", removing the prefix leaves "abc.xml",
                    // and cutting at ".xml" leaves "abc".
                    string sipaddress = filename.Remove(filename.IndexOf("Instrument_"), "Instrument_".Length);
                    sipaddress = sipaddress.Remove(sipaddress.IndexOf(".xml"));

                    PropertyBag instrument = new PropertyBag(file);

                    string serialNumber = instrument.Get<string>("SerialNumber", "");
                    string model = instrument.Get<string>("Model", "");
                    string build = instrument.Get<string>("Build", "A");

                    var configFilename = Path.Combine(m_configPath, model + "-" + build + ".xml");
                    if (!File.Exists(configFilename))
                    {
                        configFilename = Path.Combine(m_configPath, model + ".xml");
                    }

                    IqaFrontEnd frontEnd;
                    // Reusing the existing instance keeps its state, such as calibration and port
                    // settings, across refreshes. Only serials not already present get a new front
                    // end.
                    if (!FrontEnds.TryGetValue(serialNumber, out frontEnd))
                    {
                        try
                        {
                            frontEnd = new IqaFrontEnd(configFilename, serialNumber);
                            m_logger?.LogDebug("[IQAFrontEndManager] Created iQA FrontEnd (SN: " + serialNumber + "). configPath: " + configFilename); 
                        }
                        catch (Exception e)
                        {
                            // On failure frontEnd stays null, so this file is skipped and the
                            // other files are still read.
                            m_logger?.LogError("IQAFrontEndManager: Unable to create IQA FrontEnd '" + serialNumber, e);
                        }
                    }

                    if (frontEnd != null)
                    {
                        // Of two files with the same serial number the first one read is kept,
                        // as IqaTransceiverManager keeps it.
                        sFrontEnds.TryAdd(serialNumber, frontEnd);
                    }
                }

                // A reader holding the previous dictionary keeps an unchanged snapshot.
                FrontEnds = sFrontEnds;   // point IQAFrontEnds to the new configuration
            }
        }
    }
}
