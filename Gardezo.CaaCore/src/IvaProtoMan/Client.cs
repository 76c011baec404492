/*
 * Runs a blocking request-and-reply command protocol with a device over a ProtoMan stream. Open
 * wraps the stream in a new Link and Core, attaches the Closed and MessageReceived handlers, and
 * opens the Core. Each command method then writes one request through _Core and parks on _Event
 * while holding _Lock. The link thread runs the two handlers, which compare the incoming header
 * with _ResponseID, store any error in _Exception and signal the event. The command thread then
 * raises that error or reads the typed payload from _Core. Open must succeed before any command,
 * because the client starts marked closed and CheckForErrors throws until then.
 */
using Gardezo.Platform;
using Gardezo.Platform.ProtoMan;
using System;
using System.Threading;
using System.Reflection;
using System.Text;
using Stream = Gardezo.Platform.ProtoMan.Stream;
namespace Gardezo.CaaCore.IvaProtoMan
{
    /// <summary>
    /// Each command method below follows the same pattern under _Lock. It clears any pending error,
    /// records the reply id it expects, writes the request, and blocks on _Event until the receive
    /// handler or the close handler signals. It then raises any error those handlers stored and
    /// reads the reply payload from _Core. Only one command can be in flight at a time, because the
    /// single _ResponseID and _Event are shared.
    /// </summary>
    public class Client
    {
        /// <summary>
        /// Each Open creates a new one, and every command and both handlers share it. It is null
        /// until Open runs. A command called before that throws in its first CheckForErrors,
        /// because _Closed starts true, so it never reaches this null field.
        /// </summary>
        private Core _Core;
        /// <summary>
        /// The version string has four semicolon-separated parts, and the last part is this
        /// assembly's own version at run time.
        /// </summary>
        public readonly VersionInfo VersionInfo = new VersionInfo($"2;iVA;67;{Assembly.GetExecutingAssembly().GetName().Version}");
        /// <summary>
        /// Raised from _Core_Closed, so subscribers run on the link's thread, not on the thread
        /// that issued commands. The sender is this client, and the ClosedEventArgs from the Core
        /// is passed through unchanged.
        /// </summary>
        public event EventHandler<ClosedEventArgs> Closed;
        /// <summary>
        /// Serialises the whole write, wait and read sequence of each command, and also Open and
        /// CheckPower. The two handlers never take it, which is what lets them signal a command
        /// that is blocked while holding it.
        /// </summary>
        private object _Lock = new object();
        /// <summary>
        /// Auto-reset, so each Set releases exactly one waiting command and then re-arms by itself.
        /// </summary>
        private AutoResetEvent _Event = new AutoResetEvent(false);
        /// <summary>
        /// -1 means no reply is awaited. The receive and close handlers always put it back to -1
        /// after they signal.
        /// </summary>
        private int _ResponseID;
        /// <summary>
        /// Set true by the constructor and by _Core_Closed, and recomputed only by Open. While it
        /// is true, every command fails at its first CheckForErrors, once any stored error has been
        /// raised.
        /// </summary>
        private bool _Closed;
        /// <summary>
        /// A single slot that the handlers write on the link thread and CheckForErrors consumes on
        /// the command thread. A later error overwrites an earlier one that has not been raised
        /// yet, so only the last one is seen.
        /// </summary>
        private Exception _Exception;
        /// <summary>
        /// Kept so that each Open, and each CheckPower, can wrap the same stream in a new Link.
        /// </summary>
        private Stream _Stream;
        /// <summary>
        /// Affects only whether _Logger is handed to each new Link. Nothing else in this class
        /// reads it.
        /// </summary>
        private bool _Debug;
        /// <summary>
        /// Passed unchanged to every Link this client builds. This class does not use it otherwise.
        /// </summary>
        private int _MainLoopSleepTime_ms;
        /// <summary>
        /// This is the fallback when the caller passes no logger. It is replaced in the constructor
        /// when a logger is given.
        /// </summary>
        private ILogger _Logger = new Logger((System.IO.StreamWriter)null, true);

        /// <summary>
        /// Internal, so clients are created only from within this assembly. Nothing is opened here.
        /// The stream is only stored until Open or CheckPower wraps it in a Link.
        /// </summary>
        internal Client(Stream stream, bool debug, int mainLoopSleepTime_ms, ILogger logger)
        {
            // -1 is the idle marker that the receive handler compares against. No real id is
            // expected until a command stores one.
            _ResponseID = -1;
            // Starts as closed, so every command throws ConnectionException until Open has
            // succeeded.
            _Closed = true;
            _Exception = null;
            // A null stream is rejected here, not later when Open builds the link.
            _Stream = stream ?? throw new ArgumentNullException("stream");
            _Debug = debug;
            _MainLoopSleepTime_ms = mainLoopSleepTime_ms;
            // A null logger keeps the fallback instance from the field initialiser, so _Logger is
            // never null after construction.
            if (logger != null) _Logger = logger;
        }

        /// <summary>
        /// Can be called again after a close. Each call builds a new Link and Core on the same
        /// stream and replaces _Core, so later commands go to the new connection. The caller gets
        /// whatever _Core.Open returns, but only after any error stored during opening has been
        /// raised.
        /// </summary>
        public VersionInfo Open()
        {
            // The logger reaches the link only in debug mode. Otherwise the link gets null.
            _Core = new Core(new Link(_Stream, _MainLoopSleepTime_ms, _Debug ? _Logger : null));
            // Handlers are attached before _Core.Open, so a close or message raised during opening
            // is already seen.
            _Core.Closed += _Core_Closed;
            _Core.MessageReceived += _Core_MessageReceived;
            // Holding the lock means no command can start between the state reset below and the
            // open handshake.
            lock (_Lock)
            {
                // Clears any signal left over from an earlier connection, so the first command
                // cannot return before its own reply arrives.
                _Event.Reset();
                _Closed = false;
                // Drops an error stored by an earlier connection, so it is not raised against this
                // one.
                _Exception = null;
                VersionInfo ret;
                try
                {
                    ret = _Core.Open();
                }
                finally
                {
                    // Runs even when _Core.Open throws. That leaves _Closed matching the real link
                    // state, so later commands fail with "Connection closed" rather than writing
                    // to a dead link.
                    _Closed = !_Core.IsOpen();
                }
                // Raises an error the handlers stored while opening, even when _Core.Open itself
                // returned normally.
                CheckForErrors();
                // Reaching this line means the link reported itself open, because CheckForErrors
                // throws while _Closed is still true.
                return ret;
            }
        }

        /// <summary>
        /// Returns whatever the separate Core reports. Nothing here opens or keeps that Core, so
        /// each call builds its own Link and leaves _Closed and _Exception unchanged.
        /// </summary>
        public bool CheckPower()
        {
            // Uses a separate Core that has no Closed or MessageReceived handlers attached, so
            // _Core and the commands that rely on it are left untouched.
            var core = new Core(new Link(_Stream, _MainLoopSleepTime_ms, _Debug ? _Logger : null)); //Set up client from stream
            // Taken so this probe cannot mix its traffic on the shared stream with a command that
            // is in progress.
            lock (_Lock)
            {
                return core.CheckPower(); //Return true if device is powered
            }
        }

