/*
 * Provides a blocking request and reply client over a Core built on a Link around the given
 * stream. Open creates the Core, subscribes to its Closed and MessageReceived events, then opens
 * it. Each request method follows the same pattern: it takes _Lock, sets _ResponseID to the id it
 * expects back, writes one message and blocks on _Event. The core's thread runs the two handlers,
 * which record any failure in _Exception and set _Event. The caller then rethrows that failure
 * through CheckForErrors before reading the reply body from _Core, so _ResponseID, _Exception,
 * _Closed and _Event are shared between the caller's thread and the core's thread.
 */
using System;
using System.Text;
using System.Reflection;
using System.Threading;
using System.IO;

namespace Gardezo.RtfCore.ProtoMan.Rtf
{
	/// <summary>
	/// Request/response protocol client: each call sends one message under _Lock and blocks until
	/// the reply event.
	/// </summary>
	public class Client
	{
		/// <summary>
		/// Null until the first Open and replaced by every later Open, which is why IsOpen, Close
		/// and Terminate test it for null; request methods reach it only after CheckForErrors has
		/// passed.
		/// </summary>
		private Core _Core;
		/// <summary>
		/// Compared by _Core_MessageReceived against the id of each incoming message; both handlers
		/// put it back to -1 once a reply or a closure has been handled.
		/// </summary>
		private int _ResponseID;

		/// <summary>
		/// Before any Open this stays true, so a request made first throws ConnectionException
		/// "Connection closed" from CheckForErrors and never touches the null _Core.
		/// </summary>
		private bool _Closed;
		/// <summary>
		/// Holds at most one pending failure, written on the core's thread and thrown once on the
		/// caller's thread; a second failure before the caller checks overwrites the first.
		/// </summary>
		private Exception _Exception;
		private Gardezo.Platform.ProtoMan.Stream _Stream;
		private bool _Debug;
		private int _MainLoopSleepTime_ms;

        /// <summary>
        /// Every request and CheckPower hold this lock for the whole exchange, so at most one reply
        /// is awaited at a time, as the single _ResponseID and _Event require.
        /// </summary>
        private object _Lock = new object();
        /// <summary>
        /// An AutoResetEvent releases one WaitOne per Set and then clears itself; a Set with nobody
        /// waiting stays signalled until the next WaitOne or Reset.
        /// </summary>
        private AutoResetEvent _Event = new AutoResetEvent(false);
        private Gardezo.Platform.ILogger _Logger = new Gardezo.Platform.Logger(null, true);

        public readonly Gardezo.Platform.ProtoMan.VersionInfo VersionInfo = new Gardezo.Platform.ProtoMan.VersionInfo("2;RTF;1;" + Assembly.GetExecutingAssembly().GetName().Version.ToString());

        /// <summary>
        /// Raised from _Core_Closed on the core's thread, after the closed state and pending
        /// exception are stored.
        /// </summary>
        public event EventHandler<Gardezo.Platform.ProtoMan.ClosedEventArgs> Closed;

		/// <summary>
		/// A null stream throws ArgumentNullException here, and a null logger keeps the default
		/// Logger created in the field initialiser.
		/// </summary>
		internal Client(Gardezo.Platform.ProtoMan.Stream stream, bool debug, int mainLoopSleepTime_ms, Gardezo.Platform.ILogger logger)
		{
			// -1 means no reply is expected; the client starts closed until Open succeeds.
			_ResponseID = -1;
			_Closed = true;
			_Exception = null;
			_Stream = stream ?? throw new ArgumentNullException("stream");
			_Debug = debug;
			_MainLoopSleepTime_ms = mainLoopSleepTime_ms;
            if (logger != null)
            {
                _Logger = logger;
            }
		}
		
