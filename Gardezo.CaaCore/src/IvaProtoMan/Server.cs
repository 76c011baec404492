/*
 * Serves one instrument protocol over a byte stream: Accept wraps the stream in a Link and a Core,
 * subscribes to the Core's message and close events, then runs the handshake with VersionInfo.
 * Each incoming frame is decoded in _Core_MessageReceived by its leading type byte, its arguments
 * are read in wire order, and the matching abstract handler is queued on the thread pool. A
 * subclass answers by calling the protected Return method with the same type byte, or
 * ProtoManException for the type-0 error reply. Accept must run before any Return, IsOpen or Close
 * call, since all of them use the Core it creates.
 */
using System;
using System.Threading;
using System.Text;
using Gardezo.Platform;
using Gardezo.Platform.ProtoMan;
using Stream = Gardezo.Platform.ProtoMan.Stream;

namespace  Gardezo.CaaCore.IvaProtoMan
{
    /// <summary>
    /// Base class that decodes each request on the link and queues the matching abstract handler. A
    /// subclass implements the handlers and answers through the protected Return methods.
    /// </summary>
    public abstract class Server
    {
        /// <summary>
        /// Created by Accept and then shared by two sides: the receive path reads request payloads
        /// from it, and every Return method writes replies to it. It is null until Accept has run,
        /// so any use before then throws NullReferenceException.
        /// </summary>
        private Core _Core;
        /// <summary>
        /// Read only by Accept, which checks it for null and wraps it in a new Link; nothing else
        /// in the class touches the stream directly.
        /// </summary>
        private Stream _Stream;
        /// <summary>
        /// Stored by the constructor and read only in Accept when the Link is built.
        /// </summary>
        private bool _Debug;
        /// <summary>
        /// Sent to the peer by _Core.Accept. The text is a fixed prefix with fields separated by
        /// semicolons, followed by the version string of the assembly that contains this class.
        /// Rebuilding with a new assembly version therefore changes what the peer receives, while
        /// the prefix stays the same. It is built once per instance and is readonly, so subclasses
        /// can read it but not replace it.
        /// </summary>
        public readonly VersionInfo VersionInfo = new VersionInfo("2;iVA;67;" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
        /// <summary>
        /// Default logger with no output writer. It is replaced when the constructor gets a
        /// non-null logger.
        /// </summary>
        private ILogger _Logger = new Logger((System.IO.StreamWriter)null, true);

        // Message handlers implemented by subclasses
        protected abstract void A1_GetProgramPartition();
        /// <summary>
        /// Runs on a thread-pool thread with a FileData that was fully read from the frame before
        /// queuing, so the handler never touches _Core to get its input. The expected answer is
        /// A2_SendDataReturn with a boolean under the same type byte, 3.
        /// </summary>
        protected abstract void A2_SendData(FileData data);
        /// <summary>
        /// The three arguments arrive in wire order: a section byte cast to MemorySection, then two
        /// 64-bit unsigned values. The answer, A3_VerifyDataReturn, carries a single 64-bit value.
        /// </summary>
        protected abstract void A3_VerifyData(MemorySection section, ulong checksum, ulong iLength);
        protected abstract void A4_GetFirmwareBootVersion();
        /// <summary>
        /// Poll requests carry no payload. The matching reply is PollReturn, which lets Info write
        /// its own fields after type byte 49.
        /// </summary>
        protected abstract void Poll();
        protected abstract void DiagnosticsPoll();
        protected abstract void DebugPoll();
        /// <summary>
        /// pnum is decoded from at most 15 ASCII bytes that came before a 0 terminator, so it never
        /// exceeds 15 characters and may be empty. A longer value never reaches this handler,
        /// because the receive path throws first.
        /// </summary>
        protected abstract void SetPartNumber(string pnum);
        protected abstract void GetPartNumber();
        /// <summary>
        /// snum is limited to 5 characters by the 6-byte read buffer in the receive path. It is
        /// empty when the client sends only the terminator.
        /// </summary>
        protected abstract void SetBuildStandard(string snum);
        protected abstract void GetBuildStandard();
        /// <summary>
        /// bs holds at most 12 characters. It is decoded by the same terminated-string loop as the
        /// part number, but with a 13-byte buffer.
        /// </summary>
        protected abstract void SetSerialNumber(string bs);
        protected abstract void GetSerialNumber();
        protected abstract void SetConfigVersions(ConfigurationVersions vers);
        protected abstract void GetConfigVersions();
        protected abstract void SetCalData(CalData calData);
        protected abstract void GetCalData();
        protected abstract void ClearAlarms();
        /// <summary>
        /// timeout_ms is a raw 16-bit unsigned value from 0 to 65535 that the base class does not
        /// enforce. IdentifyReturn is an empty acknowledgement, and the subclass sends it whenever
        /// it chooses.
        /// </summary>
        protected abstract void Identify(ushort timeout_ms);
        protected abstract void GetEEPROMWriteCount();
        protected abstract void SetCommunicationMode(CommunicationMode mode);
        protected abstract void SetChargingMode(ChargingMode mode);
        protected abstract void GetPiconetClock();
        protected abstract void TurnOff();
        protected abstract void SetInstrumentState(InstrumentState state);
        protected abstract void GetInstrumentState();
        protected abstract void SetPowerMode(PowerMode mode);
        protected abstract void GetPowerMode();
        protected abstract void GetMeasurementMode();
        protected abstract void GetInstrumentStateDefinition(InstrumentState state);
        /// <summary>
        /// The receive path reads the state byte first and then lets InstrumentStateDefinition read
        /// its own fields, so both arguments come from one frame in that order.
        /// </summary>
        protected abstract void SetInstrumentStateDefinition(InstrumentState state, InstrumentStateDefinition stateDefinitions);
        protected abstract void GetFilterBankDefinition(byte location);
        /// <summary>
        /// location is passed through as a raw byte with no range check in the base class. The
        /// definition is read after it from the same frame.
        /// </summary>
        protected abstract void SetFilterBankDefinition(byte location, FilterBankDefinition definition);
        protected abstract void GetSwitchState();
        protected abstract void SetSwitchState(SwitchState state);
        protected abstract void GetFilterBankSwitches();
        protected abstract void SetFilterBankSwitches(FilterBankSwitches switches);
        protected abstract void GetSixPortSwitches();
        protected abstract void SetSixPortSwitches(SixPortSwitches switches);
        protected abstract void GetEnableState();
        protected abstract void SetEnableState(EnableState state);
        protected abstract void GetLedState();
        protected abstract void SetLedState(LedState state);
        protected abstract void SetupCalibration(InstrumentState state, ADCParams adcParams);
        protected abstract void GetCalStorageSize();
        /// <summary>
        /// offset is a 32-bit unsigned value taken straight from the wire. GetDataReturn does not
        /// echo it back, so the client must keep track of which offset it asked for.
        /// </summary>
        protected abstract void GetData(uint offset);
        /// <summary>
        /// synthOp holds 0 to 2 entries and sweepRanges_Hz holds 0 to 8; larger counts throw in the
        /// receive path before the handler is queued. Both arrays are allocated fresh for each
        /// request and handed over by reference, so the handler may keep them without copying.
        /// </summary>
        protected abstract void SetupSweep(InstrumentState state, SynthOperation[] synthOp, Range[] sweepRanges_Hz, uint numberSweeps, LOInjectionSide injectionSide, ulong altFreq_Hz, bool simpleData);
        /// <summary>
        /// All seven values are read in parameter order, starting with the flag. The two slopes are
        /// 32-bit floats and the other four numbers are 16-bit unsigned values.
        /// </summary>
        protected abstract void SetupRxSwitching(bool rxSwitchingEnabled, ushort rxHighFreq_MHz, ushort rxHighThreshold, float rxHighSlope, ushort rxLowFreq_MHz, ushort rxLowThreshold, float rxLowSlope);
        protected abstract void SetupTransometerTx(ushort startOffset_ms, byte pointDelay_ms);
        /// <summary>
        /// Compared with SetupTransometerTx, this request adds a 32-bit start_ticks in front and a
        /// float offset at the end. Its reply is an empty acknowledgement, while the Tx setup reply
        /// carries a 32-bit value.
        /// </summary>
        protected abstract void SetupTransometerRx(uint start_ticks, ushort startOffset_ms, byte pointDelay_ms, float ifFilterOffset_kHz);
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
        /// <summary>
        /// device comes from a single byte cast to Synth with no range check, so the handler can
        /// receive a value that is not a defined member of the enum.
        /// </summary>
        protected abstract void SynthPoll(Synth device);
        protected abstract void SetSynthFrequency(Synth device, ulong freq_Hz);
        protected abstract void SetSynthResolution(Synth device, uint freq_Hz);
        protected abstract void SetSynthPower(Synth device, SynthPower power);
        protected abstract void SetSynthMode(Synth device, SynthMode mode);
        protected abstract void SetSynthAlgorithm(Synth device, SynthAlgorithm algorithm);
        protected abstract void SetSynthCorrectionPPM(float ppm);
        protected abstract void GetSynthCorrectionPPM();
        protected abstract void GetSynthRegVal(Synth device, byte reg);
        protected abstract void SetTransmitterFrequency(ulong frequency_Hz);
        protected abstract void GetTransmitterFrequency();
        protected abstract void SetReceiverFrequency(ulong frequency_Hz);
        protected abstract void GetReceiverFrequency();
        protected abstract void SetReceiverLOInjectionSide(LOInjectionSide side);
        protected abstract void GetReceiverLOInjectionSide();
        protected abstract void SetReceiverIFFilterFreqOffset(float offset_kHz);
        protected abstract void GetReceiverIFFilterFreqOffset();
        protected abstract void SetHPBW(float hpbw);
        protected abstract void GetHPBW();
        protected abstract void SetIFBW(float ifbw);
        protected abstract void GetIFBW();
        protected abstract void SetBandwidthCalDate(DateTimeT date);
        protected abstract void GetBandwidthCalDate();
        protected abstract void BluetoothSync();
        /// <summary>
        /// The five arguments are read as a role byte, a 64-bit frequency, a verify flag, a 16-bit
        /// threshold and 32-bit start ticks. The reply carries a single 32-bit unsigned value.
        /// </summary>
        protected abstract void StartRFSync(SyncRole role, ulong frequency_Hz, bool verify, ushort threshold, uint startTicks);
        protected abstract void GetTransometerSyncState();
        protected abstract void GetSyncGUID();
        /// <summary>
        /// guid has between 0 and 16 bytes. A zero count still reaches this handler, with an empty
        /// array. GetSyncGUIDReturn applies the same 16-byte limit on the way out.
        /// </summary>
        protected abstract void SetSyncGUID(byte[] guid);
        protected abstract void GetSyncVerifyTicks();
        protected abstract void SyncGetTimer();
        /// <summary>
        /// count is the signed 32-bit value from ReadInt32, so it can be negative. SyncSetTimer, by
        /// contrast, receives an unsigned value.
        /// </summary>
        protected abstract void SyncAdjustTimer(int count);
        protected abstract void SyncSetTimer(uint count);
        protected abstract void TicksToMilliseconds(uint ticks);
        /// <summary>
        /// data holds 0 to 250 unsigned 16-bit values, read one by one after a 16-bit count. The
        /// reply is a single boolean.
        /// </summary>
        protected abstract void ThroughputTestSend(ushort[] data);
        protected abstract void ThroughputTestReceive();
        protected abstract void SetFeatures(uint value);
        protected abstract void GetFeatures();
        /// <summary>
        /// Mapped to type byte 1 in both directions. The reply is an empty frame with that type.
        /// </summary>
        protected abstract void IssueReset();

        /// <summary>
        /// Only stores its arguments and opens nothing; the Core, and with it every read and write
        /// path, exists only after Accept. Passing a null logger leaves the default logger in
        /// place, so _Logger is never null afterwards.
        /// </summary>
        public Server(Stream stream, bool debug, ILogger logger)
        {
            _Stream = stream;
			// Debug mode only decides whether the link is given the logger.
			_Debug = debug;
			if (logger != null) { _Logger = logger; }
        }

        /// <summary>
        /// Builds the Link and Core around the stored stream, wires up the events and starts the
        /// handshake. Calling it again builds another Link and Core over the same stream and
        /// replaces _Core.
        /// </summary>
        public void Accept()
        {
            // Checked here rather than in the constructor, so a server built with a null stream
            // fails only when Accept is called.
            if (_Stream == null)
            {
                // No Core is created on this path, so _Core keeps its previous value. For a server
                // that has never accepted, IsOpen and Close still throw afterwards.
                throw new ConnectionException("No communications layer provided");
            }
            // Link gets a logger only in debug mode. Otherwise it receives null even when a logger
            // was supplied.
            _Core = new Core(new Link(_Stream, 0, (_Debug ? _Logger : null)));
            // Handlers are attached before Accept, so nothing raised during the handshake is
            // missed.
            _Core.MessageReceived += new Core.MessageReceivedEventhandler(_Core_MessageReceived);
            // The Core's Closed event is routed through _Core_Closed, which raises it again as
            // this server's own Closed event, with the server as sender.
            _Core.Closed += new EventHandler<ClosedEventArgs>(_Core_Closed);
            // The handshake is given the VersionInfo field built when the instance was
            // constructed. Any exception from the Core propagates to the caller of Accept.
            _Core.Accept(VersionInfo);
        }

        /// <summary>
        /// IsOpen and Close use _Core, which is set only by Accept. Calling either one first throws
        /// NullReferenceException.
        /// </summary>
        public bool IsOpen()
        {
            // The server keeps no open flag of its own; the answer comes entirely from the Core.
            return _Core.IsOpen();
        }

        public void Close()
        {
            // This method raises no event itself. Subscribers hear about closure only if the Core
            // raises Closed, which _Core_Closed forwards.
            _Core.Close();
        }

        /// <summary>
        /// Whether any subscriber exists is checked each time the Core closes, so handlers can be
        /// attached before or after Accept.
        /// </summary>
        public event EventHandler<ClosedEventArgs> Closed;

        // A1_GetProgramPartition return message abstraction
        protected void A1_GetProgramPartitionReturn(byte retVal)
        {
            // Each reply uses the same message-type byte as the request it answers, so the client
            // can match replies to requests. Here both are 2.
            _Core.WriteMessageBegin((byte) 2);
            // The payload is one raw byte, so the client reads exactly one byte after the type and
            // then the end of the frame.
            _Core.WriteByte(retVal);
            _Core.WriteMessageEnd();
        }

        // A2_SendData return message abstraction
        protected void A2_SendDataReturn(bool retVal)
        {
            _Core.WriteMessageBegin((byte) 3);
            // The boolean is written with WriteBool, the counterpart of the ReadBool calls that
            // decode boolean request fields.
            _Core.WriteBool(retVal);
            _Core.WriteMessageEnd();
        }

        // A3_VerifyData return message abstraction
        protected void A3_VerifyDataReturn(ulong retVal)
        {
            _Core.WriteMessageBegin((byte) 4);
            // A single 64-bit unsigned value, the same width as the checksum and length that the
            // A3_VerifyData request carried.
            _Core.WriteUInt64(retVal);
            _Core.WriteMessageEnd();
        }

        // A4_GetFirmwareBootVersion return message abstraction
        protected void A4_GetFirmwareBootVersionReturn(string retVal)
        {
            _Core.WriteMessageBegin(5);
            byte[] buf;
            // The .NET ASCII encoding turns each character above 127 into a question mark. Every
            // character therefore becomes exactly one byte, and the length check counts
            // characters. For example, "v1.2" becomes four bytes and then the terminator, five
            // bytes of payload.
            buf = System.Text.Encoding.ASCII.GetBytes(retVal);
            // The limit counts bytes before the terminator, so up to 18 bytes go on the wire. The
            // check happens after WriteMessageBegin, so a throw leaves a message begun but not
            // ended.
            if (buf.Length > 17) { throw new Exception(String.Format("Sent string length of {0} for retVal exceeds maximum size of 17", buf.Length)); }
            // Strings have no length prefix. The bytes go out one at a time, and only the
            // terminator marks where the value ends.
            for (int i1 = 0; i1 < buf.Length; i1++)
            {
                _Core.WriteByte(buf[i1]);
            }
            // NUL terminator. Readers stop at the first 0, so the string itself must contain no 0
            // byte.
            _Core.WriteByte(0);
            _Core.WriteMessageEnd();
        }

        // Poll return message abstraction
        protected void PollReturn(Info retVal)
        {
            _Core.WriteMessageBegin(49);
            // Info writes its own fields into the open frame, so the reply layout is whatever
            // Info.Write produces. A null retVal throws here after the frame has been begun.
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }

        // DiagnosticsPoll return message abstraction
        protected void DiagnosticsPollReturn(DiagnosticsInfo retVal)
        {
            _Core.WriteMessageBegin(9);
            // Same shape as PollReturn: type byte 9, then the fields DiagnosticsInfo.Write puts
            // into the frame.
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }

        // DebugPoll return message abstraction
        protected void DebugPollReturn(DebugData retVal)
        {
            _Core.WriteMessageBegin(8);
            // Type byte 8, then the fields DebugData writes for itself; the debug request carried
            // no payload.
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }

        // SetPartNumber return message abstraction
        protected void SetPartNumberReturn()
        {
            // Replies to set requests carry no payload. A frame holding only the request's type
            // byte is the whole acknowledgement.
            _Core.WriteMessageBegin(67);
            _Core.WriteMessageEnd();
        }

        // GetPartNumber return message abstraction
        protected void GetPartNumberReturn(string retVal)
        {
            _Core.WriteMessageBegin(29);
            byte[] buf;
            // For example, a 15-character part number writes 15 bytes plus the terminator, 16 in
            // all. A 16-character one throws before any string byte is written.
            buf = System.Text.Encoding.ASCII.GetBytes(retVal);
            // A 15-byte limit plus a terminator, the same as the 16-byte buffer SetPartNumber
            // reads with.
            if (buf.Length > 15) { throw new Exception(String.Format("Sent string length of {0} for retVal exceeds maximum size of 15", buf.Length)); }
            for (int i1 = 0; i1 < buf.Length; i1++)
            {
                _Core.WriteByte(buf[i1]);
            }
            // An empty retVal produces a one-byte payload made of this terminator alone.
            _Core.WriteByte(0);
            _Core.WriteMessageEnd();
        }

        // SetBuildStandard return message abstraction
        protected void SetBuildStandardReturn()
        {
            _Core.WriteMessageBegin(53);
            _Core.WriteMessageEnd();
        }

        // GetBuildStandard return message abstraction
        protected void GetBuildStandardReturn(string retVal)
        {
            _Core.WriteMessageBegin(13);
            byte[] buf;
            buf = System.Text.Encoding.ASCII.GetBytes(retVal);
            // With the limit of 5, "ABCDE" sends five bytes and the terminator, while "ABCDEF"
            // throws with the length 6 in the message.
            if (buf.Length > 5) { throw new Exception(String.Format("Sent string length of {0} for retVal exceeds maximum size of 5", buf.Length)); }
            for (int i1 = 0; i1 < buf.Length; i1++)
            {
                _Core.WriteByte(buf[i1]);
            }
            _Core.WriteByte(0);
            _Core.WriteMessageEnd();
        }

        // SetSerialNumber return message abstraction
        protected void SetSerialNumberReturn()
        {
            _Core.WriteMessageBegin(72);
            _Core.WriteMessageEnd();
        }

        // GetSerialNumber return message abstraction
        protected void GetSerialNumberReturn(string retVal)
        {
            _Core.WriteMessageBegin(36);
            byte[] buf;
            buf = System.Text.Encoding.ASCII.GetBytes(retVal);
            // A 12-character serial number becomes 13 bytes on the wire once the terminator is
            // added.
            if (buf.Length > 12) { throw new Exception(String.Format("Sent string length of {0} for retVal exceeds maximum size of 12", buf.Length)); }
            for (int i1 = 0; i1 < buf.Length; i1++)
            {
                _Core.WriteByte(buf[i1]);
            }
            _Core.WriteByte(0);
            _Core.WriteMessageEnd();
        }

        // SetConfigVersions return message abstraction
        protected void SetConfigVersionsReturn()
        {
            _Core.WriteMessageBegin(57);
            _Core.WriteMessageEnd();
        }

        // GetConfigVersions return message abstraction
        protected void GetConfigVersionsReturn(ConfigurationVersions retVal)
        {
            _Core.WriteMessageBegin(16);
            // ConfigurationVersions writes its own fields. SetConfigVersions requests are decoded
            // by the Read method of the same type, so both directions go through that type's
            // serialization code.
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }

        // SetCalData return message abstraction
        protected void SetCalDataReturn()
        {
            _Core.WriteMessageBegin(54);
            _Core.WriteMessageEnd();
        }

        // GetCalData return message abstraction
        protected void GetCalDataReturn(CalData retVal)
        {
            _Core.WriteMessageBegin(14);
            // CalData arrives in SetCalData requests through CalData.Read and leaves here through
            // CalData.Write.
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }

        // ClearAlarms return message abstraction
        protected void ClearAlarmsReturn()
        {
            _Core.WriteMessageBegin(7);
            // Acknowledgement only: the ClearAlarms request had no payload, and the reply adds
            // none.
            _Core.WriteMessageEnd();
        }

        // Identify return message abstraction
        protected void IdentifyReturn()
        {
            _Core.WriteMessageBegin(48);
            // The base class does not time the timeout_ms from the request; when this empty
            // acknowledgement goes out is left to the subclass.
            _Core.WriteMessageEnd();
        }

        // GetEEPROMWriteCount return message abstraction
        protected void GetEEPROMWriteCountReturn(uint retVal)
        {
            _Core.WriteMessageBegin(18);
            // A 32-bit unsigned count, so values from 0 to 4294967295 fit without truncation.
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }

        // SetCommunicationMode return message abstraction
        protected void SetCommunicationModeReturn()
        {
            _Core.WriteMessageBegin(56);
            _Core.WriteMessageEnd();
        }

        // SetChargingMode return message abstraction
        protected void SetChargingModeReturn()
        {
            _Core.WriteMessageBegin(55);
            _Core.WriteMessageEnd();
        }

        // GetPiconetClock return message abstraction
        protected void GetPiconetClockReturn(ClockEventDataT retVal)
        {
            _Core.WriteMessageBegin(30);
            // ClockEventDataT writes its own fields. The GetPiconetClock request that this answers
            // carried no payload.
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }

        // TurnOff return message abstraction
        protected void TurnOffReturn()
        {
            // Empty acknowledgement under type 98, the highest type byte this class sends or
            // handles.
            _Core.WriteMessageBegin(98);
            _Core.WriteMessageEnd();
        }

        // SetInstrumentState return message abstraction
        protected void SetInstrumentStateReturn()
        {
            _Core.WriteMessageBegin(64);
            _Core.WriteMessageEnd();
        }

        // GetInstrumentState return message abstraction
        protected void GetInstrumentStateReturn(InstrumentState retVal)
        {
            _Core.WriteMessageBegin(25);
            // Enum values go on the wire as one byte. Values above 255 would be truncated by the
            // cast.
            _Core.WriteByte((byte)retVal);
            _Core.WriteMessageEnd();
        }

        // SetPowerMode return message abstraction
        protected void SetPowerModeReturn()
        {
            _Core.WriteMessageBegin(68);
            _Core.WriteMessageEnd();
        }

        // GetPowerMode return message abstraction
        protected void GetPowerModeReturn(PowerMode retVal)
        {
            _Core.WriteMessageBegin(31);
            // A one-byte enum, as in GetInstrumentStateReturn. SetPowerMode requests are decoded
            // with the matching byte cast.
            _Core.WriteByte((byte)retVal);
            _Core.WriteMessageEnd();
        }

        // GetMeasurementMode return message abstraction
        protected void GetMeasurementModeReturn(MeasurementMode retVal)
        {
            _Core.WriteMessageBegin(28);
            // StartMeasurement requests carry their MeasurementMode in the same one-byte form
            // written here.
            _Core.WriteByte((byte)retVal);
            _Core.WriteMessageEnd();
        }

        // GetInstrumentStateDefinition return message abstraction
        protected void GetInstrumentStateDefinitionReturn(InstrumentStateDefinition retVal)
        {
            _Core.WriteMessageBegin(26);
            // The definition is written without the state byte that the request named, so the
            // client has to pair this reply with its own request.
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }

        // SetInstrumentStateDefinition return message abstraction
        protected void SetInstrumentStateDefinitionReturn()
        {
            _Core.WriteMessageBegin(65);
            _Core.WriteMessageEnd();
        }

        // GetFilterBankDefinition return message abstraction
        protected void GetFilterBankDefinitionReturn(FilterBankDefinition retVal)
        {
            _Core.WriteMessageBegin(21);
            // Only the definition is sent; the location byte from the request is not echoed back.
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }

        // SetFilterBankDefinition return message abstraction
        protected void SetFilterBankDefinitionReturn()
        {
            _Core.WriteMessageBegin(60);
            _Core.WriteMessageEnd();
        }

        // GetSwitchState return message abstraction
        protected void GetSwitchStateReturn(SwitchState retVal)
        {
            _Core.WriteMessageBegin(41);
            // SwitchState serializes itself, and SetSwitchState requests are decoded with the same
            // type's Read.
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }

        // SetSwitchState return message abstraction
        protected void SetSwitchStateReturn()
        {
            _Core.WriteMessageBegin(74);
            _Core.WriteMessageEnd();
        }

        // GetFilterBankSwitches return message abstraction
        protected void GetFilterBankSwitchesReturn(FilterBankSwitches retVal)
        {
            _Core.WriteMessageBegin(22);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }

        // SetFilterBankSwitches return message abstraction
        protected void SetFilterBankSwitchesReturn()
        {
            _Core.WriteMessageBegin(61);
            _Core.WriteMessageEnd();
        }

        // GetSixPortSwitches return message abstraction
        protected void GetSixPortSwitchesReturn(SixPortSwitches retVal)
        {
            _Core.WriteMessageBegin(38);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }

        // SetSixPortSwitches return message abstraction
        protected void SetSixPortSwitchesReturn()
        {
            _Core.WriteMessageBegin(73);
            _Core.WriteMessageEnd();
        }

        // GetEnableState return message abstraction
        protected void GetEnableStateReturn(EnableState retVal)
        {
            _Core.WriteMessageBegin(19);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }

        // SetEnableState return message abstraction
        protected void SetEnableStateReturn()
        {
            _Core.WriteMessageBegin(58);
            _Core.WriteMessageEnd();
        }

        // GetLedState return message abstraction
        protected void GetLedStateReturn(LedState retVal)
        {
            _Core.WriteMessageBegin(27);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }

        // SetLedState return message abstraction
        protected void SetLedStateReturn()
        {
            _Core.WriteMessageBegin(66);
            _Core.WriteMessageEnd();
        }

        // SetupCalibration return message abstraction
        protected void SetupCalibrationReturn()
        {
            _Core.WriteMessageBegin(83);
            _Core.WriteMessageEnd();
        }

        // GetCalStorageSize return message abstraction
        protected void GetCalStorageSizeReturn(uint retVal)
        {
            _Core.WriteMessageBegin(15);
            // A 32-bit unsigned size; the base class attaches no unit to it.
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }

        // GetData return message abstraction
        protected void GetDataReturn(FileData retVal)
        {
            _Core.WriteMessageBegin(17);
            // FileData is used in both directions: it is the payload of A2_SendData requests and
            // of this reply. GetData's offset is not echoed.
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }

        // SetupSweep return message abstraction
        protected void SetupSweepReturn()
        {
            // Empty acknowledgement; the arrays and scalars of SetupSweep are not echoed back.
            _Core.WriteMessageBegin(85);
            _Core.WriteMessageEnd();
        }

        // SetupRxSwitching return message abstraction
        protected void SetupRxSwitchingReturn()
        {
            _Core.WriteMessageBegin(84);
            _Core.WriteMessageEnd();
        }

        // SetupTransometerTx return message abstraction
        protected void SetupTransometerTxReturn(uint retVal)
        {
            _Core.WriteMessageBegin(87);
            // Unlike the other setup replies, this one carries a value: a 32-bit unsigned number
            // after the type byte.
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }

        // SetupTransometerRx return message abstraction
        protected void SetupTransometerRxReturn()
        {
            _Core.WriteMessageBegin(86);
            _Core.WriteMessageEnd();
        }

        // StartMeasurement return message abstraction
        protected void StartMeasurementReturn(bool retVal)
        {
            _Core.WriteMessageBegin(88);
            // The boolean is the result. A false result still goes out as this normal reply under
            // type 88, not as the type-0 error frame.
            _Core.WriteBool(retVal);
            _Core.WriteMessageEnd();
        }

        // StopMeasurement return message abstraction
        protected void StopMeasurementReturn(bool retVal)
        {
            _Core.WriteMessageBegin(90);
            // Same boolean reply shape as StartMeasurementReturn, under type 90.
            _Core.WriteBool(retVal);
            _Core.WriteMessageEnd();
        }

        // GetSweepStatus return message abstraction
        protected void GetSweepStatusReturn(SweepStatus retVal)
        {
            _Core.WriteMessageBegin(40);
            // SweepStatus writes its own fields; the request had no payload.
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }

        // GetSweepData return message abstraction
        protected void GetSweepDataReturn(PortSweepData retVal)
        {
            _Core.WriteMessageBegin(39);
            // PortSweepData and SimpleSweepData are separate reply types under different type
            // bytes, 39 and 37, although both answer sweep data requests.
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }

        // GetSimpleSweepData return message abstraction
        protected void GetSimpleSweepDataReturn(SimpleSweepData retVal)
        {
            _Core.WriteMessageBegin(37);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }

        // GetRawADCValues return message abstraction
        protected void GetRawADCValuesReturn(RawADCValues retVal)
        {
            _Core.WriteMessageBegin(32);
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }

        // SetADCMode return message abstraction
        protected void SetADCModeReturn()
        {
            _Core.WriteMessageBegin(50);
            _Core.WriteMessageEnd();
        }

        // GetADCMode return message abstraction
        protected void GetADCModeReturn(ADC_Mode retVal)
        {
            _Core.WriteMessageBegin(10);
            // ADC_Mode is written as one byte, the same form SetADCMode requests are read in.
            _Core.WriteByte((byte)retVal);
            _Core.WriteMessageEnd();
        }

        // GetADCParams return message abstraction
        protected void GetADCParamsReturn(ADCParams retVal)
        {
            _Core.WriteMessageBegin(11);
            // ADCParams is read for both SetADCParams and SetupCalibration requests, and written
            // here for GetADCParams.
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }

        // SetADCParams return message abstraction
        protected void SetADCParamsReturn()
        {
            _Core.WriteMessageBegin(51);
            _Core.WriteMessageEnd();
        }

        // SynthPoll return message abstraction
        protected void SynthPollReturn(SynthInfo retVal)
        {
            _Core.WriteMessageBegin(94);
            // SynthInfo is written without the device byte from the request, so the reply alone
            // does not say which synthesizer it describes.
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }

        // SetSynthFrequency return message abstraction
        protected void SetSynthFrequencyReturn()
        {
            _Core.WriteMessageBegin(78);
            _Core.WriteMessageEnd();
        }

        // SetSynthResolution return message abstraction
        protected void SetSynthResolutionReturn()
        {
            _Core.WriteMessageBegin(81);
            _Core.WriteMessageEnd();
        }

        // SetSynthPower return message abstraction
        protected void SetSynthPowerReturn()
        {
            _Core.WriteMessageBegin(80);
            _Core.WriteMessageEnd();
        }

        // SetSynthMode return message abstraction
        protected void SetSynthModeReturn()
        {
            _Core.WriteMessageBegin(79);
            _Core.WriteMessageEnd();
        }

        // SetSynthAlgorithm return message abstraction
        protected void SetSynthAlgorithmReturn()
        {
            _Core.WriteMessageBegin(76);
            _Core.WriteMessageEnd();
        }

        // SetSynthCorrectionPPM return message abstraction
        protected void SetSynthCorrectionPPMReturn()
        {
            _Core.WriteMessageBegin(77);
            _Core.WriteMessageEnd();
        }

        // GetSynthCorrectionPPM return message abstraction
        protected void GetSynthCorrectionPPMReturn(float retVal)
        {
            _Core.WriteMessageBegin(44);
            // WriteSingle carries one 32-bit float, the same form SetSynthCorrectionPPM reads with
            // ReadSingle.
            _Core.WriteSingle(retVal);
            _Core.WriteMessageEnd();
        }

        // GetSynthRegVal return message abstraction
        protected void GetSynthRegValReturn(uint retVal)
        {
            _Core.WriteMessageBegin(45);
            // Only the 32-bit register value is sent; neither the device byte nor the register
            // number from the request is echoed.
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }

        // SetTransmitterFrequency return message abstraction
        protected void SetTransmitterFrequencyReturn()
        {
            _Core.WriteMessageBegin(82);
            _Core.WriteMessageEnd();
        }

        // GetTransmitterFrequency return message abstraction
        protected void GetTransmitterFrequencyReturn(ulong retVal)
        {
            _Core.WriteMessageBegin(46);
            // A 64-bit unsigned value, the same width SetTransmitterFrequency reads for its
            // request.
            _Core.WriteUInt64(retVal);
            _Core.WriteMessageEnd();
        }

        // SetReceiverFrequency return message abstraction
        protected void SetReceiverFrequencyReturn()
        {
            _Core.WriteMessageBegin(69);
            _Core.WriteMessageEnd();
        }

        // GetReceiverFrequency return message abstraction
        protected void GetReceiverFrequencyReturn(ulong retVal)
        {
            _Core.WriteMessageBegin(33);
            // Same 64-bit form as the transmitter frequency reply, under type 33.
            _Core.WriteUInt64(retVal);
            _Core.WriteMessageEnd();
        }

        // SetReceiverLOInjectionSide return message abstraction
        protected void SetReceiverLOInjectionSideReturn()
        {
            _Core.WriteMessageBegin(71);
            _Core.WriteMessageEnd();
        }

        // GetReceiverLOInjectionSide return message abstraction
        protected void GetReceiverLOInjectionSideReturn(LOInjectionSide retVal)
        {
            _Core.WriteMessageBegin(35);
            // LOInjectionSide is sent as one byte. SetReceiverLOInjectionSide and SetupSweep both
            // read it in that same form.
            _Core.WriteByte((byte)retVal);
            _Core.WriteMessageEnd();
        }

        // SetReceiverIFFilterFreqOffset return message abstraction
        protected void SetReceiverIFFilterFreqOffsetReturn()
        {
            _Core.WriteMessageBegin(70);
            _Core.WriteMessageEnd();
        }

        // GetReceiverIFFilterFreqOffset return message abstraction
        protected void GetReceiverIFFilterFreqOffsetReturn(float retVal)
        {
            _Core.WriteMessageBegin(34);
            // One 32-bit float, matching the float that SetReceiverIFFilterFreqOffset requests
            // carry.
            _Core.WriteSingle(retVal);
            _Core.WriteMessageEnd();
        }

        // SetHPBW return message abstraction
        protected void SetHPBWReturn()
        {
            _Core.WriteMessageBegin(62);
            _Core.WriteMessageEnd();
        }

        // GetHPBW return message abstraction
        protected void GetHPBWReturn(float retVal)
        {
            _Core.WriteMessageBegin(23);
            // A 32-bit float, the form SetHPBW requests are read in.
            _Core.WriteSingle(retVal);
            _Core.WriteMessageEnd();
        }

        // SetIFBW return message abstraction
        protected void SetIFBWReturn()
        {
            _Core.WriteMessageBegin(63);
            _Core.WriteMessageEnd();
        }

        // GetIFBW return message abstraction
        protected void GetIFBWReturn(float retVal)
        {
            _Core.WriteMessageBegin(24);
            _Core.WriteSingle(retVal);
            _Core.WriteMessageEnd();
        }

        // SetBandwidthCalDate return message abstraction
        protected void SetBandwidthCalDateReturn()
        {
            _Core.WriteMessageBegin(52);
            _Core.WriteMessageEnd();
        }

        // GetBandwidthCalDate return message abstraction
        protected void GetBandwidthCalDateReturn(DateTimeT retVal)
        {
            _Core.WriteMessageBegin(12);
            // DateTimeT writes its own fields. SetBandwidthCalDate decodes its requests with
            // DateTimeT.Read.
            retVal.Write(_Core);
            _Core.WriteMessageEnd();
        }

        // BluetoothSync return message abstraction
        protected void BluetoothSyncReturn(bool retVal)
        {
            _Core.WriteMessageBegin(6);
            // Boolean result of the sync; the request carried no payload.
            _Core.WriteBool(retVal);
            _Core.WriteMessageEnd();
        }

        // StartRFSync return message abstraction
        protected void StartRFSyncReturn(uint retVal)
        {
            _Core.WriteMessageBegin(89);
            // One 32-bit unsigned value, the same width as the startTicks field of the request.
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }

        // GetTransometerSyncState return message abstraction
        protected void GetTransometerSyncStateReturn(TransometerSyncState retVal)
        {
            _Core.WriteMessageBegin(47);
            // TransometerSyncState is sent as a single byte through a cast.
            _Core.WriteByte((byte)retVal);
            _Core.WriteMessageEnd();
        }

        // GetSyncGUID return message abstraction
        protected void GetSyncGUIDReturn(byte[] retVal)
        {
            _Core.WriteMessageBegin(42);
            // The length is checked only after the message has begun. A null retVal throws here as
            // well.
            if (retVal.Length > 16) { throw new Exception(String.Format("Sent array length of {0} for retVal exceeds maximum size of 16", retVal.Length)); }
            // Length prefix as a 16-bit count, followed by one byte per element.
            _Core.WriteUInt16((ushort)retVal.Length);
            // For example, a 16-byte array puts 2 + 16 = 18 bytes after the type byte, and an
            // empty array sends only the two-byte count of 0.
            for (int i1 = 0; i1 < retVal.Length; i1++)
            {
                _Core.WriteByte(retVal[i1]);
            }
            _Core.WriteMessageEnd();
        }

        // SetSyncGUID return message abstraction
        protected void SetSyncGUIDReturn()
        {
            _Core.WriteMessageBegin(75);
            _Core.WriteMessageEnd();
        }

        // GetSyncVerifyTicks return message abstraction
        protected void GetSyncVerifyTicksReturn(uint retVal)
        {
            _Core.WriteMessageBegin(43);
            // A 32-bit unsigned value; GetSyncVerifyTicks requests carry no payload.
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }

        // SyncGetTimer return message abstraction
        protected void SyncGetTimerReturn(uint retVal)
        {
            _Core.WriteMessageBegin(92);
            // Returned in the same 32-bit unsigned form that SyncSetTimer accepts in its request.
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }

        // SyncAdjustTimer return message abstraction
        protected void SyncAdjustTimerReturn()
        {
            _Core.WriteMessageBegin(91);
            // Empty acknowledgement; the signed adjustment from the request is not echoed.
            _Core.WriteMessageEnd();
        }

        // SyncSetTimer return message abstraction
        protected void SyncSetTimerReturn()
        {
            _Core.WriteMessageBegin(93);
            _Core.WriteMessageEnd();
        }

        // TicksToMilliseconds return message abstraction
        protected void TicksToMillisecondsReturn(uint retVal)
        {
            _Core.WriteMessageBegin(97);
            // The conversion is done by the subclass; this method only frames its 32-bit unsigned
            // result.
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }

        // ThroughputTestSend return message abstraction
        protected void ThroughputTestSendReturn(bool retVal)
        {
            _Core.WriteMessageBegin(96);
            // Boolean result under type 96; the data the request carried is not echoed.
            _Core.WriteBool(retVal);
            _Core.WriteMessageEnd();
        }

        // ThroughputTestReceive return message abstraction
        protected void ThroughputTestReceiveReturn(ushort[] retVal)
        {
            _Core.WriteMessageBegin(95);
            // Up to 250 ushorts, each written as 16 bits, after a 16-bit count.
            if (retVal.Length > 250) { throw new Exception(String.Format("Sent array length of {0} for retVal exceeds maximum size of 250", retVal.Length)); }
            // Once the 250 check has passed, the cast to a 16-bit count cannot lose bits.
            _Core.WriteUInt16((ushort)retVal.Length);
            for (int i1 = 0; i1 < retVal.Length; i1++)
            {
                // Each value is written as a full 16-bit field, so 10 values give 2 + 20 = 22
                // bytes after the type byte.
                _Core.WriteUInt16(retVal[i1]);
            }
            _Core.WriteMessageEnd();
        }

        // SetFeatures return message abstraction
        protected void SetFeaturesReturn()
        {
            _Core.WriteMessageBegin(59);
            _Core.WriteMessageEnd();
        }

        // GetFeatures return message abstraction
        protected void GetFeaturesReturn(uint retVal)
        {
            _Core.WriteMessageBegin(20);
            // A 32-bit unsigned value, the same width SetFeatures reads.
            _Core.WriteUInt32(retVal);
            _Core.WriteMessageEnd();
        }

        // IssueReset return message abstraction
        protected void IssueResetReturn()
        {
            // Empty acknowledgement under type 1, the lowest type byte after the error reply's 0.
            _Core.WriteMessageBegin(1);
            _Core.WriteMessageEnd();
        }

        // Send exception return message
        protected void ProtoManException(ProtoManException.ExceptionType type)
        {
            // Type 0 is the error reply. It carries only the exception kind as one byte.
            _Core.WriteMessageBegin(0);
            // The kind is cast to one byte. No text and no request type go with it.
            _Core.WriteByte((byte)type);
            _Core.WriteMessageEnd();
        }

        // Message handler
        private void _Core_MessageReceived()
        {
            // Runs on the Core's receive path. Each case reads its whole payload here, in wire
            // order, before queuing the handler, so the handler thread never reads from _Core.
            // Reading out of order or on another thread would pull bytes from the wrong message.
            byte messageType = _Core.ReadMessageBegin();
            // There is no default branch, so an unknown type byte queues no handler, and no reply
            // is sent for it.
            switch (messageType)
            {
                case 2: // A1_GetProgramPartition
                {
                    // Handlers run on the thread pool, so replies to requests sent close together
                    // can go out in a different order than the requests arrived. Subclasses must
                    // send exactly one matching Return per request.
                    ThreadPool.QueueUserWorkItem(delegate(object _) { A1_GetProgramPartition(); });
                    break;
                }
                case 3: // A2_SendData
                {
                    FileData data;
                    // Composite types read their own fields from _Core. They must consume exactly
                    // what the client's Write produced, or every later field is read from the
                    // wrong position.
                    data = new FileData().Read(_Core);
                    ThreadPool.QueueUserWorkItem(delegate(object _) { A2_SendData(data); });
                    break;
                }
                case 4: // A3_VerifyData
                {
                    MemorySection section;
                    // The enum cast from a byte is not range-checked. Values that are not defined
                    // are passed to the handler unchanged.
                    section = (MemorySection) _Core.ReadByte();
                    ulong checksum;
                    // The checksum is read before the length. Both are 64-bit, so swapping these
                    // two reads would silently swap the handler's arguments rather than fail.
                    checksum = _Core.ReadUInt64();
                    ulong iLength;
                    iLength = _Core.ReadUInt64();
                    // The delegate captures locals declared inside this case's braces, and each
                    // call of this method gets new ones. Each queued handler therefore keeps its
                    // own values, even when requests arrive back to back.
                    ThreadPool.QueueUserWorkItem(delegate(object _) { A3_VerifyData(section, checksum, iLength); });
                    break;
                }
                case 5: // A4_GetFirmwareBootVersion
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { A4_GetFirmwareBootVersion(); });
                    break;
                }
                case 49: // Poll
                {
                    // Poll has no payload, so nothing is read between the type byte and the end of
                    // the frame.
                    ThreadPool.QueueUserWorkItem(delegate(object _) { Poll(); });
                    break;
                }
                case 9: // DiagnosticsPoll
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { DiagnosticsPoll(); });
                    break;
                }
                case 8: // DebugPoll
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { DebugPoll(); });
                    break;
                }
                case 67: // SetPartNumber
                {
                    string pnum;
                    byte[] buf;
                    buf = new byte[16];
                    byte ch;
                    int i1;
                    // Reads a NUL-terminated ASCII string into a buffer one byte larger than the
                    // allowed length. The loop stops at the terminator or when the buffer is full.
                    // An empty string is a lone 0 byte and gives i1 = 0.
                    for (i1 = 0; (i1 < buf.Length) && ((ch = _Core.ReadByte()) != 0); i1++)
                    {
                        buf[i1] = ch;
                    }
                    // If i1 reaches 16, no terminator came within 16 bytes and the string is over
                    // 15 characters. Because the loop stops there, the terminator and any
                    // remaining bytes are still unread when this throws.
                    if (i1 == buf.Length) { throw new Exception("Received string length for pnum exceeds maximum size of 15"); }
                    // Only the first i1 bytes are decoded: for "AB" followed by 0, i1 is 2 and
                    // pnum is "AB". Bytes above 127 decode as question marks.
                    pnum = System.Text.Encoding.ASCII.GetString(buf, 0, i1);
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetPartNumber(pnum); });
                    break;
                }
                case 29: // GetPartNumber
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetPartNumber(); });
                    break;
                }
                case 53: // SetBuildStandard
                {
                    string snum;
                    byte[] buf;
                    // Buffer of 6 allows at most 5 characters before the terminator, the same as
                    // the 5-byte limit in GetBuildStandardReturn.
                    buf = new byte[6];
                    byte ch;
                    int i1;
                    // Same loop as for the part number, with a 6-byte buffer. "ABC" then 0 stops
                    // with i1 = 3, while six non-zero bytes stop at i1 = 6 and throw below.
                    for (i1 = 0; (i1 < buf.Length) && ((ch = _Core.ReadByte()) != 0); i1++)
                    {
                        buf[i1] = ch;
                    }
                    if (i1 == buf.Length) { throw new Exception("Received string length for snum exceeds maximum size of 5"); }
                    snum = System.Text.Encoding.ASCII.GetString(buf, 0, i1);
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetBuildStandard(snum); });
                    break;
                }
                case 13: // GetBuildStandard
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetBuildStandard(); });
                    break;
                }
                case 72: // SetSerialNumber
                {
                    string bs;
                    byte[] buf;
                    // Buffer of 13 allows at most 12 characters, the same as the 12-byte limit in
                    // GetSerialNumberReturn.
                    buf = new byte[13];
                    byte ch;
                    int i1;
                    // Thirteen non-zero bytes in a row fill the buffer, leave i1 at 13 and make
                    // the check below throw.
                    for (i1 = 0; (i1 < buf.Length) && ((ch = _Core.ReadByte()) != 0); i1++)
                    {
                        buf[i1] = ch;
                    }
                    if (i1 == buf.Length) { throw new Exception("Received string length for bs exceeds maximum size of 12"); }
                    bs = System.Text.Encoding.ASCII.GetString(buf, 0, i1);
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetSerialNumber(bs); });
                    break;
                }
                case 36: // GetSerialNumber
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetSerialNumber(); });
                    break;
                }
                case 57: // SetConfigVersions
                {
                    ConfigurationVersions vers;
                    // ConfigurationVersions reads its own fields, and the frame is closed only
                    // after it returns.
                    vers = new ConfigurationVersions().Read(_Core);
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetConfigVersions(vers); });
                    break;
                }
                case 16: // GetConfigVersions
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetConfigVersions(); });
                    break;
                }
                case 54: // SetCalData
                {
                    CalData calData;
                    calData = new CalData().Read(_Core);
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetCalData(calData); });
                    break;
                }
                case 14: // GetCalData
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetCalData(); });
                    break;
                }
                case 7: // ClearAlarms
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { ClearAlarms(); });
                    break;
                }
                case 48: // Identify
                {
                    ushort timeout_ms;
                    // Two bytes, so the timeout ranges from 0 to 65535.
                    timeout_ms = _Core.ReadUInt16();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { Identify(timeout_ms); });
                    break;
                }
                case 18: // GetEEPROMWriteCount
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetEEPROMWriteCount(); });
                    break;
                }
                case 56: // SetCommunicationMode
                {
                    CommunicationMode mode;
                    mode = (CommunicationMode) _Core.ReadByte();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetCommunicationMode(mode); });
                    break;
                }
                case 55: // SetChargingMode
                {
                    ChargingMode mode;
                    mode = (ChargingMode) _Core.ReadByte();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetChargingMode(mode); });
                    break;
                }
                case 30: // GetPiconetClock
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetPiconetClock(); });
                    break;
                }
                case 98: // TurnOff
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { TurnOff(); });
                    break;
                }
                case 64: // SetInstrumentState
                {
                    InstrumentState state;
                    // The same one-byte state form that GetInstrumentStateReturn writes.
                    state = (InstrumentState)_Core.ReadByte();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetInstrumentState(state); });
                    break;
                }
                case 25: // GetInstrumentState
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetInstrumentState(); });
                    break;
                }
                case 68: // SetPowerMode
                {
                    PowerMode mode;
                    mode = (PowerMode)_Core.ReadByte();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetPowerMode(mode); });
                    break;
                }
                case 31: // GetPowerMode
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetPowerMode(); });
                    break;
                }
                case 28: // GetMeasurementMode
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetMeasurementMode(); });
                    break;
                }
                case 26: // GetInstrumentStateDefinition
                {
                    InstrumentState state;
                    state = (InstrumentState)_Core.ReadByte();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetInstrumentStateDefinition(state); });
                    break;
                }
                case 65: // SetInstrumentStateDefinition
                {
                    InstrumentState state;
                    // The state byte precedes the definition's fields. Reading the definition
                    // first would shift both values.
                    state = (InstrumentState)_Core.ReadByte();
                    InstrumentStateDefinition stateDefinitions;
                    stateDefinitions = new InstrumentStateDefinition().Read(_Core);
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetInstrumentStateDefinition(state, stateDefinitions); });
                    break;
                }
                case 21: // GetFilterBankDefinition
                {
                    byte location;
                    // A raw byte handed on without a range check; valid locations are decided by
                    // the subclass.
                    location = _Core.ReadByte();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetFilterBankDefinition(location); });
                    break;
                }
                case 60: // SetFilterBankDefinition
                {
                    byte location;
                    location = _Core.ReadByte();
                    FilterBankDefinition definition;
                    definition = new FilterBankDefinition().Read(_Core);
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetFilterBankDefinition(location, definition); });
                    break;
                }
                case 41: // GetSwitchState
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetSwitchState(); });
                    break;
                }
                case 74: // SetSwitchState
                {
                    SwitchState state;
                    state = new SwitchState().Read(_Core);
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetSwitchState(state); });
                    break;
                }
                case 22: // GetFilterBankSwitches
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetFilterBankSwitches(); });
                    break;
                }
                case 61: // SetFilterBankSwitches
                {
                    FilterBankSwitches switches;
                    switches = new FilterBankSwitches().Read(_Core);
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetFilterBankSwitches(switches); });
                    break;
                }
                case 38: // GetSixPortSwitches
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetSixPortSwitches(); });
                    break;
                }
                case 73: // SetSixPortSwitches
                {
                    SixPortSwitches switches;
                    switches = new SixPortSwitches().Read(_Core);
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetSixPortSwitches(switches); });
                    break;
                }
                case 19: // GetEnableState
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetEnableState(); });
                    break;
                }
                case 58: // SetEnableState
                {
                    EnableState state;
                    state = new EnableState().Read(_Core);
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetEnableState(state); });
                    break;
                }
                case 27: // GetLedState
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetLedState(); });
                    break;
                }
                case 66: // SetLedState
                {
                    LedState state;
                    state = new LedState().Read(_Core);
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetLedState(state); });
                    break;
                }
                case 83: // SetupCalibration
                {
                    InstrumentState state;
                    state = (InstrumentState)_Core.ReadByte();
                    ADCParams adcParams;
                    // After the state byte, ADCParams is decoded by the same Read used for
                    // SetADCParams requests.
                    adcParams = new ADCParams().Read(_Core);
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetupCalibration(state, adcParams); });
                    break;
                }
                case 15: // GetCalStorageSize
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetCalStorageSize(); });
                    break;
                }
                case 17: // GetData
                {
                    uint offset;
                    // A 32-bit unsigned offset taken from the wire.
                    offset = _Core.ReadUInt32();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetData(offset); });
                    break;
                }
                case 85: // SetupSweep
                {
                    InstrumentState state;
                    state = (InstrumentState)_Core.ReadByte();
                    SynthOperation[] synthOp;
                    // The array is allocated from the wire count before it is checked. A ushort
                    // can be up to 65535, so an oversize count costs one allocation of that size
                    // before the throw.
                    synthOp = new SynthOperation[_Core.ReadUInt16()];
                    // The limit is checked before any element is read, so on a throw the elements
                    // are left unread in the stream.
                    if (synthOp.Length > 2) { throw new Exception(String.Format("Received array length of {0} for synthOp exceeds maximum size of 2", synthOp.Length)); }
                    // Each SynthOperation is a single byte cast without a range check. With the
                    // limit of 2, this reads 0, 1 or 2 bytes.
                    for (int i1 = 0; i1 < synthOp.Length; i1++)
                    {
                        synthOp[i1] = (SynthOperation) _Core.ReadByte();
                    }
                    Range[] sweepRanges_Hz;
                    // Second count-prefixed array. It is read only after all synthOp bytes, so the
                    // two arrays must keep this order on the wire.
                    sweepRanges_Hz = new Range[_Core.ReadUInt16()];
                    // At most 8 ranges. Each Range reads its own fields, so the size of this part
                    // depends on Range's layout.
                    if (sweepRanges_Hz.Length > 8) { throw new Exception(String.Format("Received array length of {0} for sweepRanges_Hz exceeds maximum size of 8", sweepRanges_Hz.Length)); }
                    for (int i1 = 0; i1 < sweepRanges_Hz.Length; i1++)
                    {
                        sweepRanges_Hz[i1] = new Range().Read(_Core);
                    }
                    uint numberSweeps;
                    // With both counts 0 and the flag counted as one byte, the payload is 1 + 2 +
                    // 2 + 4 + 1 + 8 + 1 = 19 bytes.
                    numberSweeps = _Core.ReadUInt32();
                    LOInjectionSide injectionSide;
                    injectionSide = (LOInjectionSide) _Core.ReadByte();
                    ulong altFreq_Hz;
                    altFreq_Hz = _Core.ReadUInt64();
                    bool simpleData;
                    // Field order here must match the client's writer exactly. For example,
                    // numberSweeps is 4 bytes, then the side is 1, the frequency is 8 and the flag
                    // is 1.
                    simpleData = (_Core.ReadBool() ? true : false);
                    // Both arrays were allocated for this request only and are handed to the
                    // handler by reference.
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetupSweep(state, synthOp, sweepRanges_Hz, numberSweeps, injectionSide, altFreq_Hz, simpleData); });
                    break;
                }
                case 84: // SetupRxSwitching
                {
                    bool rxSwitchingEnabled;
                    // The ternary leaves ReadBool's result unchanged. The six values after it must
                    // come in parameter order, the high group and then the low group.
                    rxSwitchingEnabled = (_Core.ReadBool() ? true : false);
                    ushort rxHighFreq_MHz;
                    rxHighFreq_MHz = _Core.ReadUInt16();
                    ushort rxHighThreshold;
                    rxHighThreshold = _Core.ReadUInt16();
                    float rxHighSlope;
                    rxHighSlope = _Core.ReadSingle();
                    ushort rxLowFreq_MHz;
                    rxLowFreq_MHz = _Core.ReadUInt16();
                    ushort rxLowThreshold;
                    rxLowThreshold = _Core.ReadUInt16();
                    float rxLowSlope;
                    rxLowSlope = _Core.ReadSingle();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetupRxSwitching(rxSwitchingEnabled, rxHighFreq_MHz, rxHighThreshold, rxHighSlope, rxLowFreq_MHz, rxLowThreshold, rxLowSlope); });
                    break;
                }
                case 87: // SetupTransometerTx
                {
                    ushort startOffset_ms;
                    startOffset_ms = _Core.ReadUInt16();
                    byte pointDelay_ms;
                    // The point delay is one byte, so it is at most 255, while the start offset is
                    // 16-bit.
                    pointDelay_ms = _Core.ReadByte();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetupTransometerTx(startOffset_ms, pointDelay_ms); });
                    break;
                }
                case 86: // SetupTransometerRx
                {
                    uint start_ticks;
                    // The Rx request starts with a 32-bit tick value that the Tx request does not
                    // have, then the same offset and delay widths, then a float.
                    start_ticks = _Core.ReadUInt32();
                    ushort startOffset_ms;
                    startOffset_ms = _Core.ReadUInt16();
                    byte pointDelay_ms;
                    pointDelay_ms = _Core.ReadByte();
                    float ifFilterOffset_kHz;
                    ifFilterOffset_kHz = _Core.ReadSingle();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetupTransometerRx(start_ticks, startOffset_ms, pointDelay_ms, ifFilterOffset_kHz); });
                    break;
                }
                case 88: // StartMeasurement
                {
                    MeasurementMode mode;
                    // MeasurementMode arrives as one byte, the form GetMeasurementModeReturn also
                    // writes.
                    mode = (MeasurementMode) _Core.ReadByte();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { StartMeasurement(mode); });
                    break;
                }
                case 90: // StopMeasurement
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { StopMeasurement(); });
                    break;
                }
                case 40: // GetSweepStatus
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetSweepStatus(); });
                    break;
                }
                case 39: // GetSweepData
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetSweepData(); });
                    break;
                }
                case 37: // GetSimpleSweepData
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetSimpleSweepData(); });
                    break;
                }
                case 32: // GetRawADCValues
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetRawADCValues(); });
                    break;
                }
                case 50: // SetADCMode
                {
                    ADC_Mode mode;
                    // Read as one byte, the form GetADCModeReturn writes.
                    mode = (ADC_Mode) _Core.ReadByte();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetADCMode(mode); });
                    break;
                }
                case 10: // GetADCMode
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetADCMode(); });
                    break;
                }
                case 11: // GetADCParams
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetADCParams(); });
                    break;
                }
                case 51: // SetADCParams
                {
                    ADCParams adcParams;
                    adcParams = new ADCParams().Read(_Core);
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetADCParams(adcParams); });
                    break;
                }
                case 94: // SynthPoll
                {
                    Synth device;
                    // Every synth request starts with this device byte.
                    device = (Synth) _Core.ReadByte();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SynthPoll(device); });
                    break;
                }
                case 78: // SetSynthFrequency
                {
                    Synth device;
                    device = (Synth) _Core.ReadByte();
                    ulong freq_Hz;
                    // The frequency here is 64-bit, while the SetSynthResolution request below
                    // reads only 32 bits after its device byte.
                    freq_Hz = _Core.ReadUInt64();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetSynthFrequency(device, freq_Hz); });
                    break;
                }
                case 81: // SetSynthResolution
                {
                    Synth device;
                    device = (Synth) _Core.ReadByte();
                    uint freq_Hz;
                    freq_Hz = _Core.ReadUInt32();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetSynthResolution(device, freq_Hz); });
                    break;
                }
                case 80: // SetSynthPower
                {
                    Synth device;
                    device = (Synth) _Core.ReadByte();
                    SynthPower power;
                    // Two single-byte enums in a row: device first, then power.
                    power = (SynthPower) _Core.ReadByte();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetSynthPower(device, power); });
                    break;
                }
                case 79: // SetSynthMode
                {
                    Synth device;
                    device = (Synth) _Core.ReadByte();
                    SynthMode mode;
                    mode = (SynthMode) _Core.ReadByte();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetSynthMode(device, mode); });
                    break;
                }
                case 76: // SetSynthAlgorithm
                {
                    Synth device;
                    device = (Synth) _Core.ReadByte();
                    SynthAlgorithm algorithm;
                    algorithm = (SynthAlgorithm) _Core.ReadByte();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetSynthAlgorithm(device, algorithm); });
                    break;
                }
                case 77: // SetSynthCorrectionPPM
                {
                    float ppm;
                    ppm = _Core.ReadSingle();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetSynthCorrectionPPM(ppm); });
                    break;
                }
                case 44: // GetSynthCorrectionPPM
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetSynthCorrectionPPM(); });
                    break;
                }
                case 45: // GetSynthRegVal
                {
                    Synth device;
                    device = (Synth) _Core.ReadByte();
                    byte reg;
                    // reg is a raw byte with no range check.
                    reg = _Core.ReadByte();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetSynthRegVal(device, reg); });
                    break;
                }
                case 82: // SetTransmitterFrequency
                {
                    ulong frequency_Hz;
                    frequency_Hz = _Core.ReadUInt64();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetTransmitterFrequency(frequency_Hz); });
                    break;
                }
                case 46: // GetTransmitterFrequency
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetTransmitterFrequency(); });
                    break;
                }
                case 69: // SetReceiverFrequency
                {
                    ulong frequency_Hz;
                    frequency_Hz = _Core.ReadUInt64();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetReceiverFrequency(frequency_Hz); });
                    break;
                }
                case 33: // GetReceiverFrequency
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetReceiverFrequency(); });
                    break;
                }
                case 71: // SetReceiverLOInjectionSide
                {
                    LOInjectionSide side;
                    // The same one-byte LOInjectionSide form used inside SetupSweep.
                    side = (LOInjectionSide) _Core.ReadByte();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetReceiverLOInjectionSide(side); });
                    break;
                }
                case 35: // GetReceiverLOInjectionSide
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetReceiverLOInjectionSide(); });
                    break;
                }
                case 70: // SetReceiverIFFilterFreqOffset
                {
                    float offset_kHz;
                    offset_kHz = _Core.ReadSingle();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetReceiverIFFilterFreqOffset(offset_kHz); });
                    break;
                }
                case 34: // GetReceiverIFFilterFreqOffset
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetReceiverIFFilterFreqOffset(); });
                    break;
                }
                case 62: // SetHPBW
                {
                    float hpbw;
                    // A 32-bit float, read with ReadSingle.
                    hpbw = _Core.ReadSingle();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetHPBW(hpbw); });
                    break;
                }
                case 23: // GetHPBW
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetHPBW(); });
                    break;
                }
                case 63: // SetIFBW
                {
                    float ifbw;
                    ifbw = _Core.ReadSingle();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetIFBW(ifbw); });
                    break;
                }
                case 24: // GetIFBW
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetIFBW(); });
                    break;
                }
                case 52: // SetBandwidthCalDate
                {
                    DateTimeT date;
                    // DateTimeT reads its own fields from the frame.
                    date = new DateTimeT().Read(_Core);
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetBandwidthCalDate(date); });
                    break;
                }
                case 12: // GetBandwidthCalDate
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetBandwidthCalDate(); });
                    break;
                }
                case 6: // BluetoothSync
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { BluetoothSync(); });
                    break;
                }
                case 89: // StartRFSync
                {
                    SyncRole role;
                    // The fields are read as role, 64-bit frequency, verify flag, 16-bit threshold
                    // and 32-bit start ticks. Counting the flag as one byte, the payload is 1 + 8
                    // + 1 + 2 + 4 = 16 bytes.
                    role = (SyncRole) _Core.ReadByte();
                    ulong frequency_Hz;
                    frequency_Hz = _Core.ReadUInt64();
                    bool verify;
                    verify = (_Core.ReadBool() ? true : false);
                    ushort threshold;
                    threshold = _Core.ReadUInt16();
                    uint startTicks;
                    startTicks = _Core.ReadUInt32();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { StartRFSync(role, frequency_Hz, verify, threshold, startTicks); });
                    break;
                }
                case 47: // GetTransometerSyncState
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetTransometerSyncState(); });
                    break;
                }
                case 42: // GetSyncGUID
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetSyncGUID(); });
                    break;
                }
                case 75: // SetSyncGUID
                {
                    byte[] guid;
                    // Variable-length field: a 16-bit count followed by that many bytes. A count
                    // of 0 gives an empty array and the handler is still called. The 16-byte limit
                    // matches GetSyncGUIDReturn.
                    guid = new byte[_Core.ReadUInt16()];
                    // With a count of 17, the array is already allocated when this throws, and its
                    // bytes stay unread in the frame.
                    if (guid.Length > 16) { throw new Exception(String.Format("Received array length of {0} for guid exceeds maximum size of 16", guid.Length)); }
                    for (int i1 = 0; i1 < guid.Length; i1++)
                    {
                        guid[i1] = _Core.ReadByte();
                    }
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetSyncGUID(guid); });
                    break;
                }
                case 43: // GetSyncVerifyTicks
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetSyncVerifyTicks(); });
                    break;
                }
                case 92: // SyncGetTimer
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SyncGetTimer(); });
                    break;
                }
                case 91: // SyncAdjustTimer
                {
                    int count;
                    // The only signed count, so the adjustment can be negative.
                    count = _Core.ReadInt32();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SyncAdjustTimer(count); });
                    break;
                }
                case 93: // SyncSetTimer
                {
                    uint count;
                    // Unsigned here, unlike the count of SyncAdjustTimer, so set values range from
                    // 0 to 4294967295.
                    count = _Core.ReadUInt32();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SyncSetTimer(count); });
                    break;
                }
                case 97: // TicksToMilliseconds
                {
                    uint ticks;
                    // 32-bit unsigned ticks; TicksToMillisecondsReturn answers with the same
                    // width.
                    ticks = _Core.ReadUInt32();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { TicksToMilliseconds(ticks); });
                    break;
                }
                case 96: // ThroughputTestSend
                {
                    ushort[] data;
                    // A 16-bit count followed by that many 16-bit values. At the 250 limit the
                    // payload is 2 + 500 bytes.
                    data = new ushort[_Core.ReadUInt16()];
                    // A count of 251 or more throws before any value is read.
                    if (data.Length > 250) { throw new Exception(String.Format("Received array length of {0} for data exceeds maximum size of 250", data.Length)); }
                    for (int i1 = 0; i1 < data.Length; i1++)
                    {
                        data[i1] = _Core.ReadUInt16();
                    }
                    ThreadPool.QueueUserWorkItem(delegate(object _) { ThroughputTestSend(data); });
                    break;
                }
                case 95: // ThroughputTestReceive
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { ThroughputTestReceive(); });
                    break;
                }
                case 59: // SetFeatures
                {
                    uint value;
                    // A 32-bit unsigned value passed on as is; GetFeaturesReturn sends back the
                    // same width.
                    value = _Core.ReadUInt32();
                    ThreadPool.QueueUserWorkItem(delegate(object _) { SetFeatures(value); });
                    break;
                }
                case 20: // GetFeatures
                {
                    ThreadPool.QueueUserWorkItem(delegate(object _) { GetFeatures(); });
                    break;
                }
                case 1: // IssueReset
                {
                    // No payload; the reply is IssueResetReturn under the same type byte.
                    ThreadPool.QueueUserWorkItem(delegate(object _) { IssueReset(); });
                    break;
                }
            }
            // Runs after every case, including an unmatched message type, so the frame is always
            // closed before the next one is read. An exception thrown inside a case skips this
            // call.
            _Core.ReadMessageEnd();
        }

        /// <summary>
        /// Forwards the Core's close event with this server as sender. Nothing is raised when no
        /// subscriber is attached.
        /// </summary>
        void _Core_Closed(object sender, ClosedEventArgs e)
        {
            if (Closed != null) { Closed(this, e); }
        }
    }
}
