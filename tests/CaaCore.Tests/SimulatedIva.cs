/*
 * Plays the device side of the iVA protocol over a simulated stream, so client code can connect,
 * identify the unit, read its calibration file, run reflectometer sweeps and sync its timer
 * without hardware. Identity and settings sit in public fields that tests preset, and setters
 * store what the client sends back into them. A sweep flows through three steps: SetupSweep
 * records the ranges and LO side, StartMeasurement expands them into points, and each GetSweepData
 * call hands out one point with readings from the Reading delegate until an Idle packet signals
 * the end. The timer keeps a free-running clock plus an offset changed by set and adjust calls.
 * Calls with no use here answer with an InvalidOperation protocol exception.
 */
using Gardezo.CaaCore.IvaProtoMan;
using Gardezo.Platform.ProtoMan;
using IvaRange = Gardezo.CaaCore.IvaProtoMan.Range;

namespace CaaCore.Tests;

/// <summary>
/// A simulated iVA over the platform's SimulatedStream: the device side of the part's own iVA
/// protocol (IvaProtoMan.Server). It reports its identity, serves a calibration file, and
/// answers reflectometer sweeps by turning a reflection coefficient into four port readings.
/// Requests a test does not need are refused with a protocol exception.
/// </summary>
sealed class SimulatedIva : Server
{
    readonly SimulatedStream m_stream;

    /// <summary>
    /// Builds the stream from a host name alone, so a test only needs to name the host the client
    /// will look up.
    /// </summary>
    public SimulatedIva(string host) : this(new SimulatedStream(new ConnectionParameters("Host=" + host))) { }

    SimulatedIva(SimulatedStream stream) : base(stream, false, null) => m_stream = stream;

    /// <summary>
    /// Makes the host discoverable, then starts the protocol once a client has attached (the link
    /// reads the stream at once, and a stream with no client refuses reads).
    /// </summary>
    public Task Listen()
    {
        // Registers the stream so a client can find the host; the protocol itself does not start
        // until a client has opened the stream.
        m_stream.Accept();
        // A thread of its own: a busy thread pool could start the device after the client has given up.
        return Task.Factory.StartNew(() =>
        {
            while (!m_stream.IsOpen()) Thread.Sleep(1);
            // The base server's Accept, distinct from the stream's Accept above, begins serving
            // requests once the polling loop sees an open stream.
            Accept();
        }, TaskCreationOptions.LongRunning);
    }

    /// <summary>
    /// Identity values returned by the Get calls; their matching Set calls overwrite them, so a
    /// test can read back what a client wrote.
    /// </summary>
    public string SerialNumber = "1234567";
    public string PartNumber = "iVA-100-01";
    public string BuildStandard = "B";
    public string BootVersion = "iVA-0727";
    public uint Features;
    public short Temperature_C = 28;
    public ChargingMode ChargeMode;
    /// <summary>
    /// Bytes served by GetData; its length is the size GetCalData reports.
    /// </summary>
    public byte[] Calibration = Array.Empty<byte>();
    public ADCParams Adc = new() { AverageFactor = 16, DelaySamples = 3 };

    /// <summary>Port readings (raw ADC counts of ports 3..6) for a frequency in kHz and LO side.</summary>
    public Func<double, LOInjectionSide, ushort[]> Reading = (f, side) => new ushort[4];

    /// <summary>
    /// Keeps the arguments of the last SetupSweep; the other setup parameters are ignored.
    /// </summary>
    public record SweepSetup(InstrumentState State, IvaRange[] Ranges_Hz, uint Sweeps, LOInjectionSide Side)
    {
        /// <summary>
        /// Expands each range into (Stop - Start) / Step + 1 points from Start upward, with Max
        /// guarding against a zero step in the division; for example, Start 1,500,000, Stop
        /// 2,500,000 and Step 500,000 give 1,500,000, 2,000,000 and 2,500,000, in range order.
        /// </summary>
        public List<(ulong Hz, IvaRange Range)> Points() =>
            Ranges_Hz.SelectMany(r => Enumerable.Range(0, (int)((r.Stop - r.Start) / Math.Max(r.Step, 1u)) + 1)
                                             .Select(i => (r.Start + (ulong)i * r.Step, r))).ToList();
    }