		/// <summary>
		/// The handlers are attached before the lock is taken and before Core.Open runs, so a
		/// rejection reported by either handler during Open is stored in _Exception. The
		/// _Event.Reset drops any signal left over from an earlier connection. If Core.Open throws,
		/// that exception leaves the method after _Closed is updated, and CheckForErrors does not
		/// run.
		/// </summary>
		public virtual Gardezo.Platform.ProtoMan.VersionInfo Open()
		{
            // Each Open builds a new Core and Link; the logger is passed to the link only when
            // debug is on.
            _Core = new Core(new Link(_Stream, _MainLoopSleepTime_ms, _Debug?_Logger:null));
            _Core.Closed += new EventHandler<Gardezo.Platform.ProtoMan.ClosedEventArgs>(_Core_Closed);
            _Core.MessageReceived += new Core.MessageReceivedEventhandler(_Core_MessageReceived);
            lock (_Lock)
            {
                _Event.Reset();
                _Closed = false;
                _Exception = null;
                Gardezo.Platform.ProtoMan.VersionInfo retVal;
                try
                {
                    retVal = _Core.Open();
                }
                finally
                {
                    // The closed flag is set from the core's actual state even when Open throws.
                    _Closed = !_Core.IsOpen();
                }
                // Throws a failure stored by the handlers during Core.Open, or "Connection closed"
                // when the core did not end up open, so a successful return means the core
                // reported itself open and no error was recorded.
                CheckForErrors();
                return retVal;
            }
		}

        /// <summary>
        /// The temporary Core gets no handlers and is not kept; the lock only stops it from running
        /// alongside a request that uses the same _Stream.
        /// </summary>
        public virtual bool CheckPower()
        {
            // Uses a Core of its own, so _Core and the requests that rely on it are left
            // untouched.
            Core core = new Core(new Link(_Stream, _MainLoopSleepTime_ms, _Debug ? _Logger : null));
            lock (_Lock)
            {
                return core.CheckPower();
            }
        }

		/// <summary>
		/// Returns false before the first Open, otherwise whatever the current Core reports.
		/// </summary>
		public bool IsOpen() { return _Core != null && _Core.IsOpen(); }

		/// <summary>
		/// Does not take _Lock, so it can be called while another thread is blocked in a request.
		/// </summary>
		public virtual void Close()
		{
			if (_Core != null)
				_Core.Close();
		}

		/// <summary>
		/// Also lock-free; the message goes to the core unchanged, with no check made here.
		/// </summary>
		public virtual void Terminate(string message)
		{
            if (_Core != null)
				_Core.Terminate(message);
		}

		/// <summary>
		/// Every request follows the same order: check errors, set the expected ID, write, wait,
		/// check again, then read the body.
		/// </summary>
		public virtual Info Poll()
		{
            lock (_Lock)
            {
                CheckForErrors();
                // The expected ID must be set before the write, because the reply may arrive on
                // another thread before WaitOne returns.
                _ResponseID = 11;
                _Core.WriteMessageBegin(11);
                _Core.WriteMessageEnd();
                // The wait has no timeout; only a reply or the close handler will release it.
                _Event.WaitOne();
                CheckForErrors();
                // The body is read only after the second CheckForErrors, because on a Status reply
                // or an id mismatch the remaining bytes are not an Info.
                return new Info().Read(_Core);
            }
		}

		/// <summary>
		/// The id is written before the length check, so a part number longer than 15 bytes throws
		/// after WriteMessageBegin. A null partNumber makes GetBytes throw ArgumentNullException at
		/// the same point. The value "AB" goes out as the three bytes 0x41 0x42 0x00.
		/// </summary>
		public virtual void SetPartNumber(string partNumber)
		{
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = 20;
                _Core.WriteMessageBegin(20);
                // Sends at most 15 ASCII bytes followed by a NUL terminator. Non-ASCII characters
                // become '?'.
                byte[] partNumberBytes = System.Text.Encoding.ASCII.GetBytes(partNumber);
                if (partNumberBytes.Length > 15)
                {
                    throw new System.Exception(string.Format("Sent string length of {0} for partNumber exceeds maximum size of 15", partNumberBytes.Length));
                }
                else
                {
                    for (int i = 0; i < partNumberBytes.Length; i++)
                    {
                        _Core.WriteByte(partNumberBytes[i]);
                    }
                    _Core.WriteByte(0);
                }
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
		}

