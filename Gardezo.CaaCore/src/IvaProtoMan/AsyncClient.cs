/*
 * Gives each iVA protocol command an asynchronous method that returns a Task run on the thread
 * pool, so callers never block on the link themselves. OpenAsync builds a Core over a Link on the
 * stored stream and sends the core's Closed and MessageReceived events to this client. Each
 * command then holds _Semaphore while it writes one request, waits on _ResponseReceived until a
 * handler has read the reply header, and reads the reply payload from that same Core. _ResponseID,
 * _ResponseReceived, _Exception and _Closed are shared by the command in flight and the two
 * handlers, and CheckForErrors turns what the handlers stored into exceptions before and after
 * each exchange. Every command throws a ConnectionException until OpenAsync succeeds, and again
 * once the link has closed.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Threading.Tasks;
using System.Threading;
using System.Text;
using Gardezo.Platform.ProtoMan;
using Gardezo.Platform;

namespace Gardezo.CaaCore.IvaProtoMan
{
    /// <summary>
    /// Client for the iVA instrument. Only one request is in flight at a time: each command takes
    /// _Semaphore, sends one message, waits for the matching reply, then reads that reply's payload
    /// from _Core before releasing.
    /// </summary>
    public class AsyncClient
    {
        /// <summary>
        /// Built in the constructor and never changed. It carries this client's own protocol
        /// description together with the assembly version.
        /// </summary>
        public readonly Gardezo.Platform.ProtoMan.VersionInfo VersionInfo;
        /// <summary>
        /// Raised by _Core_Closed with the core's own event arguments, after this client has set
        /// _Closed, stored the close error and woken any command that was waiting for a reply.
        /// </summary>
        public event EventHandler<Gardezo.Platform.ProtoMan.ClosedEventArgs> Closed;
        /// <summary>
        /// Internal, so only code in this assembly can create a client. Nothing is opened here: the
        /// Link and Core are built later, by OpenAsync and CheckPowerAsync, from the stored stream,
        /// debug flag and sleep time.
        /// </summary>
        internal AsyncClient(
                Gardezo.Platform.ProtoMan.Stream stream,
                bool debug = false, 
                int mainLoopSleepTime_ms = 1,
                Gardezo.Platform.ILogger logger = null)
        {
            // The fixed protocol description is joined with the version of the executing assembly,
            // so this value describes the client side only and holds nothing read from the
            // instrument; OpenAsync returns the instrument's version information separately.
            VersionInfo = new Gardezo.Platform.ProtoMan.VersionInfo("2;iVA;67;" + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            // A null stream is rejected here with an ArgumentNullException naming "stream", so
            // OpenAsync and CheckPowerAsync can hand _Stream to a new Link without checking it
            // again.
            _Stream = stream ?? throw new ArgumentNullException("stream");
            // Only decides whether the links this client builds get a logger; the client sends the
            // same messages whether it is true or false.
            _Debug = debug;
            // Stored only to be passed to each Link this client creates; no code in this class
            // sleeps on it.
            _MainLoopSleepTime_ms = mainLoopSleepTime_ms;
            // A null logger keeps the default logger created by the field initializer, so _Logger
            // is never null.
            if (logger != null)
            {
                // A logger passed in replaces the default one, but it is used only in debug mode,
                // as the Link logger.
                _Logger = logger;
            }
        }

        /// <summary>
        /// Created by OpenAsync. It stays null until it runs, so
        /// IsOpen, CloseAsync and TerminateAsync check it for null.
        /// </summary>
        private Core _Core;
        /// <summary>
        /// The one stream every Link of this client is built on: both the session link made by
        /// OpenAsync and the temporary link made by CheckPowerAsync use it.
        /// </summary>
        private Gardezo.Platform.ProtoMan.Stream _Stream;

        /// <summary>
        /// Initial and maximum count of 1, so at most one command writes to and reads from _Core at
        /// a time. Replies are matched only by _ResponseID, which holds one value, so a second
        /// concurrent request would mix up replies.
        /// </summary>
        private SemaphoreSlim _Semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// This class writes no log entries of its own; the logger only reaches a Link, and only
        /// when _Debug is true.
        /// </summary>
        private Gardezo.Platform.ILogger _Logger = new Gardezo.Platform.Logger(null, true);

        /// <summary>
        /// Completed by _Core_MessageReceived or _Core_Closed. A fresh instance is made for every
        /// request, so a stale completion never releases a later wait.
        /// </summary>
        private TaskCompletionSource<bool> _ResponseReceived;
        /// <summary>
        /// The message id of the reply the pending request expects. A value of -1 means no reply is
        /// expected, and the receive and close handlers reset it to -1.
        /// </summary>
        private int _ResponseID = -1;
        /// <summary>
        /// Starts as true so every command fails in CheckForErrors until OpenAsync succeeds.
        /// </summary>
        private bool _Closed = true;
        /// <summary>
        /// The error raised on the receive or close path. The next CheckForErrors call throws it
        /// once and clears it.
        /// </summary>
        private Exception _Exception = null;

        /// <summary>
        /// When true, OpenAsync and CheckPowerAsync give their Link _Logger; when false they give
        /// it null.
        /// </summary>
        private bool _Debug;
        /// <summary>
        /// Passed unchanged to each Link; the default of 1 from the constructor applies when the
        /// caller gives nothing.
        /// </summary>
        private int _MainLoopSleepTime_ms;

        // opens the iVA connection and gets the version information
        public Task<Gardezo.Platform.ProtoMan.VersionInfo> OpenAsync()
        {
            // Running on the thread pool keeps the blocking Open handshake off the caller's
            // thread, and an exception thrown inside faults the returned task rather than being
            // thrown from OpenAsync itself.
            return Task.Run(async () =>
            {
                // The link gets the logger only in debug mode, so link traffic is logged only
                // then.
                _Core = new Core(new Link(_Stream, _MainLoopSleepTime_ms, _Debug ? _Logger : null));
                // Both handlers are attached before Open, so a closure or a message during the
                // open handshake is already routed to this client.
                _Core.Closed += _Core_Closed;
                // Every message the core receives is routed to _Core_MessageReceived, which reads
                // only the header and leaves the payload for the command waiting on
                // _ResponseReceived.
                _Core.MessageReceived += _Core_MessageReceived;
                // Taken after the handlers are attached, so the handshake runs while no command
                // can write to the core. A command started meanwhile waits here and then finds the
                // new _Core and the cleared flags.
                await _Semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Clears the state left by an earlier session before opening, so an old error
                    // or closed flag does not fail the new session.
                    _Closed = false;
                    // Cleared together with _Closed, so an error left by the earlier session's
                    // handlers cannot be thrown by the CheckForErrors that follows the open.
                    _Exception = null;
                    // Declared outside the inner try so it is still in scope for the return after
                    // the finally has refreshed _Closed.
                    Gardezo.Platform.ProtoMan.VersionInfo versionInfo;
                    try
                    {
                        // Open performs the handshake on the new core and returns the instrument's
                        // version information, which reaches the caller unchanged once
                        // CheckForErrors passes.
                        versionInfo = _Core.Open();
                    }
                    finally
                    {
                        // Runs in finally, so _Closed reflects the real link state even when Open
                        // throws.
                        _Closed = !_Core.IsOpen();
                    }

                    // Throws any error raised by a handler during Open, and throws if the link did
                    // not end up open.
                    CheckForErrors();
                    // Reached only when the link reports open and no handler stored an error, so a
                    // returned VersionInfo always belongs to a session that counts as open.
                    return versionInfo;
                }
                finally
                {
                    // Released even when Open or CheckForErrors throws, so a failed open does not
                    // leave every later command blocked on the semaphore.
                    _Semaphore.Release();
                }
            }
            );
        }
        
        // create a temporary connection to check power status while the iVA is on
        public Task<bool> CheckPowerAsync()
        {
            // The blocking CheckPower call runs on the thread pool; the task completes with its
            // boolean, or faults with whatever the temporary core throws.
            return Task.Run(async () =>
                {
                    // Uses a temporary core of its own, so _Core and its handlers stay as they are.
                    // Only CheckPower's direct result is used here.
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    // It waits its turn like a command, so the temporary link is never in use on
                    // the stream while a command is writing to or reading from _Core.
                    try
                    {
                        // There is no CheckForErrors here, so this works before OpenAsync and
                        // after the link has closed, when every other command throws; _Exception
                        // and _Closed are neither read nor changed.
                        Core core = new Core(new Link(_Stream, _MainLoopSleepTime_ms, _Debug ? _Logger : null));
                        // The temporary core is not kept and has no handlers attached, so a
                        // message it receives never reaches _Core_MessageReceived or touches
                        // _ResponseID.
                        return core.CheckPower();
                    }
                    finally
                    {
                        // Released in finally, so an exception from building the link or from
                        // CheckPower still frees the client for the next command.
                        _Semaphore.Release();
                    }
                }
            );
        }

        /// <summary>
        /// Asks the core directly, so the result can differ from _Closed, which only OpenAsync and
        /// _Core_Closed update.
        /// </summary>
        public bool IsOpen()
        {
            // Returns false when no core has been created yet.
            return _Core?.IsOpen() == true;
        }

        public Task CloseAsync()
        {
            // Runs without taking _Semaphore, so it does not wait behind a command in flight;
            // before OpenAsync has created a core it completes without doing anything.
            return Task.Run(() =>
            {
                // Any Closed event the core raises as a result goes through _Core_Closed, which is
                // what marks this client closed and wakes a waiting command.
                _Core?.Close();
            }
            );
        }

        /// <summary>
        /// Like CloseAsync it skips _Semaphore and does nothing before OpenAsync has created a
        /// core; the message is passed to the core unchanged.
        /// </summary>
        public Task TerminateAsync(string message)
        {
            return Task.Run(() =>
            {
                _Core?.Terminate(message);
            }
            );
        }

        // Principle 1 API: Firmware Loader Interface - Method A1 NXP Only
        public Task<byte> A1_GetProgramPartitionAsync()
        {
            // Request and reply id 2, no arguments; the reply carries one byte, which is returned
            // as read.
            return Task.Run(async () =>
                {
                    // The wait has no timeout, so this call waits as long as the command ahead of
                    // it takes, including that command's wait for its reply.
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        // Throws a pending handler error or a closed link before anything is
                        // written, so a command on a failed session never sends a request.
                        CheckForErrors();

                        // Every command follows this order: create the completion source, set the
                        // expected id, then write. Both must be in place before WriteMessageEnd,
                        // because the reply can arrive and the handler can run before the await
                        // starts.
                        _ResponseReceived = new TaskCompletionSource<bool>();
                        // The request id and the expected reply id are the same number for every
                        // command in this class.
                        _ResponseID = 2;
                        // WriteMessageBegin and WriteMessageEnd frame one request; with no
                        // argument between them the request is the header for id 2 alone.
                        _Core.WriteMessageBegin(2);
                        _Core.WriteMessageEnd();
                        // Resumes when a reply or a closure arrives. CheckForErrors then turns a
                        // device error, an unexpected id or a closed link into an exception before
                        // any payload is read.
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        // After a device error or an unexpected id this throws before ReadByte, so
                        // no payload byte is read from a reply that was not the one expected.
                        CheckForErrors();

                        // handle return value(s)
                        byte retVal = _Core.ReadByte();

                        // This method gives the byte no meaning; callers interpret the partition
                        // value themselves.
                        return retVal;
                    }
                    finally
                    {
                        // Released in finally, so an exception from CheckForErrors or from a
                        // payload read still frees the client for the next command.
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 1 API: Firmware Loader Interface - Method A2
        public Task<bool> A2_SendDataAsync(FileData data)
        {
            // Sends request 3 with one serialized FileData and returns the boolean the device puts
            // in its reply of the same id.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        // A new completion source for every request, so the completion left over
                        // from the previous exchange cannot satisfy this one's await.
                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 3;
                        _Core.WriteMessageBegin(3);
                        // FileData serializes its own fields into the open message, between begin
                        // and end.
                        data.Write(_Core);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        bool retVal = _Core.ReadBool();

                        // A false answer is returned as a value, not thrown, so callers must check
                        // it to tell whether the device took the block.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 1 API: Firmware Loader Interface - Method A3
        public Task<UInt64> A3_VerifyDataAsync(MemorySection section, UInt64 checksum, UInt64 iLength)
        {
            // Request and reply id 4; the request carries three fields and the reply one UInt64.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 4;
                        _Core.WriteMessageBegin(4);
                        // The fields go out in the order section, checksum, length; the device
                        // side has to read them in the same order.
                        _Core.WriteByte((byte)section);
                        _Core.WriteUInt64(checksum);
                        _Core.WriteUInt64(iLength);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        UInt64 retVal = _Core.ReadUInt64();

                        // The value is returned unchanged; this method does not compare it with
                        // the checksum it sent, so any check of the answer is left to the caller.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 1 API: Firmware Loader Interface - Method A4
        public Task<string> A4_GetFirmwareBootVersionAsync()
        {
            // Request and reply id 5 with no arguments; the reply holds a zero-terminated ASCII
            // string of at most 17 characters.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 5;
                        _Core.WriteMessageBegin(5);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        byte[] _retVal_bytes = new byte[17 + 1];
                        // Counts the characters before the terminator; the loop stores each byte
                        // and stops at the first 0 or once all 18 slots are filled.
                        int _retVal_size = 0;
                        while (_retVal_size < _retVal_bytes.Length && (_retVal_bytes[_retVal_size] = _Core.ReadByte()) != 0) _retVal_size++;
                        // A full buffer means 18 non-zero bytes arrived with no terminator. For
                        // example, 17 characters followed by a 0 gives _retVal_size 17 and passes
                        // this check.
                        if (_retVal_size == _retVal_bytes.Length)
                            throw new Exception("Received string length for retVal exceeds maximum size of 17");
                        // An empty string (the first byte is 0) gives "".
                        string retVal = Encoding.ASCII.GetString(_retVal_bytes, 0, _retVal_size);

                        // Encoding.ASCII decodes bytes above 127 as '?', so a reply with such
                        // bytes gives a string with question marks instead of throwing.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B1
        public Task<Info> PollAsync()
        {
            // Request and reply id 49 with no arguments; Info.Read parses the reply payload and
            // returns the filled instance, which becomes the result.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 49;
                        _Core.WriteMessageBegin(49);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        Info retVal = new Info().Read(_Core);

                        // A new Info is built on every poll, so results returned by earlier polls
                        // are never changed by later ones.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B2
        public Task<DiagnosticsInfo> DiagnosticsPollAsync()
        {
            // Request and reply id 9; the reply payload is parsed by DiagnosticsInfo.Read into a
            // fresh instance on each call.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 9;
                        _Core.WriteMessageBegin(9);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        DiagnosticsInfo retVal = new DiagnosticsInfo().Read(_Core);

                        // A reply with any id other than 9, say 49, makes the CheckForErrors
                        // before this throw "Received message id 49, expecting 9", and nothing is
                        // parsed.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B3
        public Task<DebugData> DebugPollAsync()
        {
            // Request and reply id 8; DebugData.Read parses the reply payload into a new instance.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 8;
                        _Core.WriteMessageBegin(8);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        DebugData retVal = new DebugData().Read(_Core);

                        // The parsed object comes straight from the reply payload; this method
                        // adds no checks of its own to the data.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B4
        public Task SetPartNumberAsync(string pnum)
        {
            // Sends request 67 with the part number as zero-terminated ASCII; the reply has no
            // payload, so success just means a reply with id 67 arrived.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 67;
                        _Core.WriteMessageBegin(67);
                        // The limit of 15 counts encoded ASCII bytes without the terminator, so up
                        // to 16 bytes go on the wire. The check comes after WriteMessageBegin, so
                        // a too-long value throws with a message already begun.
                        byte[] _pnum_bytes = Encoding.ASCII.GetBytes(pnum);
                        // For example, a 17-character value encodes to 17 bytes and throws, while
                        // a 15-character value passes and goes out as 16 bytes with its
                        // terminator.
                        if (_pnum_bytes.Length > 15)
                            throw new Exception(string.Format("Sent string length of {0} for pnum exceeds maximum size of 15", _pnum_bytes.Length));
                        for (int _i = 0; _i < _pnum_bytes.Length; _i++) _Core.WriteByte(_pnum_bytes[_i]);
                        // The zero terminator is always written, so an empty part number is sent
                        // as a single 0 byte.
                        _Core.WriteByte(0);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        // Setters read no payload; this only turns a device error, an unexpected
                        // id or a closed link into an exception.
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B5
        public Task<string> GetPartNumberAsync()
        {
            // Request and reply id 29; the reply holds the part number as zero-terminated ASCII of
            // at most 15 characters, the same limit SetPartNumberAsync applies.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 29;
                        _Core.WriteMessageBegin(29);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        byte[] _retVal_bytes = new byte[15 + 1];
                        int _retVal_size = 0;
                        while (_retVal_size < _retVal_bytes.Length && (_retVal_bytes[_retVal_size] = _Core.ReadByte()) != 0) _retVal_size++;
                        // Sixteen non-zero bytes fill the buffer and throw, while 15 characters
                        // followed by a 0 stop with _retVal_size at 15 and pass.
                        if (_retVal_size == _retVal_bytes.Length)
                            throw new Exception("Received string length for retVal exceeds maximum size of 15");
                        string retVal = Encoding.ASCII.GetString(_retVal_bytes, 0, _retVal_size);

                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B6
        public Task SetBuildStandardAsync(string snum)
        {
            // Sends request 53 with the build standard as zero-terminated ASCII; the reply of the
            // same id carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 53;
                        _Core.WriteMessageBegin(53);
                        byte[] _snum_bytes = Encoding.ASCII.GetBytes(snum);
                        // Limit of 5 bytes plus the terminator, matching GetBuildStandardAsync's
                        // six-byte buffer.
                        if (_snum_bytes.Length > 5)
                            throw new Exception(string.Format("Sent string length of {0} for snum exceeds maximum size of 5", _snum_bytes.Length));
                        for (int _i = 0; _i < _snum_bytes.Length; _i++) _Core.WriteByte(_snum_bytes[_i]);
                        // Every string setter ends its text with this 0 byte, so the device finds
                        // the end of the text without a length prefix.
                        _Core.WriteByte(0);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B7
        public Task<string> GetBuildStandardAsync()
        {
            // Request and reply id 13; the reply holds the build standard as zero-terminated ASCII
            // of at most 5 characters.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 13;
                        _Core.WriteMessageBegin(13);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        byte[] _retVal_bytes = new byte[5 + 1];
                        int _retVal_size = 0;
                        while (_retVal_size < _retVal_bytes.Length && (_retVal_bytes[_retVal_size] = _Core.ReadByte()) != 0) _retVal_size++;
                        // For example, the bytes of a two-character value followed by a 0 leave
                        // _retVal_size at 2 and give that value, while six non-zero bytes fill the
                        // buffer and throw.
                        if (_retVal_size == _retVal_bytes.Length)
                            throw new Exception("Received string length for retVal exceeds maximum size of 5");
                        string retVal = Encoding.ASCII.GetString(_retVal_bytes, 0, _retVal_size);

                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B8
        public Task SetSerialNumberAsync(string bs)
        {
            // Sends request 72 with the serial number as zero-terminated ASCII; the reply of the
            // same id carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 72;
                        _Core.WriteMessageBegin(72);
                        byte[] _bs_bytes = Encoding.ASCII.GetBytes(bs);
                        // Limit of 12 bytes plus the terminator, matching GetSerialNumberAsync's
                        // 13-byte buffer.
                        if (_bs_bytes.Length > 12)
                            throw new Exception(string.Format("Sent string length of {0} for bs exceeds maximum size of 12", _bs_bytes.Length));
                        // One WriteByte call per character, then the terminator below; a
                        // 12-character serial number therefore puts 13 bytes on the wire.
                        for (int _i = 0; _i < _bs_bytes.Length; _i++) _Core.WriteByte(_bs_bytes[_i]);
                        _Core.WriteByte(0);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B9
        public Task<string> GetSerialNumberAsync()
        {
            // Request and reply id 36; the reply holds the serial number as zero-terminated ASCII
            // of at most 12 characters.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 36;
                        _Core.WriteMessageBegin(36);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        byte[] _retVal_bytes = new byte[12 + 1];
                        int _retVal_size = 0;
                        while (_retVal_size < _retVal_bytes.Length && (_retVal_bytes[_retVal_size] = _Core.ReadByte()) != 0) _retVal_size++;
                        // Thirteen non-zero bytes fill the buffer and throw, while 12 characters
                        // followed by a 0 stop with _retVal_size at 12 and pass.
                        if (_retVal_size == _retVal_bytes.Length)
                            throw new Exception("Received string length for retVal exceeds maximum size of 12");
                        string retVal = Encoding.ASCII.GetString(_retVal_bytes, 0, _retVal_size);

                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B10
        public Task SetConfigVersionsAsync(ConfigurationVersions vers)
        {
            // Sends request 57 with the versions serialized by their own Write method; the reply
            // of the same id carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 57;
                        _Core.WriteMessageBegin(57);
                        // The argument writes its fields into the open message between begin and
                        // end, as FileData does in A2_SendDataAsync.
                        vers.Write(_Core);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B11
        public Task<ConfigurationVersions> GetConfigVersionsAsync()
        {
            // Request and reply id 16; the reply payload is parsed by the versions type's own Read
            // into a new instance.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 16;
                        _Core.WriteMessageBegin(16);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        ConfigurationVersions retVal = new ConfigurationVersions().Read(_Core);

                        // Each call returns a freshly read object, so a caller holding an earlier
                        // result sees no change when the versions on the instrument change.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B12
        public Task SetCalDataAsync(CalData calData)
        {
            // Sends request 54 with the calibration data serialized by CalData.Write; the reply of
            // the same id carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 54;
                        _Core.WriteMessageBegin(54);
                        // Whatever size CalData writes, this method adds no limit of its own; the
                        // framing of the message is left to the core.
                        calData.Write(_Core);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B13
        public Task<CalData> GetCalDataAsync()
        {
            // Request and reply id 14; CalData.Read parses the reply payload into a new instance.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 14;
                        _Core.WriteMessageBegin(14);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        CalData retVal = new CalData().Read(_Core);

                        // The calibration data is returned as read, with no validation in this
                        // method.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B14
        public Task ClearAlarmsAsync()
        {
            // Request and reply id 7 with no payload either way; the task completes once the
            // device answers.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 7;
                        _Core.WriteMessageBegin(7);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        // A device error report in place of the reply is thrown here as a
                        // ProtoManException carrying its error type.
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B15
        public Task IdentifyAsync(UInt16 timeout_ms)
        {
            // Sends request 48 with the timeout as a UInt16; for example, 5000 goes out as the
            // value 5000, and the parameter type itself keeps it within 0 to 65535.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 48;
                        _Core.WriteMessageBegin(48);
                        // Sent as an unsigned 16-bit value, so the largest timeout is 65535 ms.
                        _Core.WriteUInt16(timeout_ms);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        // The task completes when the device acknowledges the request, not when
                        // the timeout has passed on the instrument.
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B16
        public Task<UInt32> GetEEPROMWriteCountAsync()
        {
            // Request and reply id 18; the reply carries one UInt32, returned as read.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 18;
                        _Core.WriteMessageBegin(18);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        UInt32 retVal = _Core.ReadUInt32();

                        // The count is returned without interpretation; any comparison with a wear
                        // limit is left to the caller.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B17
        public Task SetCommunicationModeAsync(CommunicationMode mode)
        {
            // Sends request 56 with the mode as one byte; the reply of the same id carries no
            // payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 56;
                        _Core.WriteMessageBegin(56);
                        // Enum arguments go on the wire as a single byte, so only values 0 to 255
                        // are sent unchanged.
                        _Core.WriteByte((byte)mode);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B18
        public Task SetChargingModeAsync(ChargingMode mode)
        {
            // Sends request 55 with the mode as one byte; the reply of the same id carries no
            // payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 55;
                        _Core.WriteMessageBegin(55);
                        // Like the other enum arguments, mode is sent by its number, not by its
                        // name.
                        _Core.WriteByte((byte)mode);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B19
        public Task<ClockEventDataT> GetPiconetClockAsync()
        {
            // Request and reply id 30; the reply payload is parsed by ClockEventDataT.Read into a
            // new instance.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 30;
                        _Core.WriteMessageBegin(30);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        ClockEventDataT retVal = new ClockEventDataT().Read(_Core);

                        // The clock data is returned as the device reported it; this method does
                        // not convert or check it.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B20
        public Task TurnOffAsync()
        {
            // Request and reply id 98 with no payload either way.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 98;
                        _Core.WriteMessageBegin(98);
                        _Core.WriteMessageEnd();
                        // If the link closes before the reply comes, _Core_Closed completes this
                        // wait and the CheckForErrors that follows throws a ConnectionException
                        // with the core's close message.
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B21
        public Task SetInstrumentStateAsync(InstrumentState state)
        {
            // Sends request 64 with the state as one byte; the reply of the same id carries no
            // payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 64;
                        _Core.WriteMessageBegin(64);
                        // Only the numeric value of state is sent, so a value above 255 would
                        // reach the device truncated to its low byte.
                        _Core.WriteByte((byte)state);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B22
        public Task<InstrumentState> GetInstrumentStateAsync()
        {
            // Request and reply id 25; the reply carries one byte, which is cast to the state
            // enum.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 25;
                        _Core.WriteMessageBegin(25);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        InstrumentState retVal = (InstrumentState)_Core.ReadByte();

                        // Casting a byte to an enum never throws, so a byte with no named member
                        // still comes back as an unnamed state value.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B23
        public Task SetPowerModeAsync(PowerMode mode)
        {
            // Sends request 68 with the power mode as one byte; the reply of the same id carries
            // no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 68;
                        _Core.WriteMessageBegin(68);
                        // Sent as a byte like every other enum argument, so only values 0 to 255
                        // arrive unchanged.
                        _Core.WriteByte((byte)mode);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B24
        public Task<PowerMode> GetPowerModeAsync()
        {
            // Request and reply id 31; the reply byte is cast to PowerMode without a range check.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 31;
                        _Core.WriteMessageBegin(31);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        PowerMode retVal = (PowerMode)_Core.ReadByte();

                        // A byte with no matching member is returned as an unnamed PowerMode value
                        // rather than rejected.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B25
        public Task<MeasurementMode> GetMeasurementModeAsync()
        {
            // Request and reply id 28; the reply byte is cast to MeasurementMode.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 28;
                        _Core.WriteMessageBegin(28);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        MeasurementMode retVal = (MeasurementMode)_Core.ReadByte();

                        // As with the other enum reads, an unknown byte becomes an unnamed enum
                        // value instead of an error.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B26
        public Task<Gardezo.CaaCore.IvaProtoMan.InstrumentStateDefinition> GetInstrumentStateDefinitionAsync(InstrumentState state)
        {
            // Request and reply id 26; the request names one state, and the reply carries that
            // state's definition parsed by its own Read.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 26;
                        _Core.WriteMessageBegin(26);
                        // The state byte is written before the definition, and
                        // SetInstrumentStateDefinitionAsync uses the same order.
                        _Core.WriteByte((byte)state);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        Gardezo.CaaCore.IvaProtoMan.InstrumentStateDefinition retVal = new Gardezo.CaaCore.IvaProtoMan.InstrumentStateDefinition().Read(_Core);

                        // Each call reads one definition; fetching several states takes one full
                        // exchange per state.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B27
        public Task SetInstrumentStateDefinitionAsync(InstrumentState state, Gardezo.CaaCore.IvaProtoMan.InstrumentStateDefinition stateDefinitions)
        {
            // Sends request 65 with the state byte followed by the serialized definition; the
            // reply of the same id carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 65;
                        _Core.WriteMessageBegin(65);
                        _Core.WriteByte((byte)state);
                        // The definition's own Write lays out its fields after the state byte.
                        stateDefinitions.Write(_Core);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B28
        public Task<FilterBankDefinition> GetFilterBankDefinitionAsync(byte location)
        {
            // Sends request 21 with one location byte and parses the FilterBankDefinition from the
            // reply of the same id.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 21;
                        _Core.WriteMessageBegin(21);
                        // The location goes out as given; this method checks no range, so any byte
                        // from 0 to 255 is sent.
                        _Core.WriteByte(location);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        FilterBankDefinition retVal = new FilterBankDefinition().Read(_Core);

                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B29
        public Task SetFilterBankDefinitionAsync(byte location, FilterBankDefinition definition)
        {
            // Sends request 60 with the location byte followed by the serialized definition; the
            // reply of the same id carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 60;
                        _Core.WriteMessageBegin(60);
                        _Core.WriteByte(location);
                        // The order location first, then definition, matches
                        // GetFilterBankDefinitionAsync, which also sends the location as its first
                        // byte.
                        definition.Write(_Core);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B30
        public Task<SwitchState> GetSwitchStateAsync()
        {
            // Request and reply id 41; the switch settings are parsed from the reply by
            // SwitchState.Read.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 41;
                        _Core.WriteMessageBegin(41);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        SwitchState retVal = new SwitchState().Read(_Core);

                        // A new SwitchState is returned on every call, so earlier results are not
                        // changed by later reads.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B31
        public Task SetSwitchStateAsync(SwitchState state)
        {
            // Sends request 74 with the switch settings serialized by SwitchState.Write; the reply
            // of the same id carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 74;
                        _Core.WriteMessageBegin(74);
                        // The state serializes itself into the open message; nothing is read back
                        // to confirm the switches took the new settings.
                        state.Write(_Core);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B32
        public Task<FilterBankSwitches> GetFilterBankSwitchesAsync()
        {
            // Request and reply id 22; FilterBankSwitches.Read parses the reply payload into a new
            // instance.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 22;
                        _Core.WriteMessageBegin(22);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        FilterBankSwitches retVal = new FilterBankSwitches().Read(_Core);

                        // Returned as read, with no checks on the switch values.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B33
        public Task SetFilterBankSwitchesAsync(FilterBankSwitches switches)
        {
            // Sends request 61 with the serialized switches; the reply of the same id carries no
            // payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 61;
                        _Core.WriteMessageBegin(61);
                        // Only the write is acknowledged; reading the switches back takes a
                        // separate GetFilterBankSwitchesAsync exchange.
                        switches.Write(_Core);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B34
        public Task<SixPortSwitches> GetSixPortSwitchesAsync()
        {
            // Request and reply id 38; SixPortSwitches.Read parses the reply payload into a new
            // instance.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 38;
                        _Core.WriteMessageBegin(38);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        SixPortSwitches retVal = new SixPortSwitches().Read(_Core);

                        // Returned as read; this method adds no interpretation of the port switch
                        // values.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B35
        public Task SetSixPortSwitchesAsync(SixPortSwitches switches)
        {
            // Sends request 73 with the serialized switches; the reply of the same id carries no
            // payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 73;
                        _Core.WriteMessageBegin(73);
                        // Like the other structure setters, the argument writes its own fields
                        // between begin and end.
                        switches.Write(_Core);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B36
        public Task<EnableState> GetEnableStateAsync()
        {
            // Request and reply id 19; EnableState.Read parses the reply payload into a new
            // instance.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 19;
                        _Core.WriteMessageBegin(19);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        EnableState retVal = new EnableState().Read(_Core);

                        // A fresh object per call, read entirely from the reply that matched id
                        // 19.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B37
        public Task SetEnableStateAsync(EnableState state)
        {
            // Sends request 58 with the serialized enable state; the reply of the same id carries
            // no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 58;
                        _Core.WriteMessageBegin(58);
                        // The whole state structure is sent, so every field it writes is applied
                        // together in one request.
                        state.Write(_Core);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B38
        public Task<LedState> GetLedStateAsync()
        {
            // Request and reply id 27; LedState.Read parses the reply payload into a new instance.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 27;
                        _Core.WriteMessageBegin(27);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        LedState retVal = new LedState().Read(_Core);

                        // Returned as read; this method does not check the LED values.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B39
        public Task SetLedStateAsync(LedState state)
        {
            // Sends request 66 with the serialized LED state; the reply of the same id carries no
            // payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 66;
                        _Core.WriteMessageBegin(66);
                        // The state writes its own fields; nothing is read back to confirm them.
                        state.Write(_Core);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B40
        public Task SetupCalibrationAsync(InstrumentState state, ADCParams adcParams)
        {
            // Sends request 83 with the state byte followed by the serialized ADC parameters; the
            // reply of the same id carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 83;
                        _Core.WriteMessageBegin(83);
                        _Core.WriteByte((byte)state);
                        // The ADC parameters follow the state byte in the same message, so both
                        // reach the device in one request rather than through a separate
                        // SetADCParamsAsync call.
                        adcParams.Write(_Core);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B41
        public Task<UInt32> GetCalStorageSizeAsync()
        {
            // Request and reply id 15; the reply carries one UInt32, returned as read.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 15;
                        _Core.WriteMessageBegin(15);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        UInt32 retVal = _Core.ReadUInt32();

                        // The size is returned as the device reports it, with no unit conversion
                        // here.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B42
        public Task<FileData> GetDataAsync(UInt32 offset)
        {
            // Sends request 17 with a UInt32 offset and parses a FileData from the reply of the
            // same id.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 17;
                        _Core.WriteMessageBegin(17);
                        // As a UInt32 the offset ranges from 0 to 4294967295; this method checks
                        // it against nothing, not even GetCalStorageSizeAsync.
                        _Core.WriteUInt32(offset);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        FileData retVal = new FileData().Read(_Core);

                        // One exchange returns one FileData read at the given offset; reading more
                        // data takes further calls, each waiting its turn on the semaphore.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B43
        public Task SetupSweepAsync(InstrumentState state, SynthOperation[] synthOp, Range[] sweepRanges_Hz, UInt32 numberSweeps, LOInjectionSide injectionSide, UInt64 altFreq_Hz, bool simpleData)
        {
            // Sends request 85 with the whole sweep setup in one message; the reply of the same id
            // carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 85;
                        _Core.WriteMessageBegin(85);
                        // The state byte leads the message, ahead of both arrays.
                        _Core.WriteByte((byte)state);
                        // Each array is sent as a UInt16 count followed by its elements. At most 2
                        // synth operations and 8 ranges are allowed, checked before the count is
                        // written.
                        if (synthOp.Length > 2)
                            throw new Exception(string.Format("Sent array length of {0} for synthOp exceeds maximum size of 2", synthOp.Length));
                        // The cast to UInt16 is exact because the check above keeps the length at
                        // 2 or less; for example, two operations send count 2 and then two
                        // operation bytes.
                        _Core.WriteUInt16((UInt16)synthOp.Length);
                        for (int _i = 0; _i < synthOp.Length; _i++) _Core.WriteByte((byte)synthOp[_i]);
                        // Checked only after the state and operations have been written, so too
                        // many ranges throw with those fields already in the message.
                        if (sweepRanges_Hz.Length > 8)
                            throw new Exception(string.Format("Sent array length of {0} for sweepRanges_Hz exceeds maximum size of 8", sweepRanges_Hz.Length));
                        // For example, one range sends count 1 followed by that Range's own
                        // serialized fields.
                        _Core.WriteUInt16((UInt16)sweepRanges_Hz.Length);
                        // Each Range serializes itself, one after another, after the count.
                        for (int _i = 0; _i < sweepRanges_Hz.Length; _i++) sweepRanges_Hz[_i].Write(_Core);
                        // The remaining fields follow the arrays in a fixed order: number of
                        // sweeps, injection side, alternate frequency, then the simple-data flag.
                        _Core.WriteUInt32(numberSweeps);
                        _Core.WriteByte((byte)injectionSide);
                        _Core.WriteUInt64(altFreq_Hz);
                        // The simple-data flag comes last in the message.
                        _Core.WriteBool(simpleData);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B44
        public Task SetupRxSwitchingAsync(bool rxSwitchingEnabled, UInt16 rxHighFreq_MHz, UInt16 rxHighThreshold, float rxHighSlope, UInt16 rxLowFreq_MHz, UInt16 rxLowThreshold, float rxLowSlope)
        {
            // Sends request 84 with the receiver switching settings; the reply of the same id
            // carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 84;
                        _Core.WriteMessageBegin(84);
                        // The fields go out in this fixed order: enable flag, then the high-band
                        // frequency, threshold and slope, then the low-band frequency, threshold
                        // and slope.
                        _Core.WriteBool(rxSwitchingEnabled);
                        _Core.WriteUInt16(rxHighFreq_MHz);
                        _Core.WriteUInt16(rxHighThreshold);
                        // Slopes go out as Single, so a value beyond single precision is rounded
                        // before it reaches the device.
                        _Core.WriteSingle(rxHighSlope);
                        _Core.WriteUInt16(rxLowFreq_MHz);
                        _Core.WriteUInt16(rxLowThreshold);
                        _Core.WriteSingle(rxLowSlope);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B45
        public Task<uint> SetupTransometerTxAsync(UInt16 startOffset_ms, byte pointDelay_ms)
        {
            // Sends request 87 with the start offset and point delay and returns the UInt32 from
            // the reply of the same id.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 87;
                        _Core.WriteMessageBegin(87);
                        _Core.WriteUInt16(startOffset_ms);
                        // The point delay is a byte, so it can only be 0 to 255 ms.
                        _Core.WriteByte(pointDelay_ms);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        uint retVal = _Core.ReadUInt32();

                        // The returned count is passed back without interpretation; this method
                        // does not convert it to time.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B46
        public Task SetupTransometerRxAsync(uint start_ticks, UInt16 startOffset_ms, byte pointDelay_ms, float ifFilterOffset_kHz)
        {
            // Sends request 86 with four fields; the reply of the same id carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 86;
                        _Core.WriteMessageBegin(86);
                        // The tick value is written first, then the offset, the point delay and
                        // the filter offset.
                        _Core.WriteUInt32(start_ticks);
                        _Core.WriteUInt16(startOffset_ms);
                        _Core.WriteByte(pointDelay_ms);
                        // The filter offset goes out as a Single, the same type
                        // SetReceiverIFFilterFreqOffsetAsync uses.
                        _Core.WriteSingle(ifFilterOffset_kHz);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B47
        public Task<bool> StartMeasurementAsync(MeasurementMode mode)
        {
            // Sends request 88 with the measurement mode byte and returns the boolean from the
            // reply of the same id.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 88;
                        _Core.WriteMessageBegin(88);
                        _Core.WriteByte((byte)mode);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        bool retVal = _Core.ReadBool();

                        // A false answer is returned, not thrown, so callers must test it to know
                        // whether the measurement started.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B48
        public Task<bool> StopMeasurementAsync()
        {
            // Request and reply id 90 with no arguments; the reply carries one bool.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 90;
                        _Core.WriteMessageBegin(90);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        bool retVal = _Core.ReadBool();

                        // Like StartMeasurementAsync, a refusal comes back as false rather than as
                        // an exception.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B49
        public Task<SweepStatus> GetSweepStatusAsync()
        {
            // Request and reply id 40; SweepStatus.Read parses the reply payload into a new
            // instance.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 40;
                        _Core.WriteMessageBegin(40);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        SweepStatus retVal = new SweepStatus().Read(_Core);

                        // A new SweepStatus per call, so a caller polling in a loop gets a
                        // separate object each time.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B50
        public Task<PortSweepData> GetSweepDataAsync()
        {
            // Request and reply id 39; PortSweepData.Read parses the reply payload into a new
            // instance.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 39;
                        _Core.WriteMessageBegin(39);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        PortSweepData retVal = new PortSweepData().Read(_Core);

                        // The sweep data is returned as read; this method applies no calibration
                        // or scaling.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B51
        public Task<SimpleSweepData> GetSimpleSweepDataAsync()
        {
            // Request and reply id 37; SimpleSweepData.Read parses the reply payload into a new
            // instance.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 37;
                        _Core.WriteMessageBegin(37);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        SimpleSweepData retVal = new SimpleSweepData().Read(_Core);

                        // Returned as read, with no processing in this method.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B52
        public Task<RawADCValues> GetRawADCValuesAsync()
        {
            // Request and reply id 32; RawADCValues.Read parses the reply payload into a new
            // instance.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 32;
                        _Core.WriteMessageBegin(32);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        RawADCValues retVal = new RawADCValues().Read(_Core);

                        // The values are returned raw; any conversion is left to the caller.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B53
        public Task SetADCModeAsync(ADC_Mode mode)
        {
            // Sends request 50 with the ADC mode as one byte; the reply of the same id carries no
            // payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 50;
                        _Core.WriteMessageBegin(50);
                        // Only the numeric value of mode is sent, as with every enum argument
                        // here.
                        _Core.WriteByte((byte)mode);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B54
        public Task<ADC_Mode> GetADCModeAsync()
        {
            // Request and reply id 10; the reply byte is cast to ADC_Mode with no range check.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 10;
                        _Core.WriteMessageBegin(10);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        ADC_Mode retVal = (ADC_Mode)_Core.ReadByte();

                        // A byte with no named member is returned as an unnamed ADC_Mode value.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B55
        public Task<ADCParams> GetADCParamsAsync()
        {
            // Request and reply id 11; ADCParams.Read parses the reply payload into a new
            // instance.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 11;
                        _Core.WriteMessageBegin(11);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        ADCParams retVal = new ADCParams().Read(_Core);

                        // Returned as read; nothing here compares it with the last values sent by
                        // SetADCParamsAsync.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B56
        public Task SetADCParamsAsync(ADCParams adcParams)
        {
            // Sends request 51 with the serialized ADC parameters; the reply of the same id
            // carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 51;
                        _Core.WriteMessageBegin(51);
                        // The parameters write their own fields; this method checks none of their
                        // values.
                        adcParams.Write(_Core);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B57
        public Task<SynthInfo> SynthPollAsync(Synth device)
        {
            // Sends request 94 naming one synthesizer and parses the SynthInfo from the reply of
            // the same id.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 94;
                        _Core.WriteMessageBegin(94);
                        // Each synthesizer command puts the device byte first, ahead of any value,
                        // in this and the following synthesizer methods.
                        _Core.WriteByte((byte)device);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        SynthInfo retVal = new SynthInfo().Read(_Core);

                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B58
        public Task SetSynthFrequencyAsync(Synth device, UInt64 freq_Hz)
        {
            // Sends request 78 with the synthesizer and its frequency in Hz; the reply of the same
            // id carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 78;
                        _Core.WriteMessageBegin(78);
                        _Core.WriteByte((byte)device);
                        // The frequency goes out as a UInt64 in Hz; for example, 1.5 GHz is sent
                        // as 1500000000.
                        _Core.WriteUInt64(freq_Hz);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B59
        public Task SetSynthResolutionAsync(Synth device, UInt32 freq_Hz)
        {
            // Sends request 81 with the synthesizer and its resolution in Hz; the reply of the
            // same id carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 81;
                        _Core.WriteMessageBegin(81);
                        _Core.WriteByte((byte)device);
                        // As a UInt32 the resolution can be at most 4294967295 Hz.
                        _Core.WriteUInt32(freq_Hz);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B60
        public Task SetSynthPowerAsync(Synth device, SynthPower power)
        {
            // Sends request 80 with the synthesizer byte and the power byte; the reply of the same
            // id carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 80;
                        _Core.WriteMessageBegin(80);
                        _Core.WriteByte((byte)device);
                        // Power is sent by its enum number, so the device sees the member's
                        // position, not a dBm value.
                        _Core.WriteByte((byte)power);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B61
        public Task SetSynthModeAsync(Synth device, SynthMode mode)
        {
            // Sends request 79 with the synthesizer byte and the mode byte; the reply of the same
            // id carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 79;
                        _Core.WriteMessageBegin(79);
                        _Core.WriteByte((byte)device);
                        // Mode is sent by its number, like the other synthesizer settings.
                        _Core.WriteByte((byte)mode);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B62
        public Task SetSynthAlgorithmAsync(Synth device, SynthAlgorithm algorithm)
        {
            // Sends request 76 with the synthesizer byte and the algorithm byte; the reply of the
            // same id carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 76;
                        _Core.WriteMessageBegin(76);
                        _Core.WriteByte((byte)device);
                        // Only the algorithm's number is sent.
                        _Core.WriteByte((byte)algorithm);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B63
        public Task SetSynthCorrectionPPMAsync(float ppm)
        {
            // Sends request 77 with the correction as a Single; unlike the other synthesizer
            // commands it names no synthesizer.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 77;
                        _Core.WriteMessageBegin(77);
                        // The value goes out exactly as the float given; this method checks no
                        // range.
                        _Core.WriteSingle(ppm);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B64
        public Task<float> GetSynthCorrectionPPMAsync()
        {
            // Request and reply id 44; the reply carries one Single.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 44;
                        _Core.WriteMessageBegin(44);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        float retVal = _Core.ReadSingle();

                        // Returned as read, so it can be compared with what
                        // SetSynthCorrectionPPMAsync sent.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B65
        public Task<UInt32> GetSynthRegValAsync(Synth device, byte reg)
        {
            // Sends request 45 with a synthesizer byte and a register number and returns the
            // UInt32 register value from the reply of the same id.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 45;
                        _Core.WriteMessageBegin(45);
                        _Core.WriteByte((byte)device);
                        // This read is the only register access the client offers; there is no
                        // matching command that writes a register.
                        _Core.WriteByte(reg);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        UInt32 retVal = _Core.ReadUInt32();

                        // The register value is returned raw; decoding its bits is left to the
                        // caller.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B66
        public Task SetTransmitterFrequencyAsync(UInt64 frequency_Hz)
        {
            // Sends request 82 with the transmitter frequency as a UInt64 in Hz; the reply of the
            // same id carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 82;
                        _Core.WriteMessageBegin(82);
                        // Whole hertz only, so any fraction must be dropped by the caller before
                        // converting.
                        _Core.WriteUInt64(frequency_Hz);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B67
        public Task<UInt64> GetTransmitterFrequencyAsync()
        {
            // Request and reply id 46; the reply carries the transmitter frequency as a UInt64 in
            // Hz.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 46;
                        _Core.WriteMessageBegin(46);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        UInt64 retVal = _Core.ReadUInt64();

                        // Returned in Hz as read; conversion to other units is left to the caller.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B68
        public Task SetReceiverFrequencyAsync(UInt64 frequency_Hz)
        {
            // Sends request 69 with the receiver frequency as a UInt64 in Hz; the reply of the
            // same id carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 69;
                        _Core.WriteMessageBegin(69);
                        // The value is sent as given, with no range check in this method.
                        _Core.WriteUInt64(frequency_Hz);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B69
        public Task<UInt64> GetReceiverFrequencyAsync()
        {
            // Request and reply id 33; the reply carries the receiver frequency as a UInt64 in Hz.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 33;
                        _Core.WriteMessageBegin(33);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        UInt64 retVal = _Core.ReadUInt64();

                        // Returned as read, in Hz.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B70
        public Task SetReceiverLOInjectionSideAsync(LOInjectionSide side)
        {
            // Sends request 71 with the injection side as one byte; the reply of the same id
            // carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 71;
                        _Core.WriteMessageBegin(71);
                        // The side is sent by its number, so its numbering has to match what the
                        // device expects.
                        _Core.WriteByte((byte)side);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B71
        public Task<LOInjectionSide> GetReceiverLOInjectionSideAsync()
        {
            // Request and reply id 35; the reply byte is cast to LOInjectionSide without a range
            // check.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 35;
                        _Core.WriteMessageBegin(35);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        LOInjectionSide retVal = (LOInjectionSide)_Core.ReadByte();

                        // An unknown byte comes back as an unnamed side value rather than an
                        // error.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B72
        public Task SetReceiverIFFilterFreqOffsetAsync(float offset_kHz)
        {
            // Sends request 70 with the filter offset in kHz as a Single; the reply of the same id
            // carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 70;
                        _Core.WriteMessageBegin(70);
                        // The offset is sent as given and replaces whatever offset the receiver
                        // held; this method adds nothing to it.
                        _Core.WriteSingle(offset_kHz);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B73
        public Task<float> GetReceiverIFFilterFreqOffsetAsync()
        {
            // Request and reply id 34; the reply carries the filter offset in kHz as a Single.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 34;
                        _Core.WriteMessageBegin(34);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        float retVal = _Core.ReadSingle();

                        // Returned as read, so it can be combined with a newly measured offset by
                        // the caller.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B74
        public Task SetHPBWAsync(float hpbw)
        {
            // Sends request 62 with one Single; the reply of the same id carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 62;
                        _Core.WriteMessageBegin(62);
                        // The value is sent unchecked.
                        _Core.WriteSingle(hpbw);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B75
        public Task<float> GetHPBWAsync()
        {
            // Request and reply id 23; the reply carries one Single, returned as read.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 23;
                        _Core.WriteMessageBegin(23);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        float retVal = _Core.ReadSingle();

                        // No conversion is applied to the value.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B76
        public Task SetIFBWAsync(float ifbw)
        {
            // Sends request 63 with one Single; the reply of the same id carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 63;
                        _Core.WriteMessageBegin(63);
                        // The value is sent unchecked.
                        _Core.WriteSingle(ifbw);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B77
        public Task<float> GetIFBWAsync()
        {
            // Request and reply id 24; the reply carries one Single, returned as read.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 24;
                        _Core.WriteMessageBegin(24);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        float retVal = _Core.ReadSingle();

                        // No conversion is applied to the value.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B78
        public Task SetBandwidthCalDateAsync(Gardezo.CaaCore.IvaProtoMan.DateTimeT date)
        {
            // Sends request 52 with the date serialized by its own Write; the reply of the same id
            // carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 52;
                        _Core.WriteMessageBegin(52);
                        // The date type lays out its own fields; this method adds nothing before
                        // or after them.
                        date.Write(_Core);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B79
        public Task<Gardezo.CaaCore.IvaProtoMan.DateTimeT> GetBandwidthCalDateAsync()
        {
            // Request and reply id 12; the date is parsed from the reply by its own Read into a
            // new instance.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 12;
                        _Core.WriteMessageBegin(12);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        Gardezo.CaaCore.IvaProtoMan.DateTimeT retVal = new Gardezo.CaaCore.IvaProtoMan.DateTimeT().Read(_Core);

                        // Returned as read, with no check that it is a valid date.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B80
        public Task<bool> BluetoothSyncAsync()
        {
            // Request and reply id 6 with no arguments; the reply carries one bool.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 6;
                        _Core.WriteMessageBegin(6);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        bool retVal = _Core.ReadBool();

                        // A false result is returned, not thrown, so the caller decides what an
                        // unsuccessful sync means.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B81
        public Task<uint> StartRFSyncAsync(SyncRole role, UInt64 frequency_Hz, bool verify, UInt16 threshold, uint startTicks)
        {
            // Sends request 89 with five fields and returns the UInt32 from the reply of the same
            // id.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 89;
                        _Core.WriteMessageBegin(89);
                        // The fields go out in the order role, frequency, verify flag, threshold,
                        // start ticks.
                        _Core.WriteByte((byte)role);
                        _Core.WriteUInt64(frequency_Hz);
                        _Core.WriteBool(verify);
                        // The threshold goes out as a UInt16, so it can be 0 to 65535.
                        _Core.WriteUInt16(threshold);
                        _Core.WriteUInt32(startTicks);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        uint retVal = _Core.ReadUInt32();

                        // The returned count is passed back as read, without conversion.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B82
        public Task<TransometerSyncState> GetTransometerSyncStateAsync()
        {
            // Request and reply id 47; the reply byte is cast to TransometerSyncState.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 47;
                        _Core.WriteMessageBegin(47);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        TransometerSyncState retVal = (TransometerSyncState)_Core.ReadByte();

                        // A byte with no named member becomes an unnamed state value instead of an
                        // error.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B83
        public Task<byte[]> GetSyncGUIDAsync()
        {
            // Request and reply id 42; the reply carries a UInt16 count followed by that many
            // bytes.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 42;
                        _Core.WriteMessageBegin(42);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        byte[] retVal = new byte[_Core.ReadUInt16()];
                        // The count is read as a UInt16, so up to 65535 could be announced;
                        // anything over 16 throws before any byte is read, and a count of 0
                        // returns an empty array.
                        if (retVal.Length > 16)
                            throw new Exception(string.Format("Received array length of {0} for retVal exceeds maximum size of 16", retVal.Length));
                        // Reads exactly the announced number of bytes.
                        for (int _i = 0; _i < retVal.Length; _i++) retVal[_i] = _Core.ReadByte();

                        // For example, a count of 16 reads exactly 16 bytes and returns them in
                        // order.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B84
        public Task SetSyncGUIDAsync(byte[] guid)
        {
            // Sends request 75 with the bytes as a UInt16 count followed by the bytes; the reply
            // of the same id carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 75;
                        _Core.WriteMessageBegin(75);
                        // At most 16 bytes. The UInt16 length prefix always fits because the limit
                        // is checked first.
                        if (guid.Length > 16)
                            throw new Exception(string.Format("Sent array length of {0} for guid exceeds maximum size of 16", guid.Length));
                        _Core.WriteUInt16((UInt16)guid.Length);
                        // An empty array sends only a count of 0.
                        for (int _i = 0; _i < guid.Length; _i++) _Core.WriteByte(guid[_i]);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B85
        public Task<uint> GetSyncVerifyTicksAsync()
        {
            // Request and reply id 43; the reply carries one UInt32, returned as read.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 43;
                        _Core.WriteMessageBegin(43);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        uint retVal = _Core.ReadUInt32();

                        // The tick count is returned raw; TicksToMillisecondsAsync can convert it
                        // on the device.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B86
        public Task<uint> SyncGetTimerAsync()
        {
            // Request and reply id 92; the reply carries the timer value as one UInt32.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 92;
                        _Core.WriteMessageBegin(92);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        uint retVal = _Core.ReadUInt32();

                        // Returned as read, in ticks.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B87
        public Task SyncAdjustTimerAsync(int count)
        {
            // Sends request 91 with a signed adjustment; the reply of the same id carries no
            // payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 91;
                        _Core.WriteMessageBegin(91);
                        // A signed value, so the count can be negative.
                        _Core.WriteInt32(count);
                        // For example, a count of -3 goes out as a signed Int32, unlike the
                        // unsigned value SyncSetTimerAsync sends.
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B88
        public Task SyncSetTimerAsync(UInt32 count)
        {
            // Sends request 93 with an absolute timer value as a UInt32; the reply of the same id
            // carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 93;
                        _Core.WriteMessageBegin(93);
                        // Unsigned, so this sets a value rather than shifting it;
                        // SyncAdjustTimerAsync is the signed variant.
                        _Core.WriteUInt32(count);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B89
        public Task<UInt32> TicksToMillisecondsAsync(UInt32 ticks)
        {
            // Sends request 97 with a tick count and returns the UInt32 from the reply of the same
            // id.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 97;
                        _Core.WriteMessageBegin(97);
                        // The conversion is done by the device; this method only forwards the
                        // ticks and returns its answer.
                        _Core.WriteUInt32(ticks);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        UInt32 retVal = _Core.ReadUInt32();

                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B90
        public Task<bool> ThroughputTestSendAsync(UInt16[] data)
        {
            // Sends request 96 with up to 250 UInt16 values and returns the bool from the reply of
            // the same id.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 96;
                        _Core.WriteMessageBegin(96);
                        // At most 250 values, each written as UInt16. For example, 250 values take
                        // 2 + 500 bytes of payload.
                        if (data.Length > 250)
                            throw new Exception(string.Format("Sent array length of {0} for data exceeds maximum size of 250", data.Length));
                        // The count fits a UInt16 because the check above keeps it at 250 or less;
                        // an empty array sends a count of 0 alone.
                        _Core.WriteUInt16((UInt16)data.Length);
                        for (int _i = 0; _i < data.Length; _i++) _Core.WriteUInt16(data[_i]);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        bool retVal = _Core.ReadBool();

                        // The device's verdict comes back as a bool; a false value is not thrown.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B91
        public Task<UInt16[]> ThroughputTestReceiveAsync()
        {
            // Request and reply id 95; the reply carries a UInt16 count followed by that many
            // UInt16 values.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 95;
                        _Core.WriteMessageBegin(95);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        UInt16[] retVal = new UInt16[_Core.ReadUInt16()];
                        // A count over 250 throws before any value is read, so a larger announced
                        // array is never allocated beyond its count or filled.
                        if (retVal.Length > 250)
                            throw new Exception(string.Format("Received array length of {0} for retVal exceeds maximum size of 250", retVal.Length));
                        for (int _i = 0; _i < retVal.Length; _i++) retVal[_i] = _Core.ReadUInt16();

                        // For example, a count of 3 reads three UInt16 values and returns an array
                        // of length 3.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B92
        public Task SetFeaturesAsync(UInt32 value)
        {
            // Sends request 59 with the feature bits as one UInt32; the reply of the same id
            // carries no payload.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 59;
                        _Core.WriteMessageBegin(59);
                        // The whole value replaces the feature set in one request, so bits not set
                        // in value are sent as cleared.
                        _Core.WriteUInt32(value);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B93
        public Task<UInt32> GetFeaturesAsync()
        {
            // Request and reply id 20; the reply carries the feature bits as one UInt32.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 20;
                        _Core.WriteMessageBegin(20);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        CheckForErrors();

                        // handle return value(s)
                        UInt32 retVal = _Core.ReadUInt32();

                        // Returned as a raw bit mask; testing individual bits is left to the
                        // caller.
                        return retVal;
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }
        
        // Principle 2 API: Common APIs (CAA) - Method B94
        public Task IssueResetAsync()
        {
            // Request and reply id 1 with no payload either way.
            return Task.Run(async () =>
                {
                    await _Semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        CheckForErrors();

                        _ResponseReceived = new TaskCompletionSource<bool>();
                        _ResponseID = 1;
                        _Core.WriteMessageBegin(1);
                        _Core.WriteMessageEnd();
                        await _ResponseReceived.Task.ConfigureAwait(false);
                        // If the link closes before the reply arrives, _Core_Closed completes the
                        // wait and this throws a ConnectionException carrying the core's close
                        // message.
                        CheckForErrors();
                    }
                    finally
                    {
                        _Semaphore.Release();
                    }
                }
            );
        }

        /// <summary>
        /// Raised by the core when the link closes. It records a ConnectionException for the next
        /// CheckForErrors and completes any pending wait, so a command does not wait forever for a
        /// reply that cannot come.
        /// </summary>
        private void _Core_Closed(object sender, Gardezo.Platform.ProtoMan.ClosedEventArgs e)
        {
            // Set first, so any later command sees the link as closed even after the stored
            // exception below has been thrown once and cleared.
            _Closed = true;
            // The core's close message becomes the exception text, and it replaces any error that
            // had not yet been reported.
            _Exception = new Gardezo.Platform.ConnectionException(e.Message);
            // Clears the expected id so a message arriving later is not taken as this request's
            // reply.
            _ResponseID = -1;
            // The null-conditional covers a close before any command has run, when no completion
            // source exists yet; TrySetResult does nothing if the current source was already
            // completed.
            _ResponseReceived?.TrySetResult(true);
            // Raised last, after the internal state is updated, so subscribers see the client
            // already closed.
            Closed?.Invoke(this, e);
        }

        /// <summary>
        /// Handles every incoming message. It reads only the header, and the waiting command reads
        /// the payload after it resumes.
        /// </summary>
        private void _Core_MessageReceived()
        {
            // Runs on whatever thread the core raises the event on, while the waiting command is
            // parked on _ResponseReceived.
            try
            {
                // Reads only the header of the message just received and returns its id, leaving
                // the payload in the core for the waiting command to read.
                byte responseID = _Core.ReadMessageBegin();

                // Id 0 while a reply is pending is a device error report. Its next byte is the
                // error type. With no request pending, id 0 falls to the mismatch branch because
                // it differs from -1.
                if (_ResponseID != -1 && responseID == 0)
                {
                    // The error type byte is cast straight to the exception's type enum, so an
                    // unknown value still produces a ProtoManException rather than failing here.
                    _Exception = new ProtoManException((ProtoManException.ExceptionType)_Core.ReadByte());
                }
                else if (_ResponseID != responseID)
                {
                    // Any other id that differs from the expected one becomes an error. For
                    // example, a reply with id 5 while 29 is expected gives "Received message id
                    // 5, expecting 29".
                    _Exception = new Exception(string.Format("Received message id {0}, expecting {1}", responseID, _ResponseID));
                }
            }
            catch (Exception e)
            {
                // A failure while reading the header is stored instead of thrown, so it reaches
                // the waiting caller rather than the link's receive path.
                _Exception = e;
            }

            // Reset before completing the wait, so the request counts as answered whatever
            // arrived.
            _ResponseID = -1;

            // Completes the pending request even on error. The caller's CheckForErrors then throws
            // the stored exception.
            _ResponseReceived?.TrySetResult(true);
        }

        /// <summary>
        /// Called before each request and again after its reply. A stored error is thrown first and
        /// cleared, so it is reported only once. A closed link is checked after that, so its
        /// ConnectionException is reported on every later call.
        /// </summary>
        private void CheckForErrors()
        {
            // A stored error is reported ahead of the closed flag, so after a close the first call
            // throws the core's close message and later calls throw "Connection closed".
            if (_Exception != null) {
                // The field is copied before clearing so that the exception thrown is the one that
                // was stored.
                Exception e = _Exception;
                // Clearing it before the throw means the same error is never reported to two
                // commands.
                _Exception = null;
                // Throwing with throw e gives an exception caught in the receive handler a stack
                // trace that starts here, not where it was first thrown.
                throw e;
            }

            // Only OpenAsync clears this flag, so once the link closes every command fails here
            // until a new session is opened.
            if (_Closed)
                throw new Gardezo.Platform.ConnectionException("Connection closed");
        }
    }
}
