/*
 * Drives one iWA device over an IwaProtoMan.AsyncClient held in Client, which exists only between
 * a successful open in DoConnectAsync and the next disconnect. Connecting takes m_semaphore, opens
 * and version-checks the client, rebuilds the cached filter bank tables, loads configuration and
 * factory calibration, then starts a background poll loop. Each diagnostics poll refreshes the
 * cached enable, switch and filter bank fields that the getters return and the setters resend.
 * Throughput tests, NCP firmware updates and firmware uploads stop polling while they run.
 * Calibration data and firmware images travel in fixed-size padded rows, and each firmware section
 * is checked against a host-side CRC64 before the boot record is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gardezo.CaaCommon;
using Gardezo.CaaCore.Calibration;
using Protocol = Gardezo.CaaCore.IwaProtoMan;

namespace Gardezo.CaaCore.Iwa
{
    /// <summary>
    /// Most members forward straight to Client, so they need a completed DoConnectAsync first;
    /// reaching a member on the null Client throws before any command is sent.
    /// </summary>
    public class Iwa : Caa, IIwa
    {
        /// <summary>
        /// Being a const, the value is copied into any assembly that reads it when that assembly is
        /// compiled.
        /// </summary>
        public const double IntermediateFrequency2A_kHz = 455;

        /// <summary>
        /// Contains all available stimulus filter banks
        /// </summary>
        private readonly List<IwaStimFilterBankDefinition> m_stimFilterBanks = new List<IwaStimFilterBankDefinition>();

        /// <summary>
        /// Holds the last enable state, whether this class sent it or the device reported it in
        /// DiagnosticsPollAsync. GetEnableState reads it without a device round trip.
        /// </summary>
        IwaEnableState m_enableState;
        /// <summary>
        /// Updated the same two ways as m_enableState: by SetSwitchStateAsync and by each
        /// diagnostics poll.
        /// </summary>
        IwaSwitchState m_switchState;
        /// <summary>
        /// The seven fields from here to m_stimSynthAmplifier form one record.
        /// SetFilterBankSwitchStateAsync always sends all seven together, and DiagnosticsPollAsync
        /// overwrites all seven from the device.
        /// </summary>
        FilterBankSixWaySwitch m_lo1FilterBankInputSwitch;
        FilterBankEightWaySwitch m_lo1FilterBankOutputSwitch;
        /// <summary>
        /// Part of the LO1 half of the record. It is sent after the LO1 input and output switches
        /// and before the LO1 amplifier.
        /// </summary>
        bool m_lo1FilterBankRfHighLowSwitch; 
        FilterBankEightWaySwitch m_stimulusFilterBankInputSwitch;
        FilterBankEightWaySwitch m_stimulusFilterBankOutputSwitch;
        /// <summary>
        /// Sent last in the record, after the LO1 switches. The stimulus amplifier is sent third,
        /// after the two stimulus switches.
        /// </summary>
        Enums.Lo1SynthAmplifier m_lo1SynthAmplifier; 
        Enums.StimSynthAmplifier m_stimSynthAmplifier;

        /// <summary>
        /// Contains all available Lo1 filter banks
        /// </summary>
        private List<IwaLo1FilterBankDefinition> m_lo1FilterBanks = new List<IwaLo1FilterBankDefinition>();

        // Default value used if the iWA does not support this protocol version
        int m_lo1FilterBankCount = 10;

        // Default value used if the iWA does not support this protocol version
        int m_stimFilterBankCount = 15;

        // The serial number of the connected Iwa
        private string m_serialNumber = null;

        // Current charging mode
        private Enums.ChargingMode m_chargeMode = Enums.ChargingMode.Unknown;

        // A mutual thread exclusion lock for this class
        private readonly System.Threading.SemaphoreSlim m_semaphore = new System.Threading.SemaphoreSlim(1, 1);

        // This class operates a thread to collect periodic data from the iWA device
        private Thread m_pollThread;
        /// <summary>
        /// Counts consecutive poll failures other than ConnectionException. Each successful poll
        /// resets it to zero, and reaching five makes the poll loop disconnect the device.
        /// </summary>
        private int m_pollErrors = 0;

        /// <summary>
        /// Set by StartThroughputTest. StopThroughputTest joins this thread before polling resumes.
        /// </summary>
        private Thread m_throughputTestingThread;
        /// <summary>
        /// ContinuousThroughputTest sets this to true when it starts. StopThroughputTest clears it,
        /// and the loop then ends after its current batch.
        /// </summary>
        private bool m_throughputTesting = false;
        /// <summary>
        /// These are defaults only. StartThroughputTest replaces both before the test thread
        /// starts, and the kB/s figure in ContinuousThroughputTest is computed from them.
        /// </summary>
        private int m_throughputTestWords = 50;
        private int m_throughputTestLoops = 20;

        /// <summary>
        /// Read from the device near the end of the first connect phase. SetFeaturesAsync changes
        /// it only after the device has accepted the new value.
        /// </summary>
        private Enums.Features m_features;

        /// <summary>
        /// Calibrate reads its power and phase tables from this object. It is swapped for a new
        /// empty instance by ClearFactoryCalibration and whenever the second connect phase fails.
        /// </summary>
        private Calibration.IwaFactoryCalibration m_factoryCalibration;

        /// <summary>
        /// Gets or sets the directory holding the firmware resource subdirectories
        /// </summary>
        public static string ResourceDirectory { get; set; }

        /// <summary>
        /// Initializes a new instance of the Iwa class
        /// </summary>
        /// <param name="identifier"> The identifier used to locate the device for connecting (can be a serial number, UNC path, company/model name etc.). </param>
        public Iwa(string identifier)
            : base(identifier, Gardezo.Platform.ProtoMan.DeviceType.Iwa)
        {
            // Starts with an empty configuration. LoadConfigurationAsync fills it during
            // DoConnectAsync, and the ADC step of the connect reads it afterwards.
            m_configuration = new CaaConfiguration();
            m_factoryCalibration = new Calibration.IwaFactoryCalibration();

            // Each helper object is given this instance. Client is still null here, so none of
            // them can reach the device until a connect succeeds.
            m_sweeper = new IwaSweeper(this);
            m_transmitter = new IwaTransmitter(this);
            m_receiver = new IwaReceiver(this);

            // Three synth entries are created, one per SynthType value listed. PollAsync walks
            // these keys and polls each synth after the main poll.
            m_synths = new Dictionary<Enums.SynthType, CaaSynth> {
                { Enums.SynthType.Stimulus, new IwaSynth(this, Enums.SynthType.Stimulus) },
                { Enums.SynthType.LocalOsc1, new IwaSynth(this, Enums.SynthType.LocalOsc1) },
                { Enums.SynthType.LocalOsc2, new IwaSynth(this, Enums.SynthType.LocalOsc2) },
            };

            m_reflectometer = new IwaReflectometer(this);
            m_transometer = new IwaTransometer(this);
            m_spectrometer = new Spectrometer(this);
        }

        /// <summary>
        /// Gets the calibration information for the currently connected iWA
        /// </summary>
        public override CaaFactoryCalibration FactoryCalibration => m_factoryCalibration;

        /// <summary>
        /// Assigns a new object instead of clearing the old one in place, so references taken
        /// earlier from FactoryCalibration keep the old data.
        /// </summary>
        public override void ClearFactoryCalibration()
        {
            m_factoryCalibration = new Calibration.IwaFactoryCalibration();
        }

        /// <summary>
        /// Reads from whatever calibration object is current. After ClearFactoryCalibration or a
        /// failed connect it therefore returns the reference plane of the fresh, empty instance.
        /// </summary>
        public CaaReferencePlaneData FactoryReferencePlane => m_factoryCalibration?.ReferencePlaneData;

        /// <summary>
        /// Gets the protocol client for the currently connected iWA
        /// </summary>
        public IwaProtoMan.AsyncClient Client { get; private set; }

        /// <summary>
        /// Gets the version information for the protocol Client that was used to create <see cref="Client"/>
        /// </summary>
        public override Gardezo.Platform.ProtoMan.VersionInfo ClientVersionInfo => Client.VersionInfo;

        /// <inheritdoc cref="Iva.Iva.GetEEPROMWriteCountAsync"/>
        public override async Task<uint> GetEEPROMWriteCountAsync()
        {
            return await Client.GetEEPROMWriteCountAsync();
        }

        /// <inheritdoc cref="IIwa.GetRxHighLowSwitchFreqAsync"/>
        public async Task<double> GetRxHighLowSwitchFreqAsync_kHz()
        {
            // The device works in Hz and this member in kHz. For example, a device value of
            // 2,500,000 Hz returns 2500.0.
            return await Client.GetRxHighLowSwitchFreq_HzAsync() / 1000.0;
        }

        /// <inheritdoc cref="IIwa.SetRxHighLowSwitchFreqAsync"/>
        public Task SetRxHighLowSwitchFreqAsync_kHz(double value)
        {
            // Scales kHz to Hz, and the cast to ulong drops any fraction. For example, 1.2345 kHz
            // becomes 1234.5 and is sent as 1234 Hz.
            return Client.SetRxHighLowSwitchFreq_HzAsync((ulong)(value * 1000));
        }

        /// <inheritdoc cref="IIwa.GetTransmitterAttenuationAsync"/>
        public Task<double> GetTransmitterAttenuationAsync_dB() => (m_transmitter as IwaTransmitter).GetAttenuationAsync_dB();

        /// <inheritdoc cref="IIwa.SetTransmitterAttenuationAsync"/>
        public Task SetTransmitterAttenuationAsync_dB(double value) => (m_transmitter as IwaTransmitter).SetAttenuationAsync_dB(value);

        /// <inheritdoc cref="IIwa.GetEnableState"/>
        public IwaEnableState GetEnableState() => m_enableState;
        /// <inheritdoc cref="IIwa.SetEnableStateAsync"/>
        public Task SetEnableStateAsync(IwaEnableState value)
        {
            // The cache is written before the command is sent. If the send fails, GetEnableState
            // still returns the new value until the next diagnostics poll replaces it.
            m_enableState = value;
            return Client.SetEnableStateAsync(m_enableState.ToIwaProtoman());
        }

        /// <inheritdoc cref="IIwa.GetSwitchState"/>
        public IwaSwitchState GetSwitchState() => m_switchState;
        /// <inheritdoc cref="IIwa.SetSwitchStateAsync"/>
        public Task SetSwitchStateAsync(IwaSwitchState value)
        {
            // Cached first, then sent, in the same order as SetEnableStateAsync.
            m_switchState = value;
            return Client.SetSwitchStateAsync(m_switchState.ToIwaProtoman());
        }

        /// <inheritdoc cref="IIwa.GetLo1FilterBankInputSwitch"/>
        public FilterBankSixWaySwitch GetLo1FilterBankInputSwitch() => m_lo1FilterBankInputSwitch;
        /// <inheritdoc cref="IIwa.SetLo1FilterBankInputSwitchAsync"/>
        public Task SetLo1FilterBankInputSwitchAsync(FilterBankSixWaySwitch value)
        {
            // Changing one switch resends the whole seven-field filter bank record. The other six
            // go out as they are currently cached.
            m_lo1FilterBankInputSwitch = value;
            return SetFilterBankSwitchStateAsync();
        }

        /// <inheritdoc cref="IIwa.GetLo1FilterBankOutputSwitch"/>
        public FilterBankEightWaySwitch GetLo1FilterBankOutputSwitch() => m_lo1FilterBankOutputSwitch;
        /// <inheritdoc cref="IIwa.SetLo1FilterBankOutputSwitchAsync"/>
        public Task SetLo1FilterBankOutputSwitchAsync(FilterBankEightWaySwitch value)
        {
            // Same pattern as the other filter bank setters: update one cached field, then resend
            // all seven.
            m_lo1FilterBankOutputSwitch = value;
            return SetFilterBankSwitchStateAsync();
        }

        /// <inheritdoc cref="IIwa.GetLo1FilterBankRfHighLowSwitch"/>
        public bool GetLo1FilterBankRfHighLowSwitch() => m_lo1FilterBankRfHighLowSwitch;
        /// <inheritdoc cref="IIwa.SetLo1FilterBankRfHighLowSwitchAsync"/>
        public Task SetLo1FilterBankRfHighLowSwitchAsync(bool value)
        {
            // A single bool in the record. It is sent sixth, between the LO1 output switch and the
            // LO1 amplifier.
            m_lo1FilterBankRfHighLowSwitch = value;
            return SetFilterBankSwitchStateAsync();
        }

        /// <inheritdoc cref="IIwa.GetStimulusFilterBankInputSwitch"/>
        public FilterBankEightWaySwitch GetStimulusFilterBankInputSwitch() => m_stimulusFilterBankInputSwitch;
        /// <inheritdoc cref="IIwa.SetStimulusFilterBankInputSwitchAsync"/>
        public Task SetStimulusFilterBankInputSwitchAsync(FilterBankEightWaySwitch value)
        {
            // Stimulus input switch, sent first in the record.
            m_stimulusFilterBankInputSwitch = value;
            return SetFilterBankSwitchStateAsync();
        }

        /// <inheritdoc cref="IIwa.GetStimulusFilterBankOutputSwitch"/>
        public FilterBankEightWaySwitch GetStimulusFilterBankOutputSwitch() => m_stimulusFilterBankOutputSwitch;
        /// <inheritdoc cref="IIwa.SetStimulusFilterBankOutputSwitchAsync"/>
        public Task SetStimulusFilterBankOutputSwitchAsync(FilterBankEightWaySwitch value)
        {
            // Stimulus output switch, sent second in the record.
            m_stimulusFilterBankOutputSwitch = value;
            return SetFilterBankSwitchStateAsync();
        }

        /// <inheritdoc cref="IIwa.GetLo1SynthAmplifier"/>
        public Enums.Lo1SynthAmplifier GetLo1SynthAmplifier() => m_lo1SynthAmplifier;
        /// <inheritdoc cref="IIwa.SetLo1SynthAmplifierAsync"/>
        public Task SetLo1SynthAmplifierAsync(Enums.Lo1SynthAmplifier value)
        {
            // Goes out as the last argument of the combined record.
            m_lo1SynthAmplifier = value;
            return SetFilterBankSwitchStateAsync();
        }

        /// <inheritdoc cref="IIwa.GetStimSynthAmplifier"/>
        public Enums.StimSynthAmplifier GetStimSynthAmplifier() => m_stimSynthAmplifier;
        /// <inheritdoc cref="IIwa.SetStimSynthAmplifierAsync"/>
        public Task SetStimSynthAmplifierAsync(Enums.StimSynthAmplifier value)
        {
            // Goes out as the third argument, after the two stimulus switches.
            m_stimSynthAmplifier = value;
            return SetFilterBankSwitchStateAsync();
        }

        /// <summary>
        /// Builds the record in a fixed order: stimulus input, stimulus output and stimulus
        /// amplifier, then LO1 input, LO1 output, RF high/low and LO1 amplifier. The fields hold
        /// their default values until a setter or a diagnostics poll fills them, so a setter called
        /// before the first poll sends defaults for the other six.
        /// </summary>
        private Task SetFilterBankSwitchStateAsync() => Client.SetFilterBankSwitchStateAsync(
            new IwaFilterBankSwitchState(
                m_stimulusFilterBankInputSwitch, m_stimulusFilterBankOutputSwitch, m_stimSynthAmplifier, 
                m_lo1FilterBankInputSwitch, m_lo1FilterBankOutputSwitch, m_lo1FilterBankRfHighLowSwitch, m_lo1SynthAmplifier).ToIwaProtoman());

        /// <inheritdoc cref="Calibrator.CalReportRow.AdcParams"/>
        public override async Task<AdcParams> GetAdcParamsAsync()
        {
            // Converts the protocol ADC structure into the core AdcParams type with
            // FromIwaProtoman.
            return (await Client.GetADCParamsAsync()).FromIwaProtoman();
        }
        /// <inheritdoc cref="Calibrator.CalReportRow.AdcParams"/>
        public override Task SetAdcParamsAsync(AdcParams value) => Client.SetADCParamsAsync(value.ToIwaProtoman());

        public override async Task<Enums.AdcMode> GetAdcModeAsync()
        {
            // The device's ADC mode enum is mapped back to Enums.AdcMode.
            return (await Client.GetADCModeAsync()).FromIwaProtoman();
        }

        public override Task SetAdcModeAsync(Enums.AdcMode value) => Client.SetADCModeAsync(value.ToIwaProtoman());

        /// <summary>
        /// Lists only AllPorts. A new list is built on each read, so a caller that changes it
        /// affects nobody else.
        /// </summary>
        public override List<Enums.AdcMode> SupportedAdcModes => new List<Enums.AdcMode> { Enums.AdcMode.AllPorts };

        /// <inheritdoc cref="Iva.Iva.GetCorrectionPPMAsync"/>
        public override Task<float> GetCorrectionPPMAsync() => Client.GetSynthCorrectionPPMAsync();
        /// <inheritdoc cref="Iva.Iva.SetCorrectionPPMAsync"/>
        public override Task SetCorrectionPPMAsync(float value) => Client.SetSynthCorrectionPPMAsync(value);

        /// <inheritdoc cref="Iva.Iva.GetInstrumentStateAsync"/>
        public override async Task<InstrumentState> GetInstrumentStateAsync()
        {
            // Maps the protocol state onto the core InstrumentState enum.
            return (await Client.GetInstrumentStateAsync()).FromIwaProtoman();
        }
        /// <inheritdoc cref="Iva.Iva.SetInstrumentStateAsync"/>
        public override Task SetInstrumentStateAsync(InstrumentState value) => Client.SetInstrumentStateAsync(value.ToIwaProtoman());

        /// <summary>
        /// Four states are offered, and a new list is built on each access.
        /// </summary>
        public override List<InstrumentState> SupportedInstrumentStates => new List<InstrumentState>
        {
                InstrumentState.DualPort,
                InstrumentState.Transmission,
                InstrumentState.Spectrum,
                InstrumentState.SimpleRemote
        };

        /// <summary>
        /// Three measurement types are returned, in a new list each time.
        /// </summary>
        public override List<Gardezo.Platform.MeasurementType> SupportedMeasurementTypes => new List<Gardezo.Platform.MeasurementType>()
        {
            Gardezo.Platform.MeasurementType.Reflection,
            Gardezo.Platform.MeasurementType.Full,
            Gardezo.Platform.MeasurementType.Transmission
        };

        /// <inheritdoc cref="Iva.Iva.GetInstrumentStateDefinitionAsync"/>
        public async Task<IwaInstrumentStateDefinition> GetInstrumentStateDefinitionAsync(InstrumentState instrumentState)
        {
            // The protocol definition comes back without the state it belongs to. Wrapping it with
            // instrumentState lets SetInstrumentStateDefinitionAsync send it back to the same
            // state.
            var definition = await Client.GetInstrumentStateDefinitionAsync(instrumentState.ToIwaProtoman());
            return new IwaInstrumentStateDefinition(instrumentState, definition);
        }
        /// <inheritdoc cref="Iva.Iva.SetInstrumentStateDefinitionAsync"/>
        public Task SetInstrumentStateDefinitionAsync(IwaInstrumentStateDefinition instrumentStateDefinition)
        {
            // The target state is taken from the definition object itself, not passed separately.
            return Client.SetInstrumentStateDefinitionAsync(instrumentStateDefinition.InstrumentState.ToIwaProtoman(), instrumentStateDefinition.ToIwaProtoman());
        }

        /// <inheritdoc cref="IIwa.Lo1FilterBankCount"/>
        public int Lo1FilterBankCount => m_lo1FilterBankCount;

        /// <inheritdoc cref="Iva.Iva.GetLo1FilterBankDefinitionAsync"/>
        public async Task<IwaLo1FilterBankDefinition> GetLo1FilterBankDefinitionAsync(byte location)
        {
            // Always reads fresh from the device. The m_lo1FilterBanks cache built at connect is
            // neither used nor updated here.
            var definition = await Client.GetLo1FilterBankDefinitionAsync(location);
            return new IwaLo1FilterBankDefinition(location, definition);
        }
        /// <inheritdoc cref="Iva.Iva.SetLo1FilterBankDefinitionAsync"/>
        public async Task SetLo1FilterBankDefinitionAsync(byte location, IwaLo1FilterBankDefinition definition)
        {
            // The device is written first, and the cache only afterwards. location doubles as a
            // list index, so it must be below the count read at connect; a larger value makes the
            // list indexer throw after the device has already been written.
            await Client.SetLo1FilterBankDefinitionAsync(location, definition.ToIwaProtoman());

            // Update the local copy of the filter banks
            m_lo1FilterBanks[location] = definition;
        }

        /// <inheritdoc cref="IIwa.StimFilterBankCount"/>
        public int StimFilterBankCount => m_stimFilterBankCount;

        /// <inheritdoc cref="Iva.Iva.GetStimFilterBankDefinitionAsync"/>
        public async Task<IwaStimFilterBankDefinition> GetStimFilterBankDefinitionAsync(byte location)
        {
            // Reads from the device without touching m_stimFilterBanks.
            var definition = await Client.GetStimFilterBankDefinitionAsync(location);
            return new IwaStimFilterBankDefinition(location, definition);
        }
        /// <inheritdoc cref="Iva.Iva.SetStimFilterBankDefinitionAsync"/>
        public async Task SetStimFilterBankDefinitionAsync(byte location, IwaStimFilterBankDefinition definition)
        {
            // Same rule as the LO1 setter: location must be below StimFilterBankCount. Keeping
            // this cache in step matters because Calibrate picks stimulus filter bank power from
            // m_stimFilterBanks.
            await Client.SetStimFilterBankDefinitionAsync(location, definition.ToIwaProtoman());

            // Update the local copy of the filter banks
            m_stimFilterBanks[location] = definition;
        }

        /// <summary>
        /// These four sync members throw NotImplementedException directly from their expression
        /// bodies. The exception therefore surfaces at the call itself, not as a faulted Task.
        /// </summary>
        public override Task<uint> StartRFSyncAsync(Enums.SyncRole role, double frequency_kHz, bool verify, ushort threshold, uint sync_ticks = 0) => throw new NotImplementedException();

        public override Task<Enums.TransometerSyncState> GetTransometerSyncStateAsync() => throw new NotImplementedException();

        public override Task<uint> SyncGetRxVerifyCountAsync() => throw new NotImplementedException();

        public override Task SyncAdjustTimerAsync(int count) => throw new NotImplementedException();

        /// <inheritdoc cref="Iva.Iva.SetupCalibrationAsync"/>
        public override Task SetupCalibrationAsync(InstrumentState state, AdcParams adcParams) => Client.SetupCalibrationAsync(state.ToIwaProtoman(), adcParams.ToIwaProtoman());

        /// <inheritdoc cref="Iva.Iva.GetMeasurementModeAsync"/>
        public override async Task<Enums.MeasurementMode> GetMeasurementModeAsync()
        {
            // Maps the device's measurement mode back to Enums.MeasurementMode.
            return (await Client.GetMeasurementModeAsync()).FromIwaProtoman();
        }

        /// <inheritdoc cref="Iva.Iva.StartMeasurementAsync"/>
        public override Task StartMeasurementAsync(Enums.MeasurementMode mode) => Client.StartMeasurementAsync(mode.ToIwaProtoman());

        /// <inheritdoc cref="Iva.Iva.StopMeasurementAsync"/>
        public override Task StopMeasurementAsync() => Client.StopMeasurementAsync();

        /// <inheritdoc cref="Iva.Iva.GetSweepDataAsync"/>
        public override async Task<CaaPortSweepData> GetSweepDataAsync()
        {
            // Wraps the raw sweep reply in CaaPortSweepData.
            return new CaaPortSweepData(await Client.GetSweepDataAsync());
        }

        /// <inheritdoc cref="Iva.Iva.GetSimpleSweepDataAsync"/>
        public override async Task<CaaSimpleSweepData> GetSimpleSweepDataAsync()
        {
            // Wraps the simple sweep reply in CaaSimpleSweepData.
            return new CaaSimpleSweepData(await Client.GetSimpleSweepDataAsync());
        }

        /// <inheritdoc cref="Iva.Iva.SetupSweepAsync"/>
        public override Task SetupSweepAsync(InstrumentState state, Dictionary<Enums.SynthType, Enums.SynthOperation> synthOps, List<Platform.Range> sweepRanges_kHz, uint numberSweeps, LoInjectionSide injectionSide, double altFreq_kHz, bool simpleData)
        {
            // The protocol expects two synth slots indexed by the numeric value of each SynthType
            // key. A key whose value is 2 or more throws IndexOutOfRangeException, and any slot
            // with no matching key keeps the enum default.
            var iwaSynthOps = new Protocol.SynthOperation[2];
            foreach (var item in synthOps)
            {
                // The cast depends on Enums.SynthOperation and the protocol SynthOperation having
                // the same numeric values.
                iwaSynthOps[(byte)item.Key] = (Protocol.SynthOperation)item.Value;
            }

            // Each kHz range becomes a Hz range, and the casts drop any fraction. For example,
            // Start 100.5 kHz becomes 100500 Hz, and a Step of 0.2505 kHz becomes 250 Hz.
            var iwaSweepRanges = new IwaProtoMan.Range[sweepRanges_kHz.Count];
            for (int i = 0; i < sweepRanges_kHz.Count; i++)
            {
                iwaSweepRanges[i] = new Protocol.Range()
                {
                    Start = (ulong)(sweepRanges_kHz[i].Start * 1000),
                    Stop = (ulong)(sweepRanges_kHz[i].End * 1000),
                    Step = (uint)(sweepRanges_kHz[i].Step * 1000)
                };
            }

            // The alternate frequency is scaled to Hz the same way, with the fraction truncated.
            var alt_Hz = (ulong)(altFreq_kHz * 1000);
            // The injection side is passed by casting its numeric value, so both enums must keep
            // matching values.
            return Client.SetupSweepAsync(state.ToIwaProtoman(), iwaSynthOps, iwaSweepRanges, numberSweeps, (Protocol.LOInjectionSide)injectionSide, alt_Hz, simpleData);
        }

        /// <inheritdoc cref="Iva.Iva.SetupRxSwitchingAsync"/>
        public override Task SetupRxSwitchingAsync(bool rxSwitchingEnabled, ushort rxHighFreq_MHz, ushort rxHighThreshold, float rxHighSlope, ushort rxLowFreq_MHz, ushort rxLowThreshold, float rxLowSlope)
        {
            // Forwarded with no unit conversion. The MHz arguments go out as given.
            return Client.SetupRxSwitchingAsync(rxSwitchingEnabled, rxHighFreq_MHz, rxHighThreshold, rxHighSlope, rxLowFreq_MHz, rxLowThreshold, rxLowSlope);
        }

        /// <inheritdoc cref="Iva.Iva.GetSerialNumberAsync"/>
        public override async Task<string> GetSerialNumberAsync()
        {
            // The local value wins once SetSerialNumberAsync has succeeded; until then every call
            // asks the device. Nothing else in this class clears m_serialNumber, so it survives
            // reconnects of the same instance.
            return m_serialNumber ?? (await Client.GetSerialNumberAsync());
        }

        /// <inheritdoc cref="Iva.Iva.SetSerialNumberAsync"/>
        public override async Task SetSerialNumberAsync(string value)
        {
            await Client.SetSerialNumberAsync(value);

            // Cached only after the device accepted the write. A failed write leaves the old
            // cached value in place.
            m_serialNumber = value;
        }

        /// <inheritdoc cref="Iva.Iva.GetModelNumberAsync"/>
        public override Task<string> GetModelNumberAsync() => Client.GetPartNumberAsync();
        /// <inheritdoc cref="Iva.Iva.SetModelNumberAsync"/>
        public override Task SetModelNumberAsync(string value) => Client.SetPartNumberAsync(value);

        /// <inheritdoc cref="Iva.Iva.GetBuildStandardAsync"/>
        public override Task<string> GetBuildStandardAsync() => Client.GetBuildStandardAsync();
        /// <inheritdoc cref="Iva.Iva.SetBuildStandardAsync"/>
        public override Task SetBuildStandardAsync(string value) => Client.SetBuildStandardAsync(value);

        /// <summary>
        /// Returned whenever the device cannot be asked for its boot version. FirmwareUploadAsync
        /// compares image product types against it on such devices.
        /// </summary>
        public override string DefaultDeviceBootVersion => "iWA-0140";

        /// <inheritdoc cref="Iva.Iva.GetDeviceBootVersionAsync"/>
        public override async Task<string> GetDeviceBootVersionAsync()
        {
            string deviceBootVersion = DefaultDeviceBootVersion;
            // Only protocol versions above 17 are queried. For example, a device reporting
            // protocol 17 gets the default, while one reporting 18 is asked.
            if (Client != null && FirmwareVersionInfo != null && (FirmwareVersionInfo.ProtocolVersion > 17))
            {
                try
                {
                    // If the read fails, the default from above is kept; the error is only logged.
                    deviceBootVersion = await Client.A4_GetFirmwareBootVersionAsync();
                }
                catch (Exception ex)
                {
                    Log($"Error reading boot version. {ex}");
                }
            }
            return deviceBootVersion;
        }

        public override async Task<ConfigurationVersions> GetConfigurationVersionsAsync()
        {
            // The three version fields are copied one by one from the protocol type into the core
            // type.
            var versions = await Client.GetConfigVersionsAsync();
            return new ConfigurationVersions()
            {
                Core = versions.Core,
                State = versions.State,
                Calibration = versions.Calibration
            };
        }

        public override Task SetConfigurationVersionsAsync(ConfigurationVersions value)
        {
            // The reverse mapping, from the core ConfigurationVersions back to the protocol
            // structure.
            var versions = new IwaProtoMan.ConfigurationVersions()
            {
                Core = value.Core,
                State = value.State,
                Calibration = value.Calibration
            };
            return Client.SetConfigVersionsAsync(versions);
        }

        /// <inheritdoc cref="Iva.Iva.DoConnectAsync"/>
        protected override async Task DoConnectAsync(Version coreFirmwareVersion = null, bool updateIfNewer = false)
        {
            // Prevent on-going exchanges while duing the connect process
            await m_semaphore.WaitAsync();
            try
            {
                // A second connect is refused unless State is Updating. FirmwareUploadAsync leaves
                // that state in place when it disconnects without state updates before
                // reconnecting.
                if (IsConnected && (State != CaaState.Updating))
                {
                    throw new InvalidOperationException("Cannot connect. Already connected");
                }

                // Connection supplies the connection string that selects and configures the
                // stream.
                if (Connection == null)
                {
                    throw new InvalidOperationException("Cannot connect. No interface selected");
                }

                // Client is cleared before opening, so a failure in this phase leaves no
                // half-opened client behind.
                State = CaaState.Connecting;
                Client = null;

                try
                {
                    Log("Creating iWA client");

                    var parameters = new Gardezo.Platform.ProtoMan.ConnectionParameters(Connection.ConnectionString);
                    // The connection string's Stream value selects the factory. An unknown name
                    // throws KeyNotFoundException, which the catch below turns into a Disconnected
                    // state before rethrowing.
                    string streamName = parameters.GetString("Stream");
                    var factory = CaaManager.StreamFactories[streamName];
                    var stream = factory.Create(parameters);
                    // The stream and the client share the instance logger, so their traffic is
                    // logged together.
                    stream.Logger = m_logger;

                    Client = new IwaProtoMan.AsyncClient(stream, logger: m_logger);
                    // Only closes with an error trigger a disconnect. closeClient is false because
                    // the client has already closed, and the stored exception reaches the
                    // Disconnected event.
                    Client.Closed += async (s, e) =>
                    {
                        if (e.Error)
                        {
                            await DisconnectAsync(closeClient: false, turnOff: false, exception: new Gardezo.Platform.ConnectionException(e.Message));
                        }
                    };

                    Log("Opening iWA client");
                    // The version info returned here is kept in FirmwareVersionInfo. The following
                    // checks use it, and so does GetDeviceBootVersionAsync.
                    FirmwareVersionInfo = await Client.OpenAsync();

                    // A protocol name mismatch throws. The catch below then resets Client and
                    // State.
                    if (FirmwareVersionInfo.ProtocolName != Client.VersionInfo.ProtocolName)
                    {
                        throw new InvalidOperationException($"Protocol mismatch. Device Protocol is {FirmwareVersionInfo}. Expected {Client.VersionInfo}");
                    }

                    // An incompatible version returns with State set to Incompatible. The second
                    // phase never runs, so nothing is loaded and polling is not started, but the
                    // outer finally still releases the semaphore.
                    if (!Client.VersionInfo.IsCompatibleWith(FirmwareVersionInfo))
                    {
                        State = CaaState.Incompatible;
                        return;
                    }

                    // The version comparison runs only when both arguments ask for it. For
                    // example, device firmware 1.2 against a supplied 1.3 sets
                    // NewFirmwareAvailable and returns before the filter banks or calibration are
                    // read.
                    if (updateIfNewer && coreFirmwareVersion != null)
                    {
                        Version firmwareVersion = Platform.FirmwareInfo.ParseIvaVersion(FirmwareVersionInfo.SoftwareVersion);
                        if (firmwareVersion < coreFirmwareVersion)
                        {
                            State = CaaState.NewFirmwareAvailable;
                            return;
                        }
                    }

                    // The feature bits arrive as a number and are cast straight to the flags enum.
                    m_features = (Enums.Features)await Client.GetFeaturesAsync();
                }
                catch (Exception)
                {
                    // Any failure in this first phase drops the client and marks the instance
                    // Disconnected. The exception is rethrown to the caller after the outer
                    // finally has released the semaphore.
                    Client = null;
                    State = CaaState.Disconnected;
                    throw;
                }

                // Failures in this second phase do not fail the connect. They leave an empty
                // calibration and the Uncalibrated state, and the finally still sets the charging
                // mode, starts polling and raises Connected.
                try
                {
                    // Both lists are rebuilt so that each list index equals the device location
                    // byte. The filter bank setters and Calibrate rely on that.
                    m_stimFilterBanks.Clear();
                    // The device count replaces the field default. If this call throws, the
                    // previous count stays and the list may be left empty.
                    m_stimFilterBankCount = await Client.GetStimFilterBankCountAsync();
                    for (byte i = 0; i < m_stimFilterBankCount; i++)
                    {
                        m_stimFilterBanks.Add(new IwaStimFilterBankDefinition(i, await Client.GetStimFilterBankDefinitionAsync(i)));
                    }

                    m_lo1FilterBanks.Clear();
                    // As for the stimulus banks, the device count replaces the default of 10.
                    m_lo1FilterBankCount = await Client.GetLo1FilterBankCountAsync();
                    for (byte i = 0; i < m_lo1FilterBankCount; i++)
                    {
                        m_lo1FilterBanks.Add(new IwaLo1FilterBankDefinition(i, await Client.GetLo1FilterBankDefinitionAsync(i)));
                    }

                    Log("Loading configuration");
                    // Configuration is loaded from the resource provider's Configuration/Core
                    // path. The ADC step below reads the result.
                    await LoadConfigurationAsync(CaaResources.ResourceProvider, Path.Combine("Configuration", "Core"));

                    Log("Loading calibration");

                    // The cache file is named after Identifier with an .iva extension inside the
                    // calibration directory.
                    string cacheFileName = Path.Combine(CaaResources.CALIBRATION_PATH, Identifier + ".iva");

                    Console.WriteLine("[Caa] Attempting to load calibration file '" + cacheFileName + "'");

                    // The device is asked for its calibration only when the cached file does not
                    // pass validation. If the download throws, the catch below marks the device
                    // Uncalibrated.
                    if (!await IsCachedCalFileValidAsync(cacheFileName))
                    {
                        State = CaaState.LoadingCalibration;
                        await LoadCalFileAsync(cacheFileName);
                    }

                    // Opens the cache file whether it was downloaded just now or was already
                    // valid.
                    FactoryCalibration.Open(cacheFileName);

                    // The reference plane file is optional. A missing file is skipped and a read
                    // error is only logged, so neither stops the connect.
                    var fileName = Gardezo.CaaCore.Calibration.CaaOslCalibrator.GetFileName(this);
                    if (File.Exists(fileName))
                    {
                        // Load reference plane data. If it doesn't exist, it doesn't matter
                        try
                        {
                            var refPlane = new CaaReferencePlaneData();
                            refPlane.Read(fileName);
                            this.ReferencePlane = refPlane;
                        }
                        catch (Exception ex)
                        {
                            Log("Failed to load reference plane data from {0}. {1}", fileName, ex);
                        }
                    }

                    // Set ADC params if required
                    if (Configuration.Reflectometer.ADC != null &&
                        Configuration.Reflectometer.ADC.AverageFactor > 0 &&
                        Configuration.Reflectometer.ADC.DelaySamples > 0)
                    {
                        // ADC settings are sent only when the ADC section exists and both values
                        // are positive. For example, an AverageFactor of 0 leaves the device's own
                        // settings untouched.
                        await SetAdcParamsAsync(new AdcParams(Configuration.Reflectometer.ADC.AverageFactor, Configuration.Reflectometer.ADC.DelaySamples));
                    }

                    Log("Connected");

                    // Connected is set only when every step of the second phase has succeeded.
                    State = CaaState.Connected;
                }
                catch (Exception)
                {
                    // A fresh, empty calibration replaces any partly opened one, so Calibrate and
                    // FactoryReferencePlane never read half-loaded data.
                    m_factoryCalibration = new Calibration.IwaFactoryCalibration();
                    State = CaaState.Uncalibrated;
                }
                finally
                {
                    // Runs whether the device ended Connected or Uncalibrated. It pushes the
                    // cached charging mode, which may have been chosen while disconnected, and a
                    // failure here propagates out before polling starts.
                    await Client.SetChargingModeAsync(m_chargeMode.ToIwaProtoman());

                    // Polling is started while the semaphore is still held. PollAsync does not
                    // take the semaphore, so the poll thread does not wait for it.
                    this.StartPolling();
                    FireConnected();
                }
            }
            finally
            {
                // Released on every path, including the early returns for Incompatible and
                // NewFirmwareAvailable.
                m_semaphore.Release();
            }
        }

        /// <summary>
        /// Gets the last known charging mode
        /// </summary>
        /// <returns>Last known charging state</returns>
        public override Enums.ChargingMode GetChargingMode() => m_chargeMode;

        /// <summary>
        /// Sets the charging mode on the Iwa
        /// </summary>
        /// <param name="value">New charging mode</param>
        public override async Task SetChargingModeAsync(Enums.ChargingMode value)
        {
            // The mode is stored even while disconnected, and DoConnectAsync sends it on the next
            // connect. While connected it is sent at once, and failures are only logged.
            m_chargeMode = value;
            if (this.IsConnected)
            {
                try
                {
                    await Client.SetChargingModeAsync(m_chargeMode.ToIwaProtoman());
                }
                catch (Exception ex)
                {
                    Log($"Failed to set charging mode: {ex}");
                }
            }
        }

        /// <inheritdoc cref="Iva.Iva.DisconnectAsync"/>
        public override Task DisconnectAsync(bool turnOff = false) => DisconnectAsync(closeClient: true, turnOff);

        /// <inheritdoc cref="Iva.Iva.DisconnectAsync"/>
        private async Task DisconnectAsync(bool closeClient, bool turnOff, Exception exception = null, bool updateState = true)
        {
            // Any state ordered below Connecting in CaaState means there is nothing to tear down,
            // so the method returns without taking the semaphore.
            if (State < CaaState.Connecting)
            {
                return;
            }

            // Shares the semaphore with DoConnectAsync, so a disconnect waits for any connect that
            // is still running.
            await m_semaphore.WaitAsync();
            try
            {
                // updateState is false only for a Bluetooth reconnect after a firmware upload. In
                // that case State and the Disconnected event are left alone, while the client is
                // still closed and dropped.
                if (updateState) { State = CaaState.Disconnecting; }

                try
                {
                    // Polling is stopped before the client is turned off, closed or cleared.
                    StopPolling();

                    if (turnOff)
                    {
                        // The turn-off command goes out while the client is still open, before
                        // CloseAsync.
                        await Client.TurnOffAsync();
                    }

                    // closeClient is false when the Closed event started this call, because the
                    // client is already closed.
                    if (closeClient)
                    {
                        await Client.CloseAsync();
                    }

                    Log($"iWA disconnected. Close client: {closeClient}, turn off: {turnOff}");
                }
                catch (Exception ex)
                {
                    // Errors during teardown are logged and swallowed, so the finally still runs
                    // and the instance ends with no client.
                    Log("Exception thrown while disconnecting from {0}. Ignoring.\n{1}", Identifier, ex);
                }
                finally
                {
                    if (updateState) { State = CaaState.Disconnected; }
                    // The exception is null for a normal disconnect. It is a ConnectionException
                    // when the disconnect was started by a client error or by the
                    // unresponsive-poll check.
                    if (updateState) FireDisconnected(exception);
                    // Client is cleared even when updateState is false, so every later command
                    // needs a new DoConnectAsync.
                    Client = null;
                }
            }
            finally
            {
                m_semaphore.Release();
            }
        }

        /// <inheritdoc cref="Iva.Iva.StartPolling"/>
        public override void StartPolling()
        {
            // The flag stops a second poll thread from starting. It is set before the thread
            // starts so that the loop in ContinuousPollAsync sees it as true.
            if (!m_polling)
            {
                m_polling = true;
                try
                {
                    m_pollThread = new Thread(async () => await ContinuousPollAsync());
                    // Being a background thread, it does not keep the process alive.
                    m_pollThread.IsBackground = true;
                    // Each device's thread gets a distinct name made from its Identifier.
                    m_pollThread.Name = "IwaPollThread_" + Identifier;
                    m_pollThread.Start();
                }
                catch (Exception ex)
                {
                    FireError("Failed to start polling thread", ex);
                }
            }
        }

        /// <inheritdoc cref="Iva.Iva.StopPolling"/>
        public override void StopPolling()
        {
            try
            {
                // Clearing m_polling ends the ContinuousPollAsync loop the next time it checks the
                // flag.
                if (m_polling)
                {
                    m_polling = false;
                    // Waits up to five seconds and then carries on either way.
                    m_pollThread.Join(5000);
                }
            }
            catch (Exception ex)
            {
                Log("Exception thrown while attempting to stop polling thread from {0}. Ignoring.\n{1}", Identifier, ex);
            }
        }

        /// <inheritdoc cref="Iva.Iva.PollAsync"/>
        public override async Task<CaaInfo> PollAsync()
        {
            // With no open client, it returns null without raising any event.
            if (Client != null && Client.IsOpen())
            {
                // m_info is replaced by each poll, so readers between polls see the latest
                // snapshot.
                m_info = new CaaInfo(await Client.PollAsync());

                // The order is main info, then each synth, then diagnostics, and only then
                // PollDataReceived. Subscribers therefore see every cache already refreshed.
                foreach (var type in m_synths.Keys)
                {
                    await m_synths[type].PollInfoAsync();
                }

                await DiagnosticsPollAsync();

                FirePollDataReceived();

                // A FatalError alarm disconnects without turning the device off. The snapshot that
                // carried the alarm is still returned.
                if (m_info.Alarms.Contains(Enums.AlarmFlags.FatalError))
                {
                    await DisconnectAsync(false);
                }

                return m_info;
            }
            return null;
        }

        /// <summary>
        /// Gets the next available diagnostic data from the iWA
        /// </summary>
        /// <returns>Diagnostic Data</returns>
        public async Task<IwaDiagnosticsInfo> DiagnosticsPollAsync()
        {
            // Every call overwrites the cached enable, switch and filter bank values with what the
            // device reports, replacing values set locally since the last poll.
            var diagnosticInfo = new IwaDiagnosticsInfo(await Client.DiagnosticsPollAsync());

            // Update some property caches
            m_adcValues = diagnosticInfo.RawAdcValues;
            m_enableState = diagnosticInfo.EnableState;
            m_switchState = diagnosticInfo.SwitchState;

            // These seven assignments refill the whole record that SetFilterBankSwitchStateAsync
            // sends.
            m_lo1FilterBankInputSwitch = diagnosticInfo.FilterBankSwitchState.Lo1InputSwitch;
            m_lo1FilterBankOutputSwitch = diagnosticInfo.FilterBankSwitchState.Lo1OutputSwitch;
            m_lo1FilterBankRfHighLowSwitch = diagnosticInfo.FilterBankSwitchState.Lo1RfHighLowSwitch;
            m_stimulusFilterBankInputSwitch = diagnosticInfo.FilterBankSwitchState.StimulusInputSwitch;
            m_stimulusFilterBankOutputSwitch = diagnosticInfo.FilterBankSwitchState.StimulusOutputSwitch;
            m_lo1SynthAmplifier = diagnosticInfo.FilterBankSwitchState.Lo1SynthAmp;
            m_stimSynthAmplifier = diagnosticInfo.FilterBankSwitchState.StimSynthAmp;

            return diagnosticInfo;
        }

        public async Task<IwaDebugData> DebugPollAsync()
        {
            // Wraps the raw debug reply in IwaDebugData.
            return new IwaDebugData(await Client.DebugPollAsync());
        }

        /// <inheritdoc cref="Iva.Iva.BluetoothLeInitAsync"/>
        public override Task<uint> BluetoothLeInitAsync() => Client.BtLeInitAsync();

        /// <inheritdoc cref="Iva.Iva.BluetoothLeStartAsync"/>
        public override Task<uint> BluetoothLeStartAsync() => Client.BtLeStartAsync();

        /// <inheritdoc cref="Iva.Iva.BluetoothLeStopAsync"/>
        public override Task<uint> BluetoothLeStopAsync() => Client.BtLeStopAsync();

        /// <inheritdoc cref="Iva.Iva.BluetoothLeGetStateAsync"/>
        public override Task<ushort> BluetoothLeGetStateAsync() => Client.BtLeGetStateAsync();

        /// <inheritdoc cref="Iva.Iva.BluetoothLeGetStatusAsync"/>
        public override Task<uint> BluetoothLeGetStatusAsync() => Client.BtLeGetStatusAsync();

        /// <inheritdoc cref="Iva.Iva.BluetoothLeGetConnectedAsync"/>
        public override Task<bool> BluetoothLeGetConnectedAsync() => Client.BtLeGetConnectedAsync();

        /// <inheritdoc cref="Iva.Iva.BluetoothLeGetDiagDataAsync"/>
        public override async Task<BtLeDiagnosticData> BluetoothLeGetDiagDataAsync()
        {
            // Wraps the raw diagnostic reply in BtLeDiagnosticData.
            return new BtLeDiagnosticData(await Client.BtLeGetDiagDataAsync());
        }

        /// <inheritdoc cref="Iva.Iva.BluetoothLeGetTxPowerDataAsync"/>
        public override async Task<BtLeTxPowerData> BluetoothLeGetTxPowerDataAsync()
        {
            // Wraps the raw transmit power reply in BtLeTxPowerData.
            return new BtLeTxPowerData(await Client.BtLeGetTxPowerAsync());
        }

        /// <inheritdoc cref="Iva.Iva.BluetoothLeSetTxPowerAsync"/>
        public override Task<uint> BluetoothLeSetTxPowerAsync(double min_dBm, double max_dBm) => Client.BtLeSetTxPowerAsync((short)(min_dBm * 10.0), (short)(max_dBm * 10.0));

        /// <inheritdoc cref="Iva.Iva.BluetoothLeGetConnectionParamsAsync"/>
        public override async Task<BtLeConnectionParams> BluetoothLeGetConnectionParamsAsync()
        {
            // Wraps the raw connection parameters reply in BtLeConnectionParams.
            return new BtLeConnectionParams(await Client.BtLeGetConnectionParamsAsync());
        }

        /// <inheritdoc cref="Iva.Iva.BluetoothLeSayHelloAsync"/>
        public override Task<uint> BluetoothLeSayHelloAsync() => Client.BtLeSayHelloAsync();

        /// <inheritdoc cref="Iva.Iva.BluetoothLeSendMsgAsync"/>
        public override Task<uint> BluetoothLeSendMsgAsync(string msg) => Client.BtLeSendMessageAsync(msg);

        /// <inheritdoc cref="Iva.Iva.BluetoothLeReadMsgAsync"/>
        public override Task<string> BluetoothLeReadMsgAsync() => Client.BtLeReadMessageAsync();

        /// <inheritdoc cref="Iva.Iva.BluetoothLeStartPeriodicAdvertisingAsync"/>
        public override Task<uint> BluetoothLeStartPeriodicAdvertisingAsync() => Client.BtLeStartPeriodicAdvertisingAsync();

        /// <inheritdoc cref="Iva.Iva.BluetoothLeStopPeriodicAdvertisingAsync"/>
        public override Task<uint> BluetoothLeStopPeriodicAdvertisingAsync() => Client.BtLeStopPeriodicAdvertisingAsync();

        /// <inheritdoc cref="Iva.Iva.BluetoothLeGetPeriodicAdvertisingStatusAsync"/>
        public override Task<uint> BluetoothLeGetPeriodicAdvertisingStatusAsync() => Client.BtLeGetPeriodicAdvertisingStatusAsync();

        /// <summary>
        /// Returns the same object as ClientVersionInfo, read from the client, so it needs a
        /// connected client.
        /// </summary>
        public override Gardezo.Platform.ProtoMan.VersionInfo ProtomanVersionInfo
        {
            get {
                return this.Client.VersionInfo;
            }
        }

        /// <summary>
        /// A thread function that is constantly triggering polls if not already polling
        /// </summary>
        private async Task ContinuousPollAsync()
        {
            // The client must already be open when the thread begins. Otherwise the method ends at
            // once and no poll runs.
            if (Client != null && Client.IsOpen())
            {
                while (m_polling)
                {
                    try
                    {
                        // A successful poll clears the error count before the delay, so only
                        // consecutive failures add up.
                        await PollAsync();
                        m_pollErrors = 0;

                        // Polling at 0.7s intervals.
                        await Task.Delay(700);
                    }
                    catch (Gardezo.Platform.ConnectionException)
                    {
                        // Changing connection should not trigger error counts
                    }
                    catch (Exception ex)
                    {
                        // A failed poll skips the 700 ms delay, so the next attempt follows at
                        // once.
                        m_pollErrors++;
                        FireError("Polling exception", ex);

                        // Attempt to indicate device as possibly unresponsive after 5 consecutive poll errors
                        if (m_pollErrors >= 5)
                        {
                            // On the fifth consecutive failure, the disconnect runs through
                            // Task.Run and raises Disconnected with an unresponsive-device
                            // ConnectionException. For example, four failures only raise errors,
                            // the fifth also disconnects, and a success after three failures
                            // resets the count to zero.
                            await Task.Run(async () =>
                            {
                                // The client is closed but the device is not turned off.
                                // StopPolling inside the disconnect clears m_polling, which ends
                                // this loop.
                                await DisconnectAsync(closeClient: true, turnOff: false, exception: new Gardezo.Platform.ConnectionException("Error_UnresponsiveIwa"));
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends the IDENTIFY command to the iWA, which will blink the green LED on the iWA repeatedly until the count has been reached
        /// </summary>
        /// <param name="timeout_ms">Amount of time to blink the LED in ms</param>
        /// <returns>Task success indicator</returns>
        public override Task IdentifyAsync(ushort timeout_ms) => Client.IdentifyAsync(timeout_ms);

        /// <summary>
        /// Starts a background thread that repeatedly measures the communication throughput
        /// </summary>
        public override void StartThroughputTest(int words, int loops)
        {
            // A request made while a test is running is ignored, and the new words and loops are
            // then not applied.
            if (!m_throughputTesting)
            {
                m_throughputTestWords = words;
                m_throughputTestLoops = loops;

                try
                {
                    // Stop the polling thread before we start the throughput testing
                    StopPolling();
                    // Blocks the calling thread for half a second after polling stops, before the
                    // test thread starts.
                    Thread.Sleep(500);

                    // The lambda catches exceptions from the test loop and reports them through
                    // FireError, so nothing escapes the thread.
                    m_throughputTestingThread = new System.Threading.Thread(async () => { try { await ContinuousThroughputTest(); } catch (Exception ex) { FireError("Throughput testing exception", ex); } });
                    m_throughputTestingThread.IsBackground = true;
                    m_throughputTestingThread.Name = "IwaThroughputTestThread_" + Identifier;
                    m_throughputTestingThread.Start();
                }
                catch (Exception ex)
                {
                    FireError("Failed to start throughput testing thread", ex);
                }
            }
        }

        /// <summary>
        /// Stops the throughput testing thread and resumes polling
        /// </summary>
        public override void StopThroughputTest()
        {
            if (m_throughputTesting)
            {
                try
                {
                    // Clearing the flag lets ContinuousThroughputTest finish its current batch and
                    // leave its loop.
                    m_throughputTesting = false;
                    // A false result means the thread was still running after five seconds. It is
                    // left to finish on its own.
                    if (!m_throughputTestingThread.Join(5000))
                    {
                        // Thread failed to exit, but we cannot explicitly abort a thread on mobile platforms. Leaving running
                    }

                }
                catch (Exception ex)
                {
                    FireError("Failed to stop throughput testing thread", ex);
                }
                finally
                {
                    // Polling resumes even if stopping the test thread raised an error.
                    StartPolling();
                }
            }
        }

        private async Task ContinuousThroughputTest()
        {
            // The flag is set by the test thread itself, and StopThroughputTest clears it to end
            // the loop.
            m_throughputTesting = true;

            while (m_throughputTesting)
            {
                // Each batch is timed as a whole, covering the send and receive pairs of every
                // loop.
                var start = DateTime.Now;

                for (int i = 0; i < m_throughputTestLoops; i++)
                {
                    await this.ThroughputTestSendAsync();
                    await this.ThroughputTestReceiveAsync();
                }

                // Elapsed seconds come from the difference in DateTime ticks.
                double time_S = (new TimeSpan(DateTime.Now.Ticks - start.Ticks)).TotalSeconds;

                // Everything is 16 bit, so 2 bytes per word
                double bytesSent = (m_throughputTestWords * 2) * m_throughputTestLoops;
                // Received bytes are assumed equal to sent bytes. For example, 50 words and 20
                // loops give 2000 bytes each way, 4000 in total, and a batch taking 0.5 s reports
                // 4000 / 1024 / 0.5 = 7.8125 kB/s.
                double bytesReceived = (m_throughputTestWords * 2) * m_throughputTestLoops;
                double totalBytes = bytesSent + bytesReceived;
                double speedkBps = totalBytes / 1024.0 / time_S;

                // One throughput event is raised per batch of loops.
                FireThroughputDataReceived(speedkBps);
            }
        }

        private Task<bool> ThroughputTestSendAsync()
        {
            // The payload counts up from zero. For example, 4 words send {0, 1, 2, 3}.
            ushort[] data = new ushort[m_throughputTestWords];
            for (ushort i = 0; i < m_throughputTestWords; i++)
            {
                data[i] = i;
            }

            // Send the data back to the iWA
            return Client.ThroughputTestSendAsync(data);
        }

        /// <summary>
        /// The returned words are not compared with what was sent.
        /// </summary>
        private Task<ushort[]> ThroughputTestReceiveAsync() => Client.ThroughputTestReceiveAsync();

        /// <summary>
        /// Gets the supported commercial software features of the protocol
        /// </summary>
        /// <returns>Features of the device</returns>
        public override Enums.Features GetFeatures() => m_features;

        /// <summary>
        /// Sets the supported commercial software features of the protocol to an new value
        /// </summary>
        /// <param name="value">New value for the features</param>
        public override async Task SetFeaturesAsync(Enums.Features value)
        {
            // The cache changes only after the device accepts the new flags.
            await Client.SetFeaturesAsync((uint)value);
            m_features = value;
        }

        /// <summary>
        /// Gets the factory calibration info
        /// </summary>
        /// <returns>Calibration information structure</returns>
        public override async Task<Gardezo.CaaCore.Calibration.CalibrationInfo> GetCalibrationInfoAsync()
        {
            // The stored size, date and format ID are read from the device in a single call.
            var calData = await Client.GetCalDataAsync();

            // A Year of zero means the device holds no date, and a fixed UTC fallback date is used
            // instead. Any other value is read as a UTC date.
            return new Gardezo.CaaCore.Calibration.CalibrationInfo()
            {
                Size_bytes = calData.Size,
                CalibrationStoredDate = (calData.Date.Year > 0) ? new DateTime(calData.Date.Year, calData.Date.Month, calData.Date.Day, calData.Date.Hour, calData.Date.Minute, calData.Date.Second, DateTimeKind.Utc) : new DateTime(2000, 01, 01, 0, 0, 0, DateTimeKind.Utc),
                FileFormatId = calData.FileFormatID,
            };
        }

        /// <inheritdoc cref="Iva.Iva.LoadCalFileAsync"/>
        public override async Task LoadCalFileAsync(string cacheFileName)
        {
            Gardezo.CaaCore.Calibration.CalibrationInfo calInfo = await GetCalibrationInfoAsync();
            // A stored size of zero means the unit holds no calibration, which throws the
            // else-branch exception.
            if (calInfo.Size_bytes != 0)
            {
                try
                {
                    string status = "Loading calibration from unit.";
                    FireStatusUpdate(status);

                    var start = DateTime.Now;
                    // The buffer is sized from the stored size. Each request asks for data at byte
                    // offset i and copies as much of the reply as still fits.
                    byte[] buffer = new byte[calInfo.Size_bytes];
                    IwaProtoMan.CalibrationFileData calData = new IwaProtoMan.CalibrationFileData();

                    // There is no increment clause; i advances inside the copy loop. For example,
                    // a 1000-byte file with 256-byte replies is requested at offsets 0, 256, 512
                    // and 768, and the last pass copies 232 bytes.
                    for (uint i = 0; i < buffer.Length;)
                    {
                        calData = await Client.GetCalibrationFileDataAsync(i);
                        for (int j = 0; (j < calData.Data.Length) && (i < buffer.Length); j++)
                        {
                            buffer[i++] = calData.Data[j];
                        }

                        // Integer percentage of bytes copied so far. In the example above, after
                        // two replies it reports 100 × 512 / 1000 = 51.
                        FireStatusUpdate(status, (int)((100 * i) / buffer.Length));
                    }
                    double time_s = (new TimeSpan(DateTime.Now.Ticks - start.Ticks)).TotalSeconds;

                    // Clears the status text and progress once the transfer is done.
                    FireStatusUpdate("", 0);

                    // Write the calibration file from the iVA back to the local host.
                    var cacheFile = new FileInfo(cacheFileName);
                    // Creates the cache directory if it is missing and does nothing if it already
                    // exists.
                    cacheFile.Directory.Create();
                    File.WriteAllBytes(cacheFile.FullName, buffer);
                    // The cache file is stamped with the device's stored calibration date, not the
                    // time it was downloaded.
                    File.SetLastWriteTimeUtc(cacheFile.FullName, calInfo.CalibrationStoredDate);
                }
                catch (Exception ex)
                {
                    // Any failure in the transfer or the file write is rethrown as an
                    // invalid-calibration exception, with the original as the inner exception.
                    throw new Exception("The calibration on the unit is not valid.", ex);
                }
            }
            else
            {
                throw new Exception("No calibration available on the unit.");
            }

            // Reached only after a successful write, as a last check that the cache file exists.
            if (!System.IO.File.Exists(cacheFileName))
            {
                throw new Exception("No calibration available on the unit or locally.");
            }
        }

        /// <inheritdoc cref="Iva.Iva.StoreCalFileAsync"/>
        public override async Task StoreCalFileAsync(string sourceFileName)
        {
            byte[] buffer = new byte[0];
            bool clearCal = false;

            string status = "";
            // A null source means clear only. The buffer then stays empty and passes the size
            // check below.
            if (sourceFileName != null)
            {
                buffer = File.ReadAllBytes(sourceFileName);
                status = "Writing calibration to unit.";
            }
            else
            {
                status = "Clearing calibration info...";
                clearCal = true;
            }

            // A file larger than the device's storage is refused before anything on the device
            // changes.
            if (await Client.GetCalStorageSizeAsync() < buffer.Length)
            {
                throw new InvalidOperationException("Calibration file is too large.");
            }

            FireStatusUpdate(status);

            // Clear the calibration first. We dont want to allow access to a corrupted calibration
            var calData = new Protocol.CalData();
            // The stored size is set to zero before any upload. If the upload fails partway, the
            // device is left reporting no calibration.
            calData.Size = 0;
            calData.Date = new Protocol.DateTimeT();
            await Client.SetCalDataAsync(calData);

            // When clearing, the zeroed header is the whole operation.
            if (clearCal)
            {
                FireStatusUpdate("Calibration Cleared");
                return;
            }

            // Upload the calibration
            var mem = new Protocol.CalibrationFileData();
            uint rowPos = 0;
            // Bytes are packed into fixed-size rows, and a row is sent only when it is full.
            for (int i = 0; i < buffer.Length; i++)
            {
                mem.Data[rowPos++] = buffer[i];
                if (rowPos >= mem.Data.Length)
                {
                    int retryCount = 0;
                    // Each failed send is followed by a one-second pause. If every attempt fails
                    // there are six sends and five pauses, which leaves retryCount at 6 for the
                    // check below.
                    while (!await Client.SendCalibrationFileDataAsync(mem) &&
                           retryCount++ < 5)
                    {
                        await Task.Delay(1000);
                    }

                    if (retryCount >= 5)
                    {
                        throw new InvalidOperationException("Failed to send calibration data to iWA.");
                    }

                    // The offset moves on by one full row for the next send.
                    mem.Offset += rowPos;
                    rowPos = 0;

                    // Progress uses the index of the last byte packed into the row.
                    FireStatusUpdate(status, (100 * i) / buffer.Length);
                }
            }
            // The last partial row is padded with zeros. For example, with 256-byte rows a
            // 1000-byte file sends three full rows and then 232 data bytes plus 24 zeros.
            if (rowPos != 0)
            {
                while (rowPos < mem.Data.Length)
                {
                    // Pad the last row 
                    mem.Data[rowPos++] = 0;
                }
                int retryCount = 0;
                // The final row uses the same retry budget as the full rows.
                while (!await Client.SendCalibrationFileDataAsync(mem) &&
                       retryCount++ < 5)
                {
                    await Task.Delay(1000);
                }

                if (retryCount >= 5)
                {
                    throw new InvalidOperationException("Failed to send calibration data to iWA.");
                }
            }

            // Write the calibration info
            calData.Size = (uint)(buffer.Length);
            // The date written is that of the currently loaded FactoryCalibration; nothing is read
            // from sourceFileName.
            calData.Date = new Protocol.DateTimeT()
            {
                Year = (ushort)FactoryCalibration.CalDate.Year,
                Month = (byte)FactoryCalibration.CalDate.Month,
                Day = (byte)FactoryCalibration.CalDate.Day,
                Hour = (byte)FactoryCalibration.CalDate.Hour,
                Minute = (byte)FactoryCalibration.CalDate.Minute,
                Second = (byte)FactoryCalibration.CalDate.Second
            };
            // Always records format ID zero.
            calData.FileFormatID = 0;
            // Writing the real size last is what makes the uploaded calibration show up in
            // GetCalibrationInfoAsync.
            await Client.SetCalDataAsync(calData);
            FireStatusUpdate("");

            Console.WriteLine("CAL: Stored {0} bytes to iWA", calData.Size);
        }

        public override async Task BluetoothLeNcpFirmwareUpdateAsync(Stream stream)
        {
            // Bluetooth connections are refused before the stream is read.
            if (Connection.Type == Gardezo.Platform.ProtoMan.ConnectionType.Bluetooth)
            {
                throw new InvalidOperationException("NCP firmware update is not supported over Bluetooth. Please connect via USB");
            }

            // Reading Length needs a stream that supports seeking. Seek is also used below to
            // rewind.
            if (stream == null || stream.Length == 0)
            {
                throw new InvalidOperationException("Invalid firmware file");
            }

            // Validate the input stream.
            // Check for GECKO_TAG_HEADER first. This should be the first tag in the BGApp or GBL file.
            //https://www.silabs.com/documents/login/miscellaneous/UG103-10-BGAPI-Overview.pdf
            byte[] headerBytes = new byte[4];
            stream.Read(headerBytes, 0, 4);
            // The first four bytes, read in the machine's byte order, must equal a fixed tag
            // value, or the file is rejected.
            var tagHeader = BitConverter.ToUInt32(headerBytes, 0);
            if (tagHeader != 0x03a6_17eb)
            {
                throw new InvalidOperationException("Invalid firmware file");
            }
            byte[] tagLengthBytes = new byte[4];
            stream.Read(tagLengthBytes, 0, 4);
            uint tagLength = BitConverter.ToUInt32(tagLengthBytes, 0);

            // Check for GBL_VERSION tag immediately after the GECKO_TAG_HEADER
            byte[] gblVersionBytes = new byte[4];
            stream.Read(gblVersionBytes, 0, 4);
            uint gblVersion = BitConverter.ToUInt32(gblVersionBytes, 0);

            // Similarly, if we have a .gbl file produced by UG489, there should be a GBL_TAG_ID_HEADER_INFO next
            // https://www.silabs.com/documents/login/user-guides/ug489-gecko-bootloader-user-guide-gsdk-4.pdf
            byte[] gblTypeBytes = new byte[4];
            stream.Read(gblTypeBytes, 0, 4);
            uint gblType = BitConverter.ToUInt32(gblTypeBytes, 0);

            // The stream is rewound, so the whole file, header included, is uploaded from its
            // first byte.
            stream.Seek(0, SeekOrigin.Begin);

            try
            {

                // Polling stops for the whole update, and the finally restarts it.
                StopPolling();

                // Start NCP DFU mode
                await Client.BtLeNcpDfuStartAsync();

                // Waits up to about five seconds for DFU mode, checking every 100 ms.
                // Environment.TickCount is in milliseconds.
                var ncpDfuStartTicks = Environment.TickCount;
                while (!(await Client.BtLeNcpDfuGetModeAsync()))
                {
                    var status = await Client.BtLeNcpDfuGetStatusAsync();

                    if ((Environment.TickCount - ncpDfuStartTicks) > 5000)
                    {
                        throw new TimeoutException("Failed to start NCP DFU");
                    }

                    await Task.Delay(100);
                }

                var bootloaderVersion = await Client.BtLeNcpDfuGetBootloaderVersionAsync();

                // A non-zero status means failure and is shown as four hex digits. For example, 10
                // appears as 0x000a.
                var dfuStatus = await Client.BtLeNcpDfuUploadStartAsync();
                if (dfuStatus != 0)
                {
                    throw new Exception($"Bluetooth LE NCP firmware update start failed with error code 0x{dfuStatus.ToString("x4")}");
                }
                FireStatusUpdate("NCP Firmware Update Started");

                // Disposing the BinaryReader also closes the caller's stream.
                using (var reader = new BinaryReader(stream))
                {
                    byte[] dfuData = new byte[128];

                    // Upload the file in 128 byte blocks
                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                    {
                        // index ends as the number of bytes in the block. For example, a 300-byte
                        // file gives blocks of 128, 128 and 44 bytes.
                        int index = 0;
                        for (; index < 128; ++index)
                        {
                            dfuData[index] = reader.ReadByte();

                            // If this is the last byte in this stream, finish off the shortened buffer
                            if (reader.BaseStream.Position == reader.BaseStream.Length)
                            {
                                // On the stream's last byte, index is bumped so that it counts
                                // that byte before the loop breaks. If the file length is a
                                // multiple of 128, the final block still ends with index 128.
                                index++;
                                break;
                            }
                        }

                        // Progress is the stream position as a whole-number percentage of its
                        // length.
                        FireStatusUpdate("NCP Firmware Update", (int)((100 * reader.BaseStream.Position) / reader.BaseStream.Length));

                        // https://www.silabs.com/community/wireless/bluetooth/knowledge-base.entry.html/2016/07/06/its_important_to_manyval-xFk4
                        // We should always write multiples of 4 bytes
                        if (index % 4 != 0)
                        {
                            // Every block must be a multiple of 4 bytes. For example, a 302-byte
                            // file ends with a 46-byte block and stops here, after the first two
                            // blocks have already been sent.
                            throw new Exception($"Invalid NCP firmware block size. {index} is not a multiple of 4");
                        }

                        // Only the bytes read for this block are sent.
                        dfuStatus = await Client.BtLeNcpDfuUploadDataAsync(index == dfuData.Length ? dfuData : dfuData.Take(index).ToArray());

                        // Every block's status is checked. The first non-zero status ends the
                        // upload.
                        if (dfuStatus != 0)
                        {
                            throw new Exception($"Bluetooth LE NCP firmware update failed with error code 0x{dfuStatus.ToString("x4")}");
                        }
                    }
                }

                // The finish command is sent only after all blocks were accepted.
                dfuStatus = await Client.BtLeNcpDfuUploadFinishAsync();
                if (dfuStatus != 0)
                {
                    throw new Exception($"Bluetooth LE NCP firmware update failed with error code 0x{dfuStatus.ToString("x4")}");
                }

                FireStatusUpdate("");
            }
            catch (Exception ex)
            {
                // Failures are reported through FireError and not rethrown, so the returned task
                // completes normally.
                FireError("NCP Firmware Update Failed", ex);
            }
            finally
            {
                // Polling restarts whether the update succeeded or failed.
                StartPolling();
            }
        }

        /// <inheritdoc cref="Iva.Iva.FirmwareUploadAsync"/>
        public override async Task FirmwareUploadAsync(Stream stream, bool reconnect = false, bool updateBootloader = false)
        {
            // Updating is set before anything else. It is the state that lets DoConnectAsync
            // reconnect over Bluetooth after the disconnect below.
            State = CaaState.Updating;

            try
            {
                StopPolling();

                // Read the metadata describing the image (boot/core etc.)
                var ImageSections = new Dictionary<string, ImageSection>();
                // The image is a run of sections. Each one holds a one-byte name length, the ASCII
                // name, a 64-bit location, a 64-bit instruction count, a one-byte
                // bytes-per-instruction value and then the data.
                using (var reader = new System.IO.BinaryReader(stream))
                {
                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                    {
                        var readSection = new ImageSection();

                        byte sectionNameLength = reader.ReadByte();
                        readSection.Name = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(sectionNameLength));
                        readSection.Location = reader.ReadUInt64();
                        readSection.InstructionLength = reader.ReadUInt64();
                        readSection.BytesPerInstruction = reader.ReadByte();

                        // Data length is instructions × bytes per instruction. For example, 1024
                        // instructions at 4 bytes give 4096 bytes.
                        int sectionByteLength = (int)(readSection.InstructionLength * readSection.BytesPerInstruction);
                        readSection.Data = reader.ReadBytes(sectionByteLength);

                        // Two sections with the same name make Add throw, and the whole update
                        // then fails.
                        ImageSections.Add(readSection.Name, readSection);
                    }
                }

                // Confirm the image is valid for this iWA
                string imageProductType = "";
                if (ImageSections.Keys.Contains("Header"))
                {
                    // The product type is read from bytes 4 to 19 of the Header section as ASCII.
                    // Trim removes NUL characters from both ends.
                    imageProductType = System.Text.Encoding.ASCII.GetString(ImageSections["Header"].Data, 4, 16).Trim((char)0);
                }
                else
                {
                    throw new Exception("Missing header in image file");
                }

                // The product type must contain "iWA" and must also match the device's boot
                // version exactly.
                if (!imageProductType.Contains("iWA"))
                {
                    throw new Exception("Invalid firmware image file for iWA");
                }

                // Devices at protocol 17 or below are compared against DefaultDeviceBootVersion.
                var deviceBootVersion = await GetDeviceBootVersionAsync();
                if (deviceBootVersion != imageProductType)
                {
                    throw new Exception($"Invalid firmware image file. Image for {imageProductType}. Expected {deviceBootVersion}");
                }

                // Figure out the current partion so we can update the correct firmware section
                var partition = await Client.A1_GetProgramPartitionAsync();

                // Get the filename of the program code to replace
                string imageFirmwareVersion = null;
                if (ImageSections.Keys.Contains("BootData"))
                {
                    var bootSec = ImageSections["BootData"];
                    // The first boot byte is set to select the other partition. Partition 0 gives
                    // 1 and any other value gives 0, matching the ProgramCode image chosen below.
                    bootSec.Data[0] = partition == 0 ? (byte)0x1 : (byte)0x0;
                    for (uint add = 2; add < bootSec.Data.Length; add++)
                    {
                        // The version text starts at byte 2 and stops at the first 0xFF or 0x00
                        // byte.
                        if ((bootSec.Data[add] == 0xFF) || (bootSec.Data[add] == 0x00))
                        {
                            break;
                        }

                        imageFirmwareVersion += System.Text.Encoding.ASCII.GetString(bootSec.Data, (int)add, 1);
                    }

                    // No need to store boot data here, it will be done at the end once the firmware is written and verified
                }
                else
                {
                    throw new Exception("Missing boot data in image file");
                }

                // Flip the partition in our image
                string requiredImage = (partition == 0) ? "ProgramCode2" : "ProgramCode1";

                Console.WriteLine("FW Update: Current partition is {0}, using image {1}", partition, requiredImage);

                // Update the boot section after reset. We dont store the bootsec in the source files yet until some actual changes 
                if (updateBootloader && ImageSections.Keys.Contains("Boot"))
                {
                    // The bootloader update is optional. Any failure, including running out of
                    // retries, is only logged, and the program image is still written.
                    try
                    {
                        // Use logic to write and verify a section of memory
                        bool valid = false;
                        int retries = 0;
                        while (!valid)
                        {
                            string section = "Boot";
                            ulong crc, fwcrc;

                            // Write the firmware for the new partition
                            crc = await WriteMemorySectionAsync(ImageSections[section], IwaProtoMan.MemorySection.Bootloader);

                            // Verify the CRC with iva
                            fwcrc = await Client.A3_VerifyDataAsync(IwaProtoMan.MemorySection.Bootloader, crc, ImageSections[section].InstructionLength);
                            Console.WriteLine("{0} written. Checksums {1:X8}:{2:X8}", section, crc, fwcrc);

                            if (crc == fwcrc)
                            {
                                valid = true;
                            }
                            else
                            {
                                Console.WriteLine("{0} - invalid checksum, retrying...", section);
                                // A mismatch rewrites the whole section. The twelfth mismatch
                                // throws, because the check fails only once retries has already
                                // reached 11 before the increment.
                                if (retries++ > 10)
                                {
                                    throw new Exception("Failed to validate " + section);
                                }
                            }
                        }
                    }
                    catch
                    {
                        Console.WriteLine("Could not update boot section");
                    }
                }

                // Write and verify the program image for the new partition
                {
                    // Use logic to write and verify a section of memory
                    bool valid = false;
                    int retries = 0;
                    // A CRC mismatch throws at once, so this loop body runs only one time.
                    while (!valid)
                    {
                        ulong crc, fwcrc;

                        // Write the firmware for the new partition
                        crc = await WriteMemorySectionAsync(ImageSections[requiredImage], IwaProtoMan.MemorySection.IVTJump);

                        // Verify the CRC with iVA 
                        FireStatusUpdate("Verifying new firmware", -1);
                        // The device's checksum is compared with the host CRC64 of the unpadded
                        // bytes sent for the section.
                        fwcrc = await Client.A3_VerifyDataAsync(IwaProtoMan.MemorySection.IVTJump, crc, ImageSections[requiredImage].InstructionLength);
                        Console.WriteLine("{0} written. Checksums {1:X8}:{2:X8}", requiredImage, crc, fwcrc);

                        if (crc == fwcrc)
                        {
                            // BootData is written only after the program image verifies, so a
                            // failed upload never writes the new boot record.
                            valid = true;

                            // Upload and store the boot information in a record of BootID, FWimgSz, CRC, SWUVersion, FirmwareVersion
                            // This also has the effect of setting the UpdatePending 
                            await WriteMemorySectionAsync(ImageSections["BootData"], IwaProtoMan.MemorySection.BootData);
                        }
                        else
                        {
                            throw new Exception("Failed to validate " + requiredImage);
                        }
                    }
                }

                FireStatusUpdate("Firmware updated, " + (reconnect ? "reconnecting..." : "please reconnect"));
                try
                {
                    // Reset, disconnect and the five-second pause all sit in one try, and any
                    // error there is ignored.
                    await Client.IssueResetAsync();
                    // State is updated unless the caller asked to reconnect over Bluetooth. For
                    // example, reconnect over USB goes through Disconnected, while reconnect over
                    // Bluetooth stays Updating and raises no Disconnected event.
                    await DisconnectAsync(closeClient: true, turnOff: false, updateState: (!reconnect || Connection.Type != Gardezo.Platform.ProtoMan.ConnectionType.Bluetooth));
                    await Task.Delay(5000);
                }
                catch { }
            }
            catch (Exception ex)
            {
                // A failure before the reset skips FirmwareUploaded and any reconnect.
                FireError("Update Failed", ex);
                return;
            }

            FireFirmwareUploaded();

            // Reconnects with no firmware version to compare against, and any connect error is
            // ignored.
            if (reconnect)
            {
                try
                {
                    await DoConnectAsync();
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes a section of data in to a given iWA memory section
        /// </summary>
        /// <param name="imgSec">Data to write</param>
        /// <param name="memSec">Section to write the data to</param>
        /// <returns>CRC of the written data</returns>
        private async Task<ulong> WriteMemorySectionAsync(ImageSection imgSec, IwaProtoMan.MemorySection memSec)
        {
            string status = "";

            Console.WriteLine("FW Update: Section {0} is {1} bytes.", imgSec.Name, imgSec.Data.Length);

            status = $"Uploading new firmware - {imgSec.Name}...";
            FireStatusUpdate(status);

            // Offset starts at zero for each section, and every row is tagged with the target
            // memory section.
            var mem = new IwaProtoMan.FileData();
            mem.Offset = 0;
            mem.Section = memSec;
            uint rowPos = 0;

            // The CRC starts at zero and is updated only with real image bytes, never with the
            // zero padding of the last row.
            CRC64 crc64 = new CRC64();
            crc64.CRC = 0;

            for (uint i = 0; i < imgSec.Data.Length; i++)
            {
                crc64.Update(imgSec.Data[i]);
                mem.Data[rowPos++] = imgSec.Data[i];
                if (rowPos >= mem.Data.Length)
                {
                    Console.WriteLine("FW Update: Sending block of {0} bytes, offset = {1}", mem.Data.Length, mem.Offset);
                    // EndBlock is true on a full row only when that row ends at the image's last
                    // byte, that is, when the image length is an exact multiple of the row size.
                    mem.EndBlock = ((i) == (imgSec.Data.Length - 1));

                    // Each failed send waits two seconds before retrying. With every send failing
                    // there are six attempts and five waits, and then an exception.
                    int retries = 5;
                    while (!(await Client.A2_SendDataAsync(mem)))
                    {
                        // Possible device busy. Attempt to retry at 2 second intervals
                        if (retries-- > 0)
                        {
                            Console.WriteLine("FW Update: iVA busy, retrying.");
                            await Task.Delay(2000);
                        }
                        else
                        {
                            // Throw an exception to indicate a fail
                            throw new Exception($"Could not update section: {imgSec.Name}");
                        }
                    }

                    // The offset moves on by one full row for the next send.
                    mem.Offset += rowPos;
                    rowPos = 0;

                    // Progress is the row's last byte index as a percentage of the section length.
                    FireStatusUpdate(status, (int)((100d * i) / imgSec.Data.Length));
                }
            }
            // The trailing partial row is zero-padded to full length and marked as the end block.
            if (rowPos != 0)
            {
                while (rowPos < mem.Data.Length)
                {
                    // Pad the last row of the page buffer with zeros
                    mem.Data[rowPos++] = 0;
                }

                mem.EndBlock = true;

                Console.WriteLine("FW Update: Sending final block of {0} bytes, offset = {1}", mem.Data.Length, mem.Offset);

                // Counts up where the full-row loop counts down. It allows the same budget of six
                // attempts and five two-second waits.
                int retries = 0;
                while (!(await Client.A2_SendDataAsync(mem)))
                {
                    if (++retries > 5)
                    {
                        throw new Exception("Firmware update failed! Restart unit and try upload again");
                    }

                    Console.WriteLine("FW Update: iVA busy, retrying.");

                    await Task.Delay(2000);
                }
            }

            Console.WriteLine("FW Update: Stored {0} bytes to iVA in section {1}", imgSec.Data.Length, imgSec.Name);

            // NOTE WE MUST ALLOW A TIME BUFFER FOR THE IVA TO COPY TO FLASH
            await Task.Delay(2000);

            // Returns the CRC of the section's own bytes. FirmwareUploadAsync compares it with the
            // device's verification result.
            return crc64.CRC;
        }

        /// <inheritdoc cref="Iva.Iva.SetCommunicationModeAsync"/>
        public override Task SetCommunicationModeAsync(Enums.CommunicationMode mode)
        {
            // CommsMode is cached before the command is sent, so it changes even if the send
            // fails.
            CommsMode = mode;
            return Client.SetCommunicationModeAsync(mode.ToIwaProtoman());
        }

        /// <summary>
        /// Starts the Bluetooth Sync process
        /// </summary>
        /// <returns>Task success indicator</returns>
        /// <exception cref="NotImplementedException">Command is not supported by IWA</exception>
        public override Task BluetoothSyncAsync() => throw new NotImplementedException();

        /// <summary>
        /// Gets piconet clock information
        /// </summary>
        /// <returns>Task success indicator</returns>
        /// <exception cref="NotImplementedException">Command is not supported by IWA</exception>
        public override Task GetPiconetClockAsync() => throw new NotImplementedException();

        /// <inheritdoc cref="Iva.Iva.ResetAsync"/>
        public override Task ResetAsync() => Client.IssueResetAsync();

        /// <summary>
        /// Converts ticks to milliseconds
        /// </summary>
        /// <param name="ticks">Number of ticks</param>
        /// <returns>Conversion result of ticks in ms</returns>
        /// <exception cref="NotImplementedException">Command is not supported by IWA</exception>
        public override Task<uint> TicksToMillisecondsAsync(uint ticks) => throw new NotImplementedException();

        /// <summary>
        /// Sets the timer count
        /// </summary>
        /// <param name="count"></param>
        /// <returns>Task success indicator</returns>
        /// <exception cref="NotImplementedException">Command is not supported by IWA</exception>
        public override Task SyncSetTimerAsync(uint count) => throw new NotImplementedException();

        /// <summary>
        /// Gets the current synchronisation timer count
        /// </summary>
        /// <returns>Current timer count</returns>
        /// <exception cref="NotImplementedException">Command is not supported by IWA</exception>
        public override Task<uint> SyncGetTimerAsync() => throw new NotImplementedException();

        /// <inheritdoc cref="Iva.Iva.SetUSBLatencyTimer"/>
        public override void SetUSBLatencyTimer(byte timeout_ms = 16)
        {
            // Any exception from looking up the device or setting the timer is swallowed, so this
            // method never reports a failure.
            try
            {
                // Set the driver latency timer of the USB device
                FtdiSharp.FTUSB dev = FtdiSharp.FTUSB.CreateBySerialNumber(Identifier);
                // The latency timer is set in milliseconds, with a default of 16.
                dev.SetLatencyTimer(timeout_ms);
            }
            catch { }
        }
        /// <summary>
        /// Gets the current GUID for the connected device
        /// </summary>
        /// <returns>Guid of the device</returns>
        /// <exception cref="NotImplementedException">Command is not supported by IWA</exception>
        public override Task<Guid> GetSyncGuidAsync() => throw new NotImplementedException();

        /// <summary>
        /// Sets the current GUID for the connected device
        /// </summary>
        /// <param name="guid">Guid to set the device to</param>
        /// <returns>Task success indicator</returns>
        /// <exception cref="NotImplementedException">Command is not supported by IWA</exception>
        public override Task SetSyncGuidAsync(Guid guid) => throw new NotImplementedException();

        /// <summary>
        /// Calibration routine for the iWA
        /// </summary>
        /// <param name="sweepData">Sweep data from the device</param>
        /// <param name="temperatureCoefficients">Temperature coefficients</param>
        /// <returns>Device calibrated measurements</returns>
        internal override List<double[]> Calibrate(SweepData sweepData, Gardezo.Platform.Collections.SerializableSortedList<double, double> temperatureCoefficients = null)
        {
            // Only Transmission sweeps are calibrated. Every other instrument state throws.
            var results = new List<double[]>();

            switch (sweepData.InstrumentState)
            {
                case InstrumentState.Transmission:

                    // Each raw row holds three values that become forward power, phase and reverse
                    // power.
                    for (int i = 0; i < sweepData.RawValues.Count; i++)
                    {
                        // For vector network analysis we must calibrate each magnitude and phase separately
                        double freq_kHz = sweepData.TimeMode ? sweepData.Frequencies_kHz[0] : sweepData.Frequencies_kHz[i];

                        // Bank ranges include their minimum and exclude their maximum. For
                        // example, with banks covering 0–1000 and 1000–2000 kHz, 1000 kHz selects
                        // the second. The frequency must fall inside a cached bank, because no
                        // match yields null and reading Power from it throws.
                        var filterBank = m_stimFilterBanks.Where(b => (freq_kHz >= b.RangeMin_kHz) && (freq_kHz < b.RangeMax_kHz)).FirstOrDefault();
                        // In time mode every row uses the first frequency, so every row gets the
                        // same filter bank power.
                        var power = filterBank.Power;

                        //Port 1 Forward Power
                        double fwdPower_dBm = m_factoryCalibration.ForwardPowerData.GetCalibratedPoint(power, freq_kHz, (sweepData.RawValues[i][0]), sweepData.ReceiverTemperature_C);

                        //Port 2 Forward Phase
                        double phase_deg = m_factoryCalibration.PhaseData.GetCalibratedPoint((sweepData.RawValues[i][1]), sweepData.ReceiverTemperature_C);

                        double revPower_dBm = m_factoryCalibration.ReversePowerData.GetCalibratedPoint(sweepData.LoInjectionSide[i][2], freq_kHz, sweepData.RawValues[i][2], sweepData.ReceiverTemperature_C);

                        // Each result row is forward power in dBm, phase in degrees and reverse
                        // power in dBm, corrected for the sweep's receiver temperature.
                        results.Add(new double[] { fwdPower_dBm, phase_deg, revPower_dBm });
                    }

                    break;

                default:
                    // The exception names the unsupported state so the caller can see which sweep
                    // was rejected.
                    throw new Exception($"Unsupported instrument state: {sweepData.InstrumentState}");
            }

            return results;
        }
    }
}