		/// <summary>
		/// Reply bytes 0x41 0x42 0x00 are traced as: 'A' is stored and i becomes 1, 'B' is stored
		/// and i becomes 2, then the zero ends the loop with i at 2 and "AB" is returned. The
		/// terminator is consumed but not included in the result.
		/// </summary>
		public virtual string GetPartNumber()
		{
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = 7;
                _Core.WriteMessageBegin(7);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                byte[] partNumberBytes = new byte[16];
                int i = 0;
                // Reads up to the NUL byte; 16 bytes without a terminator means the reply is
                // longer than 15 characters.
                while (i < partNumberBytes.Length && (partNumberBytes[i] = _Core.ReadByte()) != 0)
                {
                    ++i;
                }
                if (i == partNumberBytes.Length)
                {
                    throw new System.Exception("Received string length for retVal exceeds maximum size of 15");
                }
                return System.Text.Encoding.ASCII.GetString(partNumberBytes, 0, i);
            }
		}

		/// <summary>
		/// Uses the same layout as SetPartNumber, with a 5-byte limit checked after the id is
		/// written; "A1" is sent as 0x41 0x31 0x00.
		/// </summary>
		public virtual void SetBuildStandard(string buildStandard)
		{
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = 14;
                _Core.WriteMessageBegin(14);
                byte[] buildStandardBytes = System.Text.Encoding.ASCII.GetBytes(buildStandard);
                // The build standard is limited to 5 bytes plus a terminator.
                if (buildStandardBytes.Length > 5)
                {
                    throw new System.Exception(string.Format("Sent string length of {0} for buildStandard exceeds maximum size of 5", buildStandardBytes.Length));
                }
                else
                {
                    for (int i = 0; i < buildStandardBytes.Length; i++)
                    {
                        _Core.WriteByte(buildStandardBytes[i]);
                    }
                    _Core.WriteByte(0);
                }
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
		}

