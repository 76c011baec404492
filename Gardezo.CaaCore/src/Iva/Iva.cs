/*
 * Drives one instrument of this type through an AsyncClient. Most members forward to the client
 * and convert values with ToIvaProtoman and FromIvaProtoman, or scale kHz to Hz. DoConnectAsync
 * runs under a semaphore. It builds the stream from the connection string, opens the client and
 * checks protocol compatibility. It then loads configuration, the factory calibration (refreshed
 * from the unit when the cache is stale) and optional OSL and transometer files, pushes the
 * charging mode and starts polling. A background loop calls PollAsync about every 700 ms,
 * refreshing shared info and the cached switch and enable states. Calibration storage and firmware
 * upload send data in fixed FileData blocks and retry while the unit reports busy.
 */
using Gardezo.CaaCore.IvaProtoMan;
using Gardezo.CaaCore.Enums;
using Gardezo.CaaCore.Calibration;
using Gardezo.CaaCommon;
using Gardezo.Platform;
using Gardezo.Platform.ProtoMan;
using Gardezo.Platform.Collections;
using Gardezo.CaaCore.Iva.Calibration;
using Gardezo.FtdiSharp;
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using InstrumentState = Gardezo.CaaCommon.InstrumentState;
using SyncRole = Gardezo.CaaCore.Enums.SyncRole;
using TransometerSyncState = Gardezo.CaaCore.Enums.TransometerSyncState;
using AlarmFlags = Gardezo.CaaCore.Enums.AlarmFlags;

namespace Gardezo.CaaCore.Iva
{
    public partial class Iva : Caa, IIva
    {
        public static string ResourceDirectory { get; set; }
        /// <summary>
        /// One-slot semaphore that serializes DoConnectAsync, so only one connect runs at a time;
        /// the outer finally always releases it, including on the early VersionMismatch and
        /// FwRequiresUpgrade returns.
        /// </summary>
        private readonly SemaphoreSlim m_semaphore = new(1, 1);
        /// <summary>
        /// Cached charging mode, starting as Unknown. It is pushed to the unit at the end of every
        /// connect, so a mode set while disconnected takes effect on the next connect.
        /// </summary>
        private Enums.ChargingMode m_chargeMode = Enums.ChargingMode.Unknown;
        /// <summary>
        /// Count of consecutive poll failures other than ConnectionException. Each successful poll
        /// resets it to 0, and at 5 the poll loop disconnects.
        /// </summary>
        private int m_pollErrors = 0;
        /// <summary>
        /// Local copies of the switch and enable states. The setters write them and every
        /// DiagnosticsPollAsync overwrites them, so the getters return whichever of the last set or
        /// last poll came later.
        /// </summary>
        private IvaEnableState m_enableState;
        private IvaSwitchState m_switchState;
        private IvaFilterBankSwitches m_filterBankSwitches;
        private SixPortSwitches m_sixPortSwitches;
        /// <summary>
        /// Loop flag for the throughput thread. The thread itself sets it to true;
        /// StopThroughputTest or a failed send or receive sets it to false.
        /// </summary>
        private bool m_throughputTesting = false;
        /// <summary>
        /// Number of 16-bit words sent per exchange, so the default of 50 moves 100 bytes each way;
        /// the loops count is how many exchanges make one reported measurement.
        /// </summary>
        private int m_throughputTestWords = 50;
        private int m_throughputTestLoops = 20;
        /// <summary>
        /// Thread that starts ContinuousPollAsync; StopPolling joins it for up to 5 s.
        /// </summary>
        private Thread m_pollThread;
        private Thread? m_throughputTestingThread;
        /// <summary>
        /// Feature flags read from the unit during connect and replaced only after SetFeaturesAsync
        /// succeeds on the unit.
        /// </summary>
        private Enums.Features m_features;
        /// <summary>
        /// Factory calibration used by Calibrate. It is replaced by an empty instance on
        /// ClearFactoryCalibration and when loading configuration or calibration fails during
        /// connect.
        /// </summary>
        private IvaFactoryCalibration m_factoryCalibration;
        /// <summary>
        /// Serial number cache, set only after SetSerialNumberAsync succeeds. While it is null,
        /// GetSerialNumberAsync queries the unit on every call.
        /// </summary>
        private string m_serialNumber;
        /// <summary>
        /// Builds the subsystem objects, each bound to this instance, with exactly two synths,
        /// Stimulus and LocalOsc; nothing talks to the unit until a connect creates Client.
        /// </summary>
        public Iva(string identifier) : base(identifier, DeviceType.Iva)
        {
            m_configuration = new();
            m_factoryCalibration = new IvaFactoryCalibration();
            m_sweeper = new IvaSweeper(this);
            m_transmitter = new IvaTransmitter(this);
            m_receiver = new IvaReceiver(this);
            m_synths = new Dictionary<Enums.SynthType, CaaSynth>
            {
                { Enums.SynthType.Stimulus, new IvaSynth(this, Enums.SynthType.Stimulus) },
                { Enums.SynthType.LocalOsc, new IvaSynth(this, Enums.SynthType.LocalOsc) }
            };
            m_reflectometer = new IvaReflectometer(this);
            m_transometer = new IvaTransometer(this);
            m_spectrometer = new Spectrometer(this);
        }

        /// <summary>
        /// Returns the current instance. ClearFactoryCalibration swaps in a new object rather than
        /// emptying this one, so a reference taken earlier keeps the old data.
        /// </summary>
        public override CaaFactoryCalibration FactoryCalibration => m_factoryCalibration;

        public override void ClearFactoryCalibration()
        {
            m_factoryCalibration = new IvaFactoryCalibration();
        }

        /// <summary>
        /// Null until DoConnectAsync creates it, and set back to null on a failed connect and at
        /// the end of every disconnect. Members that use it directly therefore need a successful
        /// connect first.
        /// </summary>
        public AsyncClient Client { get; private set; }
        public override VersionInfo ClientVersionInfo => Client.VersionInfo;

        public override Task<uint> GetEEPROMWriteCountAsync()
        {
            return Client.GetEEPROMWriteCountAsync();
        }

        public IvaEnableState GetEnableState()
        {
            return m_enableState;
        }
        /// <summary>
        /// The local copy is updated before the send, so GetEnableState reports the new value even
        /// if the unit rejects it, until the next diagnostics poll overwrites it.
        /// </summary>
        public Task SetEnableStateAsync(IvaEnableState value)
        {
            m_enableState = value;

            return Client.SetEnableStateAsync(value.ToIvaProtoman());
        }
        public IvaSwitchState GetSwitchState()
        {
            return m_switchState;
        }
        /// <summary>
        /// As with the enable state, the cached value changes first and the next diagnostics poll
        /// replaces it with what the unit reports.
        /// </summary>
        public Task SetSwitchStateAsync(IvaSwitchState value)
        {
            m_switchState = value;

            return Client.SetSwitchStateAsync(value.ToIvaProtoman());
        }
        public IvaFilterBankSwitches GetFilterBankSwitches()
        {
            return m_filterBankSwitches;
        }
        public Task SetFilterBankSwitchesAsync(IvaFilterBankSwitches value)
        {
            m_filterBankSwitches = value;

            return Client.SetFilterBankSwitchesAsync(value.ToIvaProtoman());
        }
        public SixPortSwitches GetSixPortSwitches()
        {
            return m_sixPortSwitches;
        }
        public Task SetSixPortSwitchesAsync(SixPortSwitches value)
        {
            m_sixPortSwitches = value;

            return Client.SetSixPortSwitchesAsync(value.ToIvaProtoman());
        }


