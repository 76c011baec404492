/*
 * Defines the operations a hub client offers: session identity and timeout, polling, calibration
 * records, settings, modes and sweeps, report building, saved state, tags, notifications, battery,
 * updates, network, file system, and low-level transmitter and receiver calibration, followed by
 * the events it declares. The delegates above the interface give the argument shapes of those
 * events. Several mirror a mutating call, such as CurrentTagMovedEventHandler taking the tag and
 * both indices like MoveCurrentTag. The Range and Sweep aliases make every unqualified use in this
 * file mean Gardezo.Platform.Range and Gardezo.PimPalClient.Sweep.
 */
using System;
using System.Collections.Generic;
using Gardezo.IpaCommon;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Range = Gardezo.Platform.Range;
using Gardezo.PimPalClient;
using Sweep = Gardezo.PimPalClient.Sweep;

namespace Wellebex.IpaHub
{
    /// <summary>
    /// This handler and the next two take only the event-args object, with no sender argument like
    /// the standard EventHandler pattern used by Connected and Disconnected.
    /// </summary>
    public delegate void RtfSweepResultEventHandler(RtfSweepResultEventArgs e);
    public delegate void PimPalSweepResultEventHandler(Gardezo.PimPalClient.SweepResultEventArgs e);
    public delegate void PimPalSweepProgressEventHandler(Gardezo.PimPalClient.SweepProgressEventArgs e);
    /// <summary>
    /// On connect, a PimPal device is identified by serial number and model, but on disconnect only
    /// by serial number.
    /// </summary>
    public delegate void PimPalConnectedEventHandler(string serialNumber, string model);
    public delegate void PimPalDisconnectedEventHandler(string serialNumber);
    /// <summary>
    /// Carries which of Ipa, Rtf or DtpCal produced the RL check failure, and the front ports it
    /// concerns.
    /// </summary>
    public delegate void RlCheckFailedEventHandler(RlFailureSource source, List<FrontPort> ports);
    public delegate void ShuttingDownEventHandler(ShutdownOptions option);
    public delegate void SettingsChangedEventHandler(string property, object value);
    /// <summary>
    /// progress is a double paired with a finished flag, and sweepIndex counts within sweepCount.
    /// ex arrives as a string, not an Exception object, so handlers get text only.
    /// </summary>
    public delegate void SweepProgressEventHandler(int sweepNumber, double progress, bool finished, int sweepIndex, int sweepCount, string ex);
    public delegate void TxPowerSweepProgressEventHandler(double progress_dBm, bool finished, int sweepIndex, int sweepCount, string ex);

    /// <summary>
    /// Carries the same id and band name parameters that SetPortConfigurationIdAndBandName takes,
    /// plus names for the pair and the port configuration.
    /// </summary>
    public delegate void BandPortPairChangedEventHandler(string bandPortPairName, string bandName, int portConfigurationId, string portConfigurationName);
    /// <summary>
    /// The full tag collection travels as a HashSet, so it has no duplicates and no order; the
    /// current tags use a List because their positions matter.
    /// </summary>
    public delegate void TagsLoadedEventHandler(HashSet<string> tags);
    public delegate void TagsSetEventHandler(HashSet<string> tags);
    public delegate void TagAddedEventHandler(string tag);
    public delegate void TagRemovedEventHandler(string tag);
    public delegate void CurrentTagsSetEventHandler(List<string> tags);
    public delegate void CurrentTagAddedEventHandler(int index, string tag);
    public delegate void CurrentTagRemovedEventHandler(int index, string tag);
    public delegate void CurrentTagMovedEventHandler(string tag, int indexFrom, int indexTo);
    public delegate void CurrentTagsClearedEventHandler();
    public delegate void NotificationAddedEventHandler(Notification n);
    public delegate void NotificationRemovedEventHandler(int id);
    public delegate void NotificationsClearedEventHandler();
    public delegate void ReportItemAddedEventHandler(string id);
    /// <summary>
    /// Report item handlers pass only the string id, so a listener that needs the new content of an
    /// updated item must fetch it with GetReportItem.
    /// </summary>
    public delegate void ReportItemUpdatedEventHandler(string id);
    public delegate void ReportItemRemovedEventHandler(string id);
    public delegate void ReportItemMovedEventHandler(string id, int newPosition);
    public delegate void ReportSiteDetailsChangedEventHandler(ReportSiteDetails siteDetails);
    public delegate void ReportOpenedEventHandler();
    public delegate void ContractorLogoChangedEventHandler(byte[] logo);
    public delegate void RtfCalibrationUpdatedEventHandler(bool success);
    public delegate void RtfCalUpdateProgressEventHandler(int progress);