		public virtual string GetBuildStandard()
		{
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = 3;
                _Core.WriteMessageBegin(3);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                // Six bytes allow five characters and the zero; six non-zero bytes leave i at 6
                // and throw.
                byte[] buildStandardBytes = new byte[6];
                int i = 0;
                while (i < buildStandardBytes.Length && (buildStandardBytes[i] = _Core.ReadByte()) != 0)
                {
                    ++i;
                }
                if (i == buildStandardBytes.Length)
                {
                    throw new System.Exception("Received string length for retVal exceeds maximum size of 5");
                }
                return System.Text.Encoding.ASCII.GetString(buildStandardBytes, 0, i);
            }
		}

		/// <summary>
		/// The serial number is checked after WriteMessageBegin, like the other string setters, so
		/// a 13-byte value throws with the message already begun.
		/// </summary>
		public virtual void SetSerialNumber(string serialNumber)
		{
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = 22;
                _Core.WriteMessageBegin(22);
                byte[] serialNumberBytes = System.Text.Encoding.ASCII.GetBytes(serialNumber);
                // The serial number is limited to 12 bytes plus a terminator.
                if (serialNumberBytes.Length > 12)
                {
                    throw new System.Exception(string.Format("Sent string length of {0} for serialNumber exceeds maximum size of 12", serialNumberBytes.Length));
                }
                else
                {
                    for (int i = 0; i < serialNumberBytes.Length; i++)
                    {
                        _Core.WriteByte(serialNumberBytes[i]);
                    }
                    _Core.WriteByte(0);
                }
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
		}

		public virtual string GetSerialNumber()
		{
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = 9;
                _Core.WriteMessageBegin(9);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                // Thirteen bytes allow twelve characters and the zero; a twelve-character reply
                // ends with i at 12, one short of the length check.
                byte[] serialNumberBytes = new byte[13];
                int i = 0;
                while (i < serialNumberBytes.Length && (serialNumberBytes[i] = _Core.ReadByte()) != 0)
                {
                    ++i;
                }
                if (i == serialNumberBytes.Length)
                {
                    throw new System.Exception("Received string length for retVal exceeds maximum size of 12");
                }
                return System.Text.Encoding.ASCII.GetString(serialNumberBytes, 0, i);
            }
		}

		/// <summary>
		/// CalData.Write serialises the body between begin and end; a null calData throws
		/// NullReferenceException after the id is already written.
		/// </summary>
		public virtual void SetCalData(CalData calData)
		{
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = 15;
                _Core.WriteMessageBegin(15);
                calData.Write(_Core);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
		}

		public virtual CalData GetCalData()
		{
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = 4;
                _Core.WriteMessageBegin(4);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                return new CalData().Read(_Core);
            }
		}

		/// <summary>
		/// Neither the request nor the reply has a body, so a normal return only confirms that a
		/// reply with the matching id arrived.
		/// </summary>
		public virtual void ClearAlarms()
		{
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = 2;
                _Core.WriteMessageBegin(2);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
		}

		/// <summary>
		/// The FileData body is written by its own Write. The reply's body is a single bool, read
		/// after the error checks.
		/// </summary>
		public virtual bool SendData(FileData data)
		{
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = 13;
                _Core.WriteMessageBegin(13);
                data.Write(_Core);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                return _Core.ReadBool();
            }
		}

		/// <summary>
		/// The request has no body; the reply body is one unsigned 32-bit value read straight from
		/// _Core.
		/// </summary>
		public virtual uint GetCalStorageSize()
		{
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = 5;
                _Core.WriteMessageBegin(5);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                return _Core.ReadUInt32();
            }
		}

		/// <summary>
		/// The offset follows the id as an unsigned 32-bit value, and the reply body is parsed by
		/// FileData.Read.
		/// </summary>
		public virtual FileData GetData(uint offset)
		{
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = 6;
                _Core.WriteMessageBegin(6);
                _Core.WriteUInt32(offset);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                return new FileData().Read(_Core);
            }
		}

		/// <summary>
		/// The request body is the single bool written by WriteBool.
		/// </summary>
		public virtual void SetRfIndicator(bool on)
		{
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = 21;
                _Core.WriteMessageBegin(21);
                _Core.WriteBool(on);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
		}

		/// <summary>
		/// The reply body is one bool read after the error checks.
		/// </summary>
		public virtual bool GetRfIndicator()
		{
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = 8;
                _Core.WriteMessageBegin(8);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                return _Core.ReadBool();
            }
		}

		public virtual SynthInfo SynthPoll(Synth device)
		{
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = 25;
                _Core.WriteMessageBegin(25);
                // The byte sent is the synth selector, with LO = 0 and RL = 1 in Synth.Type.
                _Core.WriteByte((byte)device);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                return new SynthInfo().Read(_Core);
            }
		}

		/// <summary>
		/// The device byte comes first, then the frequency in kHz as an unsigned 32-bit value, so
		/// 2.4 GHz is sent as 2400000.
		/// </summary>
		public virtual void SetFrequency(Synth device, UInt32 freq_kHz)
		{
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = 16;
                _Core.WriteMessageBegin(16);
                _Core.WriteByte((byte)device);
                _Core.WriteUInt32(freq_kHz);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
		}

		/// <summary>
		/// Both enums are cast to one byte each and sent as device, then power.
		/// </summary>
		public virtual void SetOutputPower(Synth device, OutputPower power)
		{
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = 19;
                _Core.WriteMessageBegin(19);
                _Core.WriteByte((byte)device);
                _Core.WriteByte((byte)power);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
		}

		/// <summary>
		/// Has the same two-byte layout as SetOutputPower: device, then mode.
		/// </summary>
		public virtual void SetMode(Synth device, SynthMode mode)
		{
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = 17;
                _Core.WriteMessageBegin(17);
                _Core.WriteByte((byte)device);
                _Core.WriteByte((byte)mode);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
		}

		/// <summary>
		/// The field order is fixed: first frequency, second frequency, then the 16-bit sample
		/// count, which makes a 10-byte body.
		/// </summary>
		public virtual void SetSweepPoint(UInt32 rxFreq_kHz, UInt32 rlFreq_kHz, UInt16 samples)
		{
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = 23;
                _Core.WriteMessageBegin(23);
                _Core.WriteUInt32(rxFreq_kHz);
                _Core.WriteUInt32(rlFreq_kHz);
                _Core.WriteUInt16(samples);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
		}

		/// <summary>
		/// The sample count is sent as 16 bits, so it ranges from 0 to 65535.
		/// </summary>
		public virtual void SetNumberSamples(UInt16 samples)
		{
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = 18;
                _Core.WriteMessageBegin(18);
                _Core.WriteUInt16(samples);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
		}

		public virtual RxInfo RxPoll(ushort timeout)
		{
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = 12;
                _Core.WriteMessageBegin(12);
                // The timeout is sent to the device; the client still waits for the reply with no
                // time limit.
                _Core.WriteUInt16(timeout);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                return new RxInfo().Read(_Core);
            }
		}

		/// <summary>
		/// The reply body is parsed by SwitchState.Read after the error checks.
		/// </summary>
		public virtual SwitchState GetSwitchState()
		{
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = 10;
                _Core.WriteMessageBegin(10);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
                return new SwitchState().Read(_Core);
            }
		}

		/// <summary>
		/// SwitchState.Write fills the body; the reply carries nothing that is read here.
		/// </summary>
		public virtual void SetSwitchState(SwitchState state)
		{
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = 24;
                _Core.WriteMessageBegin(24);
                state.Write(_Core);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
		}

		/// <summary>
		/// Even the reset request blocks until a reply with the matching id or a closure arrives.
		/// </summary>
		public virtual void IssueReset()
		{
            lock (_Lock)
            {
                CheckForErrors();
                _ResponseID = 1;
                _Core.WriteMessageBegin(1);
                _Core.WriteMessageEnd();
                _Event.WaitOne();
                CheckForErrors();
            }
		}

        /// <summary>
        /// Stores a ConnectionException and wakes any pending wait, so the blocked caller throws
        /// instead of hanging.
        /// </summary>
        private void _Core_Closed(object sender, Gardezo.Platform.ProtoMan.ClosedEventArgs e)
        {
            _Closed = true;
            _Exception = new Gardezo.Platform.ConnectionException(e.Message);
            // Clearing the expected id makes any message that arrives after the closure count as a
            // mismatch against -1.
            _ResponseID = -1;
            // This Set is what releases a request blocked in WaitOne; without it, that request
            // would wait on a link that will send nothing more.
            _Event.Set();
            if (Closed != null)
            {
                // Subscribers run on the core's thread after _Event has been set, so the waiting
                // request has already been signalled.
                Closed(this, e);
            }
        }

        private void _Core_MessageReceived()
        {
            try
            {
                // Only the id is consumed here; the reply body stays in _Core for the woken caller
                // to read.
                byte response = _Core.ReadMessageBegin();
                // Reply ID 0 carries an error code byte while a request is pending; it is turned
                // into a ProtoManException.
                if (_ResponseID != -1 && response == 0)
                {
                    _Exception = new ProtoManException((ProtoManException.ExceptionType)_Core.ReadByte());
                }
                else if (_ResponseID != (int)response)
                {
                    // If 7 is expected and 9 arrives, the text is "Received message id 9,
                    // expecting 7"; a message arriving when no request is pending reports
                    // "expecting -1".
                    _Exception = new Exception(String.Format("Received message id {0}, expecting {1}", response, _ResponseID));
                }
            }
            catch (Exception e)
            {
                // A failure while reading the header becomes the pending error instead of escaping
                // into the core's thread.
                _Exception = e;
            }
            // Resets and signals in every case so the waiting caller always resumes and checks
            // _Exception.
            _ResponseID = -1;
            _Event.Set();
        }


        /// <summary>
        /// Throws a stored error once and then clears it; otherwise reports a closed connection.
        /// </summary>
        private void CheckForErrors()
        {
            if (_Exception != null)
            {
                Exception e = _Exception;
                _Exception = null;
                // Clearing the event here removes a signal that may have been set with no waiter,
                // so the next request's WaitOne blocks until its own reply.
                _Event.Reset();
                throw e;
            }
            else if (_Closed)
            {
                // Reached only when no failure is pending, so after a closure the first call
                // throws the close message and later calls throw this generic one.
                throw new Gardezo.Platform.ConnectionException("Connection closed");
            }
        }
	}

}