        /// <summary>
        /// The unit's ADC parameters, converted from the protocol type to the shared AdcParams
        /// type.
        /// </summary>
        public override async Task<AdcParams> GetAdcParamsAsync()
        {
            return (await Client.GetADCParamsAsync()).FromIvaProtoman();
        }

        public override Task SetAdcParamsAsync(AdcParams value)
        {
            return Client.SetADCParamsAsync(value.ToIvaProtoman());
        }

        public override async Task<Enums.AdcMode> GetAdcModeAsync()
        {
            return (await Client.GetADCModeAsync()).FromIvaProtoman();
        }

        public override Task SetAdcModeAsync(Enums.AdcMode value)
        {
            return Client.SetADCModeAsync(value.ToIvaProtoman());
        }

        /// <summary>
        /// A new list is built on every access, so callers can modify the result without affecting
        /// later reads.
        /// </summary>
        public override List<Enums.AdcMode> SupportedAdcModes => new()
        {
            Enums.AdcMode.AllPorts,
            Enums.AdcMode.AttnPort,
            Enums.AdcMode.Port3,
            Enums.AdcMode.Port4,
            Enums.AdcMode.Port5,
            Enums.AdcMode.Port6
        };

        public override Task<float> GetCorrectionPPMAsync()
        {
            return Client.GetSynthCorrectionPPMAsync();
        }

        public override Task SetCorrectionPPMAsync(float value)
        {
            return Client.SetSynthCorrectionPPMAsync(value);
        }

        public override async Task<InstrumentState> GetInstrumentStateAsync()
        {
            return (await Client.GetInstrumentStateAsync()).FromIvaProtoman();
        }

        public override Task SetInstrumentStateAsync(InstrumentState value)
        {
            return Client.SetInstrumentStateAsync(value.ToIvaProtoman());
        }

        /// <summary>
        /// Only these ten states are offered; IvaCalForInstrumentState covers six of them, and
        /// Calibrate throws ArgumentException for the rest.
        /// </summary>
        public override List<InstrumentState> SupportedInstrumentStates => new()
        {
            InstrumentState.ReceiveLowPower,
            InstrumentState.ReceiveHighPower,
            InstrumentState.ReturnLoss,
            InstrumentState.TransferLoss,
            InstrumentState.Port3Absolute,
            InstrumentState.Port4Absolute,
            InstrumentState.Port5Absolute,
            InstrumentState.Port6Absolute,
            InstrumentState.AuxInput1,
            InstrumentState.AuxInput2
        };

        public override List<MeasurementType> SupportedMeasurementTypes => new()
        {
            MeasurementType.ReturnLoss_Log10,
            MeasurementType.ReturnLoss_Linear,
            MeasurementType.TransferLoss_Log10,
            MeasurementType.TransferLoss_Linear,
            MeasurementType.Absolute_dBm,
            MeasurementType.AuxInput1
        };

        /// <summary>
        /// Wraps the protocol definition together with the state it was requested for, so
        /// SetInstrumentStateDefinitionAsync can later address the same state.
        /// </summary>
        public async Task<IvaInstrumentStateDefinition> GetInstrumentStateDefinitionAsync(InstrumentState instrumentState)
        {
            return new IvaInstrumentStateDefinition(instrumentState, await Client.GetInstrumentStateDefinitionAsync(instrumentState.ToIvaProtoman()));
        }

        public Task SetInstrumentStateDefinitionAsync(IvaInstrumentStateDefinition instrumentStateDefinition)
        {
            return Client.SetInstrumentStateDefinitionAsync(instrumentStateDefinition.InstrumentState.ToIvaProtoman(), instrumentStateDefinition.ToIvaProtoman());
        }
        /// <summary>
        /// location selects the filter bank slot on the unit, and the returned wrapper keeps it for
        /// a later set.
        /// </summary>
        public async Task<IvaFilterBankDefinition> GetFilterBankDefinitionAsync(byte location)
        {
            return new IvaFilterBankDefinition(location, await Client.GetFilterBankDefinitionAsync(location));
        }

        public Task SetFilterBankDefinitionAsync(byte location, IvaFilterBankDefinition definition)
        {
            return Client.SetFilterBankDefinitionAsync(location, definition.ToIvaProtoman());
        }

        /// <summary>
        /// Converts kHz to Hz and truncates the fraction through the ulong cast; for example
        /// 1234.5678 kHz becomes 1234567.8 and is sent as 1234567 Hz.
        /// </summary>
        public override Task<uint> StartRFSyncAsync(SyncRole role, double frequency_kHz, bool verify, ushort threshold, uint sync_ticks = 0)
        {
            return Client.StartRFSyncAsync(role.ToIvaProtoman(), (ulong)(frequency_kHz * 1e3), verify, threshold, sync_ticks);
        }

        public override async Task<TransometerSyncState> GetTransometerSyncStateAsync()
        {
            return (await Client.GetTransometerSyncStateAsync()).FromIvaProtoman();
        }

        public override Task<uint> SyncGetRxVerifyCountAsync()
        {
            return Client.GetSyncVerifyTicksAsync();
        }

        public override Task SyncAdjustTimerAsync(int count)
        {
            return Client.SyncAdjustTimerAsync(count);
        }

        public override Task SetupCalibrationAsync(InstrumentState state, AdcParams adcParams)
        {
            return Client.SetupCalibrationAsync(state.ToIvaProtoman(), adcParams.ToIvaProtoman());
        }

        public override async Task<Enums.MeasurementMode> GetMeasurementModeAsync()
        {
            return (await Client.GetMeasurementModeAsync()).FromIvaProtoman();
        }

        public override Task StartMeasurementAsync(Enums.MeasurementMode mode)
        {
            return Client.StartMeasurementAsync(mode.ToIvaProtoman());
        }

        public override Task StopMeasurementAsync()
        {
            return Client.StopMeasurementAsync();
        }

        public override async Task<CaaPortSweepData> GetSweepDataAsync()
        {
            return new CaaPortSweepData(await Client.GetSweepDataAsync());
        }

        public override async Task<CaaSimpleSweepData> GetSimpleSweepDataAsync()
        {
            return new CaaSimpleSweepData(await Client.GetSimpleSweepDataAsync());
        }

