/*
 * Turns each instrument command into one framed request over a Core, which wraps a Link built on
 * the given Stream, and hands back the decoded reply as a task. OpenAsync creates and wires the
 * Core. Each command then encodes its arguments with Core Write calls or a payload type's Write,
 * waits, and decodes the reply with Core Read calls or a payload type's Read. The two private
 * handlers react to the Core's MessageReceived and Closed events: they check the reply code, store
 * errors in _Exception and wake the waiter. CheckForErrors turns those stored errors into
 * exceptions on the caller's task.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Gardezo.Platform;
using Gardezo.Platform.ProtoMan;
using Stream = Gardezo.Platform.ProtoMan.Stream;

namespace Gardezo.CaaCore.IwaProtoMan
{
	/// <summary>
	/// Request/response client for one instrument connection. Each public request takes _Semaphore,
	/// so only one command is ever outstanding. The shared fields _ResponseReceived and _ResponseID
	/// describe that single request and are reused by the next one. A request sends one message,
	/// waits until _Core_MessageReceived or _Core_Closed completes _ResponseReceived, then reads
	/// the reply payload straight from _Core.
	/// </summary>
	public class AsyncClient
	{
		/// <summary>
		/// The text is a semicolon-separated list whose last field is this assembly's version.
		/// </summary>
		public readonly VersionInfo VersionInfo = new VersionInfo("2;Iwa;29;" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
		/// <summary>
		/// One slot: every command waits here, so replies can be matched to requests by code alone.
		/// </summary>
		private readonly SemaphoreSlim _Semaphore = new SemaphoreSlim(1, 1);

		/// <summary>
		/// Null until the first OpenAsync and replaced by each later one. Command methods use it
		/// without a null check. Before any open they never reach it, because _Closed starts true
		/// and their first CheckForErrors throws.
		/// </summary>
		private Core _Core;
		/// <summary>
		/// Completed by the event handlers when the reply (or a close) arrives. A fresh source is
		/// created for every request so an earlier completion cannot release a later await.
		/// </summary>
		private TaskCompletionSource<bool> _ResponseReceived = null;
		/// <summary>
		/// -1 means no request is waiting. Otherwise it holds the code of the command whose reply
		/// is expected.
		/// </summary>
		private int _ResponseID = -1;
		/// <summary>
		/// Starts true so every request fails with a ConnectionException until OpenAsync has run.
		/// </summary>
		private bool _Closed = true;
		/// <summary>
		/// The first error seen by the event handlers, kept until CheckForErrors throws it on the
		/// requesting task.
		/// </summary>
		private Exception _Exception = null;
		/// <summary>
		/// Used when no logger is passed to the constructor.
		/// </summary>
		private ILogger _Logger = new Gardezo.Platform.Logger(null, true);
		/// <summary>
		/// Kept for the lifetime of the client and given to every Link created by OpenAsync and
		/// CheckPowerAsync, so each new Core reads and writes the same underlying stream.
		/// </summary>
		private Stream _Stream;
		/// <summary>
		/// Its only effect in this class is deciding whether _Logger is handed to each new Link.
		/// </summary>
		private bool _Debug;
		/// <summary>
		/// Stored unchanged, with no range check here; the default is 1.
		/// </summary>
		private int _MainLoopSleepTime_ms;

		/// <summary>
		/// Raised synchronously from _Core_Closed with the Core's own event arguments, so
		/// subscribers get the same message that the stored ConnectionException carries.
		/// </summary>
		public event EventHandler<ClosedEventArgs> Closed;

		/// <summary>
		/// The stream is required; the logger is optional and replaces the default only when given.
		/// The loop sleep time is passed unchanged to every Link that is created.
		/// </summary>
		internal AsyncClient(Stream stream, bool debug = false, int mainLoopSleepTime_ms = 1, ILogger logger = null)
		{
			// A null stream is rejected here, at construction, rather than later when the first
			// Link is built.
			_Stream = stream ?? throw new ArgumentNullException(nameof(stream));
			_Debug = debug;
			_MainLoopSleepTime_ms = mainLoopSleepTime_ms;
			// Without this check a null argument would overwrite the default logger created by the
			// field initializer.
			if (logger != null)
				_Logger = logger;
		}

		/// <summary>
		/// Builds a new Core over the same stream on every call and subscribes to its events before
		/// opening, so no close or message from the open is missed. The open itself runs under the
		/// semaphore, so it cannot interleave with a command.
		/// </summary>
		public Task<VersionInfo> OpenAsync()
		{
			// Task.Run moves the blocking Core construction and Open call onto a pool thread. Any
			// exception from Open or CheckForErrors ends the returned task as failed instead of
			// being thrown to the caller directly.
			return Task.Run(async () =>
			{
				// The logger reaches the link only in debug mode. Otherwise the link gets null.
				_Core = new Core(new Link(_Stream, _MainLoopSleepTime_ms, _Debug ? _Logger : null));
				_Core.Closed += _Core_Closed;
				_Core.MessageReceived += _Core_MessageReceived;
				// Waiting here means an open requested while a command runs makes its Open call
				// only after that command has released the slot.
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					// Cleared before Open so a stale close or error from an earlier Core does not
					// fail this open.
					_Closed = false;
					_Exception = null;
					// Declared outside the inner try so the value assigned there is still in scope
					// for the return after the finally block.
					VersionInfo retVal;
					try
					{
						// The result of Open is kept and returned unchanged, but only after
						// CheckForErrors has found nothing stored.
						retVal = _Core.Open();
					}
					finally
					{
						// In a finally block so the flag reflects the real link state even when
						// Open throws.
						_Closed = !_Core.IsOpen();
					}
					// Raises any error recorded by the event handlers during the open, even when
					// Open itself returned normally.
					CheckForErrors();
					return retVal;
				}
				finally
				{
					// Released in finally so that an Open or CheckForErrors failure does not leave
					// the single slot taken, which would make every later request wait forever.
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Checks power through a temporary Core of its own, so _Core, its handlers and an open
		/// session stay as they are; OpenAsync builds and wires a new Core.
		/// </summary>
		public Task<bool> CheckPowerAsync()
		{
			// Runs as a pool task like the commands and takes the same slot, so a power check
			// never overlaps a command.
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					// This Core gets no event handlers and is not stored, so nothing it receives,
					// and no close it reports, reaches _Core_MessageReceived, _Core_Closed,
					// _Closed or _Exception.
					Core core = new Core(new Link(_Stream, _MainLoopSleepTime_ms, _Debug ? _Logger : null));
					// There is no CheckForErrors call here, so an error the handlers stored for
					// the main Core stays pending and is thrown by the next command instead.
					bool retVal = core.CheckPower();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Returns false when no Core has been created yet.
		/// </summary>
		public bool IsOpen()
		{
			// Asks the current Core directly instead of reading _Closed, so the result comes from
			// the Core's own state, not from the flag the handlers maintain.
			return _Core?.IsOpen() ?? false;
		}
		/// <summary>
		/// Runs outside the semaphore, so it can interrupt a command that is waiting. That command
		/// is woken through the Closed event if the Core raises it.
		/// </summary>
		public Task CloseAsync()
		{
			return Task.Run(() =>
			{
				// CloseAsync completes when Close returns. It does not wait for a pending command
				// to wake or to release the semaphore.
				_Core?.Close();
			});
		}
		/// <summary>
		/// Runs outside the semaphore like CloseAsync, and does nothing before the first open.
		/// </summary>
		public Task TerminateAsync(string message)
		{
			return Task.Run(() =>
			{
				// The message is passed to Terminate unchanged. This method sets no fields itself;
				// any state change arrives through the Core's events.
				_Core?.Terminate(message);
			});
		}
		/// <summary>
		/// Every command below follows the same sequence: check errors, arm a new completion
		/// source, set the expected code, write the message, await, check errors again, then read
		/// the payload. Setting _ResponseID before writing matters because a fast reply can arrive
		/// before the write call returns.
		/// </summary>
		public Task<byte> A1_GetProgramPartitionAsync()
		{
			// Each command body runs through Task.Run, so the synchronous writes to and reads from
			// _Core happen on a pool thread, and any exception ends the returned task as failed.
			return Task.Run(async () =>
			{
				// The wait sits before the try so that the finally only releases a slot that this
				// call actually acquired.
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					// Before any OpenAsync this throws a ConnectionException, which is what keeps
					// the still-null _Core from being used.
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.A1_GetProgramPartition;
					// The command code goes out as a single byte, the same value that _ResponseID
					// holds as an int, so the handler can compare the reply code with it directly.
					_Core.WriteMessageBegin((byte)Codes.A1_GetProgramPartition);
					// This command has an empty payload: the frame carries only the code.
					_Core.WriteMessageEnd();
					// Wakes on the matching reply, on an error reply, or when the link closes. In
					// the last two cases the next line throws.
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					// The payload is read only after the handler has consumed the message code.
					byte retVal = _Core.ReadByte();
					// The single byte after the reply code is the result.
					return retVal;
				}
				finally
				{
					// Released on every path, including exceptions from CheckForErrors or
					// ReadByte, so the next queued request can run.
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Returns the Boolean the instrument sends back for the file data. An error reply or a
		/// close makes the task fail instead.
		/// </summary>
		public Task<bool> A2_SendDataAsync(FileData data)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.A2_SendData;
					_Core.WriteMessageBegin((byte)Codes.A2_SendData);
          // The payload layout is defined by FileData.Write and must match what the instrument
          // expects for this command.
          data.Write(_Core);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					bool retVal = _Core.ReadBool();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Sends 17 payload bytes: the section as one byte, then the checksum and the length as
		/// 64-bit values, in that order. The reply is a single 64-bit value.
		/// </summary>
		public Task<ulong> A3_VerifyDataAsync(MemorySection section, ulong checksum, ulong iLength)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.A3_VerifyData;
					_Core.WriteMessageBegin((byte)Codes.A3_VerifyData);
					// The enum is cast to a byte, so only its low eight bits go on the wire.
					_Core.WriteByte((byte)section);
					_Core.WriteUInt64(checksum);
					_Core.WriteUInt64(iLength);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					ulong retVal = _Core.ReadUInt64();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Takes no arguments and returns the boot version text decoded as ASCII, of at most 17
		/// characters.
		/// </summary>
		public Task<string> A4_GetFirmwareBootVersionAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.A4_GetFirmwareBootVersion;
					_Core.WriteMessageBegin((byte)Codes.A4_GetFirmwareBootVersion);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					// Fixed strings are read one byte at a time until a zero terminator, into a
					// buffer one byte longer than the longest allowed text. For example, with 18
					// bytes, up to 17 characters plus the terminator fit. Filling all 18 without
					// seeing a zero means the text is too long.
					byte[] _retVal_bytes = new byte[18];
					int _retVal_size = 0;
					// The assignment inside the condition stores each byte before testing it, so
					// the zero terminator lands in the buffer but is not counted. For reply bytes
					// '2', '.', '1', 0 the loop ends with _retVal_size equal to 3.
					while (_retVal_size < _retVal_bytes.Length && (_retVal_bytes[_retVal_size] = _Core.ReadByte()) != 0)
						_retVal_size++;
					// Reaching the buffer length means no terminator was found within the limit.
					// The remaining bytes of the message are left unread.
					if (_retVal_size == _retVal_bytes.Length)
						throw new Exception("Received string length for retVal exceeds maximum size of 17");
					// The terminator is excluded from the string.
					string retVal = Encoding.ASCII.GetString(_retVal_bytes, 0, _retVal_size);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Sends only the Poll code and builds an Info from the reply.
		/// </summary>
		public Task<Info> PollAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.Poll;
					_Core.WriteMessageBegin((byte)Codes.Poll);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
          // Info.Read consumes the rest of the reply and returns the object it populates.
          var retVal = new Info().Read(_Core);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Same shape as PollAsync; the reply layout belongs to DiagnosticsInfo.Read.
		/// </summary>
		public Task<DiagnosticsInfo> DiagnosticsPollAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.DiagnosticsPoll;
					_Core.WriteMessageBegin((byte)Codes.DiagnosticsPoll);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
          var retVal = new DiagnosticsInfo().Read(_Core);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Same shape again, with DebugData.Read consuming the reply.
		/// </summary>
		public Task<DebugData> DebugPollAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.DebugPoll;
					_Core.WriteMessageBegin((byte)Codes.DebugPoll);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
          var retVal = new DebugData().Read(_Core);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Has no return value. Completing without an exception means a reply with the expected
		/// code came back.
		/// </summary>
		public Task SetPartNumberAsync(string pnum)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetPartNumber;
					_Core.WriteMessageBegin((byte)Codes.SetPartNumber);
					// Strings are sent as ASCII followed by a zero terminator. A 15-byte part
					// number therefore goes out as 16 bytes. Characters outside ASCII are encoded
					// by the ASCII encoder's replacement rules, not rejected.
					byte[] _pnum_bytes = Encoding.ASCII.GetBytes(pnum);
					// The limit counts the encoded bytes, not including the terminator.
					if (_pnum_bytes.Length > 15)
						throw new Exception(string.Format("Sent string length of {0} for pnum exceeds maximum size of 15", _pnum_bytes.Length));
					// Each encoded byte is written on its own through WriteByte, in string order.
					for (int _i = 0; _i < _pnum_bytes.Length; _i++)
						_Core.WriteByte(_pnum_bytes[_i]);
					// The terminator is always sent, so an empty string goes out as a single zero
					// byte.
					_Core.WriteByte(0);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Reads back the value that SetPartNumberAsync writes, with the same 15-character limit.
		/// </summary>
		public Task<string> GetPartNumberAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetPartNumber;
					_Core.WriteMessageBegin((byte)Codes.GetPartNumber);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					// Buffer of 16 holds up to 15 characters plus the terminator.
					byte[] _retVal_bytes = new byte[16];
					int _retVal_size = 0;
					// Example: 15 nonzero bytes followed by a zero end the loop at size 15 and
					// decode. 16 nonzero bytes fill the buffer, the size reaches 16 and the check
					// below throws.
					while (_retVal_size < _retVal_bytes.Length && (_retVal_bytes[_retVal_size] = _Core.ReadByte()) != 0)
						_retVal_size++;
					if (_retVal_size == _retVal_bytes.Length)
						throw new Exception("Received string length for retVal exceeds maximum size of 15");
					string retVal = Encoding.ASCII.GetString(_retVal_bytes, 0, _retVal_size);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Same encoding as SetPartNumberAsync with a 5-byte limit: "AB123" goes out as six bytes
		/// including the terminator, while a six-character string throws before any text byte is
		/// written.
		/// </summary>
		public Task SetBuildStandardAsync(string bs)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetBuildStandard;
					_Core.WriteMessageBegin((byte)Codes.SetBuildStandard);
					// Limit of 5 bytes before the terminator.
					byte[] _bs_bytes = Encoding.ASCII.GetBytes(bs);
					if (_bs_bytes.Length > 5)
						throw new Exception(string.Format("Sent string length of {0} for bs exceeds maximum size of 5", _bs_bytes.Length));
					for (int _i = 0; _i < _bs_bytes.Length; _i++)
						_Core.WriteByte(_bs_bytes[_i]);
					_Core.WriteByte(0);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Counterpart of SetBuildStandardAsync, decoding at most 5 ASCII characters.
		/// </summary>
		public Task<string> GetBuildStandardAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetBuildStandard;
					_Core.WriteMessageBegin((byte)Codes.GetBuildStandard);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					// Buffer of 6 holds up to 5 characters plus the terminator.
					byte[] _retVal_bytes = new byte[6];
					int _retVal_size = 0;
					while (_retVal_size < _retVal_bytes.Length && (_retVal_bytes[_retVal_size] = _Core.ReadByte()) != 0)
						_retVal_size++;
					if (_retVal_size == _retVal_bytes.Length)
						throw new Exception("Received string length for retVal exceeds maximum size of 5");
					string retVal = Encoding.ASCII.GetString(_retVal_bytes, 0, _retVal_size);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// Same string encoding with a 12-byte limit, so a 12-character serial number goes out as 13
    /// bytes.
    /// </summary>
    public Task SetSerialNumberAsync(string snum)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetSerialNumber;
					_Core.WriteMessageBegin((byte)Codes.SetSerialNumber);
					// Limit of 12 bytes before the terminator.
					byte[] _snum_bytes = Encoding.ASCII.GetBytes(snum);
					if (_snum_bytes.Length > 12)
						throw new Exception(string.Format("Sent string length of {0} for snum exceeds maximum size of 12", _snum_bytes.Length));
					for (int _i = 0; _i < _snum_bytes.Length; _i++)
						_Core.WriteByte(_snum_bytes[_i]);
					_Core.WriteByte(0);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Counterpart of SetSerialNumberAsync, with a 13-byte buffer for 12 characters plus the
		/// terminator.
		/// </summary>
		public Task<string> GetSerialNumberAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetSerialNumber;
					_Core.WriteMessageBegin((byte)Codes.GetSerialNumber);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					// Buffer of 13 holds up to 12 characters plus the terminator.
					byte[] _retVal_bytes = new byte[13];
					int _retVal_size = 0;
					while (_retVal_size < _retVal_bytes.Length && (_retVal_bytes[_retVal_size] = _Core.ReadByte()) != 0)
						_retVal_size++;
					if (_retVal_size == _retVal_bytes.Length)
						throw new Exception("Received string length for retVal exceeds maximum size of 12");
					string retVal = Encoding.ASCII.GetString(_retVal_bytes, 0, _retVal_size);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// The whole payload comes from ConfigurationVersions.Write; the method adds nothing of its own
    /// beyond the code.
    /// </summary>
    public Task SetConfigVersionsAsync(ConfigurationVersions vers)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetConfigVersions;
					_Core.WriteMessageBegin((byte)Codes.SetConfigVersions);
          vers.Write(_Core);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Reads into a new ConfigurationVersions, the same type SetConfigVersionsAsync sends.
		/// </summary>
		public Task<ConfigurationVersions> GetConfigVersionsAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetConfigVersions;
					_Core.WriteMessageBegin((byte)Codes.GetConfigVersions);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
          var retVal = new ConfigurationVersions().Read(_Core);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// As in SetConfigVersionsAsync, the payload layout belongs entirely to CalData.Write.
    /// </summary>
    public Task SetCalDataAsync(CalData calData)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetCalData;
					_Core.WriteMessageBegin((byte)Codes.SetCalData);
          calData.Write(_Core);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// A fresh CalData is filled by its Read from the reply bytes left after the code.
		/// </summary>
		public Task<CalData> GetCalDataAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetCalData;
					_Core.WriteMessageBegin((byte)Codes.GetCalData);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
          var retVal = new CalData().Read(_Core);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// No payload either way. Success is a reply carrying the ClearAlarms code.
		/// </summary>
		public Task ClearAlarmsAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.ClearAlarms;
					_Core.WriteMessageBegin((byte)Codes.ClearAlarms);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// The timeout is sent as a UInt16, so it can range from 0 to 65535.
    /// </summary>
    public Task IdentifyAsync(ushort timeout_ms)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.Identify;
					_Core.WriteMessageBegin((byte)Codes.Identify);
          _Core.WriteUInt16(timeout_ms);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// The reply is one 32-bit unsigned value.
		/// </summary>
		public Task<uint> GetEEPROMWriteCountAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetEEPROMWriteCount;
					_Core.WriteMessageBegin((byte)Codes.GetEEPROMWriteCount);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					uint retVal = _Core.ReadUInt32();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// The mode goes out as its one-byte enum value.
		/// </summary>
		public Task SetCommunicationModeAsync(CommunicationMode mode)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetCommunicationMode;
					_Core.WriteMessageBegin((byte)Codes.SetCommunicationMode);
					_Core.WriteByte((byte)mode);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Same one-byte encoding as SetCommunicationModeAsync, for a ChargingMode.
		/// </summary>
		public Task SetChargingModeAsync(ChargingMode mode)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetChargingMode;
					_Core.WriteMessageBegin((byte)Codes.SetChargingMode);
					_Core.WriteByte((byte)mode);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Waits for a reply like every command. If the link closes before a matching reply
		/// arrives, the task fails with the close's ConnectionException.
		/// </summary>
		public Task TurnOffAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.TurnOff;
					_Core.WriteMessageBegin((byte)Codes.TurnOff);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Returns the 32-bit value from the reply unchanged; this class attaches no meaning to it.
		/// </summary>
		public Task<uint> BtLeInitAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.BtLeInit;
					_Core.WriteMessageBegin((byte)Codes.BtLeInit);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					uint retVal = _Core.ReadUInt32();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Same request shape as BtLeInitAsync: empty payload, 32-bit reply.
		/// </summary>
		public Task<uint> BtLeGetStatusAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.BtLeGetStatus;
					_Core.WriteMessageBegin((byte)Codes.BtLeGetStatus);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					uint retVal = _Core.ReadUInt32();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Empty payload, 32-bit reply passed back as it is.
		/// </summary>
		public Task<uint> BtLeSayHelloAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.BtLeSayHello;
					_Core.WriteMessageBegin((byte)Codes.BtLeSayHello);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					uint retVal = _Core.ReadUInt32();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// The text goes out as ASCII plus a zero terminator, up to 10 text bytes, and the reply is a
    /// 32-bit value.
    /// </summary>
    public Task<uint> BtLeSendMessageAsync(string msg)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.BtLeSendMessage;
					_Core.WriteMessageBegin((byte)Codes.BtLeSendMessage);
					// Limit of 10 bytes before the terminator.
					byte[] _msg_bytes = Encoding.ASCII.GetBytes(msg);
					if (_msg_bytes.Length > 10)
						throw new Exception(string.Format("Sent string length of {0} for msg exceeds maximum size of 10", _msg_bytes.Length));
					for (int _i = 0; _i < _msg_bytes.Length; _i++)
						_Core.WriteByte(_msg_bytes[_i]);
					_Core.WriteByte(0);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					uint retVal = _Core.ReadUInt32();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Reads a zero-terminated ASCII reply of up to 10 characters, the same limit
		/// BtLeSendMessageAsync applies when sending.
		/// </summary>
		public Task<string> BtLeReadMessageAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.BtLeReadMessage;
					_Core.WriteMessageBegin((byte)Codes.BtLeReadMessage);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					// Buffer of 11 holds up to 10 characters plus the terminator.
					byte[] _retVal_bytes = new byte[11];
					int _retVal_size = 0;
					while (_retVal_size < _retVal_bytes.Length && (_retVal_bytes[_retVal_size] = _Core.ReadByte()) != 0)
						_retVal_size++;
					if (_retVal_size == _retVal_bytes.Length)
						throw new Exception("Received string length for retVal exceeds maximum size of 10");
					string retVal = Encoding.ASCII.GetString(_retVal_bytes, 0, _retVal_size);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// The reply is a single Boolean read with ReadBool.
    /// </summary>
    public Task<bool> BtLeGetConnectedAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.BtLeGetConnected;
					_Core.WriteMessageBegin((byte)Codes.BtLeGetConnected);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					bool retVal = _Core.ReadBool();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// The reply is decoded by BtLeDiagnosticsData.Read.
    /// </summary>
    public Task<BtLeDiagnosticsData> BtLeGetDiagDataAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.BtLeGetDiagData;
					_Core.WriteMessageBegin((byte)Codes.BtLeGetDiagData);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
          var retVal = new BtLeDiagnosticsData().Read(_Core);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// The reply is decoded by BtLeTxPowerData.Read, the read-side counterpart of
		/// BtLeSetTxPowerAsync.
		/// </summary>
		public Task<BtLeTxPowerData> BtLeGetTxPowerAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.BtLeGetTxPower;
					_Core.WriteMessageBegin((byte)Codes.BtLeGetTxPower);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
          var retVal = new BtLeTxPowerData().Read(_Core);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// The two limits are signed 16-bit values, written minimum first and then maximum, so negative
    /// values are sent as they are. Four payload bytes in all.
    /// </summary>
    public Task<uint> BtLeSetTxPowerAsync(short min_power_ddBm, short max_power_ddBm)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.BtLeSetTxPower;
					_Core.WriteMessageBegin((byte)Codes.BtLeSetTxPower);
          _Core.WriteInt16(min_power_ddBm);
          _Core.WriteInt16(max_power_ddBm);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					uint retVal = _Core.ReadUInt32();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// The reply is decoded by BtLeConnectionParams.Read.
		/// </summary>
		public Task<BtLeConnectionParams> BtLeGetConnectionParamsAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.BtLeGetConnectionParams;
					_Core.WriteMessageBegin((byte)Codes.BtLeGetConnectionParams);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
          var retVal = new BtLeConnectionParams().Read(_Core);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// Start, stop and status for periodic advertising each send an empty payload and return a
    /// 32-bit value.
    /// </summary>
    public Task<uint> BtLeStartPeriodicAdvertisingAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.BtLeStartPeriodicAdvertising;
					_Core.WriteMessageBegin((byte)Codes.BtLeStartPeriodicAdvertising);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					uint retVal = _Core.ReadUInt32();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Pairs with BtLeStartPeriodicAdvertisingAsync; the returned value is passed back
		/// unchanged.
		/// </summary>
		public Task<uint> BtLeStopPeriodicAdvertisingAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.BtLeStopPeriodicAdvertising;
					_Core.WriteMessageBegin((byte)Codes.BtLeStopPeriodicAdvertising);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					uint retVal = _Core.ReadUInt32();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Empty payload; the 32-bit reply is returned without interpretation.
		/// </summary>
		public Task<uint> BtLeGetPeriodicAdvertisingStatusAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.BtLeGetPeriodicAdvertisingStatus;
					_Core.WriteMessageBegin((byte)Codes.BtLeGetPeriodicAdvertisingStatus);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					uint retVal = _Core.ReadUInt32();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// BtLeStartAsync and BtLeStopAsync share the empty-payload, 32-bit-reply shape.
		/// </summary>
		public Task<uint> BtLeStartAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.BtLeStart;
					_Core.WriteMessageBegin((byte)Codes.BtLeStart);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					uint retVal = _Core.ReadUInt32();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Same shape as BtLeStartAsync.
		/// </summary>
		public Task<uint> BtLeStopAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.BtLeStop;
					_Core.WriteMessageBegin((byte)Codes.BtLeStop);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					uint retVal = _Core.ReadUInt32();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Unlike its neighbours, this reply is a 16-bit value, read with ReadUInt16.
		/// </summary>
		public Task<ushort> BtLeGetStateAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.BtLeGetState;
					_Core.WriteMessageBegin((byte)Codes.BtLeGetState);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					ushort retVal = _Core.ReadUInt16();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// The reply is a single Boolean.
		/// </summary>
		public Task<bool> BtLeNcpDfuGetModeAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.BtLeNcpDfuGetMode;
					_Core.WriteMessageBegin((byte)Codes.BtLeNcpDfuGetMode);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					bool retVal = _Core.ReadBool();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Empty payload, 32-bit reply.
		/// </summary>
		public Task<uint> BtLeNcpDfuGetStatusAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.BtLeNcpDfuGetStatus;
					_Core.WriteMessageBegin((byte)Codes.BtLeNcpDfuGetStatus);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					uint retVal = _Core.ReadUInt32();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Returns the bootloader version as a raw 32-bit value; no formatting is applied here.
		/// </summary>
		public Task<uint> BtLeNcpDfuGetBootloaderVersionAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.BtLeNcpDfuGetBootloaderVersion;
					_Core.WriteMessageBegin((byte)Codes.BtLeNcpDfuGetBootloaderVersion);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					uint retVal = _Core.ReadUInt32();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Has no return value; only the reply code is checked.
		/// </summary>
		public Task BtLeNcpDfuStartAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.BtLeNcpDfuStart;
					_Core.WriteMessageBegin((byte)Codes.BtLeNcpDfuStart);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// The upload uses separate requests: this one, BtLeNcpDfuUploadDataAsync and
		/// BtLeNcpDfuUploadFinishAsync. This class does not enforce their order.
		/// </summary>
		public Task<uint> BtLeNcpDfuUploadStartAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.BtLeNcpDfuUploadStart;
					_Core.WriteMessageBegin((byte)Codes.BtLeNcpDfuUploadStart);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					uint retVal = _Core.ReadUInt32();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// The data is sent as a UInt16 count followed by the bytes, with at most 200 bytes per
		/// call. A larger image has to be sent through repeated calls.
		/// </summary>
		public Task<uint> BtLeNcpDfuUploadDataAsync(byte[] data)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.BtLeNcpDfuUploadData;
					_Core.WriteMessageBegin((byte)Codes.BtLeNcpDfuUploadData);
					// The size check runs after WriteMessageBegin but before any length or data
					// byte is written. Example: a 512-byte image needs three calls of 200, 200 and
					// 112 bytes.
					if (data.Length > 200)
						throw new Exception(string.Format("Sent array length of {0} for data exceeds maximum size of 200", data.Length));
					// The cast cannot truncate because the length was checked to be at most 200.
					_Core.WriteUInt16((ushort)data.Length);
					for (int _i = 0; _i < data.Length; _i++)
						_Core.WriteByte(data[_i]);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					uint retVal = _Core.ReadUInt32();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Empty payload, 32-bit reply.
		/// </summary>
		public Task<uint> BtLeNcpDfuUploadFinishAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.BtLeNcpDfuUploadFinish;
					_Core.WriteMessageBegin((byte)Codes.BtLeNcpDfuUploadFinish);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					uint retVal = _Core.ReadUInt32();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// The state is sent as its one-byte enum value.
    /// </summary>
    public Task SetInstrumentStateAsync(InstrumentState state)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetInstrumentState;
					_Core.WriteMessageBegin((byte)Codes.SetInstrumentState);
					_Core.WriteByte((byte)state);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		public Task<InstrumentState> GetInstrumentStateAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetInstrumentState;
					_Core.WriteMessageBegin((byte)Codes.GetInstrumentState);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					// The byte is cast without range checks, so a value the enum does not name
					// passes through as a raw number.
					InstrumentState retVal = (InstrumentState)_Core.ReadByte();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// The PowerMode is sent as one byte.
    /// </summary>
    public Task SetPowerModeAsync(PowerMode mode)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetPowerMode;
					_Core.WriteMessageBegin((byte)Codes.SetPowerMode);
					_Core.WriteByte((byte)mode);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// As in GetInstrumentStateAsync, the byte is cast to the enum without a range check.
		/// </summary>
		public Task<PowerMode> GetPowerModeAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetPowerMode;
					_Core.WriteMessageBegin((byte)Codes.GetPowerMode);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					PowerMode retVal = (PowerMode)_Core.ReadByte();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// MeasurementMode also comes back as one unchecked byte.
		/// </summary>
		public Task<MeasurementMode> GetMeasurementModeAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetMeasurementMode;
					_Core.WriteMessageBegin((byte)Codes.GetMeasurementMode);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					MeasurementMode retVal = (MeasurementMode)_Core.ReadByte();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Getting and setting the switch frequency both use a 64-bit unsigned value.
		/// </summary>
		public Task<ulong> GetRxHighLowSwitchFreq_HzAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetRxHighLowSwitchFreq_Hz;
					_Core.WriteMessageBegin((byte)Codes.GetRxHighLowSwitchFreq_Hz);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					ulong retVal = _Core.ReadUInt64();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		public Task SetRxHighLowSwitchFreq_HzAsync(ulong rxHighLowSwitchFreq_Hz)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetRxHighLowSwitchFreq_Hz;
					_Core.WriteMessageBegin((byte)Codes.SetRxHighLowSwitchFreq_Hz);
          _Core.WriteUInt64(rxHighLowSwitchFreq_Hz);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// The state byte is the whole payload and selects which definition the reply holds;
    /// InstrumentStateDefinition.Read decodes it.
    /// </summary>
    public Task<InstrumentStateDefinition> GetInstrumentStateDefinitionAsync(InstrumentState state)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetInstrumentStateDefinition;
					_Core.WriteMessageBegin((byte)Codes.GetInstrumentStateDefinition);
					_Core.WriteByte((byte)state);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
          var retVal = new InstrumentStateDefinition().Read(_Core);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// The state byte is written before the definition, the same leading byte
		/// GetInstrumentStateDefinitionAsync sends.
		/// </summary>
		public Task SetInstrumentStateDefinitionAsync(InstrumentState state, InstrumentStateDefinition stateDefinition)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetInstrumentStateDefinition;
					_Core.WriteMessageBegin((byte)Codes.SetInstrumentStateDefinition);
					_Core.WriteByte((byte)state);
          stateDefinition.Write(_Core);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// The count comes back as one byte, so it lies between 0 and 255.
		/// </summary>
		public Task<byte> GetLo1FilterBankCountAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetLo1FilterBankCount;
					_Core.WriteMessageBegin((byte)Codes.GetLo1FilterBankCount);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					byte retVal = _Core.ReadByte();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// The location byte is the whole payload; Lo1FilterBankDefinition.Read decodes the reply.
		/// </summary>
		public Task<Lo1FilterBankDefinition> GetLo1FilterBankDefinitionAsync(byte location)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetLo1FilterBankDefinition;
					_Core.WriteMessageBegin((byte)Codes.GetLo1FilterBankDefinition);
					_Core.WriteByte(location);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
          var retVal = new Lo1FilterBankDefinition().Read(_Core);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// The location comes first, then whatever the definition's own Write produces.
    /// </summary>
    public Task SetLo1FilterBankDefinitionAsync(byte location, Lo1FilterBankDefinition definition)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetLo1FilterBankDefinition;
					_Core.WriteMessageBegin((byte)Codes.SetLo1FilterBankDefinition);
					_Core.WriteByte(location);
          definition.Write(_Core);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Same one-byte count as GetLo1FilterBankCountAsync, for the stim banks.
		/// </summary>
		public Task<byte> GetStimFilterBankCountAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetStimFilterBankCount;
					_Core.WriteMessageBegin((byte)Codes.GetStimFilterBankCount);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					byte retVal = _Core.ReadByte();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Same request layout as GetLo1FilterBankDefinitionAsync, decoded by
		/// StimFilterBankDefinition.Read.
		/// </summary>
		public Task<StimFilterBankDefinition> GetStimFilterBankDefinitionAsync(byte location)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetStimFilterBankDefinition;
					_Core.WriteMessageBegin((byte)Codes.GetStimFilterBankDefinition);
					_Core.WriteByte(location);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
          var retVal = new StimFilterBankDefinition().Read(_Core);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// Location byte, then the stim definition's Write output.
    /// </summary>
    public Task SetStimFilterBankDefinitionAsync(byte location, StimFilterBankDefinition definition)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetStimFilterBankDefinition;
					_Core.WriteMessageBegin((byte)Codes.SetStimFilterBankDefinition);
					_Core.WriteByte(location);
          definition.Write(_Core);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// SwitchState serves both directions: Read here and Write in SetSwitchStateAsync.
		/// </summary>
		public Task<SwitchState> GetSwitchStateAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetSwitchState;
					_Core.WriteMessageBegin((byte)Codes.GetSwitchState);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
          var retVal = new SwitchState().Read(_Core);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    public Task SetSwitchStateAsync(SwitchState state)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetSwitchState;
					_Core.WriteMessageBegin((byte)Codes.SetSwitchState);
          state.Write(_Core);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// FilterBankSwitchState is read and written by its own methods, as with SwitchState.
		/// </summary>
		public Task<FilterBankSwitchState> GetFilterBankSwitchStateAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetFilterBankSwitchState;
					_Core.WriteMessageBegin((byte)Codes.GetFilterBankSwitchState);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
          var retVal = new FilterBankSwitchState().Read(_Core);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    public Task SetFilterBankSwitchStateAsync(FilterBankSwitchState state)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetFilterBankSwitchState;
					_Core.WriteMessageBegin((byte)Codes.SetFilterBankSwitchState);
          state.Write(_Core);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// EnableState follows the same get and set pattern.
    /// </summary>
    public Task<EnableState> GetEnableStateAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetEnableState;
					_Core.WriteMessageBegin((byte)Codes.GetEnableState);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
          var retVal = new EnableState().Read(_Core);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		public Task SetEnableStateAsync(EnableState state)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetEnableState;
					_Core.WriteMessageBegin((byte)Codes.SetEnableState);
          state.Write(_Core);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// LedState likewise decodes the reply itself, and SetLedStateAsync encodes it.
    /// </summary>
    public Task<LedState> GetLedStateAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetLedState;
					_Core.WriteMessageBegin((byte)Codes.GetLedState);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
          var retVal = new LedState().Read(_Core);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		public Task SetLedStateAsync(LedState state)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetLedState;
					_Core.WriteMessageBegin((byte)Codes.SetLedState);
          state.Write(_Core);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// The state byte precedes the ADC parameters, whose layout comes from ADCParams.Write.
    /// </summary>
    public Task SetupCalibrationAsync(InstrumentState state, ADCParams adcParams)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetupCalibration;
					_Core.WriteMessageBegin((byte)Codes.SetupCalibration);
					_Core.WriteByte((byte)state);
          adcParams.Write(_Core);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Returns a 32-bit size, the same width as the offset GetCalibrationFileDataAsync sends.
		/// </summary>
		public Task<uint> GetCalStorageSizeAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetCalStorageSize;
					_Core.WriteMessageBegin((byte)Codes.GetCalStorageSize);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					uint retVal = _Core.ReadUInt32();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		public Task<CalibrationFileData> GetCalibrationFileDataAsync(uint offset)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetCalibrationFileData;
					_Core.WriteMessageBegin((byte)Codes.GetCalibrationFileData);
					// Offset selects which part of the stored calibration data is returned;
					// GetCalStorageSizeAsync gives the total size.
					_Core.WriteUInt32(offset);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
          // The reply is parsed by CalibrationFileData.Read, the same type
          // SendCalibrationFileDataAsync writes.
          var retVal = new CalibrationFileData().Read(_Core);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// Returns the Boolean the instrument sends after receiving the data.
    /// </summary>
    public Task<bool> SendCalibrationFileDataAsync(CalibrationFileData data)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SendCalibrationFileData;
					_Core.WriteMessageBegin((byte)Codes.SendCalibrationFileData);
          data.Write(_Core);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					bool retVal = _Core.ReadBool();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// Field order is part of the wire format: state, then the synth operations (UInt16 count, at
    /// most 3, one byte each), then the ranges (UInt16 count, at most 8), then the sweep count,
    /// injection side, alternate frequency and data flag. Changing the order changes what the
    /// instrument decodes.
    /// </summary>
    public Task SetupSweepAsync(InstrumentState state, SynthOperation[] synthOp, Range[] sweepRanges_Hz, uint numberSweeps, LOInjectionSide lo1InjectionSide, ulong altFreq_Hz, bool simpleData)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetupSweep;
					_Core.WriteMessageBegin((byte)Codes.SetupSweep);
					// The state byte comes first, before any count.
					_Core.WriteByte((byte)state);
					// Array limits are checked before any element is written; each count goes out
					// as UInt16.
					if (synthOp.Length > 3)
						throw new Exception(string.Format("Sent array length of {0} for synthOp exceeds maximum size of 3", synthOp.Length));
					// Example: two synth operations go out as the count 2 followed by two bytes,
					// one per operation enum value.
					_Core.WriteUInt16((ushort)synthOp.Length);
					for (int _i = 0; _i < synthOp.Length; _i++)
						_Core.WriteByte((byte)synthOp[_i]);
					if (sweepRanges_Hz.Length > 8)
						throw new Exception(string.Format("Sent array length of {0} for sweepRanges_Hz exceeds maximum size of 8", sweepRanges_Hz.Length));
					// Example: three ranges go out as the count 3 followed by three payloads
					// written by Range.Write.
					_Core.WriteUInt16((ushort)sweepRanges_Hz.Length);
					for (int _i = 0; _i < sweepRanges_Hz.Length; _i++)
            sweepRanges_Hz[_i].Write(_Core);
					_Core.WriteUInt32(numberSweeps);
					_Core.WriteByte((byte)lo1InjectionSide);
					_Core.WriteUInt64(altFreq_Hz);
					_Core.WriteBool(simpleData);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Parameters are written in declaration order. Frequencies and thresholds are 16-bit,
		/// slopes are single-precision floats.
		/// </summary>
		public Task SetupRxSwitchingAsync(bool rxSwitchingEnabled, ushort rxHighFreq_MHz, ushort rxHighThreshold, float rxHighSlope, ushort rxLowFreq_MHz, ushort rxLowThreshold, float rxLowSlope)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetupRxSwitching;
					_Core.WriteMessageBegin((byte)Codes.SetupRxSwitching);
          _Core.WriteBool(rxSwitchingEnabled);
          _Core.WriteUInt16(rxHighFreq_MHz);
          _Core.WriteUInt16(rxHighThreshold);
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
			});
		}
		/// <summary>
		/// Sends the mode as one byte and returns the Boolean from the reply.
		/// </summary>
		public Task<bool> StartMeasurementAsync(MeasurementMode mode)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.StartMeasurement;
					_Core.WriteMessageBegin((byte)Codes.StartMeasurement);
					_Core.WriteByte((byte)mode);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					bool retVal = _Core.ReadBool();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Empty payload, Boolean reply.
		/// </summary>
		public Task<bool> StopMeasurementAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.StopMeasurement;
					_Core.WriteMessageBegin((byte)Codes.StopMeasurement);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					bool retVal = _Core.ReadBool();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// SweepStatus.Read decodes the reply.
		/// </summary>
		public Task<SweepStatus> GetSweepStatusAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetSweepStatus;
					_Core.WriteMessageBegin((byte)Codes.GetSweepStatus);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
          var retVal = new SweepStatus().Read(_Core);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// Full sweep data is decoded by PortSweepData.Read; GetSimpleSweepDataAsync uses
    /// SimpleSweepData instead.
    /// </summary>
    public Task<PortSweepData> GetSweepDataAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetSweepData;
					_Core.WriteMessageBegin((byte)Codes.GetSweepData);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
          var retVal = new PortSweepData().Read(_Core);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// SimpleSweepData.Read decodes the reply.
    /// </summary>
    public Task<SimpleSweepData> GetSimpleSweepDataAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetSimpleSweepData;
					_Core.WriteMessageBegin((byte)Codes.GetSimpleSweepData);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
          var retVal = new SimpleSweepData().Read(_Core);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// RawADCValues.Read decodes the reply.
		/// </summary>
		public Task<RawADCValues> GetRawADCValuesAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetRawADCValues;
					_Core.WriteMessageBegin((byte)Codes.GetRawADCValues);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
          var retVal = new RawADCValues().Read(_Core);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// The ADC mode travels as one byte both here and in GetADCModeAsync.
		/// </summary>
		public Task SetADCModeAsync(ADC_Mode mode)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetADCMode;
					_Core.WriteMessageBegin((byte)Codes.SetADCMode);
					_Core.WriteByte((byte)mode);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		public Task<ADC_Mode> GetADCModeAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetADCMode;
					_Core.WriteMessageBegin((byte)Codes.GetADCMode);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					ADC_Mode retVal = (ADC_Mode)_Core.ReadByte();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// ADCParams is read here, written by SetADCParamsAsync and also sent inside
		/// SetupCalibrationAsync.
		/// </summary>
		public Task<ADCParams> GetADCParamsAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetADCParams;
					_Core.WriteMessageBegin((byte)Codes.GetADCParams);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
          var retVal = new ADCParams().Read(_Core);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    public Task SetADCParamsAsync(ADCParams adcParams)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetADCParams;
					_Core.WriteMessageBegin((byte)Codes.SetADCParams);
          adcParams.Write(_Core);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    public Task<SynthInfo> SynthPollAsync(Synth device)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SynthPoll;
					_Core.WriteMessageBegin((byte)Codes.SynthPoll);
					// The device is sent as its one-byte enum value ahead of any parameters, as in
					// the other synth commands.
					_Core.WriteByte((byte)device);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
          var retVal = new SynthInfo().Read(_Core);
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// The device byte, then the frequency as a 64-bit unsigned value.
    /// </summary>
    public Task SetSynthFrequencyAsync(Synth device, ulong freq_Hz)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetSynthFrequency;
					_Core.WriteMessageBegin((byte)Codes.SetSynthFrequency);
					_Core.WriteByte((byte)device);
          _Core.WriteUInt64(freq_Hz);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// Unlike SetSynthFrequencyAsync, the value here is 32-bit, so it tops out at 4294967295.
    /// </summary>
    public Task SetSynthResolutionAsync(Synth device, uint freq_Hz)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetSynthResolution;
					_Core.WriteMessageBegin((byte)Codes.SetSynthResolution);
					_Core.WriteByte((byte)device);
          _Core.WriteUInt32(freq_Hz);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// Device byte, then the power level as one byte.
    /// </summary>
    public Task SetSynthPowerAsync(Synth device, SynthPower power)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetSynthPower;
					_Core.WriteMessageBegin((byte)Codes.SetSynthPower);
					_Core.WriteByte((byte)device);
          _Core.WriteByte((byte)power);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// Device byte, then the mode enum as one byte.
    /// </summary>
    public Task SetSynthModeAsync(Synth device, SynthMode mode)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetSynthMode;
					_Core.WriteMessageBegin((byte)Codes.SetSynthMode);
					_Core.WriteByte((byte)device);
          _Core.WriteByte((byte)mode);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// Device byte, then the algorithm enum as one byte.
    /// </summary>
    public Task SetSynthAlgorithmAsync(Synth device, SynthAlgorithm algorithm)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetSynthAlgorithm;
					_Core.WriteMessageBegin((byte)Codes.SetSynthAlgorithm);
					_Core.WriteByte((byte)device);
          _Core.WriteByte((byte)algorithm);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// Device byte, then the output channel enum as one byte.
    /// </summary>
    public Task SetSynthOutputChannelAsync(Synth device, SynthOutputChannel outputChannel)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetSynthOutputChannel;
					_Core.WriteMessageBegin((byte)Codes.SetSynthOutputChannel);
					_Core.WriteByte((byte)device);
          _Core.WriteByte((byte)outputChannel);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// Returns the Boolean from the reply, after sending the device byte and the flag.
    /// </summary>
    public Task<bool> SetSynthPhaseAdjustEnabledAsync(Synth device, bool enabled)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetSynthPhaseAdjustEnabled;
					_Core.WriteMessageBegin((byte)Codes.SetSynthPhaseAdjustEnabled);
					_Core.WriteByte((byte)device);
          _Core.WriteBool(enabled);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					bool retVal = _Core.ReadBool();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// The value is sent as a 32-bit unsigned integer after the device byte.
    /// </summary>
    public Task<bool> SetSynthPhaseAdjustValueAsync(Synth device, uint value)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetSynthPhaseAdjustValue;
					_Core.WriteMessageBegin((byte)Codes.SetSynthPhaseAdjustValue);
					_Core.WriteByte((byte)device);
          _Core.WriteUInt32(value);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					bool retVal = _Core.ReadBool();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// Only the device byte is sent; the reply is a Boolean.
    /// </summary>
    public Task<bool> IncrementSynthPhaseAsync(Synth device)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.IncrementSynthPhase;
					_Core.WriteMessageBegin((byte)Codes.IncrementSynthPhase);
					_Core.WriteByte((byte)device);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					bool retVal = _Core.ReadBool();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// The correction is a single-precision float, so about seven significant digits survive
		/// the trip.
		/// </summary>
		public Task SetSynthCorrectionPPMAsync(float ppm)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetSynthCorrectionPPM;
					_Core.WriteMessageBegin((byte)Codes.SetSynthCorrectionPPM);
          _Core.WriteSingle(ppm);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		public Task<float> GetSynthCorrectionPPMAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetSynthCorrectionPPM;
					_Core.WriteMessageBegin((byte)Codes.GetSynthCorrectionPPM);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					float retVal = _Core.ReadSingle();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// Device byte, then register byte; the 32-bit register value comes back unchanged.
    /// </summary>
    public Task<uint> GetSynthRegValAsync(Synth device, byte reg)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetSynthRegVal;
					_Core.WriteMessageBegin((byte)Codes.GetSynthRegVal);
					_Core.WriteByte((byte)device);
					_Core.WriteByte(reg);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					uint retVal = _Core.ReadUInt32();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// Device, key and value in that order: two bytes and a 32-bit value, six bytes of payload.
    /// </summary>
    public Task<bool> SetSynthKeyValAsync(Synth device, byte key, uint val)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetSynthKeyVal;
					_Core.WriteMessageBegin((byte)Codes.SetSynthKeyVal);
					_Core.WriteByte((byte)device);
					_Core.WriteByte(key);
          _Core.WriteUInt32(val);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					bool retVal = _Core.ReadBool();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// The frequency is a 64-bit unsigned value.
    /// </summary>
    public Task SetTransmitterFrequencyAsync(ulong frequency_Hz)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetTransmitterFrequency;
					_Core.WriteMessageBegin((byte)Codes.SetTransmitterFrequency);
          _Core.WriteUInt64(frequency_Hz);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		public Task<ulong> GetTransmitterFrequencyAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetTransmitterFrequency;
					_Core.WriteMessageBegin((byte)Codes.GetTransmitterFrequency);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					ulong retVal = _Core.ReadUInt64();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// The attenuator value is a raw byte from 0 to 255, passed through without scaling.
		/// </summary>
		public Task SetTransmitterAttenuationAsync(byte attenuatorValue)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetTransmitterAttenuation;
					_Core.WriteMessageBegin((byte)Codes.SetTransmitterAttenuation);
					_Core.WriteByte(attenuatorValue);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		public Task<byte> GetTransmitterAttenuationAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetTransmitterAttenuation;
					_Core.WriteMessageBegin((byte)Codes.GetTransmitterAttenuation);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					byte retVal = _Core.ReadByte();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		public Task SetReceiverFrequencyAsync(ulong frequency_Hz)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetReceiverFrequency;
					_Core.WriteMessageBegin((byte)Codes.SetReceiverFrequency);
          _Core.WriteUInt64(frequency_Hz);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		public Task<ulong> GetReceiverFrequencyAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetReceiverFrequency;
					_Core.WriteMessageBegin((byte)Codes.GetReceiverFrequency);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					ulong retVal = _Core.ReadUInt64();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
    /// <summary>
    /// Same one-byte LOInjectionSide encoding that SetupSweepAsync uses for its injection side
    /// field.
    /// </summary>
    public Task SetReceiverLOInjectionSideAsync(LOInjectionSide side)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetReceiverLOInjectionSide;
					_Core.WriteMessageBegin((byte)Codes.SetReceiverLOInjectionSide);
					_Core.WriteByte((byte)side);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// The byte comes back cast to LOInjectionSide without a range check.
		/// </summary>
		public Task<LOInjectionSide> GetReceiverLOInjectionSideAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetReceiverLOInjectionSide;
					_Core.WriteMessageBegin((byte)Codes.GetReceiverLOInjectionSide);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					LOInjectionSide retVal = (LOInjectionSide)_Core.ReadByte();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// The offset is a single-precision float in both directions.
		/// </summary>
		public Task SetReceiverIFFilterFreqOffsetAsync(float offset_kHz)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetReceiverIFFilterFreqOffset;
					_Core.WriteMessageBegin((byte)Codes.SetReceiverIFFilterFreqOffset);
          _Core.WriteSingle(offset_kHz);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		public Task<float> GetReceiverIFFilterFreqOffsetAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetReceiverIFFilterFreqOffset;
					_Core.WriteMessageBegin((byte)Codes.GetReceiverIFFilterFreqOffset);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					float retVal = _Core.ReadSingle();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// At most 125 values, sent as a UInt16 count followed by each value as UInt16.
		/// </summary>
		public Task<bool> ThroughputTestSendAsync(ushort[] data)
		{
			// Example: 10 values go out as the count 10 followed by 20 bytes of data.
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.ThroughputTestSend;
					_Core.WriteMessageBegin((byte)Codes.ThroughputTestSend);
					// A 126-value array throws here, after WriteMessageBegin and before the count
					// is written.
					if (data.Length > 125)
						throw new Exception(string.Format("Sent array length of {0} for data exceeds maximum size of 125", data.Length));
					_Core.WriteUInt16((ushort)data.Length);
					for (int _i = 0; _i < data.Length; _i++)
            _Core.WriteUInt16(data[_i]);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					bool retVal = _Core.ReadBool();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		public Task<ushort[]> ThroughputTestReceiveAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.ThroughputTestReceive;
					_Core.WriteMessageBegin((byte)Codes.ThroughputTestReceive);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					// The count arrives first as a UInt16, so the array is sized from the reply,
					// up to 65535 elements. Counts over 125 are rejected before the elements are
					// read.
					ushort[] retVal = new ushort[_Core.ReadUInt16()];
					if (retVal.Length > 125)
						throw new Exception(string.Format("Received array length of {0} for retVal exceeds maximum size of 125", retVal.Length));
					// Each element is a UInt16, read in order.
					for (int _i = 0; _i < retVal.Length; _i++)
						retVal[_i] = _Core.ReadUInt16();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// The feature value is sent as a 32-bit unsigned integer, unchanged.
		/// </summary>
		public Task SetFeaturesAsync(uint value)
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.SetFeatures;
					_Core.WriteMessageBegin((byte)Codes.SetFeatures);
					_Core.WriteUInt32(value);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// Returns the 32-bit value unchanged, the same width SetFeaturesAsync sends.
		/// </summary>
		public Task<uint> GetFeaturesAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.GetFeatures;
					_Core.WriteMessageBegin((byte)Codes.GetFeatures);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					uint retVal = _Core.ReadUInt32();
					return retVal;
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}
		/// <summary>
		/// As with TurnOffAsync, this waits for a reply. A close before the reply arrives makes the
		/// task fail with the close's ConnectionException.
		/// </summary>
		public Task IssueResetAsync()
		{
			return Task.Run(async () =>
			{
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Codes.IssueReset;
					_Core.WriteMessageBegin((byte)Codes.IssueReset);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{
					_Semaphore.Release();
				}
			});
		}

		/// <summary>
		/// Fires when the link closes. It records a ConnectionException carrying the close message
		/// and wakes any request that is waiting. The woken request then throws from CheckForErrors
		/// instead of waiting forever for a reply that will not come.
		/// </summary>
		private void _Core_Closed(object sender, ClosedEventArgs e)
		{
			// From here on every CheckForErrors throws until OpenAsync clears the flag again.
			_Closed = true;
			// This replaces any error that was already stored, so the close message is the one the
			// next caller sees.
			_Exception = new ConnectionException(e.Message);
			// Resetting the expected id means a late message after the close is reported as
			// unexpected, not as the answer to the request that was waiting.
			_ResponseID = -1;
			// The null check covers a close before any request has run, when no source exists yet.
			_ResponseReceived?.TrySetResult(true);
			// Subscribers are told last, after the internal state already shows the connection as
			// closed, so a handler that calls IsOpen or issues a request sees the closed state.
			Closed?.Invoke(this, e);
		}
		/// <summary>
		/// Runs when the link reports a complete incoming message. It reads only the message code.
		/// The caller that is waiting reads the payload after its await, so the read position must
		/// stay just past the code. An Exception reply carries a one-byte type and turns into a
		/// ProtoManException. Any other code that differs from the expected one is stored as an
		/// error. Either way the stored error is thrown by the caller's next CheckForErrors.
		/// </summary>
		private void _Core_MessageReceived()
		{
			try
			{
				// ReadMessageBegin moves past the code byte; any exception it throws lands in the
				// catch below.
				byte code = _Core.ReadMessageBegin();
				// Exception replies are taken as errors only while a request is waiting
				// (_ResponseID is not -1). With no request waiting, any code differs from -1, so
				// it falls to the next branch and is still recorded as an error.
				if (_ResponseID != -1 && code == (byte)Codes.Exception)
					_Exception = new ProtoManException((ProtoManException.ExceptionType)_Core.ReadByte());
				else if (_ResponseID != code)
					_Exception = new Exception($"Received message id {code}, expecting {_ResponseID}");
			}
			catch (Exception e)
			{
				// Exceptions are stored instead of being allowed to leave the handler. They reach
				// the waiting request through CheckForErrors instead of propagating into the Core
				// that raised the event.
				_Exception = e;
			}
			// Clearing the expected id before waking the waiter means a second message for the
			// same request is reported as unexpected rather than accepted.
			_ResponseID = -1;
			// TrySetResult is used because the source may already be completed, for example when a
			// close arrived first. A second completion must not throw inside the event handler.
			_ResponseReceived?.TrySetResult(true);
		}
		/// <summary>
		/// Throws any stored error once and then forgets it, so the next request starts clean. A
		/// stored error wins over the closed flag, which keeps the specific close message from
		/// _Core_Closed visible instead of the generic "Connection closed". Each request calls this
		/// before sending, to refuse work on a dead link, and again after the await, to surface a
		/// reply error or a close before any payload is read.
		/// </summary>
		private void CheckForErrors()
		{
			if (_Exception != null)
			{
				Exception e = _Exception;
				// Cleared before throwing so the same error is reported to exactly one caller.
				_Exception = null;
				// Rethrowing with throw e starts a new stack trace at this line for an exception
				// that was caught in a handler.
				throw e;
			}
			if (_Closed)
			{
				// A new exception is created on each call, so every request made while closed
				// fails with the same generic message.
				throw new ConnectionException("Connection closed");
			}
		}
	}
}