    /// <summary>
    /// Null until the first SetupSweep; StartMeasurement reads it to build the point list.
    /// </summary>
    public SweepSetup? Sweep;
    /// <summary>
    /// The points of the running measurement, and a cursor to the next one to send; a null list
    /// means no measurement is running.
    /// </summary>
    List<(ulong Hz, IvaRange Range)>? Points;
    int SentPoints;

    /// <summary>One point per packet (four ports), then an Idle packet once all are sent.</summary>
    PortSweepData NextSweepData()
    {
        // An Idle packet is built first and returned unchanged when no point is left to send, so a
        // client polling after the last point sees the sweep end.
        var data = new PortSweepData { Mode = ADC_Mode.AllPorts, NumberPorts = 4, State = Sweep?.State ?? InstrumentState.Idle, SwState = SweepState.Idle, DataRange_Hz = new IvaRange() };
        if (Points == null || SentPoints >= Points.Count)
        {
            return data;
        }
        // The cursor moves forward before the packet is filled, so the Complete test below
        // compares the count already sent with the total.
        var (hz, range) = Points[SentPoints++];
        // Frequencies are stored in Hz but Reading takes kHz: 2,000,000 Hz becomes 2000.0.
        var values = Reading(hz / 1000.0, Sweep!.Side);
        Array.Copy(values, data.Data, 4);
        // The first injection-side byte is set one way for the high side and cleared for any other
        // side.
        data.InjectionSide[0] = (byte)(Sweep.Side == LOInjectionSide.HighSide ? 0x0F : 0x00);
        data.Length = 4;
        // Each packet covers a single frequency, so its range starts and stops at that point.
        data.DataRange_Hz = new IvaRange { Start = hz, Stop = hz, Step = 1000 };
        data.SwState = SweepState.Sweeping;
        // With three points, the first two packets have Complete false and the third true; any
        // later call returns the Idle packet.
        data.Complete = SentPoints == Points.Count;
        return data;
    }

    /// <summary>Device timer: 0.1 ms ticks from a free-running clock plus what was set and adjusted.</summary>
    readonly System.Diagnostics.Stopwatch m_clock = System.Diagnostics.Stopwatch.StartNew();
    long m_timerOffset;
    /// <summary>
    /// Milliseconds times ten gives 0.1 ms ticks: 12.34 ms elapsed is 123 ticks.
    /// </summary>
    long Ticks => (long)(m_clock.Elapsed.TotalMilliseconds * 10);
    /// <summary>
    /// Stored by SetSyncGUID and returned by GetSyncGUID.
    /// </summary>
    public byte[] SyncGuid = new byte[16];
    /// <summary>
    /// Every SyncAdjustTimer count, queued in arrival order so a test can check the corrections a
    /// client made.
    /// </summary>
    public readonly System.Collections.Concurrent.ConcurrentQueue<int> Adjustments = new();

    /// <summary>
    /// Raises the base server's protocol exception with InvalidOperation, which answers the request
    /// with an error instead of a return value.
    /// </summary>
    void Unsupported() => ProtoManException(Gardezo.CaaCore.IvaProtoMan.ProtoManException.ExceptionType.InvalidOperation);

    /// <summary>Firmware sections whose verify answers a wrong checksum, and every section verified.</summary>
    public readonly HashSet<MemorySection> BadChecksum = new();
    public readonly System.Collections.Concurrent.ConcurrentQueue<MemorySection> Verified = new();