        /// <summary>
        /// Translates a sweep request into protocol form. Synth operations go into a two-slot array
        /// indexed by the SynthType's byte value, and each range is scaled from kHz to Hz. The
        /// operation and injection side are cast by numeric value. A synth type missing from
        /// synthOps leaves its slot at the enum's default value.
        /// </summary>
        public override Task SetupSweepAsync(InstrumentState state, Dictionary<Enums.SynthType, Enums.SynthOperation> synthOps, List<Gardezo.Platform.Range> sweepRanges_kHz, uint numberSweeps, LoInjectionSide injectionSide, double altFreq_kHz, bool simpleData)
        {
            var opArr = new IvaProtoMan.SynthOperation[2];
            foreach (var op in synthOps)
            {
                // A key whose byte value is 2 or more throws IndexOutOfRangeException, because the
                // array has two slots.
                opArr[(byte)op.Key] = (IvaProtoMan.SynthOperation)op.Value;
            }

            var ranges = new Gardezo.CaaCore.IvaProtoMan.Range[sweepRanges_kHz.Count];

            for (int i = 0; i < sweepRanges_kHz.Count; i++)
            {
                // Example: Start 100, End 200, Step 0.5 kHz become 100000, 200000 and 500 Hz.
                // Fractions of a Hz are truncated, and Step becomes uint while Start and Stop
                // become ulong.
                ranges[i] = new()
                {
                    Start = (ulong)(sweepRanges_kHz[i].Start * 1e3),
                    Stop = (ulong)(sweepRanges_kHz[i].End * 1e3),
                    Step = (uint)(sweepRanges_kHz[i].Step * 1e3),
                };
            }

            // The alternate frequency is scaled the same way, kHz times 1000 truncated to a whole
            // Hz.
            var altFreq = (ulong)(altFreq_kHz * 1e3);

            return Client.SetupSweepAsync(state.ToIvaProtoman(), opArr, ranges, numberSweeps, (LOInjectionSide)injectionSide, altFreq, simpleData);
        }

        public override Task SetupRxSwitchingAsync(bool rxSwitchingEnabled,
                                                  ushort rxHighFreq_MHz,
                                                  ushort rxHighThreshold,
                                                  float rxHighSlope,
                                                  ushort rxLowFreq_MHz,
                                                  ushort rxLowThreshold,
                                                  float rxLowSlope)
        {
            return Client.SetupRxSwitchingAsync(rxSwitchingEnabled, rxHighFreq_MHz, rxHighThreshold, rxHighSlope, rxLowFreq_MHz, rxLowThreshold, rxLowSlope);
        }

        /// <summary>
        /// Prefers the cached value from a successful SetSerialNumberAsync over a round trip to the
        /// unit.
        /// </summary>
        public override async Task<string> GetSerialNumberAsync()
        {
            return m_serialNumber ?? await Client.GetSerialNumberAsync();
        }

        /// <summary>
        /// The cache is written only after the unit accepts the value, so a failed send leaves the
        /// old cache in place.
        /// </summary>
        public override async Task SetSerialNumberAsync(string value)
        {
            await Client.SetSerialNumberAsync(value);
            m_serialNumber = value;
        }

        public override Task<string> GetModelNumberAsync()
        {
            return Client.GetPartNumberAsync();
        }

        public override Task SetModelNumberAsync(string value)
        {
            return Client.SetPartNumberAsync(value);
        }

        public override Task<string> GetBuildStandardAsync()
        {
            return Client.GetBuildStandardAsync();
        }

        public override Task SetBuildStandardAsync(string value)
        {
            return Client.SetBuildStandardAsync(value);
        }

        public override string DefaultDeviceBootVersion => "iVA-0727";

        /// <summary>
        /// Returns the fixed default unless a client exists and the firmware's protocol version is
        /// above 57, in which case the unit is asked. FirmwareUploadAsync compares the image's
        /// product type with this value.
        /// </summary>
        public override async Task<string> GetDeviceBootVersionAsync()
        {
            string deviceBootVersion = DefaultDeviceBootVersion;

            if (Client is not null && FirmwareVersionInfo is not null && FirmwareVersionInfo.ProtocolVersion > 57)
            {
                deviceBootVersion = await Client.A4_GetFirmwareBootVersionAsync();
            }

            return deviceBootVersion;
        }

        /// <summary>
        /// Copies the three version fields between the protocol type and the shared
        /// ConfigurationVersions type.
        /// </summary>
        public override async Task<ConfigurationVersions> GetConfigurationVersionsAsync()
        {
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
            var versions = new IvaProtoMan.ConfigurationVersions()
            {
                Core = value.Core,
                State = value.State,
                Calibration = value.Calibration
            };

            return Client.SetConfigVersionsAsync(versions);
        }