    public interface IClient
    {
        string SessionId { get; }
        string ProtocolName { get; }
        string ProtocolVersion { get; }
        string SoftwareVersion { get; }
        int Timeout_ms { get; set; }

        void Open();

        void Close();

        /// <summary>
        /// Poll and DiagnosticPoll return snapshots on request; no event delivers
        /// IpaMeasurementData or DiagnosticData, so callers must poll to see changes.
        /// </summary>
        IpaMeasurementData Poll();

        DiagnosticData DiagnosticPoll();

        /// <summary>
        /// Takes a ShutdownOptions value (Shutdown, Reboot or Stop), the same type the ShuttingDown
        /// event passes to its handlers.
        /// </summary>
        void Shutdown(ShutdownOptions option);

        string[] GetUpdatesApplied();

        string GetSerialNumber();

        CalData GetCalData();

        DateTime GetCalDate();

        DateTime GetCalDueDate();

        string GetCalSignature();

        bool GetCalSignatureIsValid();

        int? GetCalEventId();

        /// <summary>
        /// Writes, in one call, the four values that GetCalDate, GetCalDueDate, GetCalEventId and
        /// GetCalSignature read. The event id is nullable, so a calibration record may carry none.
        /// </summary>
        void SetCalInfo(DateTime calDate, DateTime calDueDate, int? calEventId, string signature);

        double GetMonitorPortGain_dB(TransceiverId trId, FrontPort rxPort);

        Settings GetSettings();

        /// <summary>
        /// Changes one property by name with an untyped value, whereas GetSettings returns the
        /// whole Settings object; SettingsChanged uses the same (string, object) pair shape.
        /// </summary>
        void SetSetting(string property, object value);

        /// <summary>
        /// Sets the transmitters on or off and selects the tester during an RL check if required
        /// </summary>
        /// <param name="tx1">Set the TX1 transmitter on or off</param>
        /// <param name="tx2">Set the TX2 transmitter on or off</param>
        /// <param name="checkRl">true for an RL check, false for normal test</param>
        /// <returns>true if successful</returns>
        bool SetTesting(bool tx1, bool tx2, bool checkRl);

        UiSettings GetUiSettings();

        bool IsSimulated();

        bool IsConfigured();

        bool IsHwInitialised();

        Configuration GetConfiguration();

        Dictionary<ModeId, MeasurementData> GetAllMeasurements();

        /// <summary>
        /// Adds a second dictionary level keyed by string under each mode, unlike
        /// GetAllMeasurements, which maps a mode straight to one MeasurementData.
        /// </summary>
        Dictionary<ModeId, Dictionary<string, MeasurementData>> GetAllBandPortPairMeasurements();

        void Sleep(bool sleep);

        void StayAwake(bool stayAwake);

        void Identify(string text, int timeout_ms);

        void SetIxaInstrumentState(IxaInstrumentState state);

        IxaInstrumentState GetIxaInstrumentState();

        void SetIxaTxSwitchModuleState(IxaTxSwitchModuleState state);

        IxaTxSwitchModuleState GetIxaTxSwitchModuleState();

