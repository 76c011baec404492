/*
 * Builds a transceiver around an Iqa instance reached over the network. The constructor reads the
 * configuration and calibration files, creates the Iqa object, wraps its transmitters, sweeper and
 * ranger, and routes their events to the base class handlers. A separate IqaEventClient on the
 * same IP address carries event messages: Start connects it after the base start when a probe
 * connection succeeds, and Stop closes it before the base stop. IsAceSupported asks the terminal
 * for its version over HTTP on each read and compares it with a fixed minimum.
 */
using System.IO;
using System.Net;
using Gardezo.FtdiSharp;
using Gardezo.IqaCore;
using System;
using System.Collections.Generic;
using System.Net.Http;
using Gardezo.NimbusCommon.Models;
using Newtonsoft.Json.Linq;
using Gardezo.RtfCore;
using NLog;

namespace Gardezo.BpimCore.Transceiver
{
    public class IqaTransceiver : AbstractTransceiver
    {
        /// <summary>
        /// Created once in the constructor and reused across each Start and Stop.
        /// </summary>
        public IqaEventClient EventClient;

        public enum EventSupport {UNKNOWN, TRUE, FALSE}
        /// <summary>
        /// Starts as UNKNOWN, the enum's first member; Start sets TRUE when the event server
        /// answers a probe.
        /// </summary>
        public EventSupport IqaEventSupport;

        /// <summary>
        /// Parsed with System.Version and compared part by part, not as text.
        /// </summary>
        private const string m_minimumIqaVersionSupportingAce = "2.11.0";

        public IqaTransceiver(string serialNumber, string configuration, string calibration, string rtfConfiguration, string rtfCalPath, string ipAddress, FTDIMonitor ftdiMonitor, string logFolder, LogLevel logLevel)
        {
            SerialNumber = serialNumber;
            // Command traffic goes to port 9999, while EventClient uses its default port 9998 on
            // the same address.
            m_connectionString = IqaConnectionStrings.IqaPdp("IqaPdp", IPAddress.Parse(ipAddress), 9999, false);
            IpAddress = ipAddress;

            m_configPath = Path.GetDirectoryName(configuration);
            m_logPath = Path.Combine(logFolder, SerialNumber);

            // A failure to create the per-serial log folder is ignored; the log file names below
            // are set regardless.
            try
            {
                Directory.CreateDirectory(m_logPath);
            }
            catch
            {
            }

            CoreLogFileName = Path.Combine(m_logPath, serialNumber + "_Core.txt");
            DLogFileName = Path.Combine(m_logPath, serialNumber + "_DLog.db");

            // Loaded before the calibration and the Iqa setup, both of which take this
            // configuration.
            Configuration = new TransceiverConfiguration(configuration);

            Alarms = new List<AlarmDefinition>();

            Iqa = new Iqa(null, null, rtfConfiguration, ftdiMonitor, CoreLogFileName, logLevel);

            // An unreadable calibration leaves Calibration null and construction carries on.
            try
            {
                Calibration = new TransceiverCalibration(serialNumber, calibration, Configuration);
            }
            catch (Exception e)
            {
                Calibration = null;
                Logger?.LogError("Unable to read Transceiver Calibration (" + calibration + ").", e);
            }

            Iqa.Ranger.Mode = Ranger.OperatingMode.SyncToPimIba;
            Iqa.Configuration = Configuration;
            Iqa.MeasurementComplete += OnMeasurementComplete;
            // Each sweeper info update refreshes the RF-on state.
            Iqa.Sweeper.Info += delegate { UpdateRfOn(); };
            Iqa.Exception += delegate (Iqa iqa, Exception e) { OnException(new Platform.EventArgs<Exception>(e)); };
            Iqa.Closed += delegate (Iqa iqa, ClosedInfo info)
            {
                Logger?.LogInfo("IQA Connection Closed: " + info.Message);
                OnClosed(new Platform.EventArgs<ClosedInfo>(info));
            };

            // Shares the Iqa logger, which the event client's constructor switches to enabled.
            EventClient = new IqaEventClient(ipAddress, Iqa.Logger);

            Tx = new Dictionary<Platform.Pim.TransmitterID, ITransmitter>();
            // Each Iqa transmitter is wrapped under the same TransmitterID key.
            foreach (KeyValuePair<Platform.Pim.TransmitterID, Transmitter> entry in Iqa.Transmitter)
            {
                Tx.Add(entry.Key, new IQATransmitter(entry.Value));
            }

            Sweeper = new IqaSweeper(Iqa.Sweeper);
            Sweeper.DtpCalibrationResult += OnDtpCalibrationResult;
            Iqa.Sweeper.LogFileName = Path.Combine(m_logPath, "PIMSweepLog.txt");

            try
            {
                // The DTP folder is a sibling of the RTF calibration folder: "X/Calibration/RTF"
                // gives "X/Calibration/DTP/<serial>". Any failure, including a path with no
                // parent, is logged and construction continues.
                DirectoryInfo rtfParentDir = Directory.GetParent(rtfCalPath);
                m_dtpCalibrationDir = Path.Combine(rtfParentDir.ToString(), "DTP", SerialNumber);
                Directory.CreateDirectory(m_dtpCalibrationDir);
            }
            catch(Exception e)
            {
                Logger?.LogError("Error creating DTP calibration folder.", e);
            }

            // The configuration knows which RTF models are supported based on what is included in the configuration
            SupportedRtfModels = new List<string>();
            // The supported RTF models are exactly the keys of the configuration's RTF section.
            foreach (KeyValuePair<string, IqaCore.Configuration.RTFData> entry in Configuration.RTF)
            {
                SupportedRtfModels.Add(entry.Key);
            }

            Ranger = Iqa.Ranger;
            Ranger.Calibration.AppDataPath = rtfCalPath;
            Ranger.Opened += OnRangerOpened;
            Ranger.Closed += OnRangerClosed;
            Ranger.Error += OnRangerError;
            Ranger.StatusChanged += OnRangerStatusChanged;
            Ranger.Calibration.TransferComplete += OnRangerCalibrationTransferComplete;
            // A snapshot taken before StatusUpdate is subscribed; later changes arrive through the
            // handlers.
            RangerStatus = Ranger.Status;
            Ranger.StatusUpdate += OnRangerStatusUpdate; //Supply the Ranger status information to event subscribers.
            Ranger.Reflectometer.LogFileName = System.IO.Path.Combine(m_logPath, "RLSweepLog.txt");
            ReturnLossLogFileName = Ranger.Reflectometer.LogFileName;
            Logger?.LogDebug("[BPIMCore.IQATransceiver] Finished Creating IQA Transceiver");
        }