        /// <summary>
        /// Runs in two phases. The first creates and opens the client and checks versions; any
        /// failure there nulls Client, sets Disconnected and rethrows. The second loads
        /// configuration and calibration; a failure there only sets ConfigurationError. After that
        /// phase, whatever its outcome, the charging mode is pushed, polling starts and Connected
        /// fires. Version mismatch and required upgrade return early with the client open but no
        /// polling.
        /// </summary>
        protected override async Task DoConnectAsync(Version coreFirmwareVersion = null, bool updateIfNewer = false)
        {
            await m_semaphore.WaitAsync();

            try
            {
                // Preparing is accepted while connected because FirmwareUploadAsync leaves State
                // at Preparing when it reconnects over USB.
                if (IsConnected && State != CaaState.Preparing)
                {
                    throw new InvalidOperationException($"Cannot connect. Already connected");
                }

                if (Connection is null)
                {
                    throw new InvalidOperationException($"Cannot connect. No interface selected");
                }

                State = CaaState.Connecting;
                Client = null;
                try
                {
                    Log("Creating iVA client");
                    // The connection string's Stream entry picks the stream factory. An unknown
                    // name throws from the dictionary lookup, and the catch below turns that into
                    // Disconnected before rethrowing.
                    var parameters = new ConnectionParameters(Connection.ConnectionString);
                    var streamName = parameters.GetString("Stream");
                    var factory = CaaManager.StreamFactories[streamName];
                    var stream = factory.Create(parameters);
                    stream.Logger = m_logger;

                    Client = new AsyncClient(stream, logger: m_logger);
                    // Only closes flagged as errors trigger a disconnect. closeClient is false
                    // because the stream has already closed, and the message travels as a
                    // ConnectionException to FireDisconnected.
                    Client.Closed += async (s, e) =>
                    {
                        if (e.Error)
                        {
                            await DisconnectAsync(closeClient: false, turnOff: false, exception: new ConnectionException(e.Message));
                        }
                    };

                    Log("Opening iVA client");
                    // The version info returned by the unit is kept in FirmwareVersionInfo, which
                    // later gates boot version queries and firmware upload steps.
                    FirmwareVersionInfo = await Client.OpenAsync();

                    // The protocol names must match exactly; a mismatch throws and ends as
                    // Disconnected through the catch below.
                    if (FirmwareVersionInfo.ProtocolName != Client.VersionInfo.ProtocolName)
                    {
                        throw new InvalidOperationException($"Protocol mismatch. Device Protocol is {FirmwareVersionInfo}. Expected {Client.VersionInfo}");
                    }

                    // An incompatible version stops here with State set to VersionMismatch, so no
                    // configuration is loaded and polling is not started.
                    if (!Client.VersionInfo.IsCompatibleWith(FirmwareVersionInfo))
                    {
                        State = CaaState.VersionMismatch;
                        return;
                    }

                    // The upgrade check runs only when both updateIfNewer and a target version are
                    // given. A firmware version older than the target sets FwRequiresUpgrade and
                    // returns.
                    if (updateIfNewer && coreFirmwareVersion != null)
                    {
                        var fwver = FirmwareInfo.ParseIvaVersion(FirmwareVersionInfo.SoftwareVersion);

                        if (fwver < coreFirmwareVersion)
                        {
                            State = CaaState.FwRequiresUpgrade;
                            return;
                        }
                    }

                    // Feature flags come back as a uint and are cast directly to the Features
                    // enum.
                    m_features = (Enums.Features)await Client.GetFeaturesAsync();
                }
                catch (Exception ex)
                {
                    Log($"Error connecting to iVA: {ex}");
                    Client = null;
                    State = CaaState.Disconnected;
                    throw;
                }

                // Errors from here on do not propagate. The catch sets ConfigurationError and
                // resets the factory calibration, and the finally still connects the device for
                // use.
                try
                {
                    Log("Loading configuration");
                    await LoadConfigurationAsync(CaaResources.ResourceProvider, Path.Combine("Configuration", "Core"));

                    Log("Loading calibration");
                    // The cache file is named after the device Identifier with an .iva extension
                    // under the calibration path, so each unit keeps its own cached copy.
                    var cacheFileName = Path.Combine(CaaResources.CALIBRATION_PATH, Identifier + ".iva");
                    Console.WriteLine($"[Caa] Attempting to load calibration file '{cacheFileName}'");

                    // Load the cal data from the iVA if the cache is out of date
                    if (!await IsCachedCalFileValidAsync(cacheFileName))
                    {
                        // State shows Calibrating only while the calibration is downloaded from
                        // the unit.
                        State = CaaState.Calibrating;
                        await LoadCalFileAsync(cacheFileName);
                    }

                    // Opened in both cases, whether the cache was already valid or was just
                    // rewritten by LoadCalFileAsync.
                    FactoryCalibration.Open(cacheFileName);

                    // Load the OSL calibration, if any
                    var oslFileName = CaaOslCalibrator.GetFileName(this);
                    // The OSL reference plane is optional. If the file is missing nothing happens,
                    // and if reading fails the error is logged and ReferencePlane keeps its
                    // previous value.
                    if (File.Exists(oslFileName))
                    {
                        try
                        {
                            var oslCal = new CaaReferencePlaneData();
                            oslCal.Read(oslFileName);
                            ReferencePlane = oslCal;
                        }
                        catch (Exception ex)
                        {
                            Log("Failed to load reference plane data from {0}. {1}", oslFileName, ex);
                        }
                    }

                    // Same optional pattern for transometer calibration; a read failure is logged
                    // and does not affect the connection state.
                    var transometerFileName = TransometerCalibrator.GetFileName(this);
                    if (File.Exists(transometerFileName))
                    {
                        try
                        {
                            TransometerCalibration.Read(transometerFileName);
                        }
                        catch (Exception ex)
                        {
                            Log("Failed to load transometer calibration data from {0}. {1}", transometerFileName, ex);
                        }
                    }

                    Log("Connected");
                    State = CaaState.Connected;
                }
                catch (Exception ex)
                {
                    m_factoryCalibration = new IvaFactoryCalibration();
                    State = CaaState.ConfigurationError;
                    Log($"Error loading calibration: {ex}");
                }
                finally
                {
                    // Runs after both success and ConfigurationError. The unit receives the cached
                    // charging mode before polling begins and before listeners hear Connected.
                    await Client.SetChargingModeAsync(m_chargeMode.ToIvaProtoman());
                    StartPolling();
                    FireConnected();
                }
            }
            finally
            {
                m_semaphore.Release();
            }
        }

        public override Enums.ChargingMode GetChargingMode() => m_chargeMode;

        /// <summary>
        /// The value is stored even when disconnected, and DoConnectAsync sends it later. When
        /// connected, a send failure is only logged, so callers see no exception.
        /// </summary>
        public override async Task SetChargingModeAsync(Enums.ChargingMode value)
        {
            m_chargeMode = value;

            if (IsConnected)
            {
                try
                {
                    await Client.SetChargingModeAsync(m_chargeMode.ToIvaProtoman());
                }
                catch (Exception ex)
                {
                    Log("Error setting charging mode: {0}", ex);
                }
            }
        }

        /// <summary>
        /// The public overload always closes the client. Only the private one can skip closing, for
        /// streams already closed, or skip state updates, for firmware upload.
        /// </summary>
        public override Task DisconnectAsync(bool turnOff = false) => DisconnectAsync(true, turnOff);

        /// <summary>
        /// Returns at once when State is below Connecting in enum order. Errors while stopping,
        /// turning off or closing are logged and ignored. The finally always nulls Client, and when
        /// updateState is set it marks Disconnected and fires the event with the given exception.
        /// </summary>
        private async Task DisconnectAsync(bool closeClient, bool turnOff, Exception exception = null, bool updateState = true)
        {
            if (State < CaaState.Connecting)
            {
                return;
            }

            if (updateState)
            {
                State = CaaState.Disconnecting;
            }

            try
            {
                StopPolling();
                // Turn-off is sent before the close because it needs the still-open client.
                if (turnOff) await Client.TurnOffAsync();
                if (closeClient) await Client.CloseAsync();
            }
            catch (Exception ex)
            {
                Log("Exception thrown while disconnecting from {0}. Ignoring.\n{1}", Identifier, ex);
            }
            finally
            {
                if (updateState) State = CaaState.Disconnected;
                if (updateState) FireDisconnected(exception);
                Client = null;
            }
        }

        /// <summary>
        /// Does nothing if polling is already on. The delegate is an async lambda, so the thread
        /// ends at the first await that does not complete at once. The loop then continues on
        /// whichever thread resumes it and stops when it next reads m_polling as false.
        /// </summary>
        public override void StartPolling()
        {
            if (!m_polling)
            {
                m_polling = true;
                try
                {
                    m_pollThread = new Thread(new ThreadStart(async () => await ContinuousPollAsync()))
                    {
                        IsBackground = true,
                        Name = "IvaPollThread_" + Identifier
                    };

                    m_pollThread.Start();
                }
                catch (Exception ex)
                {
                    FireError("Failed to start polling thread", ex);
                }
            }
        }

        /// <summary>
        /// Clears the flag and joins the thread for up to 5 s; any exception is logged and ignored,
        /// so callers such as DisconnectAsync continue.
        /// </summary>
        public override void StopPolling()
        {
            try
            {
                if (m_polling)
                {
                    m_polling = false;
                    m_pollThread.Join(5000);
                }
            }
            catch (Exception ex)
            {
                Log("Exception thrown while attempting to stop polling thread from {0}. Ignoring.\n{1}", Identifier, ex);
            }
        }

        /// <summary>
        /// Returns null without touching the unit when the client is missing or closed. The order
        /// is main poll into m_info, then each synth's info, then diagnostics, then the event. An
        /// undervoltage alarm afterwards disconnects and closes the client, but the info from this
        /// poll is still returned.
        /// </summary>
        public async override Task<CaaInfo> PollAsync()
        {
            if (Client != null && Client.IsOpen())
            {
                m_info = new CaaInfo(await Client.PollAsync());
                foreach (var type in m_synths.Keys)
                {
                    await m_synths[type].PollInfoAsync();
                }
                await DiagnosticsPollAsync();
                FirePollDataReceived();
                if (m_info.Alarms.Contains(AlarmFlags.BankUndervoltageFault)) await DisconnectAsync(turnOff: false);
                return m_info;
            }
            return null;
        }