        void SetIxaRtfSwitchModuleState(IxaRtfSwitchModuleState state);

        IxaRtfSwitchModuleState GetIxaRtfSwitchModuleState();

        /// <summary>
        /// The TX switch module relays and LEDs can only be set; unlike the IXA instrument and
        /// switch module states, they have no getter.
        /// </summary>
        void SetTxSwitchModuleRelays(TxSwitchModuleRelays state);

        void SetTxSwitchModuleLeds(bool solid1, bool solid2, bool flash1, bool flash2);

        #region Report

        ReportData GetReportData(string pimUnits, string distanceUnits, string returnLossUnits, string language, string timeZone);

        ReportItem GetReportItem(string id);

        void RemoveReportItem(string id);

        void MoveReportItem(string id, int newPosition);

        void RecordResult();

        void RecordGeotaggedResult(double latitude, double longitude, double accuracy_m, double age_ms);

        void RecordPlot(PlotState state);

        void RecordGeotaggedPlot(PlotState state, double latitude, double longitude, double accuracy_m, double age_ms);

        void RecordPhotoFromDisk(string fileName, bool copy);

        /// <summary>
        /// Raw photo bytes carry no file name, so the extension is passed separately;
        /// RecordPhotoFromDisk instead takes a path and a copy flag.
        /// </summary>
        void RecordPhoto(byte[] photo, string ext);

        void ClearReport();

        void OpenReport(string fileName);

        /// <summary>
        /// OpenReport and MergeReport both read a report file. ReportOpened has no arguments, so
        /// listeners must fetch the report again themselves.
        /// </summary>
        void MergeReport(string fileName);

        void SaveReport(string fileName);

        void GeneratePdf(string fileName, string pimUnits, string distanceUnits, string returnLossUnits, string language, string timeZone);

        void SetReportSiteDetails(ReportSiteDetails siteDetails);

        void SetContractorLogo(string filename);

        byte[] GetContractorLogo();
        
        void ClearContractorLogo();

        void SetReportItemComment(string id, string comment);

        #endregion

        #region State

        void OpenState(string fileName);

        void SaveState(string fileName);

        void ResetState();

        #endregion

        #region Tags

        HashSet<string> GetAllTags();

        void SetTags(HashSet<string> tags);

        void RemoveTag(string tag);

        List<string> GetCurrentTags();

        void SetCurrentTags(List<string> tags);

        /// <summary>
        /// AddCurrentTag takes no index while CurrentTagAdded reports one, so the position of a new
        /// tag is decided by the implementation; RemoveCurrentTag and MoveCurrentTag take both the
        /// tag and its index.
        /// </summary>
        void AddCurrentTag(string tag);

        void RemoveCurrentTag(string tag, int index);

        void MoveCurrentTag(string tag, int indexFrom, int indexTo);

        void ClearCurrentTags();

        void SetReportItemTags(string id, List<string> tags);

        #endregion

        #region Notifications

        List<Notification> GetAllNotifications();

        void AddNotification(Notification n);

        void RemoveNotification(int id);

        void ClearNotifications();

        #endregion

        #region Measurements

        /// <summary>
        /// Returns only a bool; the one member carrying RtfSweepResultEventArgs is the
        /// RtfSweepResult event.
        /// </summary>
        bool StartRtfSweep(MeasurementType type, bool calculateDistance, bool checkRl);

        void StopRtfSweep();

        bool SetRtfCalibrationDate(DateTime calDate, DateTime calDueDate, int? calEventId, string rtfSerialNumber);

        byte[] GetRtfCalData(string rtfSerialNumber);

        void RequestControl();

        void SetLocked(bool locked);

        void SetMode(ModeId mode);

        void SetRxFrequency(double freq_kHz);

        ModeConfigurationResult ConfigureMode(ModeConfiguration config);

        bool GetMaxHoldEnabled();

