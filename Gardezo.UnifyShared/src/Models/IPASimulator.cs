/*
 * Stands in for a live iPA connection by implementing IClient in memory. The constructor reads a
 * configuration for the given model from the bundled core configuration resources. Most requests
 * return fixed or empty values, and a few setters store state that the matching getters read back.
 * PIM Pal sweeps replay saved results. Load them with OpenPimPalResultsFromFile or
 * OpenPimPalResultsFromFolder, choose a unit with ConnectPimPal, and StartPimPalSweep finds the
 * matching stored result and raises PimPalSweepResult before it returns. Results must be loaded
 * before GetPimPals or StartPimPalSweep is called, because m_pimPalResults starts out null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gardezo.IpaCommon;
using Gardezo.PimPalClient;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Wellebex.IpaHub;
using Sweep = Gardezo.PimPalClient.Sweep;

namespace Gardezo.UnifyShared.Models
{
    /// <summary>
    /// Derives from ObservableObject so that SetPortCalInfo and SetCalInfo can notify bound views.
    /// Of the many events declared below, only Connected, Disconnected, PimPalConnected,
    /// PimPalDisconnected and PimPalSweepResult are raised in this class.
    /// </summary>
    public class IPASimulator : GalaSoft.MvvmLight.ObservableObject, IClient
    {
        /// <summary>
        /// Built once in the constructor and then filled by Configuration.Read. GetConfiguration
        /// returns this same instance, GetSerialNumber reads from it, and GetPimPalFieldSweeps
        /// turns it into a transceiver.
        /// </summary>
        Configuration m_configuration;
        /// <summary>
        /// GetSettings returns this instance and SetSetting writes into it, so a value set through
        /// SetSetting appears in the next GetSettings result.
        /// </summary>
        Settings m_settings = new Settings();
        /// <summary>
        /// Holds the last kHz value given to SetTxFrequency for each transmitter; a later call for
        /// the same id replaces the earlier value.
        /// </summary>
        Dictionary<TransmitterID, double> m_txFrequencies = new Dictionary<TransmitterID, double>();
        /// <summary>
        /// Holds the last dBm setpoint given to SetTxPowerSetpoint for each transmitter, with the
        /// same last-write-wins rule.
        /// </summary>
        Dictionary<TransmitterID, double> m_txPowerSetpoints = new Dictionary<TransmitterID, double>();

        /// <summary>
        /// Null until OpenPimPalResultsFromFile or OpenPimPalResultsFromFolder runs. Each of those
        /// calls replaces the whole collection rather than adding to it.
        /// </summary>
        PimPalClient.ResultCollection m_pimPalResults;
        /// <summary>
        /// Null means no PIM Pal is connected. StartPimPalSweep matches stored results against this
        /// serial number.
        /// </summary>
        string m_connectedPimPalSerialNumber;
        /// <summary>
        /// These four fields only record the last value passed to ConfigureMode, SetLocked, SetMode
        /// and SetMonitorPortMode.
        /// </summary>
        ModeConfiguration m_modeConfiguration;
        bool m_locked;
        ModeId m_modeId;
        MonitorPortMode m_monitorPortMode;

        /// <summary>
        /// Defaults are taken relative to construction time: one month back and eleven months
        /// ahead. A new simulator therefore reports a calibration that is in force, with the due
        /// date twelve months after the cal date.
        /// </summary>
        public DateTime CalDate { get; set; } = DateTime.UtcNow.AddMonths(-1);
        public DateTime CalDueDate { get; set; } = DateTime.UtcNow.AddMonths(11);
        public String CalibrationSignature { get; set; }
        /// <summary>
        /// Backing field for CalibrationEventId, hidden from the debugger's variable views. Null
        /// means no calibration event id has been set.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private int? m_calibrationEventId = null;
        public int? CalibrationEventId { get => m_calibrationEventId; set => m_calibrationEventId = value; }

        /// <summary>
        /// When true, StartPimPalSweep closes the connection instead of answering the sweep.
        /// </summary>
        public bool DisconnectIPADuringPimPalSweep { get; set; } = false;

        /// <summary>
        /// The identifier becomes the serial number. InstrumentManager is used only to look up the
        /// model's list of core configuration files.
        /// </summary>
        public IPASimulator(
            InstrumentManager instrumentManager,
            string identifier,
            string model,
            string coreVersion,
            string stateVersion
        ) {
            // read from example core conf files
            m_configuration = new Configuration
            {
                SerialNumber = identifier,
                Model = model,
                CoreConf = coreVersion,
                StateConf = stateVersion
            };

            // Uses the numerically highest core version listed for this model, as InstrumentManager
            // does. Throws KeyNotFoundException when the model has no entry, and
            // InvalidOperationException when its list is empty.
            string fileName = InstrumentManager.LatestVersion(instrumentManager.IpaCoreFiles[model]).Value;
            // The resource read here is the one chosen from the model's file list, not the one
            // named by coreVersion. coreVersion only appears as the CoreConf value assigned above.
            m_configuration.Read(IpaResources.ResourceProvider, fileName);
        }

        public void OpenPimPalResultsFromFile(string fileName)
        {
            // ResultCollection.Load reads a whole saved collection from one file, and it replaces
            // any results loaded earlier.
            m_pimPalResults = ResultCollection.Load(fileName);
        }

        public void OpenPimPalResultsFromFolder(string path)
        {
            // The three lists start empty so the switch below can add to them. A result type with
            // no file in the folder then gives an empty list rather than a null one for GetPimPals
            // and the sweep lookup.
            m_pimPalResults = new ResultCollection
            {
                NoiseFloorResults = new List<NoiseFloorResult>(),
                ResidualPimResults = new List<ResidualPimResult>(),
                StandardPimResults = new List<StandardPimResult>()
            };

            // Directory.GetFiles lists only the top level of the folder and applies no extension
            // filter, so every file must parse as XML. If one does not, XElement.Load throws,
            // leaving m_pimPalResults already replaced and only partly filled.
            foreach (var fileName in Directory.GetFiles(path))
            {
                using (var s = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    // determine result type
                    var xml = System.Xml.Linq.XElement.Load(s);
                    // XElement.Load has already read the stream to its end. Rewinding lets the
                    // typed Load below parse the same file again from the start.
                    s.Seek(0, SeekOrigin.Begin);
                    // XName.ToString puts any namespace in braces before the local name, for
                    // example "{ns}NoiseFloorResult". Such a name matches none of the cases below.
                    var typeName = xml.Name.ToString();

                    // There is no default case, so a file whose root element is not one of the
                    // three names is skipped without any error.
                    switch (typeName)
                    {
                        case "NoiseFloorResult":
                            m_pimPalResults.NoiseFloorResults.Add(NoiseFloorResult.Load(s));
                            break;

                        case "ResidualPimResult":
                            m_pimPalResults.ResidualPimResults.Add(ResidualPimResult.Load(s));
                            break;

                        case "StandardPimResult":
                            m_pimPalResults.StandardPimResults.Add(StandardPimResult.Load(s));
                            break;
                    }
                }
            }
        }

        // NOTE: SerialNumber, Model
        public SortedList<string, string> GetPimPals()
        {
            // Keyed by serial number, so the entries come back ordered by the default string
            // comparer.
            var results = new SortedList<string, string>();

            // Cast to the common Result type lets the three differently typed lists be joined into
            // one sequence.
            foreach (var r in m_pimPalResults.NoiseFloorResults.Cast<Result>().Concat(m_pimPalResults.ResidualPimResults).Concat(m_pimPalResults.StandardPimResults))
            {
                // Writing through the indexer makes repeated serial numbers collapse into one
                // entry, and the model from the last result seen wins. For example, a noise floor
                // result with serial A and model X, followed by a standard result with serial A
                // and model Y, gives A→Y.
                results[r.SerialNumber] = r.Model;
            }

            return results;
        }

        public void ConnectPimPal(string serialNumber, string model)
        {
            // Connecting while a unit is already connected first raises PimPalDisconnected for the
            // old serial, even when it is the same serial. Listeners therefore see every connect
            // matched by a disconnect.
            if (m_connectedPimPalSerialNumber != null)
            {
                PimPalDisconnected?.Invoke(m_connectedPimPalSerialNumber);
            }

            // Only the serial number is kept; the model is passed on to the event and not stored.
            m_connectedPimPalSerialNumber = serialNumber;
            PimPalConnected?.Invoke(serialNumber, model);
        }

        public void DisconnectPimPal()
        {
            // Does nothing when no unit is connected, so repeated calls raise PimPalDisconnected
            // only once.
            if (m_connectedPimPalSerialNumber != null)
            {
                PimPalDisconnected?.Invoke(m_connectedPimPalSerialNumber);
                m_connectedPimPalSerialNumber = null;
            }
        }

        /// <summary>
        /// A result matches only if all six fields agree, with Port compared as text through
        /// sweep.Port.ToString(). First returns the earliest match in list order and throws
        /// InvalidOperationException when nothing matches. With no PIM Pal connected the serial is
        /// null, so only results with a null serial can match.
        /// </summary>
        private static Result GetMatchingPimPalResult(IEnumerable<Result> results, string pimPalSerialNumber, Sweep sweep) =>
            results.Where(r => r.SerialNumber == pimPalSerialNumber &&
                               r.Band == sweep.PimPalBand &&
                               r.Analyser.Port == sweep.Port.ToString() &&
                               r.Analyser.Tx1Band == sweep.Tx1Band &&
                               r.Analyser.Tx2Band == sweep.Tx2Band &&
                               r.Analyser.RxBand == sweep.RxBand)
                   .First();

        /// <summary>
        /// Raised only by Open and Close, on the calling thread.
        /// </summary>
        public event EventHandler Connected;
        public event EventHandler Disconnected;
        /// <summary>
        /// These identity values are fixed. SessionId is always empty, and CheckUpdates parses
        /// SoftwareVersion.
        /// </summary>
        public string SessionId { get => ""; }
        public string ProtocolName { get => "IPAHub"; }
        public string ProtocolVersion { get => "12.0.0"; }
        public string SoftwareVersion { get => "2.021.0000/2.21.0.0"; }
        public int Timeout_ms { get; set; }

        /// <summary>
        /// Changes no state. It only tells Connected subscribers that the link is up.
        /// </summary>
        public void Open()
        {
            Connected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Also called by StartPimPalSweep when DisconnectIPADuringPimPalSweep is set.
        /// </summary>
        public void Close()
        {
            Disconnected?.Invoke(this, EventArgs.Empty);
        }

        public Configuration GetConfiguration()
        {
            // Returns the live instance rather than a copy, so a caller's changes show up in later
            // calls.
            return m_configuration;
        }

        public Dictionary<FrontPort, List<Sweep>> GetPimPalFieldSweeps(CharacterisationConfiguration configuration)
        {
            // The per-port sweep lists come from Sweep.GetFieldSweeps, which takes the given
            // characterisation settings together with a transceiver built from the loaded
            // configuration.
            return Sweep.GetFieldSweeps(configuration, m_configuration.ToTransceiver());
        }

        /// <summary>
        /// Runs synchronously and raises no progress events. Either PimPalSweepResult or
        /// Disconnected is raised before the method returns.
        /// </summary>
        public void StartPimPalSweep(CharacterisationConfiguration configuration, Sweep sweep, SweepType type)
        {
            if (DisconnectIPADuringPimPalSweep)
            {
                // Disconnect IPA on flight case PIM Pal sweep
                Close();
            }
            else
            {
                // SweepType tells handlers which one of the three result properties below is
                // filled; the other two are left unset.
                var res = new SweepResultEventArgs { SweepType = type };

                switch (type)
                {
                    case SweepType.NoiseFloor:
                        // The list holds NoiseFloorResult items, so the Result returned by the
                        // lookup is cast back to that type. The same applies in the two cases
                        // below. A failed lookup throws here, and no event is raised.
                        res.NoiseFloorResult = (NoiseFloorResult)GetMatchingPimPalResult(m_pimPalResults.NoiseFloorResults, m_connectedPimPalSerialNumber, sweep);
                        break;

                    case SweepType.ResidualPim:
                        res.ResidualPimResult = (ResidualPimResult)GetMatchingPimPalResult(m_pimPalResults.ResidualPimResults, m_connectedPimPalSerialNumber, sweep);
                        break;

                    case SweepType.StandardPim:
                        res.StandardPimResult = (StandardPimResult)GetMatchingPimPalResult(m_pimPalResults.StandardPimResults, m_connectedPimPalSerialNumber, sweep);
                        break;

                    default:
                        // Any other sweep type throws before any event is raised.
                        throw new ArgumentException($"Unsupported sweep type '{type}'.", "type");
                }

                // The event is raised only when a matching result was found.
                PimPalSweepResult?.Invoke(res);
            }
        }

        public void Identify(string text, int timeout_ms)
        {
            // Only writes the text to the console; timeout_ms is ignored.
            Console.WriteLine("IPASimulator:Identify '" + text + "'");
        }

        public IpaMeasurementData Poll()
        {
            // Every poll reports the same battery values: 28 V, 90 %, charging, 25 °C.
            var data = new IpaData
            {
                Battery = new IpaData.BatteryData
                {
                    Voltage = 28,
                    Percentage = 90,
                    Charging = true,
                    Temperature_C = 25
                }
            };

            // The measurement dictionary is empty, so no mode has any data.
            return new IpaMeasurementData(data, new Dictionary<ModeId, MeasurementData>());
        }

        public string GetSerialNumber()
        {
            // Comes from m_configuration, whose serial number was first set from the constructor's
            // identifier.
            return m_configuration.SerialNumber;
        }

        public event PimPalSweepProgressEventHandler PimPalSweepProgress;
        public event PimPalSweepResultEventHandler PimPalSweepResult;
        public event PimPalConnectedEventHandler PimPalConnected;
        public event PimPalDisconnectedEventHandler PimPalDisconnected;

        public event RlCheckFailedEventHandler RlCheckFailed;
        public event ShuttingDownEventHandler ShuttingDown;
        public event SettingsChangedEventHandler SettingsChanged;
        public event SweepProgressEventHandler SweepProgress;
        public event TxPowerSweepProgressEventHandler TxPowerSweepProgress;

        public event TagsLoadedEventHandler TagsLoaded;
        public event TagsSetEventHandler TagsSet;
        public event TagAddedEventHandler TagAdded;
        public event TagRemovedEventHandler TagRemoved;

        public event CurrentTagsSetEventHandler CurrentTagsSet;
        public event CurrentTagAddedEventHandler CurrentTagAdded;
        public event CurrentTagRemovedEventHandler CurrentTagRemoved;
        public event CurrentTagMovedEventHandler CurrentTagMoved;
        public event CurrentTagsClearedEventHandler CurrentTagsCleared;

        public event NotificationAddedEventHandler NotificationAdded;
        public event NotificationRemovedEventHandler NotificationRemoved;
        public event NotificationsClearedEventHandler NotificationsCleared;

        public event ReportItemAddedEventHandler ReportItemAdded;
        public event ReportItemUpdatedEventHandler ReportItemUpdated;
        public event ReportItemRemovedEventHandler ReportItemRemoved;
        public event ReportItemMovedEventHandler ReportItemMoved;
        public event ReportSiteDetailsChangedEventHandler ReportSiteDetailsChanged;
        public event ReportOpenedEventHandler ReportOpened;
        public event ContractorLogoChangedEventHandler ContractorLogoChanged;

        public  event RtfSweepResultEventHandler RtfSweepResult;
        public event RtfCalibrationUpdatedEventHandler RtfCalibrationUpdated;
        public event RtfCalUpdateProgressEventHandler RtfCalUpdateProgress;
        public event BandPortPairChangedEventHandler BandPortPairChanged;

        /// <summary>
        /// From here on, most members do nothing or return a fixed value. These are empty
        /// collections, zero readings, true for most status and apply requests, and false for the
        /// start requests, so no hardware action is ever simulated.
        /// </summary>
        public void AddCurrentTag(string tag)
        {
        }

        public void AddNotification(Notification n)
        {
        }

        public bool ApplyUpdate(Version version)
        {
            return true;
        }

        public void CheckConnectedPimPal()
        {
        }

        public Version CheckUpdates()
        {
            // SoftwareVersion holds two forms separated by a slash; only the part after the
            // slash is a valid Version string, so that part is parsed.
            return new Version(SoftwareVersion.Split('/').Last());
        }

        public void ClearContractorLogo()
        {
        }

        public void ClearCurrentTags()
        {
        }

        public void ClearNotifications()
        {
        }

        public void ClearOSLCalibration()
        {
        }

        public void ClearReport()
        {
        }

        public ModeConfigurationResult ConfigureMode(ModeConfiguration config)
        {
            // Stores the configuration without checking it and always reports Succeeded.
            m_modeConfiguration = config;
            return new ModeConfigurationResult { Type = ModeConfigurationResultType.Succeeded };
        }

        public void ConnectIVA(string serialNumber)
        {
        }

        public void CreateDirectory(string path)
        {
        }

        public void CreateInstrumentXml(string model, string build, string serialNumber, string coreConf, string calConf, string stateConf)
        {
        }

        public void DeleteAllInDirectory(string path)
        {
        }

        public void DeleteDirectory(string path)
        {
        }

        public void DeleteFile(string path)
        {
        }

        public DiagnosticData DiagnosticPoll()
        {
            return new DiagnosticData();
        }

        public void DisconnectIVA()
        {
        }

        /// <summary>
        /// Both parts of the returned pair are zero.
        /// </summary>
        public Tuple<double, double> DoRlCalPoint(TransmitterID id, double attenuator_dB, int settlingDelay_ms)
        {
            return new Tuple<double, double>(0, 0);
        }

        public void EnableOvershootAvoidance(TransmitterID id, bool enable)
        {
        }

        public void EnableWiFiHotspot(bool enable)
        {
        }

        public bool ForceChargerOff(bool off)
        {
            return true;
        }

        public void GeneratePdf(string fileName, string pimUnits, string distanceUnits, string returnLossUnits, string language, string timeZone)
        {
        }

        public Dictionary<ModeId, MeasurementData> GetAllMeasurements()
        {
            return new Dictionary<ModeId, MeasurementData>();
        }

        public List<Notification> GetAllNotifications()
        {
            return new List<Notification>();
        }

        public HashSet<string> GetAllTags()
        {
            return new HashSet<string>();
        }

        public BatteryEepromState GetBatteryEepromState()
        {
            // Returns the type's default value, which has every field zeroed.
            return default(BatteryEepromState);
        }

        public DateTime GetBatteryManufactureDate()
        {
            // Returns the current time on each call, so the value changes from call to call.
            return DateTime.UtcNow;
        }

        public int GetBatteryPercentage()
        {
            // Fixed at 100, independent of the 90 % that Poll reports.
            return 100;
        }

        public int GetBatteryCapacity()
        {
            return 66; // Nominal capacity
        }

        public int GetBatteryRfOnSeconds()
        {
            return 0;
        }

        public string GetBatterySerialNumber()
        {
            return "";
        }

        public int GetBatteryUnitOnSeconds()
        {
            return 0;
        }

        public bool GetBluetoothReady()
        {
            return false;
        }

        public CalData GetCalData(string port)
        {
            return new CalData();
        }

        public DateTime GetCalDate()
        {
            return CalDate;
        }

        public DateTime GetCalDueDate()
        {
            return CalDueDate;
        }

        public bool GetCalSignatureIsValid()
        {
            return true;
        }

        public bool GetChargerForcedOff()
        {
            return false;
        }

        public byte[] GetContractorLogo()
        {
            // An empty array means no contractor logo.
            return new byte[0];
        }

        public List<string> GetCurrentTags()
        {
            return new List<string>();
        }

        public List<DriveData> GetDrives()
        {
            return new List<DriveData>();
        }

        public List<FileData> GetFiles(string path)
        {
            return new List<FileData>();
        }

        public List<FileData> GetFilesWithExtensions(string path, List<string> extensions)
        {
            return new List<FileData>();
        }

        public bool GetHotSwapping()
        {
            return false;
        }

        public bool GetMaxHoldEnabled()
        {
            return false;
        }

        public NetDeviceData GetNetDeviceData()
        {
            return new NetDeviceData();
        }

        public Dictionary<FrontPort, List<Sweep>> GetPimPalFactorySweeps(CharacterisationConfiguration configuration)
        {
            return new Dictionary<FrontPort, List<Sweep>>();
        }

        public DateTime GetPortCalDate(string port)
        {
            // The port is ignored, and the unit-wide CalDate is returned.
            return GetCalDate();
        }

        public DateTime GetPortCalDueDate(string port)
        {
            // The port is ignored, and the unit-wide CalDueDate is returned.
            return GetCalDueDate();
        }

        public string GetPortCalSignature(string port)
        {
            // Always empty, even after SetPortCalInfo has stored a signature. GetCalSignature
            // returns the stored value.
            return "";
        }

        public string GetReceiverPort()
        {
            // The receiver port is always reported as "1".
            return "1";
        }

        public ReportData GetReportData(string pimUnits, string distanceUnits, string returnLossUnits, string language, string timeZone)
        {
            return new ReportData();
        }

        public ReportItem GetReportItem(string id)
        {
            return new ReportItem();
        }

        public double GetRxCalPoint(int averages)
        {
            return 0;
        }

        public double GetRxInstantRawPower()
        {
            return 0;
        }

        public byte[] GetScaledImage(string filename, int width, int height)
        {
            return new byte[0];
        }

        public Settings GetSettings()
        {
            return m_settings;
        }

        public int GetTotalRfOnSeconds()
        {
            return 0;
        }

        public int GetTotalUnitOnSeconds()
        {
            return 0;
        }

        public double GetTxCachedRawPower(TransmitterID id)
        {
            return 0;
        }

        public Dictionary<TransmitterID, double> GetTxFrequencies_kHz(int product, string band)
        {
            return new Dictionary<TransmitterID, double>();
        }

        public double GetTxInstantRawPower(TransmitterID id)
        {
            return 0;
        }

        public double GetTxRawReversePower(TransmitterID id)
        {
            return 0;
        }

        public Dictionary<TransmitterID, Platform.Range> GetTxSweepRanges_kHz(string band)
        {
            return new Dictionary<TransmitterID, Platform.Range>();
        }

        public Dictionary<TransmitterID, double> GetTxSweepFixedFrequencies_kHz(string band)
        {
            return new Dictionary<TransmitterID, double>();
        }

        public TxPowerLevel GetTxSynthPower(TransmitterID id)
        {
            return default(TxPowerLevel);
        }

        public UiSettings GetUiSettings()
        {
            // Returns the shared instance from UiSettings.GetInstance; the simulator holds no UI
            // settings of its own.
            return UiSettings.GetInstance();
        }

        public string[] GetUpdatesApplied()
        {
            return new string[0];
        }

        public bool HasAllTxCalData()
        {
            return true;
        }

        public void IdentifyIVA()
        {
        }

        public bool InitialiseBatteryEeprom(string serialNumber, DateTime manufactureDate, int unitOnSec, int rfOnSec, BatteryType batteryType)
        {
            return true;
        }

        public bool IsConfigured()
        {
            return true;
        }

        public bool IsHwInitialised()
        {
            return true;
        }

        public bool IsSimulated()
        {
            return true;
        }

        public void MergeReport(string fileName)
        {
        }

        public void MoveCurrentTag(string tag, int indexFrom, int indexTo)
        {
        }

        public void MoveReportItem(string id, int newPosition)
        {
        }

        public void OpenReport(string fileName)
        {
        }

        public void OpenState(string fileName)
        {
        }

        public void PauseDiscovery()
        {
        }

        public void RecordGeotaggedPlot(PlotState state, double latitude, double longitude, double accuracy_m, double age_ms)
        {
        }

        public void RecordGeotaggedResult(double latitude, double longitude, double accuracy_m, double age_ms)
        {
        }

        public void RecordPhoto(byte[] photo, string ext)
        {
        }

        public void RecordPhotoFromDisk(string fileName, bool copy)
        {
        }

        public void RecordPlot(PlotState state)
        {
        }

        public void RecordResult()
        {
        }

        public void RemoveCurrentTag(string tag, int index)
        {
        }

        public void RemoveNotification(int id)
        {
        }

        public void RemoveReportItem(string id)
        {
        }

        public void RemoveTag(string tag)
        {
        }

        public void RenameFileSystemEntry(string sourcePath, string destinationPath)
        {
        }

        public void RequestControl()
        {
        }

        public void ResetState()
        {
        }

        public void ResumeDiscovery()
        {
        }

        public void SaveReport(string fileName)
        {
        }

        public void SaveState(string fileName)
        {
        }

        public void SaveTxPowerSweepResult(string filename)
        {
        }

        public void SetBatteryRfOnSeconds(int seconds)
        {
        }

        public void SetBatteryUnitOnSeconds(int seconds)
        {
        }

        public void SetBluetoothReady(bool isReady)
        {
        }

        public void SetClock(DateTime time)
        {
            // do nothing
        }

        public void SetContractorLogo(string filename)
        {
        }

        public void SetControlMode(ControlMode mode)
        {
        }

        public void SetCurrentTags(List<string> tags)
        {
        }

        public void SetLocked(bool locked)
        {
            // Only recorded; no method here changes its behaviour based on the lock.
            m_locked = locked;
        }

        public bool SetMaxHoldEnabled(bool isEnabled)
        {
            return true;
        }

        public void SetMode(ModeId mode)
        {
            m_modeId = mode;
        }

        public void SetMonitorPortMode(MonitorPortMode mode)
        {
            m_monitorPortMode = mode;
        }

        public void SetPortCalInfo(DateTime calDate, DateTime calDueDate, string signature, string port)
        {
            // The port is ignored, so these unit-wide values are overwritten. CalibrationEventId
            // is left unchanged.
            CalDate = calDate;
            CalDueDate = calDueDate;
            CalibrationSignature = signature;
            // Notifications are raised only after all three values are assigned, so a handler that
            // reads another property sees the new value. The name strings must match the property
            // names exactly.
            RaisePropertyChanged("CalDate");
            RaisePropertyChanged("CalDueDate");
            RaisePropertyChanged("CalibrationSignature");
        }

        public bool SetRtfCalibrationDate(DateTime calDate, DateTime calDueDate, int? calEventId, string rtfSerialNumber)
        {
            return true;
        }

        public byte[] GetRtfCalData(string rtfSerialNumber)
        {
            return new Byte[0];
        }

        public void SetPowerControlEnable(bool enable)
        {
        }

        public void SetReportItemComment(string id, string comment)
        {
        }

        public void SetReportItemTags(string id, List<string> tags)
        {
        }

        public void SetReportSiteDetails(ReportSiteDetails siteDetails)
        {
        }

        public void SetRxFrequency(double freq_kHz)
        {
        }

        public void SetSetting(string property, object value)
        {
            // Settings.Set does the work. SettingsChanged is not raised.
            m_settings.Set(property, value);
        }

        public void SetTags(HashSet<string> tags)
        {
        }

        public bool SetTesting(bool tx1, bool tx2, bool checkRl)
        {
            return true;
        }

        public void SetTransceiverPorts(string rxPort, string tx1Port, string tx2Port)
        {
        }

        public void SetTxAttenuator(TransmitterID id, double attenuator_dB)
        {
        }

        public void SetTxFrequency(TransmitterID id, double freq_kHz)
        {
            // The indexer adds a new entry or overwrites the existing one for this transmitter.
            m_txFrequencies[id] = freq_kHz;
        }

        public void SetTxPowerSetpoint(TransmitterID id, double powerSetpoint_dBm)
        {
            // Same add-or-overwrite rule as SetTxFrequency.
            m_txPowerSetpoints[id] = powerSetpoint_dBm;
        }

        public void SetTxSynthPower(TransmitterID id, TxPowerLevel val)
        {
        }

        public void SetUsbStorageOn(bool on)
        {
        }

        public void SetWiFiHotspotConfiguration(string ssid, string region, int channel)
        {
        }

        public void Shutdown(ShutdownOptions option)
        {
        }

        public void Sleep(bool sleep)
        {
        }

        public void StartDiscovery()
        {
        }

        public bool StartDtpCalibration(bool checkRl)
        {
            return false;
        }

        public bool StartHotSwapping()
        {
            return false;
        }

        public bool StartOSLCalibration()
        {
            return false;
        }

        public bool StartOSLSweep(Platform.Calibration.OslStandard s)
        {
            return false;
        }

        public void StartTxCalPoint(TransmitterID id, double attenuator_dB, TxPowerLevel val)
        {
        }

        public void StartTxPowerSweep(bool sweepTx1, bool sweepTx2, Platform.Range txRange_dBm, double step_dB, int sweepCount)
        {
        }

        public void StayAwake(bool stayAwake)
        {
        }

        public void StopDiscovery()
        {
        }

        public bool StopHotSwapping()
        {
            return false;
        }

        public void StopPimPalSweep()
        {
        }

        public double StopTxCalPoint(TransmitterID id)
        {
            return 0;
        }

        public void StopTxPowerSweep()
        {
        }

        public void UploadIVAFirmware()
        {
        }

        public Dictionary<FrontPort, List<Sweep>> GetRtfBandpassSweeps(CharacterisationConfiguration configuration)
        {
            return new Dictionary<FrontPort, List<Sweep>>();
        }

        public bool StartRtfSweep(MeasurementType type, Boolean calculateDistance, bool checkRl)
        {
            return false;
        }

        public void StopRtfSweep()
        {
        }

        public CalData GetCalData()
        {
            // Builds a new CalData from the current properties on each call. The overload that
            // takes a port returns an empty CalData instead.
            return new CalData { CalDate = CalDate, DueDate = CalDueDate, CalibrationEventId = CalibrationEventId, Signature = CalibrationSignature};
        }

        public string GetCalSignature()
        {
            return CalibrationSignature;
        }

        public int? GetCalEventId()
        {
            return CalibrationEventId;
        }

        public void SetCalInfo(DateTime calDate, DateTime calDueDate, int? calEventId, string signature)
        {
            // Unlike SetPortCalInfo, this also stores the event id. All four values are assigned
            // before any PropertyChanged is raised.
            CalDate = calDate;
            CalDueDate = calDueDate;
            CalibrationSignature = signature;
            CalibrationEventId= calEventId;
            RaisePropertyChanged("CalDate");
            RaisePropertyChanged("CalDueDate");
            RaisePropertyChanged("CalibrationSignature");
            RaisePropertyChanged("CalibrationEventId");
        }

        public double? GetPimPalTemperature()
        {
            // Null means no temperature reading is available.
            return null;
        }

        // Members of the iPA client that the simulated iPA holds as plain state: no switch
        // modules, no Wi-Fi module, no 12 V output hardware; what is set is read back.
        IxaInstrumentState m_ixaInstrumentState;
        IxaTxSwitchModuleState m_ixaTxSwitchModuleState;
        IxaRtfSwitchModuleState m_ixaRtfSwitchModuleState;
        int m_portConfigurationId;
        string m_bandName;
        bool m_dc12vOn;

        public double GetMonitorPortGain_dB(TransceiverId trId, FrontPort rxPort)
        {
            // The monitor port gain is reported as 0 dB for every transceiver and port.
            return 0;
        }

        public Dictionary<ModeId, Dictionary<string, MeasurementData>> GetAllBandPortPairMeasurements()
        {
            return new Dictionary<ModeId, Dictionary<string, MeasurementData>>();
        }

        public void SetIxaInstrumentState(IxaInstrumentState state)
        {
            // Kept as given and returned unchanged by GetIxaInstrumentState.
            m_ixaInstrumentState = state;
        }

        public IxaInstrumentState GetIxaInstrumentState()
        {
            return m_ixaInstrumentState;
        }

        public void SetIxaTxSwitchModuleState(IxaTxSwitchModuleState state)
        {
            // Kept as given and returned unchanged by GetIxaTxSwitchModuleState.
            m_ixaTxSwitchModuleState = state;
        }

        public IxaTxSwitchModuleState GetIxaTxSwitchModuleState()
        {
            return m_ixaTxSwitchModuleState;
        }

        public void SetIxaRtfSwitchModuleState(IxaRtfSwitchModuleState state)
        {
            // Kept as given and returned unchanged by GetIxaRtfSwitchModuleState.
            m_ixaRtfSwitchModuleState = state;
        }

        public IxaRtfSwitchModuleState GetIxaRtfSwitchModuleState()
        {
            return m_ixaRtfSwitchModuleState;
        }

        public void SetTxSwitchModuleRelays(TxSwitchModuleRelays state)
        {
        }

        public void SetTxSwitchModuleLeds(bool solid1, bool solid2, bool flash1, bool flash2)
        {
        }

        public List<int> GetDtpCalKeys(ModeConfiguration config)
        {
            return new List<int>();
        }

        public string GetWifiModuleFccId()
        {
            return string.Empty;
        }

        /// <summary>
        /// This overload, without a cal conf argument, does nothing, like the six-argument one.
        /// </summary>
        public void CreateInstrumentXml(string model, string build, string serialNumber, string coreConf, string stateConf)
        {
        }

        public void SetPowerControlEnabled(bool enabled)
        {
        }

        public int GetPortConfigurationId()
        {
            // Returns 0 until SetPortConfigurationId or SetPortConfigurationIdAndBandName has been
            // called.
            return m_portConfigurationId;
        }

        public void SetPortConfigurationId(int portConfigurationId)
        {
            m_portConfigurationId = portConfigurationId;
        }

        public void SetBandName(string bandName)
        {
            m_bandName = bandName;
        }

        public void SetPortConfigurationIdAndBandName(int portConfigurationId, string bandName)
        {
            // Has the same effect as calling SetPortConfigurationId and then SetBandName.
            m_portConfigurationId = portConfigurationId;
            m_bandName = bandName;
        }

        public bool GetDc12vOn()
        {
            // False until SetDc12vOn(true) is called; the simulator only stores the flag.
            return m_dc12vOn;
        }

        public void SetDc12vOn(bool on)
        {
            m_dc12vOn = on;
        }
    }
}
