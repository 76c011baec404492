using Gardezo.BpimCommon;
using Gardezo.BpimCommon.PimPal;
using Gardezo.BpimCommon.Production;
using Gardezo.PimPalClient;
using Gardezo.Platform.Pim;
using Wellebex.Bpim;
using Sweep = Gardezo.PimPalClient.Sweep;

namespace BpimCommon.Tests;

/// <summary>
/// A protocol server over the real WebSocketServerTransport. It answers GetSystemConfiguration,
/// GetMode and AddNotification (which raises NotificationAdded); every other call refuses.
/// </summary>
public sealed class TestServer : Server
{
    public SystemConfiguration Configuration { get; } = new SystemConfiguration();

    public TestServer(int port)
    {
        SoftwareVersion = "1.2.3";
        Configure(new WebSocketServerTransport(port));
    }

    protected override void OnConnected(string connectionId) { }
    protected override void OnDisconnected(string connectionId) { }

    public override SystemConfiguration GetSystemConfiguration(string connectionId) => Configuration;
    public override SystemConfiguration.Instrument AddInstrument(string connectionId, string name, string model, string frontEndDeviceID, string transceiverSerialNumber) => throw new NotSupportedException();
    public override SystemConfiguration.Instrument AddIqa(string connectionId, string ipAddress, string model, string name) => throw new NotSupportedException();
    public override void RenameInstrument(string connectionId, int instrumentId, string newName) => throw new NotSupportedException();
    public override string GetIqaModel(string connectionId, string ipAddress) => throw new NotSupportedException();
    public override void RemoveIqa(string connectionId, string ipAddress) => throw new NotSupportedException();
    public override void RemoveInstrument(string connectionId, int id) => throw new NotSupportedException();
    public override void LinkRtf(string connectionId, int instrumentId, string rtfSerialNumber) => throw new NotSupportedException();
    public override SystemConfiguration.InstrumentGroup AddInstrumentGroup(string connectionId, string name, InstrumentGroupMode groupMode, List<int> instrumentIds) => throw new NotSupportedException();
    public override void AddInstrumentToGroup(string connectionId, int groupId, int instrumentId) => throw new NotSupportedException();
    public override void RemoveInstrumentFromGroup(string connectionId, int groupId, int instrumentId) => throw new NotSupportedException();
    public override void RemoveInstrumentGroup(string connectionId, int groupId) => throw new NotSupportedException();
    public override void RenameInstrumentGroup(string connectionId, int groupId, string newName) => throw new NotSupportedException();
    public override InstrumentGroupConfiguration GetInstrumentGroupConfiguration(string connectionId) => throw new NotSupportedException();
    public override void StartInstruments(string connectionId) => throw new NotSupportedException();
    public override bool Attach(string connectionId, int instrumentId) => throw new NotSupportedException();
    public override void Detach(string connectionId) => throw new NotSupportedException();
    public override PollData Poll(string connectionId) => throw new NotSupportedException();
    public override void SetTxOn(string connectionId, TransmitterID id, bool on) => throw new NotSupportedException();
    public override void SetTonesOn(string connectionId, bool txOn) => throw new NotSupportedException();
    public override bool CalibrateDTP(string connectionId) => throw new NotSupportedException();
    public override void CancelRTFSweep(string connectionId) => throw new NotSupportedException();
    public override void SetPaused(string connectionId, bool paused) => throw new NotSupportedException();
    public override Dictionary<ModeId, MeasurementData> GetMeasurements(string connectionId) => throw new NotSupportedException();
    public override void Reset(string connectionId) => throw new NotSupportedException();
    public override void ResetPeaks(string connectionId) => throw new NotSupportedException();
    public override void Trigger(string connectionId, bool switchTxOn, bool tx1, bool tx2) => throw new NotSupportedException();
    public override void StopMeasurement(string connectionId) => throw new NotSupportedException();
    public override void ResetState(string connectionId) => throw new NotSupportedException();
    public override bool SetMaster(string connectionId, bool master) => throw new NotSupportedException();
    public override bool SetUse(string connectionId, Use use) => throw new NotSupportedException();
    public override void SetLocked(string connectionId, bool locked) => throw new NotSupportedException();
    public override void SetLowNoiseSpectrumMode(string connectionId, bool lowNoiseMode) => throw new NotSupportedException();
    public override void SetMode(string connectionId, ModeId mode) => throw new NotSupportedException();
    public override ModeId GetMode(string connectionId) => ModeId.Rtf;
    public override ModeConfigurationResult Configure(string connectionId, ModeConfiguration m) => throw new NotSupportedException();
    public override List<Product> GetProducts(string connectionId) => throw new NotSupportedException();
    public override void ExportPlotData(string connectionId, string pimUnits) => throw new NotSupportedException();
    public override InstrumentConfiguration GetInstrumentConfiguration(string connectionId) => throw new NotSupportedException();
    public override void SetAllInstrumentsTonesOn(string connectionId, bool txOn) => throw new NotSupportedException();
    public override GroupPollData GroupPoll(string connectionId) => throw new NotSupportedException();
    public override Dictionary<ModeId, MeasurementData> GetGroupedMeasurements(string connectionId, int instrumentId) => throw new NotSupportedException();
    public override List<Notification> GetNotifications(string connectionId) => throw new NotSupportedException();
    public override void AddNotification(string connectionId, Notification n) => OnNotificationAdded(n);
    public override void RemoveNotification(string connectionId, int id) => throw new NotSupportedException();
    public override void ClearNotifications(string connectionId) => throw new NotSupportedException();
    public override ProductionState GetProductionState(string connectionId) => throw new NotSupportedException();
    public override void NewTest(string connectionId, string name, string duplicate) => throw new NotSupportedException();
    public override void DeleteTest(string connectionId, string name) => throw new NotSupportedException();
    public override void SelectTest(string connectionId, string name) => throw new NotSupportedException();
    public override void SetTestPimUnits(string connectionId, string pimUnits) => throw new NotSupportedException();
    public override void SetTestMetadata(string connectionId, Metadata m) => throw new NotSupportedException();
    public override void NewTestStep(string connectionId, int position, StepConfiguration c) => throw new NotSupportedException();
    public override void NewStep(string connectionId, int testStepId, int position, StepConfiguration c) => throw new NotSupportedException();
    public override void DeleteTestStep(string connectionId, int id) => throw new NotSupportedException();
    public override void DeleteStep(string connectionId, int id) => throw new NotSupportedException();
    public override void MoveTestStep(string connectionId, int id, int position) => throw new NotSupportedException();
    public override void ConfigureTestStep(string connectionId, int id, StepConfiguration c) => throw new NotSupportedException();
    public override void ConfigureStep(string connectionId, int id, StepConfiguration c) => throw new NotSupportedException();
    public override void SetTesting(string connectionId, bool enabled, bool autoConfigureForNextTest) => throw new NotSupportedException();
    public override void NextTestStep(string connectionId) => throw new NotSupportedException();
    public override void ContinueStepMeasurement(string connectionId) => throw new NotSupportedException();
    public override void PrintTestReport(string connectionId, string pimUnits, string language, bool detailedFilename, bool generateZipFile) => throw new NotSupportedException();
    public override void CheckConnectedPimPal(string connectionId) => throw new NotSupportedException();
    public override string GetConnectedAceSerialNumber(string connectionId) => throw new NotSupportedException();
    public override string GetConnectedAceModel(string connectionId) => throw new NotSupportedException();
    public override Dictionary<FrontPort, List<Sweep>> GetPimPalFactorySweeps(string connectionId, CharacterisationConfiguration configuration) => throw new NotSupportedException();
    public override Dictionary<FrontPort, List<Sweep>> GetPimPalFieldSweeps(string connectionId, CharacterisationConfiguration configuration) => throw new NotSupportedException();
    public override void SetSupportedAceBands(string connectionId, string aceSerialNumber, List<string> supportedBands) => throw new NotSupportedException();
    public override bool InitialisePimPalFieldSteps(string connectionId, string configurationXml, string unifyServerVersion, Verification verification) => throw new NotSupportedException();
    public override Dictionary<FrontPort, Dictionary<CalStepId, PimPalStep>> GetPimPalFieldSteps(string connectionId) => throw new NotSupportedException();
    public override void StartPimPalSweep(string connectionId, CharacterisationConfiguration configuration, Sweep sweep, SweepType type) => throw new NotSupportedException();
    public override void StartPimPalStep(string connectionId, FrontPort port, CalStepId calStep) => throw new NotSupportedException();
    public override void StopPimPalSweep(string connectionId) => throw new NotSupportedException();
    public override string GetPimPalFieldResultCollection(string connectionId) => throw new NotSupportedException();
    public override string GetLastPimPalVerificationResultMessage(string connectionId) => throw new NotSupportedException();
    public override void ClearPimPalFieldResultCollection(string connectionId) => throw new NotSupportedException();
    public override bool UpdateVerificationResult(string connectionId, Verification verification) => throw new NotSupportedException();
    public override void SetCalibrationInfo(string connectionId, DateTime calDate, DateTime calDueDate, string signature, int? calibrationEventId) => throw new NotSupportedException();
    public override string GetTransceiverCalibration(string connectionId) => throw new NotSupportedException();
    public override string GetFrontEndCalibration(string connectionId) => throw new NotSupportedException();
    public override bool SetRtfCalibrationDate(string connectionId, DateTime calDate, DateTime calDueDate, string rtfSerialNumber) => throw new NotSupportedException();
    public override bool AISGModemOpened(string connectionId) => throw new NotSupportedException();
    public override void SetAISGModemPower(string connectionId, AISGModemPowerChannel channel) => throw new NotSupportedException();
    public override AISGModemPowerChannel GetAISGModemPower(string connectionId) => throw new NotSupportedException();
    public override void AISGBroadcastReset(string connectionId) => throw new NotSupportedException();
    public override void ScanAISG(string connectionId) => throw new NotSupportedException();
    public override bool GetScanningAISG(string connectionId) => throw new NotSupportedException();
    public override List<string> GetAISGDevices(string connectionId) => throw new NotSupportedException();
    public override bool ConnectAISGNode(string connectionId, string serialNumber) => throw new NotSupportedException();
    public override bool DisconnectAISGNode(string connectionId) => throw new NotSupportedException();
    public override uint GetNumberAntennas(string connectionId) => throw new NotSupportedException();
    public override bool SetAntennaTilt(string connectionId, byte antenna, double tilt_deg) => throw new NotSupportedException();
    public override double GetAntennaTilt(string connectionId, byte antenna) => throw new NotSupportedException();
    public override Gardezo.Platform.Range GetAntennaTiltRange(string connectionId, byte antenna) => throw new NotSupportedException();
    public override bool SetTMAGain(string connectionId, byte subunit, double gain_dB) => throw new NotSupportedException();
    public override double GetTMAGain(string connectionId, byte subunit) => throw new NotSupportedException();
    public override AISGData GetAISGInfo(string connectionId) => throw new NotSupportedException();
    public override int GetAISGDeviceType(string connectionId) => throw new NotSupportedException();
    public override string GetConnectedAISGNode(string connectionId) => throw new NotSupportedException();
    public override bool ResetAISGNode(string connectionId) => throw new NotSupportedException();
}