        bool SetMaxHoldEnabled(bool isEnabled);

        List<int> GetDtpCalKeys(ModeConfiguration config);

        /// <summary>
        /// SetTesting, StartRtfSweep and StartDtpCalibration each take a checkRl flag.
        /// RlFailureSource, given to RlCheckFailed, has the three values Ipa, Rtf and DtpCal.
        /// </summary>
        bool StartDtpCalibration(bool checkRl);

        Dictionary<TransmitterID, double> GetTxFrequencies_kHz(int product, string bandName);

        Dictionary<TransmitterID, Range> GetTxSweepRanges_kHz(string bandName);

        Dictionary<TransmitterID, double> GetTxSweepFixedFrequencies_kHz(string bandName);

        void SetTxPowerSetpoint(TransmitterID id, double powerSetpoint_dBm);

        void SetTxFrequency(TransmitterID id, double freq_kHz);

        bool StartHotSwapping();

        bool StopHotSwapping();

        bool GetHotSwapping();

        int GetBatteryPercentage();

        int GetBatteryCapacity();

        /// <summary>
        /// Writes the serial number, manufacture date, both on-time counters and the BatteryType in
        /// one call; GetBatteryEepromState tells Initialised apart from NotInitialised or
        /// Unavailable.
        /// </summary>
        bool InitialiseBatteryEeprom(string serialNumber, DateTime manufactureDate, int unitOnSec, int rfOnSec, BatteryType batteryType);

        /// <summary>
        /// Unit-on and RF-on seconds can be read and set per battery, while GetTotalUnitOnSeconds
        /// and GetTotalRfOnSeconds are read-only.
        /// </summary>
        void SetBatteryUnitOnSeconds(int seconds);

        int GetBatteryUnitOnSeconds();

        void SetBatteryRfOnSeconds(int seconds);

        int GetBatteryRfOnSeconds();

        string GetBatterySerialNumber();

        DateTime GetBatteryManufactureDate();

        int GetTotalUnitOnSeconds();

        int GetTotalRfOnSeconds();

        BatteryEepromState GetBatteryEepromState();

        /// <summary>
        /// Both transmitters share one txRange_dBm and one step_dB; sweepTx1 and sweepTx2 choose
        /// which of them are swept.
        /// </summary>
        void StartTxPowerSweep(bool sweepTx1, bool sweepTx2, Range txRange_dBm, double step_dB, int sweepCount);

        void StopTxPowerSweep();

        void SaveTxPowerSweepResult(string filename);

        Version CheckUpdates();

        bool ApplyUpdate(Version version);

        void SetClock(DateTime time);

        NetDeviceData GetNetDeviceData();

        void EnableWiFiHotspot(bool enable);

        void SetWiFiHotspotConfiguration(string ssid, string region, int channel);

        string GetWifiModuleFccId();

        List<DriveData> GetDrives();

        List<FileData> GetFiles(string path);

        List<FileData> GetFilesWithExtensions(string path, List<string> extensions);

        void DeleteFile(string path);

        void DeleteAllInDirectory(string path);

        void DeleteDirectory(string path);

        void RenameFileSystemEntry(string sourcePath, string destinationPath);

        void CreateDirectory(string path);

        void SetUsbStorageOn(bool on);

        byte[] GetScaledImage(string filename, int width, int height);

        void CreateInstrumentXml(string model, string build, string serialNumber, string coreConf, string stateConf);

        void StartTxCalPoint(TransmitterID id, double attenuator_dB, Gardezo.IpaCommon.TxPowerLevel val);

        double StopTxCalPoint(TransmitterID id);

        double GetRxCalPoint(int averages);

        Tuple<double, double> DoRlCalPoint(TransmitterID id, double attenuator_dB, int settlingDelay_ms);

        double GetRxInstantRawPower();

        void SetControlMode(ControlMode mode);

        void SetPowerControlEnabled(bool enabled);

