/*
 * Serves one side of a request/reply message protocol over a ProtoMan stream. Each incoming
 * message is decoded by its one-byte id and passed to an abstract handler that a subclass
 * implements; the subclass answers through protected methods whose names end in Return, and each
 * of these writes its reply under the same id. Accept builds a Core over a Link on the supplied
 * stream and hooks its message and close events. It must run before IsOpen, Close or any reply,
 * because _Core is only assigned there. _Core_MessageReceived reads each request's arguments
 * synchronously and then queues the handler on the thread pool, so handlers may run concurrently
 * and reply in any order, and a close of the Core is re-raised as this object's Closed event.
 */
using System;
using System.Threading;
using System.Reflection;

using Gardezo.Platform;
using Gardezo.Platform.ProtoMan;

namespace Gardezo.CaaCore.IwaProtoMan
{
    /// <summary>
    /// Subclasses supply the device behaviour by overriding every abstract handler. The base class
    /// owns framing and argument decoding. Every handler returns void, so no answer comes back as a
    /// return value; each one goes out as a separate message through a Return method.
    /// </summary>
    public abstract class Server
    {
        /// <summary>
        /// Assigned only by Accept and used by dispatch and by every Return method. It stays null
        /// until Accept runs, so IsOpen, Close and all replies depend on Accept having been called
        /// first.
        /// </summary>
        private Core _Core;

        /// <summary>
        /// Stored by the constructor and read only in Accept, which rejects null with a
        /// ConnectionException. A null stream therefore passes construction and fails only when
        /// Accept is called.
        /// </summary>
        private Gardezo.Platform.ProtoMan.Stream _Stream;

        /// <summary>
        /// When true, Accept passes _Logger to the Link; when false the Link gets null. The logger
        /// given to the constructor therefore reaches the Link only in debug mode.
        /// </summary>
        private bool _Debug;

        //
        // Subclass ProtoMan overrides
        //

        protected abstract void A1_GetProgramPartition();

        /// <summary>
        /// Runs on a thread-pool thread after message 0x03 has been decoded into a FileData by
        /// FileData.Read. The answer is A2_SendDataReturn, which carries a single bool.
        /// </summary>
        protected abstract void A2_SendData(FileData data);

        /// <summary>
        /// Arguments come from message 0x04 in wire order: one byte cast to MemorySection, then two
        /// unsigned 64-bit values. The answer is A3_VerifyDataReturn with one unsigned 64-bit
        /// value.
        /// </summary>
        protected abstract void A3_VerifyData(MemorySection section, ulong checksum, ulong iLength);

        protected abstract void A4_GetFirmwareBootVersion();

        /// <summary>
        /// Handlers without parameters belong to requests with an empty payload, and dispatch reads
        /// nothing after the id before queueing them. Poll (0x45), for example, is answered by
        /// PollReturn, which writes an Info through that type's own Write.
        /// </summary>
        protected abstract void Poll();

        protected abstract void DiagnosticsPoll();

        protected abstract void DebugPoll();

        /// <summary>
        /// pnum has already been decoded from a zero-terminated ASCII field of at most 15 bytes. If
        /// the field is longer, dispatch throws and this handler is never called.
        /// </summary>
        protected abstract void SetPartNumber(string pnum);

        protected abstract void GetPartNumber();

        protected abstract void SetBuildStandard(string bs);

        protected abstract void GetBuildStandard();

        protected abstract void SetSerialNumber(string snum);

        protected abstract void GetSerialNumber();

        protected abstract void SetConfigVersions(ConfigurationVersions vers);

        protected abstract void GetConfigVersions();

        protected abstract void SetCalData(CalData calData);

        protected abstract void GetCalData();

        protected abstract void ClearAlarms();

        /// <summary>
        /// timeout_ms is the unsigned 16-bit value read from message 0x43. The acknowledgement,
        /// IdentifyReturn, carries no payload.
        /// </summary>
        protected abstract void Identify(ushort timeout_ms);

        protected abstract void GetEEPROMWriteCount();

        protected abstract void SetCommunicationMode(CommunicationMode mode);

        protected abstract void SetChargingMode(ChargingMode mode);

        protected abstract void TurnOff();

        protected abstract void BtLeInit();

        protected abstract void BtLeGetStatus();

        protected abstract void BtLeSayHello();

        protected abstract void BtLeSendMessage(string msg);

        protected abstract void BtLeReadMessage();

        protected abstract void BtLeGetConnected();

        protected abstract void BtLeGetDiagData();

        protected abstract void BtLeGetTxPower();

        /// <summary>
        /// Both powers arrive as signed 16-bit values, minimum first, so negative values arrive
        /// intact. The answer carries a 32-bit unsigned result.
        /// </summary>
        protected abstract void BtLeSetTxPower(short min_power_ddBm, short max_power_ddBm);

        protected abstract void BtLeGetConnectionParams();

        protected abstract void BtLeStartPeriodicAdvertising();

        protected abstract void BtLeStopPeriodicAdvertising();

        protected abstract void BtLeGetPeriodicAdvertisingStatus();

        protected abstract void BtLeStart();

        protected abstract void BtLeStop();

        protected abstract void BtLeGetState();

        protected abstract void BtLeNcpDfuGetMode();

        protected abstract void BtLeNcpDfuGetStatus();

        protected abstract void BtLeNcpDfuGetBootloaderVersion();

        protected abstract void BtLeNcpDfuStart();

        protected abstract void BtLeNcpDfuUploadStart();

        /// <summary>
        /// data holds between 0 and 200 bytes and is prefixed on the wire by a 16-bit count.
        /// Dispatch rejects counts above 200 before it reads any element.
        /// </summary>
        protected abstract void BtLeNcpDfuUploadData(byte[] data);

        protected abstract void BtLeNcpDfuUploadFinish();

        protected abstract void SetInstrumentState(InstrumentState state);

        protected abstract void GetInstrumentState();

        protected abstract void SetPowerMode(PowerMode mode);

        protected abstract void GetPowerMode();

        protected abstract void GetMeasurementMode();

        protected abstract void GetRxHighLowSwitchFreq_Hz();

        protected abstract void SetRxHighLowSwitchFreq_Hz(ulong rxHighLowSwitchFreq_Hz);

        /// <summary>
        /// Unlike most getters, this one takes an argument: the InstrumentState byte that selects
        /// which definition GetInstrumentStateDefinitionReturn should send back.
        /// </summary>
        protected abstract void GetInstrumentStateDefinition(InstrumentState state);

        protected abstract void SetInstrumentStateDefinition(InstrumentState state, InstrumentStateDefinition stateDefinition);

        protected abstract void GetLo1FilterBankCount();

        protected abstract void GetLo1FilterBankDefinition(byte location);

        protected abstract void SetLo1FilterBankDefinition(byte location, Lo1FilterBankDefinition definition);

        protected abstract void GetStimFilterBankCount();

        protected abstract void GetStimFilterBankDefinition(byte location);

        protected abstract void SetStimFilterBankDefinition(byte location, StimFilterBankDefinition definition);

        protected abstract void GetSwitchState();

        /// <summary>
        /// state has been decoded by SwitchState.Read from message 0x5D. The matching getter's
        /// reply writes the same type through SwitchState.Write, so both directions share one
        /// layout.
        /// </summary>
        protected abstract void SetSwitchState(SwitchState state);

        protected abstract void GetFilterBankSwitchState();

        protected abstract void SetFilterBankSwitchState(FilterBankSwitchState state);

        protected abstract void GetEnableState();

        protected abstract void SetEnableState(EnableState state);

        protected abstract void GetLedState();

        protected abstract void SetLedState(LedState state);

        protected abstract void SetupCalibration(InstrumentState state, ADCParams adcParams);

        protected abstract void GetCalStorageSize();

        /// <summary>
        /// offset is the unsigned 32-bit value read from message 0x24. The reply,
        /// GetCalibrationFileDataReturn, encodes a CalibrationFileData through its own Write.
        /// </summary>
        protected abstract void GetCalibrationFileData(uint offset);

        protected abstract void SendCalibrationFileData(CalibrationFileData data);

        /// <summary>
        /// Receives at most 3 synth operations and at most 8 sweep ranges. Each array is sized on
        /// the wire by a 16-bit count, and the remaining scalars follow in parameter order.
        /// </summary>
        protected abstract void SetupSweep(InstrumentState state, SynthOperation[] synthOp, Range[] sweepRanges_Hz, uint numberSweeps, LOInjectionSide lo1InjectionSide, ulong altFreq_Hz, bool simpleData);