        /// <summary>
        /// False before the first Open, because _Core is null. After that it asks the current Core
        /// directly and does not look at the _Closed flag.
        /// </summary>
        public bool IsOpen() => _Core != null && _Core.IsOpen();

        /// <summary>
        /// Does nothing before the first Open. Neither this method nor Terminate takes _Lock, so
        /// both can be called while a command is blocked. That command is woken only if the Core
        /// then raises Closed.
        /// </summary>
        public void Close()
        {
            _Core?.Close();
        }
        /// <summary>
        /// Passes the message to the current Core. Like Close, it does nothing when no Open has
        /// run.
        /// </summary>
        public void Terminate(string message)
        {
            _Core?.Terminate(message);
        }
        /// <summary>
        /// Sends a request with no payload and returns the single byte found in the reply.
        /// </summary>
        public byte A1_GetProgramPartition()
        {
            byte ret;
            lock (_Lock)
            {
                CheckForErrors();
                // Set before the request is written, so a fast reply is already compared against
                // the right id.
                _ResponseID = (int)(short)eMessageID.A1_GetProgramPartition;
                // The request id goes out as the same 16-bit value that was just stored in
                // _ResponseID. The cast through short on both sides keeps the sent id and the
                // expected id identical.
                _Core.WriteMessageBegin((short)eMessageID.A1_GetProgramPartition);
                _Core.WriteMessageEnd();
                // There is no timeout. This returns only when the receive handler or the close
                // handler calls Set.
                _Event.WaitOne();
                // Must come before reading the payload. If the reply was an error or the link
                // closed, no payload is there to read.
                CheckForErrors();
                // Reads exactly one byte. Any further bytes in the reply are not consumed here.
                ret = _Core.ReadByte();
            }
            return ret;
        }
        /// <summary>
        /// FileData writes its own fields between the message begin and end, and the device answers
        /// with one boolean, which is returned as it is.
        /// </summary>
        public bool A2_SendData(FileData data)
        {
            bool ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.A2_SendData;
                _Core.WriteMessageBegin((short)eMessageID.A2_SendData);
                // data is used only after WriteMessageBegin, so a null argument throws at this
                // point, with the request already begun and no reply awaited.
                data.Write(_Core);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = _Core.ReadBool();
            }
            return ret;
        }
        /// <summary>
        /// The request payload is one section byte and two 64-bit values, 17 bytes in all. The
        /// reply is a single unsigned 64-bit value.
        /// </summary>
        public ulong A3_VerifyData(MemorySection section, ulong checksum, ulong iLength)
        {
            ulong ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.A3_VerifyData;
                _Core.WriteMessageBegin((short)eMessageID.A3_VerifyData);
                // The enum is narrowed to a byte, so only the low 8 bits of the section value
                // reach the device.
                _Core.WriteByte((byte)section);
                _Core.WriteUInt64(checksum);
                _Core.WriteUInt64(iLength);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                // The 64-bit result is returned without any comparison against the checksum that
                // was sent. Any check is left to the caller.
                ret = _Core.ReadUInt64();
            }
            return ret;
        }
        /// <summary>
        /// Empty request. The reply is a zero-terminated ASCII string, which is parsed by the loop
        /// below.
        /// </summary>
        public string A4_GetFirmwareBootVersion()
        {
            string ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.A4_GetFirmwareBootVersion;
                _Core.WriteMessageBegin((short)eMessageID.A4_GetFirmwareBootVersion);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                // One byte more than the longest allowed text, to leave room for the zero
                // terminator. For example, 17 characters plus the terminator fill all 18 slots.
                byte[] tempRet = new byte[18];
                var i = 0;
                // Reads bytes until a zero byte arrives. The zero is not part of the result.
                while (i < tempRet.Length)
                    if ((tempRet[i] = _Core.ReadByte()) == 0) break;
                    else i++;
                // If all slots were filled without a zero, the reply is longer than 17 characters,
                // and it is rejected rather than cut short.
                if (i == tempRet.Length) throw new Exception("Received string length for retVal exceeds maximum size of 17");
                // Only the i bytes before the terminator are decoded, and any byte above 127
                // decodes as '?'. For example, 'V', '1', '.', '2' and then zero stop the loop at i
                // = 4 and give "V1.2".
                ret = Encoding.ASCII.GetString(tempRet, 0, i);
            }
            return ret;
        }
        /// <summary>
        /// Info reads its own layout from the reply, and the object that Read returns is what the
        /// caller gets.
        /// </summary>
        public Info Poll()
        {
            Info ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.Poll;
                _Core.WriteMessageBegin((short)eMessageID.Poll);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                // Runs only after the post-wait check, so an exception reply or a closed link
                // never reaches Info.Read.
                ret = new Info().Read(_Core);
            }
            return ret;
        }
        /// <summary>
        /// Same shape as Poll, except that the reply is parsed as DiagnosticsInfo.
        /// </summary>
        public DiagnosticsInfo DiagnosticsPoll()
        {
            DiagnosticsInfo ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.DiagnosticsPoll;
                _Core.WriteMessageBegin((short)eMessageID.DiagnosticsPoll);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = new DiagnosticsInfo().Read(_Core);
            }
            return ret;
        }
        /// <summary>
        /// Same shape as Poll, except that the reply is parsed as DebugData.
        /// </summary>
        public DebugData DebugPoll()
        {
            DebugData debugData;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.DebugPoll;
                _Core.WriteMessageBegin((short)eMessageID.DebugPoll);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                debugData = new DebugData().Read(_Core);
            }
            return debugData;
        }
        /// <summary>
        /// Sends the text as ASCII bytes followed by a zero terminator, so the payload is 1 to 16
        /// bytes long. The reply carries no data and is only checked for errors.
        /// </summary>
        public void SetPartNumber(string pnum)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetPartNumber;
                _Core.WriteMessageBegin((short)eMessageID.SetPartNumber);
                // Characters outside ASCII are encoded as ASCII, so the length check below counts
                // encoded bytes.
                var tempPnum = Encoding.ASCII.GetBytes(pnum);
                // The limit is checked after the message has begun but before any text is written.
                // On failure the request is left open, and no reply is awaited.
                if (tempPnum.Length > 15) throw new Exception($"Sent string length of {tempPnum.Length} for pnum exceeds maximum size of 15");
                // Bytes go out one at a time and in order. A character outside ASCII, such as 'é',
                // becomes the single byte '?', so "Café" is sent as four bytes and then the
                // terminator.
                for (var i = 0; i < tempPnum.Length; i++) _Core.WriteByte(tempPnum[i]);
                // The zero terminator is always sent, including for an empty string, so the device
                // receives at least one byte.
                _Core.WriteByte(0);
                // A string of exactly 15 bytes passes the check and produces a 16-byte payload,
                // the largest this method sends.
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// Empty request. The reply is a zero-terminated ASCII part number of up to 15 characters.
        /// </summary>
        public string GetPartNumber()
        {
            string ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetPartNumber;
                _Core.WriteMessageBegin((short)eMessageID.GetPartNumber);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                // Holds at most 15 characters plus the zero terminator.
                byte[] tempRet = new byte[16];
                var i = 0;
                // Example: 'A', 'B' and then zero stop the loop with i = 2 and return "AB". A zero
                // in the first position returns an empty string. Sixteen non-zero bytes raise the
                // length error, and no further bytes are read.
                while (i < tempRet.Length)
                    if ((tempRet[i] = _Core.ReadByte()) == 0) break;
                    else i++;
                if (i == tempRet.Length) throw new Exception("Received string length for retVal exceeds maximum size of 15");
                ret = Encoding.ASCII.GetString(tempRet, 0, i);
            }
            return ret;
        }
        /// <summary>
        /// The payload is 1 to 6 bytes: up to five ASCII bytes and the terminator. The reply is
        /// only checked for errors.
        /// </summary>
        public void SetBuildStandard(string snum)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetBuildStandard;
                _Core.WriteMessageBegin((short)eMessageID.SetBuildStandard);
                // The same rules apply as for the part number, with a limit of 5 characters plus
                // the terminator.
                var tempSnum = Encoding.ASCII.GetBytes(snum);
                // Example: "AB12" has 4 bytes and passes. "AB1234" has 6 and throws here, before
                // any text is written.
                if (tempSnum.Length > 5) throw new Exception($"Sent string length of {tempSnum.Length} for snum exceeds maximum size of 5");
                for (var i = 0; i < tempSnum.Length; i++) _Core.WriteByte(tempSnum[i]);
                _Core.WriteByte(0);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// Empty request. The reply is a zero-terminated build standard of up to five characters.
        /// </summary>
        public string GetBuildStandard()
        {
            string ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetBuildStandard;
                _Core.WriteMessageBegin((short)eMessageID.GetBuildStandard);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                // Holds at most 5 characters plus the zero terminator.
                byte[] tempRet = new byte[6];
                var i = 0;
                // Up to six bytes are read. "12345" followed by zero ends the loop with i = 5 and
                // is accepted, while six non-zero bytes reach i = 6 and throw below.
                while (i < tempRet.Length)
                    if ((tempRet[i] = _Core.ReadByte()) == 0) break;
                    else i++;
                if (i == tempRet.Length) throw new Exception("Received string length for retVal exceeds maximum size of 5");
                ret = Encoding.ASCII.GetString(tempRet, 0, i);
            }
            return ret;
        }
        /// <summary>
        /// The payload runs from 1 byte, for an empty string, to 13 bytes, for a 12-character one.
        /// The encoding and terminator rules are the same as in SetPartNumber.
        /// </summary>
        public void SetSerialNumber(string bs)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetSerialNumber;
                _Core.WriteMessageBegin((short)eMessageID.SetSerialNumber);
                // The same rules apply as for the part number, with a limit of 12 characters plus
                // the terminator.
                var tempBs = Encoding.ASCII.GetBytes(bs);
                // Example: a 12-character value passes and is followed by its terminator. A
                // 13-character value throws before any text is written.
                if (tempBs.Length > 12) throw new Exception($"Sent string length of {tempBs.Length} for bs exceeds maximum size of 12");
                for (var i = 0; i < tempBs.Length; i++) _Core.WriteByte(tempBs[i]);
                _Core.WriteByte(0);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// Empty request. The reply is a zero-terminated ASCII value of up to 12 characters.
        /// </summary>
        public string GetSerialNumber()
        {
            string ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetSerialNumber;
                _Core.WriteMessageBegin((short)eMessageID.GetSerialNumber);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                // Holds at most 12 characters plus the zero terminator.
                byte[] tempRet = new byte[13];
                var i = 0;
                // At most 13 bytes are read. The loop stops as soon as it stores a zero, so a
                // terminator in the last slot still gives a 12-character result.
                while (i < tempRet.Length)
                    if ((tempRet[i] = _Core.ReadByte()) == 0) break;
                    else i++;
                if (i == tempRet.Length) throw new Exception("Received string length for retVal exceeds maximum size of 12");
                ret = Encoding.ASCII.GetString(tempRet, 0, i);
            }
            return ret;
        }

        /// <summary>
        /// The ConfigurationVersions object writes its own fields into the request. Nothing is read
        /// back after the error check.
        /// </summary>
        public void SetConfigVersions(ConfigurationVersions vers)
        {
            lock (_Lock)
            {
                CheckForErrors();
                // The expected reply id here is a literal, not taken from eMessageID. It must
                // equal the id the device sends back, or the receive handler stores a mismatch
                // error.
                _ResponseID = 57;
                // The request id comes from eMessageID while the expected reply id above is a
                // fixed number. Only the reply id is compared by the receive handler.
                _Core.WriteMessageBegin((short)eMessageID.SetConfigVersions);
                vers.Write(_Core);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }

        /// <summary>
        /// Empty request. The reply payload is parsed by ConfigurationVersions.Read.
        /// </summary>
        public ConfigurationVersions GetConfigVersions()
        {
            ConfigurationVersions ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetConfigVersions;
                _Core.WriteMessageBegin((short)eMessageID.GetConfigVersions);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                // Reached only after the post-wait check passes. This is the same type that
                // SetConfigVersions writes, so a value that is read can be sent back unchanged.
                ret = new ConfigurationVersions().Read(_Core);
            }
            return ret;
        }

        /// <summary>
        /// calData serialises itself into the request, and no data is read from the reply.
        /// </summary>
        public void SetCalData(CalData calData)
        {
            lock (_Lock)
            {
                CheckForErrors();
                // The expected reply id here is a literal as well. A reply with any other id
                // raises a mismatch error after the wait.
                _ResponseID = 54;
                _Core.WriteMessageBegin((short)eMessageID.SetCalData);
                // The field layout on the wire is defined by CalData.Write, not here.
                calData.Write(_Core);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// Mirror of SetCalData: a new CalData reads the reply payload after the error check.
        /// </summary>
        public CalData GetCalData()
        {
            CalData calData;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetCalData;
                _Core.WriteMessageBegin((short)eMessageID.GetCalData);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                calData = new CalData().Read(_Core);
            }
            return calData;
        }
        /// <summary>
        /// Empty request and empty reply. The only outcome is whether CheckForErrors throws after
        /// the wait.
        /// </summary>
        public void ClearAlarms()
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.ClearAlarms;
                _Core.WriteMessageBegin((short)eMessageID.ClearAlarms);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// Example: 5000 ms goes out as the 16-bit value 5000. The reply carries no data.
        /// </summary>
        public void Identify(ushort timeout_ms)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.Identify;
                _Core.WriteMessageBegin((short)eMessageID.Identify);
                // The timeout is sent as a 16-bit value, so the most it can carry is 65535 ms.
                _Core.WriteUInt16(timeout_ms);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// Empty request. The reply holds a single unsigned 32-bit count.
        /// </summary>
        public uint GetEEPROMWriteCount()
        {
            uint ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetEEPROMWriteCount;
                _Core.WriteMessageBegin((short)eMessageID.GetEEPROMWriteCount);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                // Being unsigned and 32 bits wide, the count can be anything from 0 to 4294967295.
                ret = _Core.ReadUInt32();
            }
            return ret;
        }
        /// <summary>
        /// The mode is sent as one byte, and the reply is only checked for errors.
        /// </summary>
        public void SetCommunicationMode(CommunicationMode mode)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetCommunicationMode;
                _Core.WriteMessageBegin((short)eMessageID.SetCommunicationMode);
                // The cast keeps only the low 8 bits of the enum value. For example, a value of
                // 256 would be sent as 0.
                _Core.WriteByte((byte)mode);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// Same single-byte layout as SetCommunicationMode, with an empty reply.
        /// </summary>
        public void SetChargingMode(ChargingMode mode)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetChargingMode;
                _Core.WriteMessageBegin((short)eMessageID.SetChargingMode);
                _Core.WriteByte((byte)mode);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }

        /// <summary>
        /// Empty request. The reply is parsed as ClockEventDataT.
        /// </summary>
        public ClockEventDataT GetPiconetClock()
        {
            ClockEventDataT ret;

            lock (_Lock) //Lock out other commands while waiting for response
            {
                CheckForErrors();
                // Unlike the other commands, this one uses the numeric id directly for both the
                // request and the expected reply.
                _ResponseID = 30; //Expected response id once command is acknowledged.
                _Core.WriteMessageBegin(30); //Send Command ID
                _Core.WriteMessageEnd();

                _Event.WaitOne();

                CheckForErrors();

                // ClockEventDataT reads its own fields from the reply. The result is returned only
                // if the post-wait check raised nothing.
                ret = new ClockEventDataT().Read(_Core); //Receive response
            }
            return ret;
        }

        /// <summary>
        /// Waits for the device's reply like every other command. If the link closes instead, the
        /// stored ConnectionException is thrown after the wait, so the method does not return
        /// normally.
        /// </summary>
        public void TurnOff()
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.TurnOff;
                _Core.WriteMessageBegin((short)eMessageID.TurnOff);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// A single state byte, truncated by the cast to its low 8 bits, and an empty reply.
        /// </summary>
        public void SetInstrumentState(InstrumentState state)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetInstrumentState;
                _Core.WriteMessageBegin((short)eMessageID.SetInstrumentState);
                _Core.WriteByte((byte)state);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// Empty request. The reply is one byte, which is read as an InstrumentState.
        /// </summary>
        public InstrumentState GetInstrumentState()
        {
            InstrumentState ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetInstrumentState;
                _Core.WriteMessageBegin((short)eMessageID.GetInstrumentState);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                // Any byte value is cast to the enum, including values the enum does not name, so
                // a result may match none of its members.
                ret = (InstrumentState)_Core.ReadByte();
            }
            return ret;
        }
        /// <summary>
        /// A single mode byte, with the reply only checked for errors.
        /// </summary>
        public void SetPowerMode(PowerMode mode)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetPowerMode;
                _Core.WriteMessageBegin((short)eMessageID.SetPowerMode);
                _Core.WriteByte((byte)mode);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// Empty request. The reply is one byte, which is read as a PowerMode.
        /// </summary>
        public PowerMode GetPowerMode()
        {
            PowerMode ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetPowerMode;
                _Core.WriteMessageBegin((short)eMessageID.GetPowerMode);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                // The cast accepts every byte value from 0 to 255, whether or not PowerMode
                // defines it.
                ret = (PowerMode)_Core.ReadByte();
            }
            return ret;
        }
        /// <summary>
        /// Empty request and a one-byte reply. No setter is shown, so StartMeasurement is where a
        /// mode is sent.
        /// </summary>
        public MeasurementMode GetMeasurementMode()
        {
            MeasurementMode ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetMeasurementMode;
                _Core.WriteMessageBegin((short)eMessageID.GetMeasurementMode);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                // As with the other enum reads, an undefined byte value still becomes a
                // MeasurementMode value.
                ret = (MeasurementMode)_Core.ReadByte();
            }
            return ret;
        }
        /// <summary>
        /// The state byte selects which definition the device returns, and the reply is parsed as
        /// an InstrumentStateDefinition.
        /// </summary>
        public InstrumentStateDefinition GetInstrumentStateDefinition(InstrumentState state)
        {
            InstrumentStateDefinition ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetInstrumentStateDefinition;
                _Core.WriteMessageBegin((short)eMessageID.GetInstrumentStateDefinition);
                _Core.WriteByte((byte)state);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = new InstrumentStateDefinition().Read(_Core);
            }
            return ret;
        }
        public void SetInstrumentStateDefinition(InstrumentState state, InstrumentStateDefinition stateDefinitions)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetInstrumentStateDefinition;
                _Core.WriteMessageBegin((short)eMessageID.SetInstrumentStateDefinition);
                // The state byte goes first and the definition's own fields follow it, all within
                // one message.
                _Core.WriteByte((byte)state);
                stateDefinitions.Write(_Core);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// location is sent as a raw byte, 0 to 255. No range check is made on the client side.
        /// </summary>
        public FilterBankDefinition GetFilterBankDefinition(byte location)
        {
            FilterBankDefinition ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetFilterBankDefinition;
                _Core.WriteMessageBegin((short)eMessageID.GetFilterBankDefinition);
                // Together with the id, this selector byte is the whole request. The definition
                // comes back in the reply.
                _Core.WriteByte(location);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = new FilterBankDefinition().Read(_Core);
            }
            return ret;
        }
        /// <summary>
        /// The location byte comes first, then the fields written by FilterBankDefinition.Write.
        /// </summary>
        public void SetFilterBankDefinition(byte location, FilterBankDefinition definition)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetFilterBankDefinition;
                _Core.WriteMessageBegin((short)eMessageID.SetFilterBankDefinition);
                _Core.WriteByte(location);
                definition.Write(_Core);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// Empty request. SwitchState.Read parses the reply.
        /// </summary>
        public SwitchState GetSwitchState()
        {
            SwitchState ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetSwitchState;
                _Core.WriteMessageBegin((short)eMessageID.GetSwitchState);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = new SwitchState().Read(_Core);
            }
            return ret;
        }
        /// <summary>
        /// This uses the same SwitchState type as GetSwitchState, but in the other direction: Write
        /// fills the request, and the reply is only checked.
        /// </summary>
        public void SetSwitchState(SwitchState state)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetSwitchState;
                _Core.WriteMessageBegin((short)eMessageID.SetSwitchState);
                state.Write(_Core);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// Empty request. The reply is parsed as FilterBankSwitches.
        /// </summary>
        public FilterBankSwitches GetFilterBankSwitches()
        {
            FilterBankSwitches ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetFilterBankSwitches;
                _Core.WriteMessageBegin((short)eMessageID.GetFilterBankSwitches);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = new FilterBankSwitches().Read(_Core);
            }
            return ret;
        }
        /// <summary>
        /// FilterBankSwitches serialises itself. The reply carries no data.
        /// </summary>
        public void SetFilterBankSwitches(FilterBankSwitches switches)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetFilterBankSwitches;
                _Core.WriteMessageBegin((short)eMessageID.SetFilterBankSwitches);
                switches.Write(_Core);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }

        /// <summary>
        /// Empty request. The reply is parsed as SixPortSwitches.
        /// </summary>
        public SixPortSwitches GetSixPortSwitches()
        {
            SixPortSwitches ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetSixPortSwitches;
                _Core.WriteMessageBegin((short)eMessageID.GetSixPortSwitches);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = new SixPortSwitches().Read(_Core);
            }
            return ret;
        }

        /// <summary>
        /// SixPortSwitches serialises itself. The reply carries no data.
        /// </summary>
        public void SetSixPortSwitches(SixPortSwitches switches)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetSixPortSwitches;
                _Core.WriteMessageBegin((short)eMessageID.SetSixPortSwitches);
                switches.Write(_Core);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// Empty request. The reply is parsed as EnableState.
        /// </summary>
        public EnableState GetEnableState()
        {
            EnableState ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetEnableState;
                _Core.WriteMessageBegin((short)eMessageID.GetEnableState);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = new EnableState().Read(_Core);
            }
            return ret;
        }
        /// <summary>
        /// EnableState serialises itself into the request. The reply is only checked for errors.
        /// </summary>
        public void SetEnableState(EnableState state)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetEnableState;
                _Core.WriteMessageBegin((short)eMessageID.SetEnableState);
                state.Write(_Core);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// Empty request. The reply is parsed as LedState.
        /// </summary>
        public LedState GetLedState()
        {
            LedState ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetLedState;
                _Core.WriteMessageBegin((short)eMessageID.GetLedState);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = new LedState().Read(_Core);
            }
            return ret;
        }
        /// <summary>
        /// LedState serialises itself into the request. The reply is only checked for errors.
        /// </summary>
        public void SetLedState(LedState state)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetLedState;
                _Core.WriteMessageBegin((short)eMessageID.SetLedState);
                state.Write(_Core);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }

        /// <summary>
        /// The payload is the state byte followed by the ADC parameters, in the form ADCParams
        /// writes them. That is the same type GetADCParams reads back.
        /// </summary>
        public void SetupCalibration(InstrumentState state, ADCParams adcParams)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetupCalibration;
                _Core.WriteMessageBegin((short)eMessageID.SetupCalibration);
                _Core.WriteByte((byte)state);
                // Must follow the state byte. Both are written into the same open message before
                // it is ended.
                adcParams.Write(_Core);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// Empty request. The reply is one unsigned 32-bit size.
        /// </summary>
        public uint GetCalStorageSize()
        {
            uint ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetCalStorageSize;
                _Core.WriteMessageBegin((short)eMessageID.GetCalStorageSize);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = _Core.ReadUInt32();
            }
            return ret;
        }
        /// <summary>
        /// The 32-bit offset is the only request field. The reply is parsed as FileData, the same
        /// type that A2_SendData writes.
        /// </summary>
        public FileData GetData(uint offset)
        {
            FileData calData;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetData;
                _Core.WriteMessageBegin((short)eMessageID.GetData);
                _Core.WriteUInt32(offset);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                // Runs only after the post-wait check. A device error at this offset surfaces as
                // an exception and returns no data.
                calData = new FileData().Read(_Core);
            }
            return calData;
        }
        /// <summary>
        /// The field order below is the wire layout: state, synth count and bytes, range count and
        /// ranges, sweep count, injection side, alternate frequency, data flag. Reordering these
        /// lines changes what the device parses.
        /// </summary>
        public void SetupSweep(InstrumentState state, SynthOperation[] synthOp, Range[] sweepRanges_Hz, uint numberSweeps, LOInjectionSide injectionSide, ulong altFreq_Hz, bool simpleData)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetupSweep;
                _Core.WriteMessageBegin((short)eMessageID.SetupSweep);
                _Core.WriteByte((byte)state);
                // At most 2 synth operations are allowed. The count is sent as a 16-bit prefix
                // before the entries.
                if (synthOp.Length > 2) throw new Exception($"Sent array length of {synthOp.Length} for synthOp exceeds maximum size of 2");
                // The cast to ushort cannot lose bits here, because the check above caps the
                // length at 2.
                _Core.WriteUInt16((ushort)synthOp.Length);
                // Each operation is narrowed to one byte. Example: two operations and three ranges
                // produce the state byte, the count 2, two bytes, the count 3, and then three
                // Range records.
                for (var i = 0; i < synthOp.Length; i++) _Core.WriteByte((byte)synthOp[i]);
                // At most 8 ranges are allowed. Each range writes itself after the 16-bit count.
                if (sweepRanges_Hz.Length > 8) throw new Exception($"Sent array length of {sweepRanges_Hz.Length} for sweepRanges_Hz exceeds maximum size of 8");
                // The cast is safe for the same reason: the length is at most 8 at this point.
                _Core.WriteUInt16((ushort)sweepRanges_Hz.Length);
                for (var i = 0; i < sweepRanges_Hz.Length; i++) sweepRanges_Hz[i].Write(_Core);
                _Core.WriteUInt32(numberSweeps);
                _Core.WriteByte((byte)injectionSide);
                _Core.WriteUInt64(altFreq_Hz);
                _Core.WriteBool(simpleData);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        public void SetupRxSwitching(bool rxSwitchingEnabled, ushort rxHighFreq_MHz, ushort rxHighThreshold, float rxHighSlope, ushort rxLowFreq_MHz, ushort rxLowThreshold, float rxLowSlope)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetupRxSwitching;
                _Core.WriteMessageBegin((short)eMessageID.SetupRxSwitching);
                // The field order is fixed: flag, high frequency, high threshold, high slope, low
                // frequency, low threshold, low slope.
                _Core.WriteBool(rxSwitchingEnabled);
                _Core.WriteUInt16(rxHighFreq_MHz);
                _Core.WriteUInt16(rxHighThreshold);
                _Core.WriteSingle(rxHighSlope);
                _Core.WriteUInt16(rxLowFreq_MHz);
                _Core.WriteUInt16(rxLowThreshold);
                _Core.WriteSingle(rxLowSlope);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// The returned 32-bit value is read from the reply after the error check.
        /// </summary>
        public uint SetupTransometerTx(ushort startOffset_ms, byte pointDelay_ms)
        {
            uint ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetupTransometerTX;
                _Core.WriteMessageBegin((short)eMessageID.SetupTransometerTX);
                // Sent as 16 bits, so the offset can be at most 65535 ms. The point delay that
                // follows is one byte, so at most 255 ms.
                _Core.WriteUInt16(startOffset_ms);
                _Core.WriteByte(pointDelay_ms);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = _Core.ReadUInt32();
            }
            return ret;
        }
        public void SetupTransometerRx(uint start_ticks, ushort startOffset_ms, byte pointDelay_ms, float ifFilterOffset_kHz)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetupTransometerRX;
                _Core.WriteMessageBegin((short)eMessageID.SetupTransometerRX);
                // The tick value goes first, followed by the offset, the point delay and the
                // filter offset as a single-precision float.
                _Core.WriteUInt32(start_ticks);
                _Core.WriteUInt16(startOffset_ms);
                _Core.WriteByte(pointDelay_ms);
                _Core.WriteSingle(ifFilterOffset_kHz);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// The mode byte is the only request field. The boolean reply is returned as it is, so a
        /// false from the device does not become an exception.
        /// </summary>
        public bool StartMeasurement(MeasurementMode mode)
        {
            bool ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.StartMeasurement;
                _Core.WriteMessageBegin((short)eMessageID.StartMeasurement);
                _Core.WriteByte((byte)mode);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                // Read only after the post-wait check, so an exception reply throws instead of
                // yielding false.
                ret = _Core.ReadBool();
            }
            return ret;
        }
        /// <summary>
        /// Empty request. Like StartMeasurement, it returns the device's boolean unchanged.
        /// </summary>
        public bool StopMeasurement()
        {
            bool ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.StopMeasurement;
                _Core.WriteMessageBegin((short)eMessageID.StopMeasurement);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = _Core.ReadBool();
            }
            return ret;
        }
        /// <summary>
        /// Empty request. The reply is parsed as SweepStatus.
        /// </summary>
        public SweepStatus GetSweepStatus()
        {
            SweepStatus ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetSweepStatus;
                _Core.WriteMessageBegin((short)eMessageID.GetSweepStatus);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = new SweepStatus().Read(_Core);
            }
            return ret;
        }
        /// <summary>
        /// Empty request. The reply is parsed as PortSweepData.
        /// </summary>
        public PortSweepData GetSweepData()
        {
            PortSweepData ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetSweepData;
                _Core.WriteMessageBegin((short)eMessageID.GetSweepData);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = new PortSweepData().Read(_Core);
            }
            return ret;
        }
        /// <summary>
        /// Empty request. The reply is parsed as SimpleSweepData.
        /// </summary>
        public SimpleSweepData GetSimpleSweepData()
        {
            SimpleSweepData ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetSimpleSweepData;
                _Core.WriteMessageBegin((short)eMessageID.GetSimpleSweepData);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                // This client does not check whether SetupSweep was sent with simpleData set. It
                // parses whatever reply arrives as SimpleSweepData.
                ret = new SimpleSweepData().Read(_Core);
            }
            return ret;
        }
        /// <summary>
        /// Empty request. The reply is parsed as RawADCValues.
        /// </summary>
        public RawADCValues GetRawADCValues()
        {
            RawADCValues ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetRawADCValues;
                _Core.WriteMessageBegin((short)eMessageID.GetRawADCValues);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = new RawADCValues().Read(_Core);
            }
            return ret;
        }
        /// <summary>
        /// A single mode byte, with the reply only checked for errors.
        /// </summary>
        public void SetADCMode(ADC_Mode mode)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetADCMode;
                _Core.WriteMessageBegin((short)eMessageID.SetADCMode);
                _Core.WriteByte((byte)mode);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// Empty request. The reply is one byte, which is read as an ADC_Mode.
        /// </summary>
        public ADC_Mode GetADCMode()
        {
            ADC_Mode ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetADCMode;
                _Core.WriteMessageBegin((short)eMessageID.GetADCMode);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                // Any byte value becomes an ADC_Mode, whether or not the enum names it.
                ret = (ADC_Mode)_Core.ReadByte();
            }
            return ret;
        }
        /// <summary>
        /// Empty request. The reply is parsed as ADCParams.
        /// </summary>
        public ADCParams GetADCParams()
        {
            ADCParams ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetADCParams;
                _Core.WriteMessageBegin((short)eMessageID.GetADCParams);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = new ADCParams().Read(_Core);
            }
            return ret;
        }
        /// <summary>
        /// ADCParams serialises itself. This is the same layout that SetupCalibration sends after
        /// its state byte.
        /// </summary>
        public void SetADCParams(ADCParams adcParams)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetADCParams;
                _Core.WriteMessageBegin((short)eMessageID.SetADCParams);
                adcParams.Write(_Core);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// The device byte selects which synth is polled. The reply is parsed as SynthInfo.
        /// </summary>
        public SynthInfo SynthPoll(Synth device)
        {
            SynthInfo ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SynthPoll;
                _Core.WriteMessageBegin((short)eMessageID.SynthPoll);
                _Core.WriteByte((byte)device);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = new SynthInfo().Read(_Core);
            }
            return ret;
        }
        /// <summary>
        /// The payload is one device byte followed by the frequency as an unsigned 64-bit value, 9
        /// bytes in all.
        /// </summary>
        public void SetSynthFrequency(Synth device, ulong freq_Hz)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetSynthFrequency;
                _Core.WriteMessageBegin((short)eMessageID.SetSynthFrequency);
                _Core.WriteByte((byte)device);
                _Core.WriteUInt64(freq_Hz);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// Unlike SetSynthFrequency, the value here is only 32 bits wide, so it can be at most
        /// 4294967295.
        /// </summary>
        public void SetSynthResolution(Synth device, uint freq_Hz)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetSynthResolution;
                _Core.WriteMessageBegin((short)eMessageID.SetSynthResolution);
                _Core.WriteByte((byte)device);
                _Core.WriteUInt32(freq_Hz);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// Two bytes, the synth first and the power level second. Both casts keep only the low 8
        /// bits.
        /// </summary>
        public void SetSynthPower(Synth device, SynthPower power)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetSynthPower;
                _Core.WriteMessageBegin((short)eMessageID.SetSynthPower);
                _Core.WriteByte((byte)device);
                _Core.WriteByte((byte)power);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// Two bytes, the synth first and the mode second, and an empty reply.
        /// </summary>
        public void SetSynthMode(Synth device, SynthMode mode)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetSynthMode;
                _Core.WriteMessageBegin((short)eMessageID.SetSynthMode);
                _Core.WriteByte((byte)device);
                _Core.WriteByte((byte)mode);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// Two bytes, the synth first and the algorithm second, and an empty reply.
        /// </summary>
        public void SetSynthAlgorithm(Synth device, SynthAlgorithm algorithm)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetSynthAlgorithm;
                _Core.WriteMessageBegin((short)eMessageID.SetSynthAlgorithm);
                _Core.WriteByte((byte)device);
                _Core.WriteByte((byte)algorithm);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// The correction goes out as a 4-byte single-precision float. It is not tied to any one
        /// synth, because no device byte is sent.
        /// </summary>
        public void SetSynthCorrectionPPM(float ppm)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetSynthCorrectionPPM;
                _Core.WriteMessageBegin((short)eMessageID.SetSynthCorrectionPPM);
                _Core.WriteSingle(ppm);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// Empty request. The reply is one single-precision float.
        /// </summary>
        public float GetSynthCorrectionPPM()
        {
            float ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetSynthCorrectionPPM;
                _Core.WriteMessageBegin((short)eMessageID.GetSynthCorrectionPPM);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = _Core.ReadSingle();
            }
            return ret;
        }
        /// <summary>
        /// Two selector bytes, the synth and then the register, with a 32-bit register value
        /// returned.
        /// </summary>
        public uint GetSynthRegVal(Synth device, byte reg)
        {
            uint ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetSynthRegVal;
                _Core.WriteMessageBegin((short)eMessageID.GetSynthRegVal);
                _Core.WriteByte((byte)device);
                _Core.WriteByte(reg);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = _Core.ReadUInt32();
            }
            return (ret);
        }
        /// <summary>
        /// The frequency goes out as an unsigned 64-bit value, and the reply is only checked for
        /// errors.
        /// </summary>
        public void SetTransmitterFrequency(ulong frequency_Hz)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetTransmitterFrequency;
                _Core.WriteMessageBegin((short)eMessageID.SetTransmitterFrequency);
                _Core.WriteUInt64(frequency_Hz);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// Empty request. The reply is one unsigned 64-bit value.
        /// </summary>
        public ulong GetTransmitterFrequency()
        {
            ulong ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetTransmitterFrequency;
                _Core.WriteMessageBegin((short)eMessageID.GetTransmitterFrequency);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = _Core.ReadUInt64();
            }
            return ret;
        }
        public void SetReceiverFrequency(ulong frequency_Hz)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetReceiverFrequency;
                _Core.WriteMessageBegin((short)eMessageID.SetReceiverFrequency);
                _Core.WriteUInt64(frequency_Hz);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// Same shape as GetTransmitterFrequency: empty request and a 64-bit reply.
        /// </summary>
        public ulong GetReceiverFrequency()
        {
            ulong ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetReceiverFrequency;
                _Core.WriteMessageBegin((short)eMessageID.GetReceiverFrequency);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = _Core.ReadUInt64();
            }
            return ret;
        }
        /// <summary>
        /// A single side byte. SetupSweep sends the same enum as part of its own payload.
        /// </summary>
        public void SetReceiverLOInjectionSide(LOInjectionSide side)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetReceiverLOInjectionSide;
                _Core.WriteMessageBegin((short)eMessageID.SetReceiverLOInjectionSide);
                _Core.WriteByte((byte)side);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        public LOInjectionSide GetReceiverLOInjectionSide()
        {
            LOInjectionSide ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetReceiverLOInjectionSide;
                _Core.WriteMessageBegin((short)eMessageID.GetReceiverLOInjectionSide);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                // Any byte value becomes an LOInjectionSide, named or not.
                ret = (LOInjectionSide)_Core.ReadByte();
            }
            return ret;
        }
        /// <summary>
        /// The offset goes out as a 4-byte float. SetupTransometerRx sends the same kind of value
        /// inside its own request.
        /// </summary>
        public void SetReceiverIFFilterFreqOffset(float offset_kHz)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetReceiverIFFilterFreqOffset;
                _Core.WriteMessageBegin((short)eMessageID.SetReceiverIFFilterFreqOffset);
                _Core.WriteSingle(offset_kHz);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        public float GetReceiverIFFilterFreqOffset()
        {
            float ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetReceiverIFFilterFreqOffset;
                _Core.WriteMessageBegin((short)eMessageID.GetReceiverIFFilterFreqOffset);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = _Core.ReadSingle();
            }
            return ret;
        }
        /// <summary>
        /// One float in the request, and nothing read back.
        /// </summary>
        public void SetHPBW(float hpbw)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetHPBW;
                _Core.WriteMessageBegin((short)eMessageID.SetHPBW);
                _Core.WriteSingle(hpbw);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        public float GetHPBW()
        {
            float ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetHPBW;
                _Core.WriteMessageBegin((short)eMessageID.GetHPBW);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = _Core.ReadSingle();
            }
            return ret;
        }
        /// <summary>
        /// One float in the request, and nothing read back. GetIFBW reads the same 4-byte form.
        /// </summary>
        public void SetIFBW(float ifbw)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetIFBW;
                _Core.WriteMessageBegin((short)eMessageID.SetIFBW);
                _Core.WriteSingle(ifbw);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        public float GetIFBW()
        {
            float ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetIFBW;
                _Core.WriteMessageBegin((short)eMessageID.GetIFBW);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = _Core.ReadSingle();
            }
            return ret;
        }
        /// <summary>
        /// DateTimeT serialises itself into the request. The reply is only checked for errors.
        /// </summary>
        public void SetBandwidthCalDate(DateTimeT date)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetBandwidthCalDate;
                _Core.WriteMessageBegin((short)eMessageID.SetBandwidthCalDate);
                date.Write(_Core);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// Empty request. A new DateTimeT reads its fields from the reply.
        /// </summary>
        public DateTimeT GetBandwidthCalDate()
        {
            DateTimeT ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetBandwidthCalDate;
                _Core.WriteMessageBegin((short)eMessageID.GetBandwidthCalDate);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = new DateTimeT().Read(_Core);
            }
            return ret;
        }
        /// <summary>
        /// Empty request. The device's boolean reply is returned as it is.
        /// </summary>
        public bool BluetoothSync()
        {
            bool ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.BluetoothSync;
                _Core.WriteMessageBegin((short)eMessageID.BluetoothSync);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = _Core.ReadBool();
            }
            return ret;
        }
        /// <summary>
        /// The reply value is returned only if the post-wait check passes. A device error throws
        /// instead.
        /// </summary>
        public uint StartRFSync(SyncRole role, ulong frequency_Hz, bool verify, ushort threshold, uint startTicks)
        {
            uint ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.StartRFSync;
                _Core.WriteMessageBegin((short)eMessageID.StartRFSync);
                // The field order is role, frequency, verify flag, threshold, start ticks. The
                // 32-bit reply is returned to the caller.
                _Core.WriteByte((byte)role);
                _Core.WriteUInt64(frequency_Hz);
                _Core.WriteBool(verify);
                _Core.WriteUInt16(threshold);
                _Core.WriteUInt32(startTicks);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = _Core.ReadUInt32();
            }
            return ret;
        }
        /// <summary>
        /// Empty request and a one-byte reply, read as a TransometerSyncState.
        /// </summary>
        public TransometerSyncState GetTransometerSyncState()
        {
            TransometerSyncState ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetTransometerSyncState;
                _Core.WriteMessageBegin((short)eMessageID.GetTransometerSyncState);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                // An undefined byte value still becomes a TransometerSyncState.
                ret = (TransometerSyncState)_Core.ReadByte();
            }
            return ret;
        }
        public byte[] GetSyncGUID()
        {
            byte[] ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetSyncGUID;
                _Core.WriteMessageBegin((short)eMessageID.GetSyncGUID);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                // The 16-bit length prefix is read first, which allocates up to 65535 bytes before
                // the 16-byte limit is checked.
                ret = new byte[_Core.ReadUInt16()];
                // When this throws, the remaining reply bytes are left unread.
                if (ret.Length > 16) throw new Exception($"Received array length of {ret.Length} for retVal exceeds maximum size of 16");
                // Example: a count of 16 reads 16 bytes. A count of 0 returns an empty array
                // without reading anything more.
                for (var i = 0; i < ret.Length; i++)
                    ret[i] = _Core.ReadByte();
            }
            return (ret);
        }
        public void SetSyncGUID(byte[] guid)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetSyncGUID;
                _Core.WriteMessageBegin((short)eMessageID.SetSyncGUID);
                // At most 16 bytes are allowed. An empty array sends a zero count and no bytes.
                if (guid.Length > 16) throw new Exception($"Sent array length of {guid.Length} for guid exceeds maximum size of 16");
                // After the 16-byte check the cast to ushort cannot lose bits.
                _Core.WriteUInt16((ushort)guid.Length);
                for (var i = 0; i < guid.Length; i++) _Core.WriteByte(guid[i]);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// Empty request. The reply is one unsigned 32-bit value.
        /// </summary>
        public uint GetSyncVerifyTicks()
        {
            uint ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetSyncVerifyTicks;
                _Core.WriteMessageBegin((short)eMessageID.GetSyncVerifyTicks);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = _Core.ReadUInt32();
            }
            return ret;
        }
        /// <summary>
        /// Empty request. The timer value comes back as an unsigned 32-bit number.
        /// </summary>
        public uint SyncGetTimer()
        {
            uint ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SyncGetTimer;
                _Core.WriteMessageBegin((short)eMessageID.SyncGetTimer);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = _Core.ReadUInt32();
            }
            return ret;
        }
        public void SyncAdjustTimer(int count)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SyncAdjustTimer;
                _Core.WriteMessageBegin((short)eMessageID.SyncAdjustTimer);
                // This is signed, so the adjustment can move the timer backward as well as
                // forward.
                _Core.WriteInt32(count);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// Sends an unsigned 32-bit count, whereas SyncAdjustTimer sends a signed one.
        /// </summary>
        public void SyncSetTimer(uint count)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SyncSetTimer;
                _Core.WriteMessageBegin((short)eMessageID.SyncSetTimer);
                _Core.WriteUInt32(count);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// The device does the conversion: the ticks go out in the request and the 32-bit result
        /// comes back. Each call is therefore a full round trip while _Lock is held.
        /// </summary>
        public uint TicksToMilliseconds(uint ticks)
        {
            uint ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.TicksToMilliseconds;
                _Core.WriteMessageBegin((short)eMessageID.TicksToMilliseconds);
                _Core.WriteUInt32(ticks);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = _Core.ReadUInt32();
            }
            return ret;
        }
        /// <summary>
        /// The device's boolean reply is returned as it is.
        /// </summary>
        public bool ThroughputTestSend(ushort[] data)
        {
            bool ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.ThroughputTestSend;
                _Core.WriteMessageBegin((short)eMessageID.ThroughputTestSend);
                // At most 250 values are allowed, each sent as 16 bits after the 16-bit count.
                if (data.Length > 250) throw new Exception($"Sent array length of {data.Length} for data exceeds maximum size of 250");
                // Example: 250 values make a payload of 2 + 250 × 2 = 502 bytes, the largest
                // allowed here.
                _Core.WriteUInt16((ushort)data.Length);
                for (var i = 0; i < data.Length; i++) _Core.WriteUInt16(data[i]);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = _Core.ReadBool();
            }
            return ret;
        }
        /// <summary>
        /// Empty request. The reply is a 16-bit count followed by that many 16-bit values.
        /// </summary>
        public ushort[] ThroughputTestReceive()
        {
            ushort[] ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.ThroughputTestReceive;
                _Core.WriteMessageBegin((short)eMessageID.ThroughputTestReceive);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                // The count is read before its limit is checked. A count over 250 throws before
                // any values are read.
                ret = new ushort[_Core.ReadUInt16()];
                if (ret.Length > 250) throw new Exception($"Received array length of {ret.Length} for retVal exceeds maximum size of 250");
                // Example: a count of 3 reads three 16-bit values. A count of 0 returns an empty
                // array.
                for (var i = 0; i < ret.Length; i++)
                    ret[i] = _Core.ReadUInt16();
            }
            return ret;
        }
        /// <summary>
        /// The 32-bit value is the whole payload, and nothing is read back.
        /// </summary>
        public void SetFeatures(uint value)
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.SetFeatures;
                _Core.WriteMessageBegin((short)eMessageID.SetFeatures);
                _Core.WriteUInt32(value);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }
        /// <summary>
        /// Empty request. The reply is one unsigned 32-bit value.
        /// </summary>
        public uint GetFeatures()
        {
            uint ret;
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.GetFeatures;
                _Core.WriteMessageBegin((short)eMessageID.GetFeatures);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                ret = _Core.ReadUInt32();
            }
            return ret;
        }
        /// <summary>
        /// Like TurnOff, it returns only when a reply arrives or the link closes. A close is thrown
        /// as a ConnectionException.
        /// </summary>
        public void IssueReset()
        {
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = (int)(short)eMessageID.IssueReset;
                _Core.WriteMessageBegin((short)eMessageID.IssueReset);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
        }

        /// <summary>
        /// This runs on the link's thread. It stores a ConnectionException and wakes any waiting
        /// command, which then throws it from CheckForErrors.
        /// </summary>
        private void _Core_Closed(object sender, ClosedEventArgs e)
        {
            // Both fields are written before the event is set, so the woken command finds them
            // when it runs CheckForErrors.
            _Closed = true;
            // The close message becomes the exception text. This overwrites any error that has not
            // been raised yet.
            _Exception = new ConnectionException(e.Message);
            // Resetting to -1 stops a late reply from being matched to the command that was
            // waiting.
            _ResponseID = -1;
            // If no command is waiting, the event stays signalled until CheckForErrors resets it
            // while raising this stored error.
            _Event.Set();
            // Subscribers to Closed are told only after the waiting command has been released.
            if (Closed != null) Closed(this, e);
        }
        /// <summary>
        /// This runs on the link's thread for each incoming message. It only checks the header and
        /// stores an error. The command thread reads the payload after it is woken.
        /// </summary>
        private void _Core_MessageReceived()
        {
            try
            {
                // Example: if _ResponseID is 30 and this id is 30, no error is stored, and
                // GetPiconetClock goes on to read its payload after it wakes.
                var id = _Core.ReadMessageBegin();
                // An exception header counts as a device error only while a reply is awaited. The
                // byte after it selects the exception type.
                if (_ResponseID != -1 && id == (int)eMessageHeader.Exception)
                    _Exception = new ProtoManException((ProtoManException.ExceptionType)_Core.ReadByte());
                else if (_ResponseID != id)
                    _Exception = new Exception($"Received message id {id}, expecting {_ResponseID}");
            }
            catch (Exception e)
            {
                // A failure while reading the header is passed on to the waiting command rather
                // than lost on the link thread.
                _Exception = e;
            }
            // Every message, good or bad, clears the expected id and wakes exactly one waiter.
            _ResponseID = -1;
            // With no command waiting, an unexpected message is stored as a mismatch. The next
            // command's first CheckForErrors then raises it and clears this signal.
            _Event.Set();
        }
        /// <summary>
        /// This is called before each request and again after each wait. It raises a stored error
        /// only once, then reports a closed link.
        /// </summary>
        private void CheckForErrors()
        {
            // Example: when the device answers with an exception header, the receive handler
            // stores a ProtoManException. The command's post-wait check throws it here, so the
            // payload read after it never runs.
            if (_Exception != null)
            {
                Exception e = _Exception;
                // Cleared before throwing, so the same error is not raised again on the next call.
                _Exception = null;
                // Drops a signal that was set while no command was waiting, for example by a close
                // or an unexpected message. Without this, the next WaitOne would return before its
                // own reply arrived.
                _Event.Reset();
                throw e;
            }
            // This is checked after the stored error. A closed link reports its specific cause
            // first, then "Connection closed" on later calls.
            if (_Closed) throw new ConnectionException("Connection closed");
        }
    }
}