        /// <summary>
        /// Besides returning the diagnostics, it overwrites the cached ADC values and all four
        /// switch and enable states, so the Get methods reflect the unit after each poll.
        /// </summary>
        public async Task<IvaDiagnosticsInfo> DiagnosticsPollAsync()
        {
            var diag_info = new IvaDiagnosticsInfo(await Client.DiagnosticsPollAsync());
            m_adcValues = diag_info.RawAdcValues;
            m_enableState = diag_info.EnableState;
            m_switchState = diag_info.SwitchState;
            m_filterBankSwitches = diag_info.FilterBankSwitches;
            m_sixPortSwitches = diag_info.SixPortSwitches;
            return diag_info;
        }

        public async Task<IvaDebugData> DebugPollAsync()
        {
            return new IvaDebugData(await Client.DebugPollAsync());
        }

        public override VersionInfo ProtomanVersionInfo => Client.VersionInfo;

        /// <summary>
        /// The open check happens once, before the loop. A successful poll resets the error count
        /// and waits 700 ms. A ConnectionException is neither counted nor reported, and the loop
        /// retries without delay. Other errors are reported, and the fifth in a row triggers a
        /// disconnect that closes the client.
        /// </summary>
        private async Task ContinuousPollAsync()
        {
            if (Client != null && Client.IsOpen())
            {
                while (m_polling)
                {
                    try
                    {
                        await PollAsync();
                        m_pollErrors = 0;
                        await Task.Delay(700);
                    }
                    catch (ConnectionException)
                    {
                    }
                    catch (Exception ex)
                    {
                        m_pollErrors++;
                        FireError("Polling exception", ex);
                        if (m_pollErrors >= 5)
                        {
                            // The disconnect calls StopPolling, which clears m_polling, so the
                            // while loop ends after this iteration.
                            await Task.Run(async () => await DisconnectAsync(true, false, new ConnectionException("Error_UnresponsiveIva")));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The timeout is passed through unchanged in milliseconds.
        /// </summary>
        public override Task IdentifyAsync(ushort timeout_ms)
        {
            return Client.IdentifyAsync(timeout_ms);
        }

        /// <summary>
        /// Does nothing while a test is flagged as running. Polling is stopped and
        /// StopThroughputTest restarts it. The new word and loop counts are stored before the
        /// thread starts, and the thread sets m_throughputTesting itself.
        /// </summary>
        public override void StartThroughputTest(int words, int loops)
        {
            if (!m_throughputTesting)
            {
                m_throughputTestWords = words;
                m_throughputTestLoops = loops;
                try
                {
                    StopPolling();
                    Thread.Sleep(500);
                    m_throughputTestingThread = new Thread(new ThreadStart(async () => await ContinuousThroughputTestAsync()))
                    {
                        IsBackground = true,
                        Name = "IvaThroughputTestThread_" + Identifier
                    };

                    m_throughputTestingThread.Start();
                }
                catch (Exception ex)
                {
                    FireError("Failed to start throughput testing thread", ex);
                }
            }
        }
        /// <summary>
        /// Acts only while the flag is set. If the test already stopped itself after an error, the
        /// flag is false and this does nothing, so polling stays off. Otherwise the finally
        /// restarts polling even if stopping failed.
        /// </summary>
        public override void StopThroughputTest()
        {
            if (m_throughputTesting)
            {
                try
                {
                    m_throughputTesting = false;
                    if (!m_throughputTestingThread.Join(5000))
                    {
                    }
                }
                catch (Exception ex)
                {
                    FireError("Failed to stop throughput testing thread", ex);
                }
                finally
                {
                    StartPolling();
                }
            }
        }

        /// <summary>
        /// Each outer pass runs the configured number of send and receive exchanges, then reports
        /// kB/s over the elapsed time. Example: 50 words and 20 loops give 2000 bytes each way,
        /// 4000 in total; in 0.5 s that reports 4000 / 1024 / 0.5 ≈ 7.81. After an error the inner
        /// loop breaks, one final value is still reported, and the while then exits.
        /// </summary>
        private async Task ContinuousThroughputTestAsync()
        {
            m_throughputTesting = true;

            while (m_throughputTesting)
            {
                double txTime_s = 0;
                double rxTime_s = 0;
                var start = DateTime.Now;
                for (int i = 0; i < m_throughputTestLoops; i++)
                {
                    try
                    {
                        var t_start = DateTime.Now;
                        await ThroughputTestSendAsync();
                        txTime_s += new TimeSpan(DateTime.Now.Ticks - t_start.Ticks).TotalSeconds;
                        t_start = DateTime.Now;
                        await ThroughputTestReceiveAsync();
                        rxTime_s += new TimeSpan(DateTime.Now.Ticks - t_start.Ticks).TotalSeconds;
                    }
                    catch (Exception ex)
                    {
                        m_throughputTesting = false;
                        FireError("Throughput test failed", ex);
                        break;
                    }
                }
                var time_S = new TimeSpan(DateTime.Now.Ticks - start.Ticks).TotalSeconds;
                // Each word is a ushort, so it counts as 2 bytes; the received count uses the same
                // formula as the sent count.
                var bytesSent = m_throughputTestWords * 2 * m_throughputTestLoops;
                var bytesReceived = m_throughputTestWords * 2 * m_throughputTestLoops;
                var totalBytes = bytesSent + bytesReceived;
                var speedkBps = totalBytes / 1024d / time_S;
                FireThroughputDataReceived(speedkBps);
            }
        }

        /// <summary>
        /// Sends the sequence 0, 1, 2, … up to the word count minus one.
        /// </summary>
        private Task<bool> ThroughputTestSendAsync()
        {
            var words = new ushort[m_throughputTestWords];
            for (ushort i = 0; i < m_throughputTestWords; i++) words[i] = i;
            return Client.ThroughputTestSendAsync(words);
        }

        private Task<ushort[]> ThroughputTestReceiveAsync()
        {
            return Client.ThroughputTestReceiveAsync();
        }

        public override Enums.Features GetFeatures()
        {
            return m_features;
        }

        /// <summary>
        /// The cache is updated only after the unit accepts the flags.
        /// </summary>
        public override async Task SetFeaturesAsync(Enums.Features value)
        {
            await Client.SetFeaturesAsync((uint)value);
            m_features = value;
        }

        /// <summary>
        /// The stored date is read as UTC. A year of 0, which StoreCalFileAsync writes while
        /// clearing and before a transfer, becomes 2000-01-01 UTC. LoadCalFileAsync uses this date
        /// as the cache file's last-write time.
        /// </summary>
        public override async Task<CalibrationInfo> GetCalibrationInfoAsync()
        {
            var calData = await Client.GetCalDataAsync();
            return new CalibrationInfo()
            {
                Size_bytes = calData.Size,
                CalibrationStoredDate = calData.Date.Year > 0 ? new DateTime(calData.Date.Year, calData.Date.Month, calData.Date.Day, calData.Date.Hour, calData.Date.Minute, calData.Date.Second, DateTimeKind.Utc) : new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc),
                FileFormatId = calData.FileFormatID,
            };
        }

        /// <summary>
        /// Requires a non-zero stored size. It reads blocks by offset into a buffer of exactly that
        /// size and writes the cache file. It stamps the file with the unit's calibration date and
        /// finally checks that the file exists. Any failure during the read or write is wrapped as
        /// an invalid-calibration exception.
        /// </summary>
        public override async Task LoadCalFileAsync(string cacheFileName)
        {
            Console.WriteLine($"[CAL] Attempting to load cal file \"{cacheFileName}\"");
            var calInfo = await GetCalibrationInfoAsync();
            if (calInfo.Size_bytes > 0)
            {
                try
                {
                    string status = "Loading calibration from unit.";
                    FireStatusUpdate(status, 0);
                    var start = DateTime.Now;
                    Console.WriteLine($"[CAL] Reading {calInfo.Size_bytes} bytes from iVA");
                    var buffer = new byte[calInfo.Size_bytes];
                    var fd = new FileData();

                    uint i = 0;
                    while (i < buffer.Length)
                    {
                        // The requested offset is the number of bytes filled so far. Copying stops
                        // at the buffer end, so padding in the final block is dropped: if each
                        // read returned 256 bytes, a 1000-byte calibration takes four reads and
                        // keeps 232 bytes of the last.
                        fd = await Client.GetDataAsync(i);
                        Console.WriteLine($"[CAL] Read {fd.Data.Length} bytes from offset {fd.Offset}");
                        for (int received = 0; received < fd.Data.Length && i < buffer.Length; received++)
                        {
                            buffer[i++] = fd.Data[received];
                        }

                        // Progress is a whole percentage of the bytes received; for example 500 of
                        // 1000 bytes reports 50.
                        FireStatusUpdate(status, (int)(100 * i / buffer.Length));
                    }
                    var time_s = new TimeSpan(DateTime.Now.Ticks - start.Ticks).TotalSeconds;
                    FireStatusUpdate("", 0);
                    var cacheFile = new FileInfo(cacheFileName);
                    // This rate divides by 1000, unlike the throughput test, which divides by
                    // 1024.
                    Console.WriteLine($"[CAL] Finished loading in {time_s:0.0}s, {(buffer.Length / 1000d / time_s):0.0} KB/s. Writing to {cacheFile.FullName}");
                    // Creates any missing folders on the cache path; an existing directory is left
                    // as is.
                    cacheFile.Directory.Create();
                    File.WriteAllBytes(cacheFile.FullName, buffer);
                    // The cache file's timestamp is set to the unit's stored calibration date
                    // rather than the download time.
                    File.SetLastWriteTimeUtc(cacheFile.FullName, calInfo.CalibrationStoredDate);
                }
                catch (Exception ex)
                {
                    throw new Exception("The calibration on the unit is not valid.", ex);
                }
            }
            else
            {
                throw new Exception("No calibration available on the unit.");
            }

            if (!File.Exists(cacheFileName))
            {
                throw new Exception("No calibration available on the unit or locally");
            }
        }

        /// <summary>
        /// A null file name clears the calibration on the unit. Otherwise the file is sent in
        /// blocks, with the header first set to size 0 and a default date. Only after every block
        /// is sent is the header rewritten with the real size and the factory calibration's date.
        /// </summary>
        public override async Task StoreCalFileAsync(string sourceFileName)
        {
            var buffer = new byte[0];
            var clearCal = false;
            var status = "";

            if (sourceFileName != null)
            {
                buffer = File.ReadAllBytes(sourceFileName);
                Console.WriteLine($"CAL: Serialized calibration is {buffer.Length} bytes.");
                status = "Writing calibration to unit.";
            }
            else
            {
                status = "Clearing calibration info...";
                clearCal = true;
            }
            // For a clear the buffer is empty, so this size check always passes.
            if (await Client.GetCalStorageSizeAsync() < buffer.Length)
            {
                throw new InvalidOperationException("Calibration file is too large.");
            }
            FireStatusUpdate(status, 0);
            var calData = new CalData();
            calData.Size = 0;
            calData.Date = new DateTimeT();
            // The header is zeroed before any block is written, so during the transfer the unit
            // reports size 0 and GetCalibrationInfoAsync maps the date to the 2000-01-01 default.
            await Client.SetCalDataAsync(calData);
            if (clearCal) { FireStatusUpdate("Calibration Cleared", 0); return; }
            var fd = new FileData();
            fd.Section = MemorySection.Calibration;
            uint rowPos = 0;
            for (int i = 0; i < buffer.Length; i++)
            {
                // The code writes into fd.Data without allocating it and uses its length as the
                // block size; rowPos tracks how full the current block is.
                fd.Data[rowPos++] = buffer[i];
                if (rowPos >= fd.Data.Length)
                {
                    Console.WriteLine($"CAL: Sending block of {fd.Data.Length} bytes, offset = {fd.Offset}");
                    // EndBlock is true only when the last byte of the file fills a block exactly;
                    // otherwise the padded tail below carries the end flag.
                    fd.EndBlock = i == buffer.Length - 1;
                    // While the unit reports busy, the same block is resent every 2 s before the
                    // offset advances.
                    while (!await Client.A2_SendDataAsync(fd))
                    {
                        Console.WriteLine($"CAL: iVA busy, retrying.");
                        await Task.Delay(2000);
                    }
                    fd.Offset += rowPos;
                    rowPos = 0;
                    FireStatusUpdate(status, 100 * i / buffer.Length);
                }
            }
            // The partial tail is padded with zeros to a full block. Example: 1000 bytes in
            // 256-byte blocks are sent at offsets 0, 256 and 512, and then 232 bytes plus 24 zeros
            // at 768. The header's size of 1000 tells a reader to keep only the real bytes.
            if (rowPos != 0)
            {
                while (rowPos < fd.Data.Length) fd.Data[rowPos++] = 0;
                fd.EndBlock = true;
                Console.WriteLine($"CAL: Sending final block of {fd.Data.Length} bytes, offset = {fd.Offset}");
                while (!await Client.A2_SendDataAsync(fd))
                {
                    Console.WriteLine($"CAL: iVA busy, retrying.");
                    await Task.Delay(2000);
                }
            }
            // The stored date comes from the loaded FactoryCalibration, not from the source file.
            calData.Size = (uint)buffer.Length;
            calData.Date = new DateTimeT
            {
                Year = (ushort)FactoryCalibration.CalDate.Year,
                Month = (byte)FactoryCalibration.CalDate.Month,
                Day = (byte)FactoryCalibration.CalDate.Day,
                Hour = (byte)FactoryCalibration.CalDate.Hour,
                Minute = (byte)FactoryCalibration.CalDate.Minute,
                Second = (byte)FactoryCalibration.CalDate.Second,
            };

            calData.FileFormatID = 0;
            await Client.SetCalDataAsync(calData);
            FireStatusUpdate("", 0);
            Console.WriteLine($"CAL: Stored {calData.Size} bytes to iVA");
        }

        /// <summary>
        /// Sets Preparing and stops polling. It parses the image into named sections, checks the
        /// header's product type against the unit's boot version, and writes the program image for
        /// the other partition, optionally updating the bootloader first. It verifies the CRC,
        /// writes BootData, resets the unit and can reconnect. Any exception fires Update Failed
        /// and returns without FireFirmwareUploaded.
        /// </summary>
        public override async Task FirmwareUploadAsync(System.IO.Stream stream, bool reconnect = false, bool updateBootloader = false)
        {
            State = CaaState.Preparing;
            try
            {
                if (FirmwareVersionInfo.ProtocolVersion < 10)
                    throw new VersionException("The version of firmware on the iVA needs to be manually reprogrammed.");

                StopPolling();

                Dictionary<string, ImageSection> ImageSections = new();
                // Section layout, read with little-endian BinaryReader: a name-length byte, an
                // ASCII name, a ulong location, a ulong instruction count, a byte of bytes per
                // instruction, then count × width data bytes. A repeated section name throws from
                // Dictionary.Add, and disposing the reader also disposes the stream.
                using (BinaryReader reader = new(stream))
                {
                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                    {
                        ImageSection readSection = new();
                        byte sectionNameLength = reader.ReadByte();
                        readSection.Name = Encoding.ASCII.GetString(reader.ReadBytes(sectionNameLength));
                        readSection.Location = reader.ReadUInt64();
                        readSection.InstructionLength = reader.ReadUInt64();
                        readSection.BytesPerInstruction = reader.ReadByte();
                        int sectionByteLength = (int)readSection.InstructionLength * readSection.BytesPerInstruction;
                        readSection.Data = reader.ReadBytes(sectionByteLength);
                        ImageSections.Add(readSection.Name, readSection);
                    }
                }

                string imageProductType = "";
                if (ImageSections.Keys.Contains("Header"))
                {
                    // The product type is header bytes 4 to 19 as ASCII, with trailing NULs
                    // trimmed. It must contain "iVA" and exactly equal GetDeviceBootVersionAsync.
                    imageProductType = Encoding.ASCII.GetString(ImageSections["Header"].Data, 4, 16).Trim('\0');
                }
                else
                {
                    throw new Exception("Missing header in image file");
                }
                if (!imageProductType.Contains("iVA"))
                {
                    throw new Exception("Invalid firmware image file for iVA");
                }
                if (await GetDeviceBootVersionAsync() != imageProductType)
                {
                    throw new Exception("Invalid firmware image file. Image for " + imageProductType + ". Expected " + await GetDeviceBootVersionAsync());
                }

                // The partition byte reported by the unit decides the target. Partition 0 selects
                // ProgramCode2 and sets BootData's first byte to 1; any other value selects
                // ProgramCode1 and sets it to 0.
                byte partition = await Client.A1_GetProgramPartitionAsync();

                string imageFirmwareVersion;

                if (ImageSections.Keys.Contains("BootData"))
                {
                    ImageSection bootSec = ImageSections["BootData"];
                    bootSec.Data[0] = ((partition == 0) ? (byte)1 : (byte)0);

                    imageFirmwareVersion = null;
                    // The version text is read from byte 2 up to the first 0xFF or 0x00. The bytes
                    // '1', '.', '2', 0 give "1.2". If byte 2 is already a terminator the version
                    // stays null, which only affects the status message.
                    for (uint address = 2; address < bootSec.Data.Length; address++)
                    {
                        if (bootSec.Data[address] == 0xff || bootSec.Data[address] == 0x00)
                        {
                            break;
                        }
                        imageFirmwareVersion += Encoding.ASCII.GetString(bootSec.Data, (int)address, 1);
                    }
                }
                else
                {
                    throw new Exception("Missing boot data in image file");
                }

                string requiredImage = (partition == 0) ? "ProgramCode2" : "ProgramCode1";

                FireStatusUpdate($"Firmware Update: ID {imageProductType}, Ver {imageFirmwareVersion}, Image {requiredImage}", -1);

                // Update boot loader if requested
                if (updateBootloader && ImageSections.Keys.Contains("Boot") && FirmwareVersionInfo.ProtocolVersion >= 24)
                {
                    try
                    {
                        bool valid = false;
                        // The retry counter applies only to CRC mismatches; after 12 attempts the
                        // throw ends the loop, and that exception is swallowed below.
                        int retries = 0;
                        while (!valid)
                        {
                            var section = "Boot";
                            ulong crc = await WriteMemorySectionAsync(ImageSections[section], MemorySection.Bootloader);
                            ulong fwcrc = await Client.A3_VerifyDataAsync(MemorySection.Bootloader, crc, ImageSections[section].InstructionLength);
                            if (crc == fwcrc)
                            {
                                valid = true;
                            }
                            else
                            {
                                Console.WriteLine($"{section} - invalid checksum, retrying...");
                                if (retries++ > 10)
                                {
                                    throw new Exception("Failed to validate " + section);
                                }
                            }
                        }
                    }
                    catch { } // Don't really care if this fails. The core image might be okay without updating the bootloader
                }

                // The program image goes to the IVTJump section. BootData is written only after
                // its CRC matches, so a failed verification throws before boot data changes.
                ulong crcComputed = await WriteMemorySectionAsync(ImageSections[requiredImage], MemorySection.IVTJump);
                FireStatusUpdate("Verifying new firmware", -1);
                ulong crcReceived;
                if (FirmwareVersionInfo.ProtocolVersion < 12) crcReceived = crcComputed; // old firmware have broken crc calcs
                else crcReceived = await Client.A3_VerifyDataAsync(MemorySection.IVTJump, crcComputed, ImageSections[requiredImage].InstructionLength);
                if (crcComputed == crcReceived)
                {
                    await WriteMemorySectionAsync(ImageSections["BootData"], MemorySection.BootData);
                }
                else
                {
                    throw new Exception("Failed to validate " + requiredImage);
                }

                // The status text depends on reconnect, telling the user either that reconnection
                // is under way or that they should reconnect manually.
                FireStatusUpdate($"Firmware updated, {(reconnect ? "reconnecting..." : "please reconnect")}", 0);

                try
                {
                    // Best effort.
                    await Client.IssueResetAsync();
                    // When reconnecting over USB, updateState is false, so State stays Preparing
                    // and Disconnected is not fired. DoConnectAsync accepts Preparing, and the 5 s
                    // delay gives the unit time after the reset.
                    await DisconnectAsync(closeClient: true, turnOff: false, updateState: !reconnect || Connection.Type != ConnectionType.Usb);
                    await Task.Delay(5000);
                }
                catch { }
            }
            catch (Exception ex)
            {
                FireError("Update Failed", ex);
                return;
            }

            // Fires only when every step above succeeded; the reconnect uses default connect
            // arguments, so no upgrade check runs.
            FireFirmwareUploaded();
            
            if (reconnect)
            {
                try
                {
                    // Best effort.
                    await DoConnectAsync();
                }
                catch { }
            }
        }

        //Don't call this function without verifying firwmare image files are valid and match product ID!
        private async Task<ulong> WriteMemorySectionAsync(ImageSection imgSec, MemorySection memSec)
        {
            // Sends one image section in blocks from offset 0. It returns a CRC64 over the
            // section's own bytes only, since the zero padding of the last block is not included.
            // The caller compares that CRC with the unit's CRC over the section's instruction
            // length.
            string status = "";
            status = $"Uploading new firmware - {imgSec.Name}...";
            FireStatusUpdate(status, 0);

            var fd = new FileData();
            fd.Offset = 0;
            fd.Section = memSec;
            uint rowPos = 0;
            var crc64 = new CRC64();
            crc64.CRC = 0;

            for (uint i = 0; i < imgSec.Data.Length; i++)
            {
                // The CRC is updated for each real byte before it is copied into the block.
                crc64.Update(imgSec.Data[i]);
                fd.Data[rowPos++] = imgSec.Data[i];
                if (rowPos >= fd.Data.Length)
                {
                    // EndBlock is set only when the section's last byte completes a full block;
                    // otherwise the padded final block below carries it.
                    fd.EndBlock = (i == (imgSec.Data.Length - 1));
                    // A full block may fail 5 times with 2 s waits; the sixth failure throws and
                    // ends the upload.
                    var retries = 5;
                    while (!await Client.A2_SendDataAsync(fd))
                    {
                        if (retries-- > 0)
                        {
                            await Task.Delay(2000);
                        }
                        else
                        {
                            throw new Exception($"Could not update section: {imgSec.Name}");
                        }
                    }
                    fd.Offset += rowPos;
                    rowPos = 0;

                    FireStatusUpdate(status, (int)(100 * i / imgSec.Data.Length));
                }
            }

            if (rowPos != 0)
            {
                while (rowPos < fd.Data.Length) fd.Data[rowPos++] = 0;
                fd.EndBlock = true;
                // The padded final block likewise allows 5 retries 2 s apart before throwing.
                var retries = 0;
                while (!await Client.A2_SendDataAsync(fd))
                {
                    if (++retries > 5)
                    {
                        throw new Exception("Firmware update failed! Restart unit and try upload again");
                    }
                    await Task.Delay(2000);
                }
            }
            
            // Waits 2 s after the last block before returning the CRC for verification.
            await Task.Delay(2000);
            return crc64.CRC;
        }

        public override Task SetCommunicationModeAsync(Enums.CommunicationMode mode)
        {
            // CommsMode is stored before the send, so it changes even if the unit rejects the
            // mode.
            CommsMode = mode;
            return Client.SetCommunicationModeAsync(mode.ToIvaProtoman());
        }

        /// <summary>
        /// A false result becomes a CaaException naming the unit by serial number, which may cost
        /// one more query when the serial number is not cached.
        /// </summary>
        public override async Task BluetoothSyncAsync()
        {
            if (!await Client.BluetoothSyncAsync())
                throw new CaaException($"{await GetSerialNumberAsync()} failed Bluetooth sync.");
        }

        public override async Task GetPiconetClockAsync()
        {
            // Only prints the send ticks, receive ticks, round trip and piconet value,
            // tab-separated, to the console; nothing is returned or stored.
            var data = await Client.GetPiconetClockAsync();
            Console.WriteLine($"{data.SendTicks}\t{data.ReceiveTicks}\t{data.RoundTrip}\t{data.PiconetValue}");
        }

        public override Task ResetAsync() => Client.IssueResetAsync();

        public override Task<uint> TicksToMillisecondsAsync(uint ticks)
        {
            return Client.TicksToMillisecondsAsync(ticks);
        }

        public override Task SyncSetTimerAsync(uint count)
        {
            return Client.SyncSetTimerAsync(count);
        }

        public override Task<uint> SyncGetTimerAsync()
        {
            return Client.SyncGetTimerAsync();
        }

        /// <summary>
        /// Opens the FTDI device whose serial number equals Identifier and sets its latency; any
        /// failure, such as a non-USB connection, is ignored.
        /// </summary>
        public override void SetUSBLatencyTimer(byte timeout_ms = 16)
        {
            try
            {
                FTUSB.CreateBySerialNumber(Identifier).SetLatencyTimer(timeout_ms);
            }
            catch { }
        }

        /// <summary>
        /// Builds the Guid from the bytes the unit returns; SetSyncGuidAsync sends
        /// Guid.ToByteArray, so a value set and read back gives the same Guid.
        /// </summary>
        public override async Task<Guid> GetSyncGuidAsync()
        {
            return new Guid(await Client.GetSyncGUIDAsync());
        }

        public override Task SetSyncGuidAsync(Guid guid)
        {
            return Client.SetSyncGUIDAsync(guid.ToByteArray());
        }

        /// <summary>
        /// Picks the factory receiver table for a state. TransferLoss, Port3Absolute and
        /// Port4Absolute share the ReturnLoss table. Any other state, for example Port5Absolute or
        /// AuxInput1, throws ArgumentException.
        /// </summary>
        public static IvaCal IvaCalForInstrumentState(InstrumentState instrumentState) => instrumentState switch
        {
            InstrumentState.ReceiveHighPower => IvaCal.ReceiveHighPower,
            InstrumentState.ReceiveLowPower => IvaCal.ReceiveLowPower,
            InstrumentState.ReturnLoss => IvaCal.ReturnLoss,
            InstrumentState.TransferLoss => IvaCal.ReturnLoss,
            InstrumentState.Port3Absolute => IvaCal.ReturnLoss,
            InstrumentState.Port4Absolute => IvaCal.ReturnLoss,
            _ => throw new ArgumentException($"Unsupported instrument state: {instrumentState}.", nameof(instrumentState))
        };

        /// <summary>
        /// Returns null with a console message when the state's table is missing or invalid, or
        /// when the sweep has no receiver temperature. Coefficients default to the table's own.
        /// Each sweep point yields 4 values for AllPorts and 1 otherwise: a 3-point AllPorts sweep
        /// returns 3 arrays of 4.
        /// </summary>
        internal override List<double[]> Calibrate(SweepData sweepData, SerializableSortedList<double, double> temperatureCoefficients = null)
        {
            IvaCal cal = IvaCalForInstrumentState(sweepData.InstrumentState);

            if (!m_factoryCalibration.ReceiverData.ContainsKey(cal))
            {
                Console.WriteLine($"No calibration available for {cal}.");
                return null;
            }
            else if (!m_factoryCalibration.ReceiverData[cal].IsValid)
            {
                Console.WriteLine($"Invalid factory calibration for {cal}.");
                return null;
            }
            else if (sweepData.ReceiverTemperature_C == null)
            {
                Console.WriteLine($"No temperature compensation for {cal}.");
                return null;
            }

            List<double[]> values = new List<double[]>();
            var data = m_factoryCalibration.ReceiverData[cal];

            temperatureCoefficients ??= data.TemperatureCoefficients;
            // In time mode points are times, and every point is calibrated at the sweep's first
            // frequency; otherwise each point's own frequency is used.
            List<double> points = sweepData.TimeMode ? sweepData.Times_ms : sweepData.Frequencies_kHz;
            for (int sweepPoint = 0; sweepPoint < points.Count; sweepPoint++)
            {
                var pointValues = new double[sweepData.Mode == AdcMode.AllPorts ? 4 : 1];
                for (int port = 0; port < pointValues.Length; port++)
                {
                    pointValues[port] = data.GetCalibratedPointWithTemperatureCoeffcients(sweepData.LoInjectionSide[sweepPoint][port],
                                                                                        temperatureCoefficients,
                                                                                        sweepData.TimeMode ? sweepData.Frequencies_kHz[0] : points[sweepPoint],
                                                                                        sweepData.RawValues[sweepPoint][port],
                                                                                        sweepData.ReceiverTemperature_C);
                }
                values.Add(pointValues);
            }
            return values;
        }
    }
}