        /// <summary>
        /// Start iQA operations.
        /// </summary>
        public override void Start()
        {
            base.Start();

            // The && means the probe, a full connect and close on the event port, runs only while
            // the client is closed.
            if (EventClient.ClientStatus == IqaEventClient.ProtoManClientState.CLOSED && EventClient.IsEventServerEnabled())
            {
                // Start iQA event client.
                IqaEventSupport = EventSupport.TRUE;
                EventClient.ConnectToServer();
            }
        }

        /// <summary>
        /// Stop iQA operations.
        /// </summary>
        public override void Stop()
        {
            Logger?.LogInfo("[IQATransceiver] Stop");
            // A client already marked CLOSED by a server-side close is skipped here.
            if (EventClient.ClientStatus == IqaEventClient.ProtoManClientState.CONNECTED)
            {
                EventClient.CloseConnection();
            }

            base.Stop();
        }

        public string IpAddress { get; private set; }

        public string IqaTerminalVersion { get; private set; }

        /// <summary>
        /// Function to obtain the PIM version by interrogating the Terminal REST API
        /// </summary>

        private string GetIqaTerminalVersion()
        {
            // Queries the terminal's version endpoint over plain HTTP on its IP address.
            var webRequest = WebRequest.Create("http://" + IpAddress + "/public/version") as HttpWebRequest;
            webRequest.Method = "GET";
            var versionResult = String.Empty;

            try
            {
                //only if we get a 200 response...
                using (HttpWebResponse httpResponse = webRequest.GetResponse() as HttpWebResponse)
                {
                    // A non-success status normally makes GetResponse throw WebException, which
                    // the catch logs; an OK reply that is not JSON returns null.
                    if (httpResponse.StatusCode == HttpStatusCode.OK &&
                        httpResponse.ContentType.Contains("application/json"))
                    {
                        Stream webStream = httpResponse.GetResponseStream();
                        StreamReader responseReader = new StreamReader(webStream);
                        versionResult = responseReader.ReadToEnd();
                        responseReader.Close();
                        webStream.Close();
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                Logger?.LogError("[IqaTransceiver] Error reading iQA Terminal software version from " + SerialNumber + ").", e);
            }
            // Parsing sits outside the try, so malformed JSON throws to the caller; IsAceSupported
            // catches it. A missing "version" field gives null.
            if (versionResult != string.Empty)
            {
                return (string)JObject.Parse(versionResult)["version"];
            }

            return null;
        }

        /// <summary>
        /// Function to check if the PIM software version supports ACE
        /// </summary>
        public override bool IsAceSupported
        {
            get
            {
                try
                {
                    // Each read makes a new HTTP request and overwrites IqaTerminalVersion.
                    IqaTerminalVersion = GetIqaTerminalVersion();
                    if (!String.IsNullOrEmpty(IqaTerminalVersion))
                    {
                        // Missing parts compare as lower: "2.11" is below "2.11.0" because its
                        // undefined build part counts as -1, so it returns false, while "2.12.1"
                        // returns true. Text that Version cannot parse throws and ends in the
                        // catch as false.
                        Version terminalVersion = new Version(IqaTerminalVersion);
                        Version minimumVersion = new Version(m_minimumIqaVersionSupportingAce);

                        if (terminalVersion.CompareTo(minimumVersion) >= 0) return true;

                        Logger?.LogWarning($@"Current iQA Terminal version ({IqaTerminalVersion}) does not support ACE. Please update the iQA to version {m_minimumIqaVersionSupportingAce} or later");
                        return false;
                    }

                    return false;
                }
                catch (Exception e)
                {
                    Logger?.LogError("Failed to get iQA Terminal version", e);
                    return false;
                }
            }
        }
    }
}