        protected abstract void SetupRxSwitching(bool rxSwitchingEnabled, ushort rxHighFreq_MHz, ushort rxHighThreshold, float rxHighSlope, ushort rxLowFreq_MHz, ushort rxLowThreshold, float rxLowSlope);

        /// <summary>
        /// mode is a single byte cast to MeasurementMode. StartMeasurementReturn answers with a
        /// bool, as StopMeasurementReturn does for StopMeasurement.
        /// </summary>
        protected abstract void StartMeasurement(MeasurementMode mode);

        protected abstract void StopMeasurement();

        protected abstract void GetSweepStatus();

        protected abstract void GetSweepData();

        protected abstract void GetSimpleSweepData();

        protected abstract void GetRawADCValues();

        protected abstract void SetADCMode(ADC_Mode mode);

        protected abstract void GetADCMode();

        protected abstract void GetADCParams();

        protected abstract void SetADCParams(ADCParams adcParams);

        protected abstract void SynthPoll(Synth device);

        protected abstract void SetSynthFrequency(Synth device, ulong freq_Hz);

        /// <summary>
        /// Here freq_Hz is read as a 32-bit unsigned value, whereas SetSynthFrequency reads a
        /// 64-bit frequency. The two requests differ in payload width even though the parameter
        /// names match.
        /// </summary>
        protected abstract void SetSynthResolution(Synth device, uint freq_Hz);

        protected abstract void SetSynthPower(Synth device, SynthPower power);

        protected abstract void SetSynthMode(Synth device, SynthMode mode);

        protected abstract void SetSynthAlgorithm(Synth device, SynthAlgorithm algorithm);

        protected abstract void SetSynthOutputChannel(Synth device, SynthOutputChannel outputChannel);

        protected abstract void SetSynthPhaseAdjustEnabled(Synth device, bool enabled);

        protected abstract void SetSynthPhaseAdjustValue(Synth device, uint value);

        protected abstract void IncrementSynthPhase(Synth device);

        /// <summary>
        /// The only synth setter without a Synth device argument. Its request carries just the
        /// 32-bit float.
        /// </summary>
        protected abstract void SetSynthCorrectionPPM(float ppm);

        protected abstract void GetSynthCorrectionPPM();

        protected abstract void GetSynthRegVal(Synth device, byte reg);

        protected abstract void SetSynthKeyVal(Synth device, byte key, uint val);

        protected abstract void SetTransmitterFrequency(ulong frequency_Hz);

        protected abstract void GetTransmitterFrequency();

        protected abstract void SetTransmitterAttenuation(byte attenuatorValue);

        protected abstract void GetTransmitterAttenuation();

        protected abstract void SetReceiverFrequency(ulong frequency_Hz);

        protected abstract void GetReceiverFrequency();

        protected abstract void SetReceiverLOInjectionSide(LOInjectionSide side);

        protected abstract void GetReceiverLOInjectionSide();

        protected abstract void SetReceiverIFFilterFreqOffset(float offset_kHz);

        protected abstract void GetReceiverIFFilterFreqOffset();

        /// <summary>
        /// data holds at most 125 unsigned 16-bit values. ThroughputTestReceiveReturn enforces the
        /// same limit of 125 on what it sends.
        /// </summary>
        protected abstract void ThroughputTestSend(ushort[] data);

        protected abstract void ThroughputTestReceive();

        protected abstract void SetFeatures(uint value);

        protected abstract void GetFeatures();

        /// <summary>
        /// Dispatched from message 0x01. Id 0x00 is absent from the dispatch switch and is written
        /// only by ProtoManException.
        /// </summary>
        protected abstract void IssueReset();

        //
        // PROTOMAN END
        //

        public event EventHandler<ClosedEventArgs> Closed;

        /// <summary>
        /// Built once per instance from a fixed prefix followed by the executing assembly's version
        /// in System.Version.ToString form, for example 1.2.3.4. Accept hands it to _Core.Accept,
        /// so changing either part changes what is passed when the connection is accepted.
        /// </summary>
        public readonly VersionInfo VersionInfo = new VersionInfo("2;Iwa;29;" + Assembly.GetExecutingAssembly().GetName().Version.ToString());

        /// <summary>
        /// Default logger. It is replaced only when the constructor receives a non-null logger, and
        /// Accept passes it on only when debug is true.
        /// </summary>
        private ILogger _Logger = new Logger(null, true);

        /// <summary>
        /// Only stores its arguments. No connection work happens until Accept, so construction does
        /// not fail on a null stream.
        /// </summary>
        public Server(Gardezo.Platform.ProtoMan.Stream stream, bool debug, ILogger logger)
        {
            _Stream = stream;
            _Debug = debug;
            if (logger != null)
            {
                _Logger = logger;
            }
        }

        /// <summary>
        /// Must run before any member that touches _Core. Each call throws on a null stream or
        /// replaces _Core with a newly built Core wired to this object's handlers.
        /// </summary>
        public void Accept()
        {
            if (_Stream == null)
            {
                throw new ConnectionException("No communications layer provided");
            }

            // The Link wraps the stream with the fixed argument 0 and, in debug mode only, the
            // logger. The Core built on it carries every read and write in this class.
            _Core = new Core(new Link(_Stream, 0, (_Debug ? _Logger : null)));
            // Both handlers are attached before _Core.Accept runs. Any message or close the Core
            // raises from then on is already routed to this object.
            _Core.MessageReceived += _Core_MessageReceived;
            _Core.Closed += _Core_Closed;
            _Core.Accept(VersionInfo);
        }

        /// <summary>
        /// Reports the Core's state directly. Before Accept, _Core is null and this call throws
        /// NullReferenceException.
        /// </summary>
        public bool IsOpen()
        {
            return _Core.IsOpen();
        }

        /// <summary>
        /// Closes through the Core. If the Core raises its Closed event as a result, callers see it
        /// through _Core_Closed and this object's Closed event, not through a return value.
        /// </summary>
        public void Close()
        {
            _Core.Close();
        }

        /// <summary>
        /// Every Return method uses the same frame: WriteMessageBegin with the request's id, the
        /// payload fields, then WriteMessageEnd. The id matches the one dispatch uses for the
        /// request, here 0x02 for both A1_GetProgramPartition and its reply.
        /// </summary>
        protected void A1_GetProgramPartitionReturn(byte retVal)
        {
            _Core.WriteMessageBegin(0x02);
            _Core.WriteByte(retVal);
            _Core.WriteMessageEnd();
        }
        
