/*
 * Implements a request/response client for an RTF server over a Protoman `Core` link. Each request
 * method runs on the thread pool and holds a one-slot semaphore, so only one request is
 * outstanding at a time. While holding it, the method records the expected reply id in
 * `_ResponseID` and installs a fresh `TaskCompletionSource`. It then writes the message and awaits
 * that source. The core thread's `_Core_MessageReceived` and `_Core_Closed` handlers record any
 * error or closure and complete the pending source. The request thread then calls `CheckForErrors`
 * and reads the reply payload from the same `Core`. `OpenAsync` must succeed before other requests
 * work, because `_Closed` starts true.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using Gardezo.Platform;
using Gardezo.Platform.Protoman;

namespace Gardezo.RtfCore.Protoman.Rtf
{
	public class AsyncClient
	{
		/// <summary>
		/// Built once per instance from a fixed prefix and the executing assembly's version string;
		/// `OpenAsync` returns the server's `VersionInfo` rather than this field.
		/// </summary>
		public readonly VersionInfo VersionInfo = new VersionInfo("2;RTF;1;" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());

		/// <summary>
		/// A single slot serializes requests, so `_ResponseReceived`, `_ResponseID` and the reply
		/// bytes in `_Core` belong to one request at a time.
		/// </summary>
		private readonly SemaphoreSlim _Semaphore = new SemaphoreSlim(1, 1);

		/// <summary>
		/// The default logger is replaced by the constructor's logger when one is given; either is
		/// handed to `Link` only in debug mode.
		/// </summary>
		private Gardezo.Platform.ILogger _Logger = new Gardezo.Platform.Logger(null, true);
		private Core _Core;
		/// <summary>
		/// Replaced before each request's message is written, and completed by the core thread on a
		/// reply or a close.
		/// </summary>
		private TaskCompletionSource<bool> _ResponseReceived;
		/// <summary>
		/// -1 means no reply is expected; otherwise it holds the `Message` id the next incoming
		/// message must carry.
		/// </summary>
		private int _ResponseID;
		/// <summary>
		/// Starts true, so any request made before a successful `OpenAsync` fails in
		/// `CheckForErrors` with "Connection closed".
		/// </summary>
		private bool _Closed;
		/// <summary>
		/// Hands an error from the core thread to the waiting request thread; `CheckForErrors`
		/// throws it once and clears it.
		/// </summary>
		private Exception _Exception;

		/// <summary>
		/// The same stream backs both the `Core` built by `OpenAsync` and the separate one built by
		/// `CheckPowerAsync`.
		/// </summary>
		private Gardezo.Platform.Protoman.Stream _Stream;
		private bool _Debug;
		private int _MainLoopSleepTime_ms;
		/// <summary>
		/// Raised from the core thread after this client's state has been marked closed.
		/// </summary>
		public event EventHandler<Gardezo.Platform.Protoman.ClosedEventArgs> Closed;

		internal AsyncClient(Gardezo.Platform.Protoman.Stream stream, bool debug, int mainLoopSleepTime_ms, Gardezo.Platform.ILogger logger)
		{	_ResponseID = -1;
			_Closed = true;
			_Exception = null;
			// A null stream is rejected here rather than when a `Link` is later built from it.
			_Stream = stream ?? throw new ArgumentNullException("stream");
			_Debug = debug;
			_MainLoopSleepTime_ms = mainLoopSleepTime_ms;
			if (logger != null)
			{	_Logger = logger;
			}
		}

		/// <summary>
		/// Connects to remote execution server and starts main processings loops.		
		/// </summary>
		public Task<Gardezo.Platform.Protoman.VersionInfo> OpenAsync()
		{	return Task.Run(async () =>
			{	_Core = new Core(new Link(_Stream, _MainLoopSleepTime_ms, _Debug ? _Logger : null));

				// Handlers are attached before `Open` runs, so a rejection that closes the link
				// during the handshake still sets `_Exception` and `_Closed`.
				_Core.Closed += _Core_Closed;
				_Core.MessageReceived += _Core_MessageReceived;

				// Holding the semaphore keeps the handshake from overlapping a request on the same
				// connection.
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{	_Closed = false;
					_Exception = null;
					VersionInfo ret;
					try
					{	ret = _Core.Open();
					}
					finally
					{	_Closed = !_Core.IsOpen();  // Needed because Open may reject the connection and close the link. We want to update closed status regardless of the status of the connection.
					}
					// If `Open` returned but the link closed, this throws the close reason
					// recorded by `_Core_Closed`, or "Connection closed" when no reason was set.
					CheckForErrors();
					return ret;
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}

		/// <summary>
		/// Connects to remote execution server and determines if any RTF modules are ready.
		/// </summary>
		/// <returns>True if any RTF module is ready.</returns>
		public Task<bool> CheckPowerAsync()
		{	return Task.Run(async () =>
			{	// Uses a Core of its own, so _Core and the requests that rely on it are left
				// untouched.
				Core core = new Core(new Link(_Stream, _MainLoopSleepTime_ms, _Debug ? _Logger : null));

				// Takes the same semaphore as the requests, so the power check never shares the
				// stream with an in-flight request.
				await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{	return core.CheckPower();
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}

		/// <summary>
		/// Checks if connection is open.
		/// </summary>
		/// <returns></returns>
		public bool IsOpen()
		{	return _Core?.IsOpen() ?? false;
		}

		/// <summary>
		/// Orderly close of connection.
		/// </summary>
		/// <returns></returns>
		public Task CloseAsync()
		{	return Task.Run(() =>
			{	_Core?.Close();
			});
		}

		/// <summary>
		/// Close with termination message.
		/// </summary>
		/// <param name="message">Termination message. Must not be null nor empty</param>
		public Task TerminateAsync(string message)
		{	return Task.Run(() =>
			{	_Core?.Terminate(message);
			});
		}

		/// <summary>
		/// Sends Poll message to server and waits for response.
		/// </summary>
		/// <returns>Returned Info structure on success.</returns>
		public Task<Info> PollAsync()
		{	return Task.Run(async () =>
			{	await _Semaphore.WaitAsync().ConfigureAwait(false);
				// Every request method below follows this shape: fail fast on a pending error or
				// closed link, arm the completion source and the expected id, write, await, and
				// check again before reading the payload.
				try
				{	CheckForErrors();
					// Both this source and `_ResponseID` must be set before the write, because the
					// reply can be handled on the core thread as soon as the message ends.
					// Otherwise the callback would complete the previous, already-finished source
					// and this await would never return.
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Message.Poll;
					_Core.WriteMessageBegin((byte)Message.Poll);
					_Core.WriteMessageEnd();
					// Completes only when the core thread handles a message or a close; this await
					// has no timeout of its own.
					await _ResponseReceived.Task.ConfigureAwait(false);
					// This surfaces a `Status` error reply, an unexpected message id, a read
					// failure, or a close that happened while waiting.
					CheckForErrors();
					// The message id was already consumed by `ReadMessageBegin` on the core
					// thread, so only the payload remains to be read here.
					return new Info().Read(_Core);
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}

		/// <summary>
		/// The part number travels as ASCII bytes followed by a zero terminator, with at most 15
		/// characters.
		/// </summary>
		public Task SetPartNumberAsync(string partNumber)
		{	return Task.Run(async () =>
			{	await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{	CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Message.SetPartNumber;
					_Core.WriteMessageBegin((byte)Message.SetPartNumber);
					// `Encoding.ASCII` replaces characters outside ASCII with '?', and a null
					// `partNumber` throws here.
					byte[] tmp = System.Text.Encoding.ASCII.GetBytes(partNumber);
					// The limit is 15 bytes plus the terminator. For example, "ABC" is sent as
					// four bytes: 'A', 'B', 'C', 0.
					if (tmp.Length > 15)
					{	throw new Exception(string.Format("Sent string length of {0} for partNumber exceeds maximum size of 15", tmp.Length));
					}
					for (int i = 0; i < tmp.Length; ++i)
					{	_Core.WriteByte(tmp[i]);
					}
					// The terminator is always written, so an empty string is sent as a single
					// zero byte.
					_Core.WriteByte(0);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}

		/// <summary>
		/// Reads back a zero-terminated ASCII string of at most 15 characters.
		/// </summary>
		public Task<string> GetPartNumberAsync()
		{	return Task.Run(async () =>
			{	await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{	CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Message.GetPartNumber;
					_Core.WriteMessageBegin((byte)Message.GetPartNumber);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					// Sixteen slots hold 15 characters plus the terminator. The loop stores each
					// byte until it reads a zero. For example, bytes 'A', 'B', 0 leave `i` = 2 and
					// return "AB".
					byte[] tmp = new byte[16];
					int i = 0;
					while (i < tmp.Length && (tmp[i] = _Core.ReadByte()) != 0)
					{	++i;
					}
					// `i` reaches 16 only if sixteen non-zero bytes arrived with no terminator.
					if (i == tmp.Length)
					{	throw new Exception("Received string length for retVal exceeds maximum size of 15");
					}
					return System.Text.Encoding.ASCII.GetString(tmp, 0, i);
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}
		
		/// <summary>
		/// This uses the same encoding as the part number, but with a 5-character limit.
		/// </summary>
		public Task SetBuildStandardAsync(string buildStandard)
		{	return Task.Run(async () =>
			{	await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{	CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Message.SetBuildStandard;
					_Core.WriteMessageBegin((byte)Message.SetBuildStandard);
					byte[] tmp = System.Text.Encoding.ASCII.GetBytes(buildStandard);
					if (tmp.Length > 5)
					{	throw new Exception(string.Format("Sent string length of {0} for buildStandard exceeds maximum size of 5", tmp.Length));
					}
					for (int i = 0; i < tmp.Length; ++i)
					{	_Core.WriteByte(tmp[i]);
					}
					_Core.WriteByte(0);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}

		public Task<string> GetBuildStandardAsync()
		{	return Task.Run(async () =>
			{	await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{	CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Message.GetBuildStandard;
					_Core.WriteMessageBegin((byte)Message.GetBuildStandard);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					// Six slots hold 5 characters plus the terminator.
					byte[] tmp = new byte[6];
					int i = 0;
					while (i < tmp.Length && (tmp[i] = _Core.ReadByte()) != 0)
					{	++i;
					}
					if (i == tmp.Length)
					{	throw new Exception("Received string length for retVal exceeds maximum size of 5");
					}
					return System.Text.Encoding.ASCII.GetString(tmp, 0, i);
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}

		/// <summary>
		/// This uses the same encoding as the part number, but with a 12-character limit.
		/// </summary>
		public Task SetSerialNumberAsync(string serialNumber)
		{	return Task.Run(async () =>
			{	await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{	CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Message.SetSerialNumber;
					_Core.WriteMessageBegin((byte)Message.SetSerialNumber);
					byte[] tmp = System.Text.Encoding.ASCII.GetBytes(serialNumber);
					if (tmp.Length > 12)
					{	throw new Exception(string.Format("Sent string length of {0} for serialNumber exceeds maximum size of 12", tmp.Length));
					}
					for (int i = 0; i < tmp.Length; ++i)
					{	_Core.WriteByte(tmp[i]);
					}
					_Core.WriteByte(0);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}

		public Task<string> GetSerialNumberAsync()
		{	return Task.Run(async () =>
			{	await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{	CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Message.GetSerialNumber;
					_Core.WriteMessageBegin((byte)Message.GetSerialNumber);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					// Thirteen slots hold 12 characters plus the terminator.
					byte[] tmp = new byte[13];
					int i = 0;
					while (i < tmp.Length && (tmp[i] = _Core.ReadByte()) != 0)
					{	++i;
					}
					if (i == tmp.Length)
					{	throw new Exception("Received string length for retVal exceeds maximum size of 12");
					}
					return System.Text.Encoding.ASCII.GetString(tmp, 0, i);
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}

		public Task SetCalDataAsync(CalData calData)
		{	return Task.Run(async () =>
			{	await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{	CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Message.SetCalData;
					_Core.WriteMessageBegin((byte)Message.SetCalData);
					// `CalData` serializes its own fields into the open message between begin and
					// end.
					calData.Write(_Core);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}

		public Task<CalData> GetCalDataAsync()
		{	return Task.Run(async () =>
			{	await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{	CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Message.GetCalData;
					_Core.WriteMessageBegin((byte)Message.GetCalData);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					// The reply payload is parsed in place from the `Core` by a fresh `CalData`.
					return new CalData().Read(_Core);
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}

		public Task ClearAlarmsAsync()
		{	return Task.Run(async () =>
			{	await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{	CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Message.ClearAlarms;
					_Core.WriteMessageBegin((byte)Message.ClearAlarms);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}		

		/// <summary>
		/// The reply carries a single bool, which is read after the header and returned as the task
		/// result.
		/// </summary>
		public Task<bool> SendDataAsync(FileData data)
		{	return Task.Run(async () =>
			{	await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{	CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Message.SendData;
					_Core.WriteMessageBegin((byte)Message.SendData);
					data.Write(_Core);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					return _Core.ReadBool();
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}

		public Task<uint> GetCalStorageSizeAsync()
		{	return Task.Run(async () =>
			{	await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{	CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					// The request id used here is `Message.GetCalDataSize`, and the reply is one
					// `UInt32`.
					_ResponseID = (int)Message.GetCalDataSize;
					_Core.WriteMessageBegin((byte)Message.GetCalDataSize);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					return _Core.ReadUInt32();
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}

		public Task<FileData> GetDataAsync(uint offset)
		{	return Task.Run(async () =>
			{	await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{	CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Message.GetData;
					_Core.WriteMessageBegin((byte)Message.GetData);
					// The offset is written as the payload, and the reply is parsed as one
					// `FileData` block.
					_Core.WriteUInt32(offset);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					return new FileData().Read(_Core);
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}

		public Task SetRfIndicatorAsync(bool on)
		{	return Task.Run(async () =>
			{	await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{	CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Message.SetRfIndicator;
					_Core.WriteMessageBegin((byte)Message.SetRfIndicator);
					// The payload is the single bool, and only an acknowledgment comes back.
					_Core.WriteBool(on);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}

		public Task<bool> GetRfIndicatorAsync()
		{	return Task.Run(async () =>
			{	await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{	CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Message.GetRfIndicator;
					_Core.WriteMessageBegin((byte)Message.GetRfIndicator);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					return _Core.ReadBool();
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}

		/// <summary>
		/// The synth is selected by its enum value cast to a byte, and the reply parses into a
		/// `SynthInfo`.
		/// </summary>
		public Task<SynthInfo> SynthPollAsync(Synth device)
		{	return Task.Run(async () =>
			{	await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{	CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Message.SynthPoll;
					_Core.WriteMessageBegin((byte)Message.SynthPoll);
					_Core.WriteByte((byte)device);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					return new SynthInfo().Read(_Core);
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}

		public Task SetFrequencyAsync(Synth device, uint freq_kHz)
		{	return Task.Run(async () =>
			{	await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{	CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Message.SetFrequency;
					_Core.WriteMessageBegin((byte)Message.SetFrequency);
					// The payload order is the device byte followed by the frequency in kHz.
					_Core.WriteByte((byte)device);
					_Core.WriteUInt32(freq_kHz);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}

		public Task SetOutputPowerAsync(Synth device, OutputPower power)
		{	return Task.Run(async () =>
			{	await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{	CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Message.SetOutputPower;
					_Core.WriteMessageBegin((byte)Message.SetOutputPower);
					_Core.WriteByte((byte)device);
					// The payload is two bytes: the device followed by the `OutputPower` value.
					_Core.WriteByte((byte)power);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}		

		public Task SetModeAsync(Synth device, SynthMode mode)
		{	return Task.Run(async () =>
			{	await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{	CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Message.SetSynthMode;
					_Core.WriteMessageBegin((byte)Message.SetSynthMode);
					_Core.WriteByte((byte)device);
					// The payload is two bytes: the device followed by the `SynthMode` value.
					_Core.WriteByte((byte)mode);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}

		public Task SetSweepPointAsync(uint rxFreq_kHz, uint rlFreq_kHz, ushort samples)
		{	return Task.Run(async () =>
			{	await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{	CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Message.SetSweepPoint;
					_Core.WriteMessageBegin((byte)Message.SetSweepPoint);
					// The payload order is the rx frequency, then the rl frequency, then the
					// sample count.
					_Core.WriteUInt32(rxFreq_kHz);
					_Core.WriteUInt32(rlFreq_kHz);
					_Core.WriteUInt16(samples);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}

		public Task SetNumberSamplesAsync(ushort samples)
		{	return Task.Run(async () =>
			{	await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{	CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Message.SetNumberSamples;
					_Core.WriteMessageBegin((byte)Message.SetNumberSamples);
					// The sample count is the only payload.
					_Core.WriteUInt16(samples);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}

		public Task<RxInfo> RxPollAsync(ushort timeout)
		{	return Task.Run(async () =>
			{	await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{	CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Message.RxPoll;
					_Core.WriteMessageBegin((byte)Message.RxPoll);
					// The timeout is sent to the server as a value; the client-side await still
					// waits until a reply or a close arrives.
					_Core.WriteUInt16(timeout);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					return new RxInfo().Read(_Core);
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}

		public Task<SwitchState> GetSwitchStateAsync()
		{	return Task.Run(async () =>
			{	await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{	CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Message.GetSwitchState;
					_Core.WriteMessageBegin((byte)Message.GetSwitchState);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
					return new SwitchState().Read(_Core);
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}

		public Task SetSwitchStateAsync(SwitchState state)
		{	return Task.Run(async () =>
			{	await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{	CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Message.SetSwitchState;
					_Core.WriteMessageBegin((byte)Message.SetSwitchState);
					// `SwitchState` writes its own fields, as `GetSwitchStateAsync` reads them
					// back with `Read`.
					state.Write(_Core);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}

		/// <summary>
		/// This awaits an acknowledgment like other requests. If the server closes the link
		/// instead, `_Core_Closed` completes the wait and this throws a `ConnectionException`.
		/// </summary>
		public Task IssueResetAsync()
		{	return Task.Run(async () =>
			{	await _Semaphore.WaitAsync().ConfigureAwait(false);
				try
				{	CheckForErrors();
					_ResponseReceived = new TaskCompletionSource<bool>();
					_ResponseID = (int)Message.IssueReset;
					_Core.WriteMessageBegin((byte)Message.IssueReset);
					_Core.WriteMessageEnd();
					await _ResponseReceived.Task.ConfigureAwait(false);
					CheckForErrors();
				}
				finally
				{	_Semaphore.Release();
				}
			});
		}

		// Must only be invoked by the core thread. Must not take a lock since Task.Run could take a long time to catch up.
		private void _Core_Closed(object sender, Gardezo.Platform.Protoman.ClosedEventArgs e)
		{	_Closed = true;
			// The close reason is kept so the next `CheckForErrors` reports it instead of the
			// generic "Connection closed".
			_Exception = new Gardezo.Platform.ConnectionException(e.Message);
			// Clearing the expected id makes any later stray message count as unexpected.
			_ResponseID = -1;
			// `TrySetResult` is used because the source may already be completed, or may be null
			// if no request has run yet; either way any waiting request wakes.
			_ResponseReceived?.TrySetResult(true);
			Closed?.Invoke(this, e);
		}

		// Must only be invoked by core thread
		private void _Core_MessageReceived()
		{	try
			{	byte id = _Core.ReadMessageBegin();
				// A `Status` message in place of the expected reply carries an error code in its
				// next byte, which becomes a `ProtomanException`.
				if ((_ResponseID != -1) && (id == (byte)Message.Status))
				{	_Exception = new ProtomanException((ProtomanException.ExceptionType)_Core.ReadByte());
				}
				else if (_ResponseID != (int)id)
				{	_Exception = new Exception(string.Format("Received message id {0}, expecting {1}", id, _ResponseID));
				}
			}
			catch (Exception ex)
			{	_Exception = ex;
			}
			// The expected id is reset and the waiter woken even after an error, so a request
			// never hangs on a bad reply.
			_ResponseID = -1;
			_ResponseReceived?.TrySetResult(true);
		}

		/// <summary>
		/// A recorded exception takes priority over the closed flag. After a close, the first call
		/// throws the close reason and later calls throw "Connection closed".
		/// </summary>
		private void CheckForErrors()
		{	if (_Exception != null)
			{	var tmp = _Exception;
				// The exception is cleared before it is thrown so each recorded error is raised
				// only once.
				_Exception = null;
				throw tmp;
			}
			else if (_Closed)
			{	throw new Gardezo.Platform.ConnectionException("Connection closed");
			}
		}

	}
}
