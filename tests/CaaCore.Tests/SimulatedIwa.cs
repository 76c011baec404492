/*
 * Plays the device side of the iWA protocol over a simulated stream, so client code can connect,
 * read identity, poll status, list filter banks and fetch the calibration file without hardware.
 * Tests preset identity and calibration bytes in public fields. SetupSweep only records what the
 * client asked for in Sweep, for a test to inspect; starting a measurement and reading sweep data
 * are refused, as are the firmware update calls and most Bluetooth LE calls. Unneeded calls answer
 * with an InvalidOperation protocol exception.
 */
using Gardezo.CaaCore.IwaProtoMan;
using Gardezo.Platform.ProtoMan;
using IwaRange = Gardezo.CaaCore.IwaProtoMan.Range;

namespace CaaCore.Tests;

/// <summary>
/// A simulated iWA over the platform's SimulatedStream: the device side of the part's own iWA
/// protocol (IwaProtoMan.Server). It reports its identity and filter banks, serves a calibration
/// file and records the sweep it is set up for. Requests a test does not need are refused with a
/// protocol exception.
/// </summary>
sealed class SimulatedIwa : Server
{
    readonly SimulatedStream m_stream;

    /// <summary>
    /// Builds the stream from a host name alone, so a test only needs to name the host the client
    /// will look up.
    /// </summary>
    public SimulatedIwa(string host) : this(new SimulatedStream(new ConnectionParameters("Host=" + host))) { }

    SimulatedIwa(SimulatedStream stream) : base(stream, false, null) => m_stream = stream;

    /// <summary>Makes the host discoverable and starts the protocol once a client has attached.</summary>
    public Task Listen()
    {
        // Registers the stream so the host is discoverable; serving waits until a client has
        // opened it.
        m_stream.Accept();
        // A thread of its own: a busy thread pool could start the device after the client has given up.
        return Task.Factory.StartNew(() =>
        {
            while (!m_stream.IsOpen()) Thread.Sleep(1);
            // The base server's Accept begins answering requests once the stream is open.
            Accept();
        }, TaskCreationOptions.LongRunning);
    }

    /// <summary>
    /// Identity values returned by the Get calls; SetBuildStandard and SetSerialNumber overwrite
    /// their fields.
    /// </summary>
    public string SerialNumber = "7654321";
    public string PartNumber = "iWA-100-02";
    public string BuildStandard = "A";
    /// <summary>
    /// Bytes served by GetCalibrationFileData; GetCalData reports their length as the size.
    /// </summary>
    public byte[] Calibration = Array.Empty<byte>();
    /// <summary>
    /// The arguments of the last SetupSweep, or null before any; the other setup parameters are
    /// ignored.
    /// </summary>
    public (InstrumentState State, IwaRange[] Ranges_Hz, uint Sweeps, LOInjectionSide Side)? Sweep;

    /// <summary>
    /// Raises the base server's protocol exception with InvalidOperation as the answer to the
    /// request.
    /// </summary>
    void Unsupported() => ProtoManException(Gardezo.CaaCore.IwaProtoMan.ProtoManException.ExceptionType.InvalidOperation);