        /// <summary>
        /// A bool result goes out through WriteBool, and each scalar reply uses the Core writer
        /// that matches its C# type. The width on the wire therefore follows the parameter type.
        /// </summary>
        protected void A2_SendDataReturn(bool retVal)
        {
            _Core.WriteMessageBegin(0x03);
            _Core.WriteBool(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void A3_VerifyDataReturn(ulong retVal)
        {
            _Core.WriteMessageBegin(0x04);
            _Core.WriteUInt64(retVal);
            _Core.WriteMessageEnd();
        }
        
        /// <summary>
        /// Strings are sent as their ASCII bytes followed by one zero terminator, so the field
        /// takes the length plus one byte. Encoding.ASCII turns characters outside ASCII into '?',
        /// and a null retVal makes GetBytes throw ArgumentNullException.
        /// </summary>
        protected void A4_GetFirmwareBootVersionReturn(string retVal)
        {
            _Core.WriteMessageBegin(0x05);
            byte[] retVal_internal = System.Text.Encoding.ASCII.GetBytes(retVal);
            // The limit counts bytes without the terminator. A 17-byte version goes out as 18
            // bytes, and an 18-byte one throws.
            if (retVal_internal.Length > 17)
            {
                throw new Exception(string.Format("Sent string length of {0} for retVal exceeds maximum size of 17", retVal_internal.Length));
            }
            for (int retVal_idx = 0; retVal_idx < retVal_internal.Length; ++retVal_idx)
            {
                _Core.WriteByte(retVal_internal[retVal_idx]);
            }
            // The terminator tells the receiver where the string ends. It is written even for an
            // empty string, which goes out as a single zero byte.
            _Core.WriteByte(0);
            _Core.WriteMessageEnd();
        }
        
        /// <summary>
        /// Composite replies leave their payload encoding to the value's own Write method, so the
        /// field layout of an Info is defined by that type and not here.
        /// </summary>
        protected void PollReturn(Info retVal)
        {
            _Core.WriteMessageBegin(0x45);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }
        
        protected void DiagnosticsPollReturn(DiagnosticsInfo retVal)
        {
            _Core.WriteMessageBegin(0x1F);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }
        
        protected void DebugPollReturn(DebugData retVal)
        {
            _Core.WriteMessageBegin(0x1E);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }
        
        /// <summary>
        /// A setter with nothing to report answers with an empty frame under the request id, and
        /// that frame serves as the acknowledgement.
        /// </summary>
        protected void SetPartNumberReturn()
        {
            _Core.WriteMessageBegin(0x55);
            _Core.WriteMessageEnd();
        }
        
        /// <summary>
        /// Part numbers are capped at 15 ASCII bytes. This matches the 16-byte buffer (15
        /// characters plus terminator) that dispatch uses when it receives message 0x55.
        /// </summary>
        protected void GetPartNumberReturn(string retVal)
        {
            _Core.WriteMessageBegin(0x31);
            byte[] retVal_internal = System.Text.Encoding.ASCII.GetBytes(retVal);
            if (retVal_internal.Length > 15)
            {
                throw new Exception(string.Format("Sent string length of {0} for retVal exceeds maximum size of 15", retVal_internal.Length));
            }
            for (int retVal_idx = 0; retVal_idx < retVal_internal.Length; ++retVal_idx)
            {
                _Core.WriteByte(retVal_internal[retVal_idx]);
            }
            _Core.WriteByte(0);
            _Core.WriteMessageEnd();
        }
        
        protected void SetBuildStandardReturn()
        {
            _Core.WriteMessageBegin(0x49);
            _Core.WriteMessageEnd();
        }
        
        /// <summary>
        /// Build standards are capped at 5 bytes, the same limit the 6-byte receive buffer for 0x49
        /// enforces. For example, "AB" goes out as 'A', 'B', 0.
        /// </summary>
        protected void GetBuildStandardReturn(string retVal)
        {
            _Core.WriteMessageBegin(0x22);
            byte[] retVal_internal = System.Text.Encoding.ASCII.GetBytes(retVal);
            if (retVal_internal.Length > 5)
            {
                throw new Exception(string.Format("Sent string length of {0} for retVal exceeds maximum size of 5", retVal_internal.Length));
            }
            for (int retVal_idx = 0; retVal_idx < retVal_internal.Length; ++retVal_idx)
            {
                _Core.WriteByte(retVal_internal[retVal_idx]);
            }
            _Core.WriteByte(0);
            _Core.WriteMessageEnd();
        }
        
        protected void SetSerialNumberReturn()
        {
            _Core.WriteMessageBegin(0x5B);
            _Core.WriteMessageEnd();
        }
        
        /// <summary>
        /// Serial numbers are capped at 12 bytes, which mirrors the 13-byte receive buffer for
        /// message 0x5B.
        /// </summary>
        protected void GetSerialNumberReturn(string retVal)
        {
            _Core.WriteMessageBegin(0x38);
            byte[] retVal_internal = System.Text.Encoding.ASCII.GetBytes(retVal);
            if (retVal_internal.Length > 12)
            {
                throw new Exception(string.Format("Sent string length of {0} for retVal exceeds maximum size of 12", retVal_internal.Length));
            }
            for (int retVal_idx = 0; retVal_idx < retVal_internal.Length; ++retVal_idx)
            {
                _Core.WriteByte(retVal_internal[retVal_idx]);
            }
            _Core.WriteByte(0);
            _Core.WriteMessageEnd();
        }
        
        protected void SetConfigVersionsReturn()
        {
            _Core.WriteMessageBegin(0x4D);
            _Core.WriteMessageEnd();
        }
        
        protected void GetConfigVersionsReturn(ConfigurationVersions retVal)
        {
            _Core.WriteMessageBegin(0x26);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }
        
        protected void SetCalDataReturn()
        {
            _Core.WriteMessageBegin(0x4A);
            _Core.WriteMessageEnd();
        }
        
        protected void GetCalDataReturn(CalData retVal)
        {
            _Core.WriteMessageBegin(0x23);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }
        
        protected void ClearAlarmsReturn()
        {
            _Core.WriteMessageBegin(0x1D);
            _Core.WriteMessageEnd();
        }
        
        protected void IdentifyReturn()
        {
            _Core.WriteMessageBegin(0x43);
            _Core.WriteMessageEnd();
        }
        
        protected void GetEEPROMWriteCountReturn(uint retVal)
        {
            _Core.WriteMessageBegin(0x27);
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void SetCommunicationModeReturn()
        {
            _Core.WriteMessageBegin(0x4C);
            _Core.WriteMessageEnd();
        }
        
        protected void SetChargingModeReturn()
        {
            _Core.WriteMessageBegin(0x4B);
            _Core.WriteMessageEnd();
        }
        
        protected void TurnOffReturn()
        {
            _Core.WriteMessageBegin(0x72);
            _Core.WriteMessageEnd();
        }
        
        /// <summary>
        /// The BtLe replies that report a result code send it as an unsigned 32-bit value through
        /// WriteUInt32.
        /// </summary>
        protected void BtLeInitReturn(uint retVal)
        {
            _Core.WriteMessageBegin(0x0D);
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void BtLeGetStatusReturn(uint retVal)
        {
            _Core.WriteMessageBegin(0x0B);
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void BtLeSayHelloReturn(uint retVal)
        {
            _Core.WriteMessageBegin(0x16);
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void BtLeSendMessageReturn(uint retVal)
        {
            _Core.WriteMessageBegin(0x17);
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }
        
        /// <summary>
        /// Text read back is capped at 10 bytes, the same limit dispatch applies to incoming
        /// BtLeSendMessage text in message 0x17.
        /// </summary>
        protected void BtLeReadMessageReturn(string retVal)
        {
            _Core.WriteMessageBegin(0x15);
            byte[] retVal_internal = System.Text.Encoding.ASCII.GetBytes(retVal);
            if (retVal_internal.Length > 10)
            {
                throw new Exception(string.Format("Sent string length of {0} for retVal exceeds maximum size of 10", retVal_internal.Length));
            }
            for (int retVal_idx = 0; retVal_idx < retVal_internal.Length; ++retVal_idx)
            {
                _Core.WriteByte(retVal_internal[retVal_idx]);
            }
            _Core.WriteByte(0);
            _Core.WriteMessageEnd();
        }
        
        protected void BtLeGetConnectedReturn(bool retVal)
        {
            _Core.WriteMessageBegin(0x06);
            _Core.WriteBool(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void BtLeGetDiagDataReturn(BtLeDiagnosticsData retVal)
        {
            _Core.WriteMessageBegin(0x08);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }
        
        protected void BtLeGetTxPowerReturn(BtLeTxPowerData retVal)
        {
            _Core.WriteMessageBegin(0x0C);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }
        
        protected void BtLeSetTxPowerReturn(uint retVal)
        {
            _Core.WriteMessageBegin(0x18);
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void BtLeGetConnectionParamsReturn(BtLeConnectionParams retVal)
        {
            _Core.WriteMessageBegin(0x07);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }
        
        protected void BtLeStartPeriodicAdvertisingReturn(uint retVal)
        {
            _Core.WriteMessageBegin(0x1A);
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void BtLeStopPeriodicAdvertisingReturn(uint retVal)
        {
            _Core.WriteMessageBegin(0x1C);
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void BtLeGetPeriodicAdvertisingStatusReturn(uint retVal)
        {
            _Core.WriteMessageBegin(0x09);
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void BtLeStartReturn(uint retVal)
        {
            _Core.WriteMessageBegin(0x19);
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void BtLeStopReturn(uint retVal)
        {
            _Core.WriteMessageBegin(0x1B);
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }
        
        /// <summary>
        /// The state goes out as an unsigned 16-bit value, unlike the BtLe replies that carry
        /// 32-bit unsigned result codes.
        /// </summary>
        protected void BtLeGetStateReturn(ushort retVal)
        {
            _Core.WriteMessageBegin(0x0A);
            _Core.WriteUInt16(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void BtLeNcpDfuGetModeReturn(bool retVal)
        {
            _Core.WriteMessageBegin(0x0F);
            _Core.WriteBool(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void BtLeNcpDfuGetStatusReturn(uint retVal)
        {
            _Core.WriteMessageBegin(0x10);
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void BtLeNcpDfuGetBootloaderVersionReturn(uint retVal)
        {
            _Core.WriteMessageBegin(0x0E);
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }
        
        /// <summary>
        /// Among the DFU replies, only the start acknowledgement carries no result. Upload start,
        /// upload data and upload finish each return a 32-bit value.
        /// </summary>
        protected void BtLeNcpDfuStartReturn()
        {
            _Core.WriteMessageBegin(0x11);
            _Core.WriteMessageEnd();
        }
        
        protected void BtLeNcpDfuUploadStartReturn(uint retVal)
        {
            _Core.WriteMessageBegin(0x14);
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void BtLeNcpDfuUploadDataReturn(uint retVal)
        {
            _Core.WriteMessageBegin(0x12);
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void BtLeNcpDfuUploadFinishReturn(uint retVal)
        {
            _Core.WriteMessageBegin(0x13);
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void SetInstrumentStateReturn()
        {
            _Core.WriteMessageBegin(0x51);
            _Core.WriteMessageEnd();
        }
        
        /// <summary>
        /// Enum values are sent as one byte cast from the enum, matching the way dispatch reads
        /// InstrumentState with ReadByte. If the enum's underlying type is wider than a byte, only
        /// its low 8 bits are sent.
        /// </summary>
        protected void GetInstrumentStateReturn(InstrumentState retVal)
        {
            _Core.WriteMessageBegin(0x2B);
            _Core.WriteByte((byte)retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void SetPowerModeReturn()
        {
            _Core.WriteMessageBegin(0x56);
            _Core.WriteMessageEnd();
        }
        
        protected void GetPowerModeReturn(PowerMode retVal)
        {
            _Core.WriteMessageBegin(0x32);
            _Core.WriteByte((byte)retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void GetMeasurementModeReturn(MeasurementMode retVal)
        {
            _Core.WriteMessageBegin(0x30);
            _Core.WriteByte((byte)retVal);
            _Core.WriteMessageEnd();
        }
        
        /// <summary>
        /// Frequencies in Hz go out whole through WriteUInt64, the same width
        /// SetRxHighLowSwitchFreq_Hz reads in message 0x5A.
        /// </summary>
        protected void GetRxHighLowSwitchFreq_HzReturn(ulong retVal)
        {
            _Core.WriteMessageBegin(0x37);
            _Core.WriteUInt64(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void SetRxHighLowSwitchFreq_HzReturn()
        {
            _Core.WriteMessageBegin(0x5A);
            _Core.WriteMessageEnd();
        }
        
        protected void GetInstrumentStateDefinitionReturn(InstrumentStateDefinition retVal)
        {
            _Core.WriteMessageBegin(0x2C);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }
        
        protected void SetInstrumentStateDefinitionReturn()
        {
            _Core.WriteMessageBegin(0x52);
            _Core.WriteMessageEnd();
        }
        
        /// <summary>
        /// The count is a single byte, so at most 255 banks can be reported. The locations used by
        /// the definition get and set requests are single bytes as well.
        /// </summary>
        protected void GetLo1FilterBankCountReturn(byte retVal)
        {
            _Core.WriteMessageBegin(0x2E);
            _Core.WriteByte(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void GetLo1FilterBankDefinitionReturn(Lo1FilterBankDefinition retVal)
        {
            _Core.WriteMessageBegin(0x2F);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }
        
        protected void SetLo1FilterBankDefinitionReturn()
        {
            _Core.WriteMessageBegin(0x54);
            _Core.WriteMessageEnd();
        }
        
        protected void GetStimFilterBankCountReturn(byte retVal)
        {
            _Core.WriteMessageBegin(0x3A);
            _Core.WriteByte(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void GetStimFilterBankDefinitionReturn(StimFilterBankDefinition retVal)
        {
            _Core.WriteMessageBegin(0x3B);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }
        
        protected void SetStimFilterBankDefinitionReturn()
        {
            _Core.WriteMessageBegin(0x5C);
            _Core.WriteMessageEnd();
        }
        
        protected void GetSwitchStateReturn(SwitchState retVal)
        {
            _Core.WriteMessageBegin(0x3E);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }
        
        protected void SetSwitchStateReturn()
        {
            _Core.WriteMessageBegin(0x5D);
            _Core.WriteMessageEnd();
        }
        
        protected void GetFilterBankSwitchStateReturn(FilterBankSwitchState retVal)
        {
            _Core.WriteMessageBegin(0x2A);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }
        
        protected void SetFilterBankSwitchStateReturn()
        {
            _Core.WriteMessageBegin(0x50);
            _Core.WriteMessageEnd();
        }
        
        protected void GetEnableStateReturn(EnableState retVal)
        {
            _Core.WriteMessageBegin(0x28);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }
        
        protected void SetEnableStateReturn()
        {
            _Core.WriteMessageBegin(0x4E);
            _Core.WriteMessageEnd();
        }
        
        protected void GetLedStateReturn(LedState retVal)
        {
            _Core.WriteMessageBegin(0x2D);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }
        
        protected void SetLedStateReturn()
        {
            _Core.WriteMessageBegin(0x53);
            _Core.WriteMessageEnd();
        }
        
        protected void SetupCalibrationReturn()
        {
            _Core.WriteMessageBegin(0x6A);
            _Core.WriteMessageEnd();
        }
        
        /// <summary>
        /// The storage size is sent as an unsigned 32-bit value, the same width as the offset that
        /// GetCalibrationFileData receives.
        /// </summary>
        protected void GetCalStorageSizeReturn(uint retVal)
        {
            _Core.WriteMessageBegin(0x25);
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void GetCalibrationFileDataReturn(CalibrationFileData retVal)
        {
            _Core.WriteMessageBegin(0x24);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }
        
        protected void SendCalibrationFileDataReturn(bool retVal)
        {
            _Core.WriteMessageBegin(0x46);
            _Core.WriteBool(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void SetupSweepReturn()
        {
            _Core.WriteMessageBegin(0x6C);
            _Core.WriteMessageEnd();
        }
        
        protected void SetupRxSwitchingReturn()
        {
            _Core.WriteMessageBegin(0x6B);
            _Core.WriteMessageEnd();
        }
        
        /// <summary>
        /// Start and stop each report success as a bool, while most setters in this class
        /// acknowledge with an empty frame.
        /// </summary>
        protected void StartMeasurementReturn(bool retVal)
        {
            _Core.WriteMessageBegin(0x6D);
            _Core.WriteBool(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void StopMeasurementReturn(bool retVal)
        {
            _Core.WriteMessageBegin(0x6E);
            _Core.WriteBool(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void GetSweepStatusReturn(SweepStatus retVal)
        {
            _Core.WriteMessageBegin(0x3D);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }
        
        /// <summary>
        /// Full sweep data and simple sweep data use different ids (0x3C and 0x39) and different
        /// types. Each type's Write decides its own layout.
        /// </summary>
        protected void GetSweepDataReturn(PortSweepData retVal)
        {
            _Core.WriteMessageBegin(0x3C);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }
        
        protected void GetSimpleSweepDataReturn(SimpleSweepData retVal)
        {
            _Core.WriteMessageBegin(0x39);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }
        
        protected void GetRawADCValuesReturn(RawADCValues retVal)
        {
            _Core.WriteMessageBegin(0x33);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }
        
        protected void SetADCModeReturn()
        {
            _Core.WriteMessageBegin(0x47);
            _Core.WriteMessageEnd();
        }
        
        protected void GetADCModeReturn(ADC_Mode retVal)
        {
            _Core.WriteMessageBegin(0x20);
            _Core.WriteByte((byte)retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void GetADCParamsReturn(ADCParams retVal)
        {
            _Core.WriteMessageBegin(0x21);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }
        
        protected void SetADCParamsReturn()
        {
            _Core.WriteMessageBegin(0x48);
            _Core.WriteMessageEnd();
        }
        
        protected void SynthPollReturn(SynthInfo retVal)
        {
            _Core.WriteMessageBegin(0x6F);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }
        
        protected void SetSynthFrequencyReturn()
        {
            _Core.WriteMessageBegin(0x60);
            _Core.WriteMessageEnd();
        }
        
        protected void SetSynthResolutionReturn()
        {
            _Core.WriteMessageBegin(0x67);
            _Core.WriteMessageEnd();
        }
        
        protected void SetSynthPowerReturn()
        {
            _Core.WriteMessageBegin(0x66);
            _Core.WriteMessageEnd();
        }
        
        protected void SetSynthModeReturn()
        {
            _Core.WriteMessageBegin(0x62);
            _Core.WriteMessageEnd();
        }
        
        protected void SetSynthAlgorithmReturn()
        {
            _Core.WriteMessageBegin(0x5E);
            _Core.WriteMessageEnd();
        }
        
        protected void SetSynthOutputChannelReturn()
        {
            _Core.WriteMessageBegin(0x63);
            _Core.WriteMessageEnd();
        }
        
        protected void SetSynthPhaseAdjustEnabledReturn(bool retVal)
        {
            _Core.WriteMessageBegin(0x64);
            _Core.WriteBool(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void SetSynthPhaseAdjustValueReturn(bool retVal)
        {
            _Core.WriteMessageBegin(0x65);
            _Core.WriteBool(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void IncrementSynthPhaseReturn(bool retVal)
        {
            _Core.WriteMessageBegin(0x44);
            _Core.WriteBool(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void SetSynthCorrectionPPMReturn()
        {
            _Core.WriteMessageBegin(0x5F);
            _Core.WriteMessageEnd();
        }
        
        /// <summary>
        /// Floats go out through WriteSingle as 32-bit values, the same width SetSynthCorrectionPPM
        /// reads with ReadSingle.
        /// </summary>
        protected void GetSynthCorrectionPPMReturn(float retVal)
        {
            _Core.WriteMessageBegin(0x3F);
            _Core.WriteSingle(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void GetSynthRegValReturn(uint retVal)
        {
            _Core.WriteMessageBegin(0x40);
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void SetSynthKeyValReturn(bool retVal)
        {
            _Core.WriteMessageBegin(0x61);
            _Core.WriteBool(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void SetTransmitterFrequencyReturn()
        {
            _Core.WriteMessageBegin(0x69);
            _Core.WriteMessageEnd();
        }
        
        protected void GetTransmitterFrequencyReturn(ulong retVal)
        {
            _Core.WriteMessageBegin(0x42);
            _Core.WriteUInt64(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void SetTransmitterAttenuationReturn()
        {
            _Core.WriteMessageBegin(0x68);
            _Core.WriteMessageEnd();
        }
        
        /// <summary>
        /// The attenuation is one byte, the same width as attenuatorValue in the 0x68 request.
        /// </summary>
        protected void GetTransmitterAttenuationReturn(byte retVal)
        {
            _Core.WriteMessageBegin(0x41);
            _Core.WriteByte(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void SetReceiverFrequencyReturn()
        {
            _Core.WriteMessageBegin(0x57);
            _Core.WriteMessageEnd();
        }
        
        protected void GetReceiverFrequencyReturn(ulong retVal)
        {
            _Core.WriteMessageBegin(0x34);
            _Core.WriteUInt64(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void SetReceiverLOInjectionSideReturn()
        {
            _Core.WriteMessageBegin(0x59);
            _Core.WriteMessageEnd();
        }
        
        /// <summary>
        /// The side is sent as one byte cast from LOInjectionSide, the same encoding
        /// SetReceiverLOInjectionSide and SetupSweep read.
        /// </summary>
        protected void GetReceiverLOInjectionSideReturn(LOInjectionSide retVal)
        {
            _Core.WriteMessageBegin(0x36);
            _Core.WriteByte((byte)retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void SetReceiverIFFilterFreqOffsetReturn()
        {
            _Core.WriteMessageBegin(0x58);
            _Core.WriteMessageEnd();
        }
        
        protected void GetReceiverIFFilterFreqOffsetReturn(float retVal)
        {
            _Core.WriteMessageBegin(0x35);
            _Core.WriteSingle(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void ThroughputTestSendReturn(bool retVal)
        {
            _Core.WriteMessageBegin(0x71);
            _Core.WriteBool(retVal);
            _Core.WriteMessageEnd();
        }
        
        /// <summary>
        /// Arrays go out as a 16-bit element count followed by the elements. The cap of 125 is
        /// checked before the count is written, so the cast to ushort cannot truncate. For example,
        /// three values send the count 3 and then three ushorts, 8 bytes in all.
        /// </summary>
        protected void ThroughputTestReceiveReturn(ushort[] retVal)
        {
            _Core.WriteMessageBegin(0x70);
            if (retVal.Length > 125)
            {
                throw new Exception(string.Format("Sent array length of {0} for retVal exceeds maximum size of 125", retVal.Length));
            }
            _Core.WriteUInt16((ushort)retVal.Length);
            for (int retVal_idx = 0; retVal_idx < retVal.Length; ++retVal_idx)
            {
                _Core.WriteUInt16(retVal[retVal_idx]);
            }
            _Core.WriteMessageEnd();
        }
        
        protected void SetFeaturesReturn()
        {
            _Core.WriteMessageBegin(0x4F);
            _Core.WriteMessageEnd();
        }
        
        protected void GetFeaturesReturn(uint retVal)
        {
            _Core.WriteMessageBegin(0x29);
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }
        
        protected void IssueResetReturn()
        {
            _Core.WriteMessageBegin(0x01);
            _Core.WriteMessageEnd();
        }
        
        /// <summary>
        /// Error reply: id 0x00 followed by the exception type as one byte. No dispatch case
        /// handles 0x00, so this id carries only outbound errors, and a subclass can send it
        /// instead of a normal Return when a handler cannot finish.
        /// </summary>
        protected void ProtoManException(ProtoManException.ExceptionType type)
        {
            _Core.WriteMessageBegin(0x00);
            _Core.WriteByte((byte)type);
            _Core.WriteMessageEnd();
        }

        /// <summary>
        /// Runs once for each incoming message, on the thread that raises MessageReceived. Each
        /// case reads its whole payload synchronously and only then queues the handler, so the work
        /// item gets finished values and never reads from _Core. An id with no case reads no
        /// payload and goes straight to ReadMessageEnd.
        /// </summary>
        private void _Core_MessageReceived()
        {
            // The first byte of the message selects the case. The Return methods use the same ids,
            // so a request and its reply share one id.
            byte messageTypeId = _Core.ReadMessageBegin();
            switch (messageTypeId)
            {
                case 0x02:
                    // Queuing means the handler runs later on a pool thread and this method
                    // returns without waiting for it. Handlers can therefore run concurrently, and
                    // replies can leave in a different order from the requests.
                    ThreadPool.QueueUserWorkItem(_ => A1_GetProgramPartition());
                    break;

                // Cases that read arguments are wrapped in braces because all switch sections
                // share one scope. The braces let later cases declare names such as data, mode,
                // state and device again, and give each lambda its own captured locals.
                case 0x03:
                    {
                        // read method args
                        var data = (new FileData()).Read(_Core);
                        // The lambda captures data after it has been fully decoded, so the pool
                        // thread works with that object and not with the stream.
                        ThreadPool.QueueUserWorkItem(_ => A2_SendData(data));
                    }
                    break;

                case 0x04:
                    {
                        // read method args
                        var section = (MemorySection)_Core.ReadByte();
                        // Fields are read in the order the sender wrote them: section byte,
                        // checksum, then length. Swapping any two reads would misassign every
                        // field after them.
                        ulong checksum = _Core.ReadUInt64();
                        ulong iLength = _Core.ReadUInt64();
                        ThreadPool.QueueUserWorkItem(_ => A3_VerifyData(section, checksum, iLength));
                    }
                    break;

                case 0x05:
                    ThreadPool.QueueUserWorkItem(_ => A4_GetFirmwareBootVersion());
                    break;

                case 0x45:
                    ThreadPool.QueueUserWorkItem(_ => Poll());
                    break;

                case 0x1F:
                    ThreadPool.QueueUserWorkItem(_ => DiagnosticsPoll());
                    break;

                case 0x1E:
                    ThreadPool.QueueUserWorkItem(_ => DebugPoll());
                    break;

                case 0x55:
                    {
                        // read method args
                        byte[] pnum_internal = new byte[16];
                        // The loop reads bytes into the buffer until it gets a zero byte or has
                        // read 16 bytes. The terminator is stored but falls outside pnum_end. For
                        // example, the bytes 'P', '1', 0 stop the loop with pnum_end = 2, giving
                        // "P1".
                        int pnum_end;
                        for (pnum_end = 0;
                            pnum_end < pnum_internal.Length && (pnum_internal[pnum_end] = _Core.ReadByte()) != 0;
                            ++pnum_end);
                        // Reaching the buffer length means 16 non-zero bytes arrived with no
                        // terminator, more than 15 characters. The exception leaves this method
                        // before ReadMessageEnd, and no handler is queued.
                        if (pnum_end == pnum_internal.Length)
                        {
                            throw new Exception("Received string length for pnum exceeds maximum size of 15");
                        }
                        // GetString decodes only the first pnum_end bytes, leaving out the
                        // terminator and any unused buffer space.
                        var pnum = System.Text.Encoding.ASCII.GetString(pnum_internal, 0, pnum_end);
                        // The decoded string is captured, not the buffer, so the handler sees a
                        // value fixed at dispatch time.
                        ThreadPool.QueueUserWorkItem(_ => SetPartNumber(pnum));
                    }
                    break;

                case 0x31:
                    ThreadPool.QueueUserWorkItem(_ => GetPartNumber());
                    break;

                case 0x49:
                    {
                        // read method args
                        byte[] bs_internal = new byte[6];
                        // The same terminator scan as for pnum, with a 6-byte buffer: up to 5
                        // characters plus the zero. A sixth non-zero byte makes bs_end equal 6 and
                        // triggers the throw.
                        int bs_end;
                        for (bs_end = 0;
                            bs_end < bs_internal.Length && (bs_internal[bs_end] = _Core.ReadByte()) != 0;
                            ++bs_end);
                        if (bs_end == bs_internal.Length)
                        {
                            throw new Exception("Received string length for bs exceeds maximum size of 5");
                        }
                        var bs = System.Text.Encoding.ASCII.GetString(bs_internal, 0, bs_end);
                        ThreadPool.QueueUserWorkItem(_ => SetBuildStandard(bs));
                    }
                    break;

                case 0x22:
                    ThreadPool.QueueUserWorkItem(_ => GetBuildStandard());
                    break;

                case 0x5B:
                    {
                        // read method args
                        byte[] snum_internal = new byte[13];
                        // 13-byte buffer: 12 characters plus the terminator. For example, 12
                        // characters followed by 0 stop the loop with snum_end = 12, which passes
                        // the check below.
                        int snum_end;
                        for (snum_end = 0;
                            snum_end < snum_internal.Length && (snum_internal[snum_end] = _Core.ReadByte()) != 0;
                            ++snum_end);
                        if (snum_end == snum_internal.Length)
                        {
                            throw new Exception("Received string length for snum exceeds maximum size of 12");
                        }
                        var snum = System.Text.Encoding.ASCII.GetString(snum_internal, 0, snum_end);
                        ThreadPool.QueueUserWorkItem(_ => SetSerialNumber(snum));
                    }
                    break;

                case 0x38:
                    ThreadPool.QueueUserWorkItem(_ => GetSerialNumber());
                    break;

                case 0x4D:
                    {
                        // read method args
                        var vers = (new ConfigurationVersions()).Read(_Core);
                        ThreadPool.QueueUserWorkItem(_ => SetConfigVersions(vers));
                    }
                    break;

                case 0x26:
                    ThreadPool.QueueUserWorkItem(_ => GetConfigVersions());
                    break;

                case 0x4A:
                    {
                        // read method args
                        var calData = (new CalData()).Read(_Core);
                        ThreadPool.QueueUserWorkItem(_ => SetCalData(calData));
                    }
                    break;

                case 0x23:
                    ThreadPool.QueueUserWorkItem(_ => GetCalData());
                    break;

                case 0x1D:
                    ThreadPool.QueueUserWorkItem(_ => ClearAlarms());
                    break;

                case 0x43:
                    {
                        // read method args
                        ushort timeout_ms = _Core.ReadUInt16();
                        // timeout_ms is local to this braced block, so the queued call sees this
                        // message's value even if another 0x43 arrives before it runs.
                        ThreadPool.QueueUserWorkItem(_ => Identify(timeout_ms));
                    }
                    break;

                case 0x27:
                    ThreadPool.QueueUserWorkItem(_ => GetEEPROMWriteCount());
                    break;

                case 0x4C:
                    {
                        // read method args
                        var mode = (CommunicationMode)_Core.ReadByte();
                        // The byte is cast to CommunicationMode without a range check. A byte that
                        // matches no named member still reaches the handler as that numeric value.
                        ThreadPool.QueueUserWorkItem(_ => SetCommunicationMode(mode));
                    }
                    break;

                case 0x4B:
                    {
                        // read method args
                        var mode = (ChargingMode)_Core.ReadByte();
                        ThreadPool.QueueUserWorkItem(_ => SetChargingMode(mode));
                    }
                    break;

                case 0x72:
                    ThreadPool.QueueUserWorkItem(_ => TurnOff());
                    break;

                case 0x0D:
                    ThreadPool.QueueUserWorkItem(_ => BtLeInit());
                    break;

                case 0x0B:
                    ThreadPool.QueueUserWorkItem(_ => BtLeGetStatus());
                    break;

                case 0x16:
                    ThreadPool.QueueUserWorkItem(_ => BtLeSayHello());
                    break;

                case 0x17:
                    {
                        // read method args
                        byte[] msg_internal = new byte[11];
                        // 11-byte buffer for at most 10 characters, the same limit
                        // BtLeReadMessageReturn applies to outgoing text.
                        int msg_end;
                        for (msg_end = 0;
                            msg_end < msg_internal.Length && (msg_internal[msg_end] = _Core.ReadByte()) != 0;
                            ++msg_end);
                        if (msg_end == msg_internal.Length)
                        {
                            throw new Exception("Received string length for msg exceeds maximum size of 10");
                        }
                        var msg = System.Text.Encoding.ASCII.GetString(msg_internal, 0, msg_end);
                        ThreadPool.QueueUserWorkItem(_ => BtLeSendMessage(msg));
                    }
                    break;

                case 0x15:
                    ThreadPool.QueueUserWorkItem(_ => BtLeReadMessage());
                    break;

                case 0x06:
                    ThreadPool.QueueUserWorkItem(_ => BtLeGetConnected());
                    break;

                case 0x08:
                    ThreadPool.QueueUserWorkItem(_ => BtLeGetDiagData());
                    break;

                case 0x0C:
                    ThreadPool.QueueUserWorkItem(_ => BtLeGetTxPower());
                    break;

                case 0x18:
                    {
                        // read method args
                        short min_power_ddBm = _Core.ReadInt16();
                        // The minimum is read before the maximum. Both are signed, so values such
                        // as -40 arrive intact.
                        short max_power_ddBm = _Core.ReadInt16();
                        ThreadPool.QueueUserWorkItem(_ => BtLeSetTxPower(min_power_ddBm, max_power_ddBm));
                    }
                    break;

                case 0x07:
                    ThreadPool.QueueUserWorkItem(_ => BtLeGetConnectionParams());
                    break;

                case 0x1A:
                    ThreadPool.QueueUserWorkItem(_ => BtLeStartPeriodicAdvertising());
                    break;

                case 0x1C:
                    ThreadPool.QueueUserWorkItem(_ => BtLeStopPeriodicAdvertising());
                    break;

                case 0x09:
                    ThreadPool.QueueUserWorkItem(_ => BtLeGetPeriodicAdvertisingStatus());
                    break;

                case 0x19:
                    ThreadPool.QueueUserWorkItem(_ => BtLeStart());
                    break;

                case 0x1B:
                    ThreadPool.QueueUserWorkItem(_ => BtLeStop());
                    break;

                case 0x0A:
                    ThreadPool.QueueUserWorkItem(_ => BtLeGetState());
                    break;

                case 0x0F:
                    ThreadPool.QueueUserWorkItem(_ => BtLeNcpDfuGetMode());
                    break;

                case 0x10:
                    ThreadPool.QueueUserWorkItem(_ => BtLeNcpDfuGetStatus());
                    break;

                case 0x0E:
                    ThreadPool.QueueUserWorkItem(_ => BtLeNcpDfuGetBootloaderVersion());
                    break;

                case 0x11:
                    ThreadPool.QueueUserWorkItem(_ => BtLeNcpDfuStart());
                    break;

                case 0x14:
                    ThreadPool.QueueUserWorkItem(_ => BtLeNcpDfuUploadStart());
                    break;

                case 0x12:
                    {
                        // read method args
                        var data = new byte[_Core.ReadUInt16()];
                        if (data.Length > 200)
                        {
                            throw new Exception(string.Format("Received array length of {0} for data exceeds maximum size of 200", data.Length));
                        }
                        for (int data_idx = 0; data_idx < data.Length; ++data_idx)
                        {
                            data[data_idx] = _Core.ReadByte();
                        }
                        ThreadPool.QueueUserWorkItem(_ => BtLeNcpDfuUploadData(data));
                    }
                    break;

                case 0x13:
                    ThreadPool.QueueUserWorkItem(_ => BtLeNcpDfuUploadFinish());
                    break;

                case 0x51:
                    {
                        // read method args
                        var state = (InstrumentState)_Core.ReadByte();
                        ThreadPool.QueueUserWorkItem(_ => SetInstrumentState(state));
                    }
                    break;

                case 0x2B:
                    ThreadPool.QueueUserWorkItem(_ => GetInstrumentState());
                    break;

                case 0x56:
                    {
                        // read method args
                        var mode = (PowerMode)_Core.ReadByte();
                        ThreadPool.QueueUserWorkItem(_ => SetPowerMode(mode));
                    }
                    break;

                case 0x32:
                    ThreadPool.QueueUserWorkItem(_ => GetPowerMode());
                    break;

                case 0x30:
                    ThreadPool.QueueUserWorkItem(_ => GetMeasurementMode());
                    break;

                case 0x37:
                    ThreadPool.QueueUserWorkItem(_ => GetRxHighLowSwitchFreq_Hz());
                    break;

                case 0x5A:
                    {
                        // read method args
                        ulong rxHighLowSwitchFreq_Hz = _Core.ReadUInt64();
                        ThreadPool.QueueUserWorkItem(_ => SetRxHighLowSwitchFreq_Hz(rxHighLowSwitchFreq_Hz));
                    }
                    break;

                case 0x2C:
                    {
                        // read method args
                        var state = (InstrumentState)_Core.ReadByte();
                        ThreadPool.QueueUserWorkItem(_ => GetInstrumentStateDefinition(state));
                    }
                    break;

                case 0x52:
                    {
                        // read method args
                        var state = (InstrumentState)_Core.ReadByte();
                        // state selects the definition being set. It is read first, and then the
                        // definition is read in its own layout through
                        // InstrumentStateDefinition.Read.
                        var stateDefinition = (new InstrumentStateDefinition()).Read(_Core);
                        ThreadPool.QueueUserWorkItem(_ => SetInstrumentStateDefinition(state, stateDefinition));
                    }
                    break;

                case 0x2E:
                    ThreadPool.QueueUserWorkItem(_ => GetLo1FilterBankCount());
                    break;

                case 0x2F:
                    {
                        // read method args
                        var location = _Core.ReadByte();
                        ThreadPool.QueueUserWorkItem(_ => GetLo1FilterBankDefinition(location));
                    }
                    break;

                case 0x54:
                    {
                        // read method args
                        var location = _Core.ReadByte();
                        var definition = (new Lo1FilterBankDefinition()).Read(_Core);
                        ThreadPool.QueueUserWorkItem(_ => SetLo1FilterBankDefinition(location, definition));
                    }
                    break;

                case 0x3A:
                    ThreadPool.QueueUserWorkItem(_ => GetStimFilterBankCount());
                    break;

                case 0x3B:
                    {
                        // read method args
                        var location = _Core.ReadByte();
                        ThreadPool.QueueUserWorkItem(_ => GetStimFilterBankDefinition(location));
                    }
                    break;

                case 0x5C:
                    {
                        // read method args
                        var location = _Core.ReadByte();
                        var definition = (new StimFilterBankDefinition()).Read(_Core);
                        ThreadPool.QueueUserWorkItem(_ => SetStimFilterBankDefinition(location, definition));
                    }
                    break;

                case 0x3E:
                    ThreadPool.QueueUserWorkItem(_ => GetSwitchState());
                    break;

                case 0x5D:
                    {
                        // read method args
                        var state = (new SwitchState()).Read(_Core);
                        ThreadPool.QueueUserWorkItem(_ => SetSwitchState(state));
                    }
                    break;

                case 0x2A:
                    ThreadPool.QueueUserWorkItem(_ => GetFilterBankSwitchState());
                    break;

                case 0x50:
                    {
                        // read method args
                        var state = (new FilterBankSwitchState()).Read(_Core);
                        ThreadPool.QueueUserWorkItem(_ => SetFilterBankSwitchState(state));
                    }
                    break;

                case 0x28:
                    ThreadPool.QueueUserWorkItem(_ => GetEnableState());
                    break;

                case 0x4E:
                    {
                        // read method args
                        var state = (new EnableState()).Read(_Core);
                        ThreadPool.QueueUserWorkItem(_ => SetEnableState(state));
                    }
                    break;

                case 0x2D:
                    ThreadPool.QueueUserWorkItem(_ => GetLedState());
                    break;

                case 0x53:
                    {
                        // read method args
                        var state = (new LedState()).Read(_Core);
                        ThreadPool.QueueUserWorkItem(_ => SetLedState(state));
                    }
                    break;

                case 0x6A:
                    {
                        // read method args
                        var state = (InstrumentState)_Core.ReadByte();
                        // SetupCalibration takes the state byte first and then ADCParams, decoded
                        // by the same ADCParams.Read that SetADCParams uses for message 0x48.
                        var adcParams = (new ADCParams()).Read(_Core);
                        ThreadPool.QueueUserWorkItem(_ => SetupCalibration(state, adcParams));
                    }
                    break;

                case 0x25:
                    ThreadPool.QueueUserWorkItem(_ => GetCalStorageSize());
                    break;

                case 0x24:
                    {
                        // read method args
                        var offset = _Core.ReadUInt32();
                        ThreadPool.QueueUserWorkItem(_ => GetCalibrationFileData(offset));
                    }
                    break;

                case 0x46:
                    {
                        // read method args
                        var data = (new CalibrationFileData()).Read(_Core);
                        ThreadPool.QueueUserWorkItem(_ => SendCalibrationFileData(data));
                    }
                    break;

                case 0x6C:
                    {
                        // read method args
                        var state = (InstrumentState)_Core.ReadByte();
                        // Count-prefixed array of at most 3 synth operations, each one byte cast
                        // to SynthOperation. For example, count 2 followed by two bytes fills
                        // synthOp[0] and synthOp[1], while count 4 throws before any element is
                        // read.
                        var synthOp = new SynthOperation[_Core.ReadUInt16()];
                        if (synthOp.Length > 3)
                        {
                            throw new Exception(string.Format("Received array length of {0} for synthOp exceeds maximum size of 3", synthOp.Length));
                        }
                        for (int synthOp_idx = 0; synthOp_idx < synthOp.Length; ++synthOp_idx)
                        {
                            synthOp[synthOp_idx] = (SynthOperation)_Core.ReadByte();
                        }
                        // Second array: at most 8 ranges, each decoded by Range.Read in turn. The
                        // wire holds the count, then the fields of range 1, then those of range 2,
                        // and so on.
                        var sweepRanges_Hz = new Range[_Core.ReadUInt16()];
                        if (sweepRanges_Hz.Length > 8)
                        {
                            throw new Exception(string.Format("Received array length of {0} for sweepRanges_Hz exceeds maximum size of 8", sweepRanges_Hz.Length));
                        }
                        for (int sweepRanges_Hz_idx = 0; sweepRanges_Hz_idx < sweepRanges_Hz.Length; ++sweepRanges_Hz_idx)
                        {
                            sweepRanges_Hz[sweepRanges_Hz_idx] = (new Range()).Read(_Core);
                        }
                        // After both arrays come the scalars in parameter order: 32-bit sweep
                        // count, injection-side byte, 64-bit alternate frequency, then a bool. All
                        // are read before the handler is queued.
                        uint numberSweeps = _Core.ReadUInt32();
                        var lo1InjectionSide = (LOInjectionSide)_Core.ReadByte();
                        ulong altFreq_Hz = _Core.ReadUInt64();
                        bool simpleData = _Core.ReadBool();
                        ThreadPool.QueueUserWorkItem(_ => SetupSweep(state, synthOp, sweepRanges_Hz, numberSweeps, lo1InjectionSide, altFreq_Hz, simpleData));
                    }
                    break;

                case 0x6B:
                    {
                        // read method args
                        bool rxSwitchingEnabled = _Core.ReadBool();
                        ushort rxHighFreq_MHz = _Core.ReadUInt16();
                        ushort rxHighThreshold = _Core.ReadUInt16();
                        float rxHighSlope = _Core.ReadSingle();
                        ushort rxLowFreq_MHz = _Core.ReadUInt16();
                        ushort rxLowThreshold = _Core.ReadUInt16();
                        float rxLowSlope = _Core.ReadSingle();
                        ThreadPool.QueueUserWorkItem(_ => SetupRxSwitching(rxSwitchingEnabled, rxHighFreq_MHz, rxHighThreshold, rxHighSlope, rxLowFreq_MHz, rxLowThreshold, rxLowSlope));
                    }
                    break;

                case 0x6D:
                    {
                        // read method args
                        var mode = (MeasurementMode)_Core.ReadByte();
                        ThreadPool.QueueUserWorkItem(_ => StartMeasurement(mode));
                    }
                    break;

                case 0x6E:
                    ThreadPool.QueueUserWorkItem(_ => StopMeasurement());
                    break;

                case 0x3D:
                    ThreadPool.QueueUserWorkItem(_ => GetSweepStatus());
                    break;

                case 0x3C:
                    ThreadPool.QueueUserWorkItem(_ => GetSweepData());
                    break;

                case 0x39:
                    ThreadPool.QueueUserWorkItem(_ => GetSimpleSweepData());
                    break;

                case 0x33:
                    ThreadPool.QueueUserWorkItem(_ => GetRawADCValues());
                    break;

                case 0x47:
                    {
                        // read method args
                        var mode = (ADC_Mode)_Core.ReadByte();
                        ThreadPool.QueueUserWorkItem(_ => SetADCMode(mode));
                    }
                    break;

                case 0x20:
                    ThreadPool.QueueUserWorkItem(_ => GetADCMode());
                    break;

                case 0x21:
                    ThreadPool.QueueUserWorkItem(_ => GetADCParams());
                    break;

                case 0x48:
                    {
                        // read method args
                        var adcParams = (new ADCParams()).Read(_Core);
                        ThreadPool.QueueUserWorkItem(_ => SetADCParams(adcParams));
                    }
                    break;

                case 0x6F:
                    {
                        // read method args
                        var device = (Synth)_Core.ReadByte();
                        ThreadPool.QueueUserWorkItem(_ => SynthPoll(device));
                    }
                    break;

                case 0x60:
                    {
                        // read method args
                        var device = (Synth)_Core.ReadByte();
                        ulong freq_Hz = _Core.ReadUInt64();
                        ThreadPool.QueueUserWorkItem(_ => SetSynthFrequency(device, freq_Hz));
                    }
                    break;

                case 0x67:
                    {
                        // read method args
                        var device = (Synth)_Core.ReadByte();
                        // Read as 32 bits to match SetSynthResolution's uint parameter, whereas
                        // the frequency request 0x60 reads 64 bits.
                        uint freq_Hz = _Core.ReadUInt32();
                        ThreadPool.QueueUserWorkItem(_ => SetSynthResolution(device, freq_Hz));
                    }
                    break;

                case 0x66:
                    {
                        // read method args
                        var device = (Synth)_Core.ReadByte();
                        var power = (SynthPower)_Core.ReadByte();
                        ThreadPool.QueueUserWorkItem(_ => SetSynthPower(device, power));
                    }
                    break;

                case 0x62:
                    {
                        // read method args
                        var device = (Synth)_Core.ReadByte();
                        var mode = (SynthMode)_Core.ReadByte();
                        ThreadPool.QueueUserWorkItem(_ => SetSynthMode(device, mode));
                    }
                    break;

                case 0x5E:
                    {
                        // read method args
                        var device = (Synth)_Core.ReadByte();
                        var algorithm = (SynthAlgorithm)_Core.ReadByte();
                        ThreadPool.QueueUserWorkItem(_ => SetSynthAlgorithm(device, algorithm));
                    }
                    break;

                case 0x63:
                    {
                        // read method args
                        var device = (Synth)_Core.ReadByte();
                        var outputChannel = (SynthOutputChannel)_Core.ReadByte();
                        ThreadPool.QueueUserWorkItem(_ => SetSynthOutputChannel(device, outputChannel));
                    }
                    break;

                case 0x64:
                    {
                        // read method args
                        var device = (Synth)_Core.ReadByte();
                        bool enabled = _Core.ReadBool();
                        ThreadPool.QueueUserWorkItem(_ => SetSynthPhaseAdjustEnabled(device, enabled));
                    }
                    break;

                case 0x65:
                    {
                        // read method args
                        var device = (Synth)_Core.ReadByte();
                        uint value = _Core.ReadUInt32();
                        ThreadPool.QueueUserWorkItem(_ => SetSynthPhaseAdjustValue(device, value));
                    }
                    break;

                case 0x44:
                    {
                        // read method args
                        var device = (Synth)_Core.ReadByte();
                        ThreadPool.QueueUserWorkItem(_ => IncrementSynthPhase(device));
                    }
                    break;

                case 0x5F:
                    {
                        // read method args
                        float ppm = _Core.ReadSingle();
                        ThreadPool.QueueUserWorkItem(_ => SetSynthCorrectionPPM(ppm));
                    }
                    break;

                case 0x3F:
                    ThreadPool.QueueUserWorkItem(_ => GetSynthCorrectionPPM());
                    break;

                case 0x40:
                    {
                        // read method args
                        var device = (Synth)_Core.ReadByte();
                        // The register index is a single byte, so registers 0 to 255 can be
                        // addressed. The value comes back as 32 bits in GetSynthRegValReturn.
                        byte reg = _Core.ReadByte();
                        ThreadPool.QueueUserWorkItem(_ => GetSynthRegVal(device, reg));
                    }
                    break;

                case 0x61:
                    {
                        // read method args
                        var device = (Synth)_Core.ReadByte();
                        byte key = _Core.ReadByte();
                        // A key byte followed by a 32-bit value. The answer is a bool sent by
                        // SetSynthKeyValReturn.
                        uint val = _Core.ReadUInt32();
                        ThreadPool.QueueUserWorkItem(_ => SetSynthKeyVal(device, key, val));
                    }
                    break;

                case 0x69:
                    {
                        // read method args
                        ulong frequency_Hz = _Core.ReadUInt64();
                        ThreadPool.QueueUserWorkItem(_ => SetTransmitterFrequency(frequency_Hz));
                    }
                    break;

                case 0x42:
                    ThreadPool.QueueUserWorkItem(_ => GetTransmitterFrequency());
                    break;

                case 0x68:
                    {
                        // read method args
                        byte attenuatorValue = _Core.ReadByte();
                        ThreadPool.QueueUserWorkItem(_ => SetTransmitterAttenuation(attenuatorValue));
                    }
                    break;

                case 0x41:
                    ThreadPool.QueueUserWorkItem(_ => GetTransmitterAttenuation());
                    break;

                case 0x57:
                    {
                        // read method args
                        ulong frequency_Hz = _Core.ReadUInt64();
                        ThreadPool.QueueUserWorkItem(_ => SetReceiverFrequency(frequency_Hz));
                    }
                    break;

                case 0x34:
                    ThreadPool.QueueUserWorkItem(_ => GetReceiverFrequency());
                    break;

                case 0x59:
                    {
                        // read method args
                        var side = (LOInjectionSide)_Core.ReadByte();
                        ThreadPool.QueueUserWorkItem(_ => SetReceiverLOInjectionSide(side));
                    }
                    break;

                case 0x36:
                    ThreadPool.QueueUserWorkItem(_ => GetReceiverLOInjectionSide());
                    break;

                case 0x58:
                    {
                        // read method args
                        float offset_kHz = _Core.ReadSingle();
                        ThreadPool.QueueUserWorkItem(_ => SetReceiverIFFilterFreqOffset(offset_kHz));
                    }
                    break;

                case 0x35:
                    ThreadPool.QueueUserWorkItem(_ => GetReceiverIFFilterFreqOffset());
                    break;

                case 0x71:
                    {
                        // read method args
                        var data = new ushort[_Core.ReadUInt16()];
                        if (data.Length > 125)
                        {
                            throw new Exception(string.Format("Received array length of {0} for data exceeds maximum size of 125", data.Length));
                        }
                        for (int data_idx = 0; data_idx < data.Length; ++data_idx)
                        {
                            data[data_idx] = _Core.ReadUInt16();
                        }
                        ThreadPool.QueueUserWorkItem(_ => ThroughputTestSend(data));
                    }
                    break;

                case 0x70:
                    ThreadPool.QueueUserWorkItem(_ => ThroughputTestReceive());
                    break;

                case 0x4F:
                    {
                        // read method args
                        uint value = _Core.ReadUInt32();
                        ThreadPool.QueueUserWorkItem(_ => SetFeatures(value));
                    }
                    break;

                case 0x29:
                    ThreadPool.QueueUserWorkItem(_ => GetFeatures());
                    break;

                case 0x01:
                    ThreadPool.QueueUserWorkItem(_ => IssueReset());
                    break;

            }
            // Runs after every case that did not throw, unknown ids included. An exception from an
            // argument check leaves the method first, so the frame is not ended here.
            _Core.ReadMessageEnd();
        }

        /// <summary>
        /// Re-raises the Core's close with this Server as sender and the same event args. The
        /// null-conditional call does nothing when no one has subscribed.
        /// </summary>
        private void _Core_Closed(object sender, ClosedEventArgs e)
        {
            Closed?.Invoke(this, e);
        }
    }
}