        void SetMonitorPortMode(MonitorPortMode mode);

        void EnableOvershootAvoidance(TransmitterID id, bool enable);

        bool HasAllTxCalData();

        void SetTxAttenuator(TransmitterID id, double attenuator_dB);

        void SetTxSynthPower(TransmitterID id, TxPowerLevel val);

        TxPowerLevel GetTxSynthPower(TransmitterID id);

        double GetTxInstantRawPower(TransmitterID id);

        double GetTxCachedRawPower(TransmitterID id);

        double GetTxRawReversePower(TransmitterID id);

        bool ForceChargerOff(bool off);

        bool GetChargerForcedOff();

        int GetPortConfigurationId();
        void SetPortConfigurationId(int portConfigurationId);
        void SetBandName(string bandName);
        /// <summary>
        /// Sets both values in one call; there is a getter for the port configuration id but none
        /// for the band name.
        /// </summary>
        void SetPortConfigurationIdAndBandName(int portConfigurationId, string bandName);

        bool GetDc12vOn();

        void SetDc12vOn(bool on);

        double? GetPimPalTemperature();

        /// <summary>
        /// Sweep here is the aliased Gardezo.PimPalClient.Sweep; PimPalSweepProgress and
        /// PimPalSweepResult carry the PimPalClient event-args types.
        /// </summary>
        void StartPimPalSweep(CharacterisationConfiguration configuration, Sweep sweep, SweepType type);

        void StopPimPalSweep();

        void CheckConnectedPimPal();
        #endregion

        #region Events

        /// <summary>
        /// Connected and Disconnected use the standard EventHandler with sender and EventArgs;
        /// every other event uses a custom delegate declared above.
        /// </summary>
        event EventHandler Connected;

        event EventHandler Disconnected;

        event RtfSweepResultEventHandler RtfSweepResult;

        event PimPalSweepProgressEventHandler PimPalSweepProgress;

        event PimPalSweepResultEventHandler PimPalSweepResult;

        event PimPalConnectedEventHandler PimPalConnected;

        event PimPalDisconnectedEventHandler PimPalDisconnected;

        event RlCheckFailedEventHandler RlCheckFailed;

        event ShuttingDownEventHandler ShuttingDown;

        event SettingsChangedEventHandler SettingsChanged;

        event SweepProgressEventHandler SweepProgress;

        event TxPowerSweepProgressEventHandler TxPowerSweepProgress;

        event BandPortPairChangedEventHandler BandPortPairChanged;

        event TagsLoadedEventHandler TagsLoaded;

        event TagsSetEventHandler TagsSet;

        event TagAddedEventHandler TagAdded;

        event TagRemovedEventHandler TagRemoved;

        event CurrentTagsSetEventHandler CurrentTagsSet;

        event CurrentTagAddedEventHandler CurrentTagAdded;

        event CurrentTagRemovedEventHandler CurrentTagRemoved;

        event CurrentTagMovedEventHandler CurrentTagMoved;

        event CurrentTagsClearedEventHandler CurrentTagsCleared;

        event NotificationAddedEventHandler NotificationAdded;

        event NotificationRemovedEventHandler NotificationRemoved;

        event NotificationsClearedEventHandler NotificationsCleared;

        event ReportItemAddedEventHandler ReportItemAdded;

        event ReportItemUpdatedEventHandler ReportItemUpdated;

        event ReportItemRemovedEventHandler ReportItemRemoved;

        event ReportItemMovedEventHandler ReportItemMoved;

        event ReportSiteDetailsChangedEventHandler ReportSiteDetailsChanged;

        event ReportOpenedEventHandler ReportOpened;

        event ContractorLogoChangedEventHandler ContractorLogoChanged;

        event RtfCalibrationUpdatedEventHandler RtfCalibrationUpdated;

        event RtfCalUpdateProgressEventHandler RtfCalUpdateProgress;

        #endregion
    }
}