    protected override void A1_GetProgramPartition() { A1_GetProgramPartitionReturn(0); }
    protected override void A2_SendData(FileData data) { A2_SendDataReturn(true); }
    /// <summary>
    /// Records every verified section, then echoes the checksum, or its bitwise complement for a
    /// section in BadChecksum, so the client sees a mismatch only for the sections a test chose.
    /// </summary>
    protected override void A3_VerifyData(MemorySection section, ulong checksum, ulong iLength) { Verified.Enqueue(section); A3_VerifyDataReturn(BadChecksum.Contains(section) ? ~checksum : checksum); }
    protected override void A4_GetFirmwareBootVersion() { A4_GetFirmwareBootVersionReturn(BootVersion); }
    /// <summary>
    /// Fixed battery and charge values; both temperatures come from Temperature_C, so a test
    /// changes the reported temperature through that one field.
    /// </summary>
    protected override void Poll() { PollReturn(new Info { BatteryVoltage_mV = 7400, BatteryPercentage = 80, PollInterval_ms = 500, ChargeMode = ChargingMode.Standard, ControlBoardTemp_C = new ValidatedInt16 { Value = Temperature_C, Updated = true }, ReceiverTemp_C = new ValidatedInt16 { Value = Temperature_C, Updated = true } }); }
    protected override void DiagnosticsPoll() { DiagnosticsPollReturn(new DiagnosticsInfo { ADCValues = new RawADCValues(), HWEnableState = new EnableState(), HWSwitchState = new SwitchState(), FBSwitchState = new FilterBankSwitches(), SPRSwitchState = new SixPortSwitches() }); }
    protected override void DebugPoll() { Unsupported(); }
    protected override void SetPartNumber(string pnum) { PartNumber = pnum; SetPartNumberReturn(); }
    protected override void GetPartNumber() { GetPartNumberReturn(PartNumber); }
    protected override void SetBuildStandard(string snum) { BuildStandard = snum; SetBuildStandardReturn(); }
    protected override void GetBuildStandard() { GetBuildStandardReturn(BuildStandard); }
    protected override void SetSerialNumber(string bs) { SerialNumber = bs; SetSerialNumberReturn(); }
    protected override void GetSerialNumber() { GetSerialNumberReturn(SerialNumber); }
    protected override void SetConfigVersions(ConfigurationVersions vers) { SetConfigVersionsReturn(); }
    protected override void GetConfigVersions() { GetConfigVersionsReturn(new ConfigurationVersions { Core = "0", State = "0", Calibration = "0" }); }
    protected override void SetCalData(CalData calData) { SetCalDataReturn(); }
    /// <summary>
    /// The reported size follows Calibration; the date is fixed.
    /// </summary>
    protected override void GetCalData() { GetCalDataReturn(new CalData { Size = (uint)Calibration.Length, Date = new DateTimeT { Year = 2024, Month = 1, Day = 2, Hour = 3, Minute = 4, Second = 5 } }); }
    protected override void ClearAlarms() { ClearAlarmsReturn(); }
    protected override void Identify(ushort timeout_ms) { IdentifyReturn(); }
    protected override void GetEEPROMWriteCount() { Unsupported(); }
    protected override void SetCommunicationMode(CommunicationMode mode) { SetCommunicationModeReturn(); }
    protected override void SetChargingMode(ChargingMode mode) { ChargeMode = mode; SetChargingModeReturn(); }
    protected override void GetPiconetClock() { Unsupported(); }
    protected override void TurnOff() { TurnOffReturn(); }
    protected override void SetInstrumentState(InstrumentState state) { SetInstrumentStateReturn(); }
    protected override void GetInstrumentState() { Unsupported(); }
    protected override void SetPowerMode(PowerMode mode) { SetPowerModeReturn(); }
    protected override void GetPowerMode() { Unsupported(); }
    protected override void GetMeasurementMode() { Unsupported(); }
    protected override void GetInstrumentStateDefinition(InstrumentState state) { Unsupported(); }
    protected override void SetInstrumentStateDefinition(InstrumentState state, InstrumentStateDefinition stateDefinitions) { SetInstrumentStateDefinitionReturn(); }
    protected override void GetFilterBankDefinition(byte location) { Unsupported(); }
    protected override void SetFilterBankDefinition(byte location, FilterBankDefinition definition) { SetFilterBankDefinitionReturn(); }
    protected override void GetSwitchState() { Unsupported(); }
    protected override void SetSwitchState(SwitchState state) { SetSwitchStateReturn(); }
    protected override void GetFilterBankSwitches() { Unsupported(); }
    protected override void SetFilterBankSwitches(FilterBankSwitches switches) { SetFilterBankSwitchesReturn(); }
    protected override void GetSixPortSwitches() { Unsupported(); }
    protected override void SetSixPortSwitches(SixPortSwitches switches) { SetSixPortSwitchesReturn(); }
    protected override void GetEnableState() { Unsupported(); }
    protected override void SetEnableState(EnableState state) { SetEnableStateReturn(); }
    protected override void GetLedState() { Unsupported(); }
    protected override void SetLedState(LedState state) { SetLedStateReturn(); }
    protected override void SetupCalibration(InstrumentState state, ADCParams adcParams) { SetupCalibrationReturn(); }
    /// <summary>
    /// Reports a storage size of 1 &lt;&lt; 20, that is 1,048,576.
    /// </summary>
    protected override void GetCalStorageSize() { GetCalStorageSizeReturn(1 << 20); }
    /// <summary>
    /// Copies the calibration bytes starting at offset into one data block, taking the smaller of
    /// the block length and the bytes left; block positions past the end of Calibration are not
    /// written.
    /// </summary>
    protected override void GetData(uint offset) { var fd = new FileData { Offset = offset, Section = MemorySection.Calibration }; Array.Copy(Calibration, (int)offset, fd.Data, 0, Math.Min(fd.Data.Length, Calibration.Length - (int)offset)); GetDataReturn(fd); }
    /// <summary>
    /// Only records the setup; nothing is swept until StartMeasurement.
    /// </summary>
    protected override void SetupSweep(InstrumentState state, SynthOperation[] synthOp, IvaRange[] sweepRanges_Hz, uint numberSweeps, LOInjectionSide injectionSide, ulong altFreq_Hz, bool simpleData) { Sweep = new SweepSetup(state, sweepRanges_Hz, numberSweeps, injectionSide); SetupSweepReturn(); }
    protected override void SetupRxSwitching(bool rxSwitchingEnabled, ushort rxHighFreq_MHz, ushort rxHighThreshold, float rxHighSlope, ushort rxLowFreq_MHz, ushort rxLowThreshold, float rxLowSlope) { SetupRxSwitchingReturn(); }
    protected override void SetupTransometerTx(ushort startOffset_ms, byte pointDelay_ms) { Unsupported(); }
    protected override void SetupTransometerRx(uint start_ticks, ushort startOffset_ms, byte pointDelay_ms, float ifFilterOffset_kHz) { SetupTransometerRxReturn(); }
    /// <summary>
    /// Rebuilds the point list from the latest setup and rewinds the cursor, so each measurement
    /// replays the whole sweep; with no setup the list stays null and only Idle packets follow.
    /// </summary>
    protected override void StartMeasurement(MeasurementMode mode) { Points = Sweep?.Points(); SentPoints = 0; StartMeasurementReturn(true); }
    /// <summary>
    /// Dropping the list makes later GetSweepData calls return Idle packets.
    /// </summary>
    protected override void StopMeasurement() { Points = null; StopMeasurementReturn(true); }
    protected override void GetSweepStatus() { Unsupported(); }
    protected override void GetSweepData() { GetSweepDataReturn(NextSweepData()); }
    protected override void GetSimpleSweepData() { Unsupported(); }
    protected override void GetRawADCValues() { Unsupported(); }
    protected override void SetADCMode(ADC_Mode mode) { SetADCModeReturn(); }
    protected override void GetADCMode() { Unsupported(); }
    protected override void GetADCParams() { GetADCParamsReturn(Adc); }
    protected override void SetADCParams(ADCParams adcParams) { Adc = adcParams; SetADCParamsReturn(); }
    protected override void SynthPoll(Synth device) { SynthPollReturn(new SynthInfo { Status = SynthStatus.Locked, Mode = SynthMode.RfEnabled, Frequency_Hz = 1_000_000_000, Power = SynthPower.Pos2, Lock = true }); }
    protected override void SetSynthFrequency(Synth device, ulong freq_Hz) { SetSynthFrequencyReturn(); }
    protected override void SetSynthResolution(Synth device, uint freq_Hz) { SetSynthResolutionReturn(); }
    protected override void SetSynthPower(Synth device, SynthPower power) { SetSynthPowerReturn(); }
    protected override void SetSynthMode(Synth device, SynthMode mode) { SetSynthModeReturn(); }
    protected override void SetSynthAlgorithm(Synth device, SynthAlgorithm algorithm) { SetSynthAlgorithmReturn(); }
    protected override void SetSynthCorrectionPPM(float ppm) { SetSynthCorrectionPPMReturn(); }
    protected override void GetSynthCorrectionPPM() { Unsupported(); }
    protected override void GetSynthRegVal(Synth device, byte reg) { Unsupported(); }
    protected override void SetTransmitterFrequency(ulong frequency_Hz) { SetTransmitterFrequencyReturn(); }
    protected override void GetTransmitterFrequency() { Unsupported(); }
    protected override void SetReceiverFrequency(ulong frequency_Hz) { SetReceiverFrequencyReturn(); }
    protected override void GetReceiverFrequency() { Unsupported(); }
    protected override void SetReceiverLOInjectionSide(LOInjectionSide side) { SetReceiverLOInjectionSideReturn(); }
    protected override void GetReceiverLOInjectionSide() { Unsupported(); }
    protected override void SetReceiverIFFilterFreqOffset(float offset_kHz) { SetReceiverIFFilterFreqOffsetReturn(); }
    protected override void GetReceiverIFFilterFreqOffset() { Unsupported(); }
    protected override void SetHPBW(float hpbw) { SetHPBWReturn(); }
    protected override void GetHPBW() { Unsupported(); }
    protected override void SetIFBW(float ifbw) { SetIFBWReturn(); }
    protected override void GetIFBW() { Unsupported(); }
    protected override void SetBandwidthCalDate(DateTimeT date) { SetBandwidthCalDateReturn(); }
    protected override void GetBandwidthCalDate() { Unsupported(); }
    protected override void BluetoothSync() { Unsupported(); }
    protected override void StartRFSync(SyncRole role, ulong frequency_Hz, bool verify, ushort threshold, uint startTicks) { Unsupported(); }
    protected override void GetTransometerSyncState() { Unsupported(); }
    protected override void GetSyncGUID() { GetSyncGUIDReturn(SyncGuid); }
    protected override void SetSyncGUID(byte[] guid) { SyncGuid = guid; SetSyncGUIDReturn(); }
    protected override void GetSyncVerifyTicks() { Unsupported(); }
    /// <summary>
    /// The device timer is the offset plus the clock ticks, truncated to 32 bits.
    /// </summary>
    protected override void SyncGetTimer() { SyncGetTimerReturn((uint)(m_timerOffset + Ticks)); }
    /// <summary>
    /// Adjustments shift the offset, so they add to every later reading.
    /// </summary>
    protected override void SyncAdjustTimer(int count) { m_timerOffset += count; Adjustments.Enqueue(count); SyncAdjustTimerReturn(); }
    /// <summary>
    /// Stores the offset that makes the timer read count right now: at 5000 ticks, setting 100
    /// gives an offset of -4900, and 10 ms later (5100 ticks) the timer reads 200.
    /// </summary>
    protected override void SyncSetTimer(uint count) { m_timerOffset = count - Ticks; SyncSetTimerReturn(); }
    protected override void TicksToMilliseconds(uint ticks) { Unsupported(); }
    protected override void ThroughputTestSend(ushort[] data) { Unsupported(); }
    protected override void ThroughputTestReceive() { Unsupported(); }
    protected override void SetFeatures(uint value) { Features = value; SetFeaturesReturn(); }
    protected override void GetFeatures() { GetFeaturesReturn(Features); }
    protected override void IssueReset() { IssueResetReturn(); }
}