    /// <summary>
    /// The four firmware-update steps are all refused.
    /// </summary>
    protected override void A1_GetProgramPartition() { Unsupported(); }
    protected override void A2_SendData(FileData data) { Unsupported(); }
    protected override void A3_VerifyData(MemorySection section, ulong checksum, ulong iLength) { Unsupported(); }
    protected override void A4_GetFirmwareBootVersion() { Unsupported(); }
    /// <summary>
    /// Temperatures are sent in sixteenths of a degree: 28 × 16 = 448 stands for 28 °C on both
    /// boards.
    /// </summary>
    protected override void Poll() { PollReturn(new Info { BatteryVoltage_mV = 7400, BatteryPercentage = 80, PollInterval_ms = 500, ChargeMode = ChargingMode.Standard, ControlBoardTemp_sixteenthC = new ValidatedInt16 { Value = 28 * 16, Updated = true }, ReceiverTemp_sixteenthC = new ValidatedInt16 { Value = 28 * 16, Updated = true } }); }
    protected override void DiagnosticsPoll() { DiagnosticsPollReturn(new DiagnosticsInfo { ADCValues = new RawADCValues(), HWEnableState = new EnableState(), HWSwitchState = new SwitchState(), FilterBankSwitchState = new FilterBankSwitchState() }); }
    protected override void DebugPoll() { Unsupported(); }
    protected override void SetPartNumber(string pnum) { SetPartNumberReturn(); }
    protected override void GetPartNumber() { GetPartNumberReturn(PartNumber); }
    protected override void SetBuildStandard(string bs) { BuildStandard = bs; SetBuildStandardReturn(); }
    protected override void GetBuildStandard() { GetBuildStandardReturn(BuildStandard); }
    protected override void SetSerialNumber(string snum) { SerialNumber = snum; SetSerialNumberReturn(); }
    protected override void GetSerialNumber() { GetSerialNumberReturn(SerialNumber); }
    protected override void SetConfigVersions(ConfigurationVersions vers) { SetConfigVersionsReturn(); }
    protected override void GetConfigVersions() { GetConfigVersionsReturn(new ConfigurationVersions { Core = "0", State = "0", Calibration = "0" }); }
    protected override void SetCalData(CalData calData) { SetCalDataReturn(); }
    protected override void GetCalData() { GetCalDataReturn(new CalData { Size = (uint)Calibration.Length, Date = new DateTimeT { Year = 2024, Month = 1, Day = 2, Hour = 3, Minute = 4, Second = 5 } }); }
    protected override void ClearAlarms() { ClearAlarmsReturn(); }
    protected override void Identify(ushort timeout_ms) { IdentifyReturn(); }
    protected override void GetEEPROMWriteCount() { Unsupported(); }
    protected override void SetCommunicationMode(CommunicationMode mode) { SetCommunicationModeReturn(); }
    protected override void SetChargingMode(ChargingMode mode) { SetChargingModeReturn(); }
    protected override void TurnOff() { TurnOffReturn(); }
    /// <summary>
    /// The Bluetooth LE calls are refused, except BtLeNcpDfuStart below, which is acknowledged.
    /// </summary>
    protected override void BtLeInit() { Unsupported(); }
    protected override void BtLeGetStatus() { Unsupported(); }
    protected override void BtLeSayHello() { Unsupported(); }
    protected override void BtLeSendMessage(string msg) { Unsupported(); }
    protected override void BtLeReadMessage() { Unsupported(); }
    protected override void BtLeGetConnected() { Unsupported(); }
    protected override void BtLeGetDiagData() { Unsupported(); }
    protected override void BtLeGetTxPower() { Unsupported(); }
    protected override void BtLeSetTxPower(short min_power_ddBm, short max_power_ddBm) { Unsupported(); }
    protected override void BtLeGetConnectionParams() { Unsupported(); }
    protected override void BtLeStartPeriodicAdvertising() { Unsupported(); }
    protected override void BtLeStopPeriodicAdvertising() { Unsupported(); }
    protected override void BtLeGetPeriodicAdvertisingStatus() { Unsupported(); }
    protected override void BtLeStart() { Unsupported(); }
    protected override void BtLeStop() { Unsupported(); }
    protected override void BtLeGetState() { Unsupported(); }
    protected override void BtLeNcpDfuGetMode() { Unsupported(); }
    protected override void BtLeNcpDfuGetStatus() { Unsupported(); }
    protected override void BtLeNcpDfuGetBootloaderVersion() { Unsupported(); }
    protected override void BtLeNcpDfuStart() { BtLeNcpDfuStartReturn(); }
    protected override void BtLeNcpDfuUploadStart() { Unsupported(); }
    protected override void BtLeNcpDfuUploadData(byte[] data) { Unsupported(); }
    protected override void BtLeNcpDfuUploadFinish() { Unsupported(); }
    protected override void SetInstrumentState(InstrumentState state) { SetInstrumentStateReturn(); }
    protected override void GetInstrumentState() { Unsupported(); }
    protected override void SetPowerMode(PowerMode mode) { SetPowerModeReturn(); }
    protected override void GetPowerMode() { Unsupported(); }
    protected override void GetMeasurementMode() { Unsupported(); }
    protected override void GetRxHighLowSwitchFreq_Hz() { Unsupported(); }
    protected override void SetRxHighLowSwitchFreq_Hz(ulong rxHighLowSwitchFreq_Hz) { SetRxHighLowSwitchFreq_HzReturn(); }
    protected override void GetInstrumentStateDefinition(InstrumentState state) { Unsupported(); }
    protected override void SetInstrumentStateDefinition(InstrumentState state, InstrumentStateDefinition stateDefinition) { SetInstrumentStateDefinitionReturn(); }
    /// <summary>
    /// A single LO1 filter bank, whatever location is asked for, covering 100,000 to 6,000,000 kHz
    /// and enabled.
    /// </summary>
    protected override void GetLo1FilterBankCount() { GetLo1FilterBankCountReturn(1); }
    protected override void GetLo1FilterBankDefinition(byte location) { GetLo1FilterBankDefinitionReturn(new Lo1FilterBankDefinition { RangeMin_kHz = 100_000, RangeMax_kHz = 6_000_000, InputSwitchState = FilterBankSixWaySwitch.Off, OutputSwitchState = FilterBankEightWaySwitch.H, Enabled = true }); }
    protected override void SetLo1FilterBankDefinition(byte location, Lo1FilterBankDefinition definition) { SetLo1FilterBankDefinitionReturn(); }
    /// <summary>
    /// Two stimulus banks whose limits scale with location: location 0 covers 100,000 to 200,000
    /// kHz and location 1 covers 200,000 to 400,000 kHz.
    /// </summary>
    protected override void GetStimFilterBankCount() { GetStimFilterBankCountReturn(2); }
    protected override void GetStimFilterBankDefinition(byte location) { GetStimFilterBankDefinitionReturn(new StimFilterBankDefinition { RangeMin_kHz = 100_000u * (location + 1u), RangeMax_kHz = 200_000u * (location + 1u), InputSwitchState = FilterBankEightWaySwitch.B, OutputSwitchState = FilterBankEightWaySwitch.C, Power = SynthPower.Pos2, Enabled = true }); }
    protected override void SetStimFilterBankDefinition(byte location, StimFilterBankDefinition definition) { SetStimFilterBankDefinitionReturn(); }
    protected override void GetSwitchState() { Unsupported(); }
    protected override void SetSwitchState(SwitchState state) { SetSwitchStateReturn(); }
    protected override void GetFilterBankSwitchState() { Unsupported(); }
    protected override void SetFilterBankSwitchState(FilterBankSwitchState state) { SetFilterBankSwitchStateReturn(); }
    protected override void GetEnableState() { Unsupported(); }
    protected override void SetEnableState(EnableState state) { SetEnableStateReturn(); }
    protected override void GetLedState() { Unsupported(); }
    protected override void SetLedState(LedState state) { SetLedStateReturn(); }
    protected override void SetupCalibration(InstrumentState state, ADCParams adcParams) { SetupCalibrationReturn(); }
    protected override void GetCalStorageSize() { Unsupported(); }
    /// <summary>
    /// Copies the calibration bytes starting at offset into one block, taking the smaller of the
    /// block length and the bytes left; block positions past the end of Calibration are not
    /// written.
    /// </summary>
    protected override void GetCalibrationFileData(uint offset) { var fd = new CalibrationFileData { Offset = offset }; Array.Copy(Calibration, (int)offset, fd.Data, 0, Math.Min(fd.Data.Length, Calibration.Length - (int)offset)); GetCalibrationFileDataReturn(fd); }
    protected override void SendCalibrationFileData(CalibrationFileData data) { Unsupported(); }
    /// <summary>
    /// Records the setup so a test can check the ranges, sweep count and LO1 side the client chose;
    /// no sweep runs.
    /// </summary>
    protected override void SetupSweep(InstrumentState state, SynthOperation[] synthOp, IwaRange[] sweepRanges_Hz, uint numberSweeps, LOInjectionSide lo1InjectionSide, ulong altFreq_Hz, bool simpleData) { Sweep = (state, sweepRanges_Hz, numberSweeps, lo1InjectionSide); SetupSweepReturn(); }
    protected override void SetupRxSwitching(bool rxSwitchingEnabled, ushort rxHighFreq_MHz, ushort rxHighThreshold, float rxHighSlope, ushort rxLowFreq_MHz, ushort rxLowThreshold, float rxLowSlope) { SetupRxSwitchingReturn(); }
    /// <summary>
    /// Measurement and sweep-data calls are refused, so a client that goes beyond setting up a
    /// sweep gets a protocol exception.
    /// </summary>
    protected override void StartMeasurement(MeasurementMode mode) { Unsupported(); }
    protected override void StopMeasurement() { Unsupported(); }
    protected override void GetSweepStatus() { Unsupported(); }
    protected override void GetSweepData() { Unsupported(); }
    protected override void GetSimpleSweepData() { Unsupported(); }
    protected override void GetRawADCValues() { Unsupported(); }
    protected override void SetADCMode(ADC_Mode mode) { SetADCModeReturn(); }
    protected override void GetADCMode() { Unsupported(); }
    protected override void GetADCParams() { Unsupported(); }
    protected override void SetADCParams(ADCParams adcParams) { SetADCParamsReturn(); }
    protected override void SynthPoll(Synth device) { SynthPollReturn(new SynthInfo { Status = SynthStatus.Locked, Mode = SynthMode.RfEnabled, Driver = SynthDriver.ADF5356, Frequency_Hz = 1_000_000_000, Power = SynthPower.Pos2, Lock = true }); }
    protected override void SetSynthFrequency(Synth device, ulong freq_Hz) { SetSynthFrequencyReturn(); }
    protected override void SetSynthResolution(Synth device, uint freq_Hz) { SetSynthResolutionReturn(); }
    protected override void SetSynthPower(Synth device, SynthPower power) { SetSynthPowerReturn(); }
    protected override void SetSynthMode(Synth device, SynthMode mode) { SetSynthModeReturn(); }
    protected override void SetSynthAlgorithm(Synth device, SynthAlgorithm algorithm) { SetSynthAlgorithmReturn(); }
    protected override void SetSynthOutputChannel(Synth device, SynthOutputChannel outputChannel) { SetSynthOutputChannelReturn(); }
    protected override void SetSynthPhaseAdjustEnabled(Synth device, bool enabled) { Unsupported(); }
    protected override void SetSynthPhaseAdjustValue(Synth device, uint value) { Unsupported(); }
    protected override void IncrementSynthPhase(Synth device) { Unsupported(); }
    protected override void SetSynthCorrectionPPM(float ppm) { SetSynthCorrectionPPMReturn(); }
    protected override void GetSynthCorrectionPPM() { Unsupported(); }
    protected override void GetSynthRegVal(Synth device, byte reg) { Unsupported(); }
    protected override void SetSynthKeyVal(Synth device, byte key, uint val) { Unsupported(); }
    protected override void SetTransmitterFrequency(ulong frequency_Hz) { SetTransmitterFrequencyReturn(); }
    protected override void GetTransmitterFrequency() { Unsupported(); }
    protected override void SetTransmitterAttenuation(byte attenuatorValue) { SetTransmitterAttenuationReturn(); }
    protected override void GetTransmitterAttenuation() { Unsupported(); }
    protected override void SetReceiverFrequency(ulong frequency_Hz) { SetReceiverFrequencyReturn(); }
    protected override void GetReceiverFrequency() { Unsupported(); }
    protected override void SetReceiverLOInjectionSide(LOInjectionSide side) { SetReceiverLOInjectionSideReturn(); }
    protected override void GetReceiverLOInjectionSide() { Unsupported(); }
    protected override void SetReceiverIFFilterFreqOffset(float offset_kHz) { SetReceiverIFFilterFreqOffsetReturn(); }
    protected override void GetReceiverIFFilterFreqOffset() { Unsupported(); }
    protected override void ThroughputTestSend(ushort[] data) { Unsupported(); }
    protected override void ThroughputTestReceive() { Unsupported(); }
    /// <summary>
    /// The feature value is acknowledged but not stored; GetFeatures reports 0 in every case.
    /// </summary>
    protected override void SetFeatures(uint value) { SetFeaturesReturn(); }
    protected override void GetFeatures() { GetFeaturesReturn(0); }
    protected override void IssueReset() { IssueResetReturn(); }
}
