/*
 * Exposes each device request as a Task-returning method that talks over a Core message channel
 * built on the given Stream. Every request waits on the one-slot semaphore, calls CheckForErrors,
 * stores a fresh TaskCompletionSource and the reply id it expects, writes the message through
 * _Core, then awaits that source. _Core_MessageReceived and _Core_Closed, attached to _Core by
 * OpenAsync, record any failure in _Exception and complete the source. The woken request then
 * either rethrows through CheckForErrors or reads the reply payload from _Core. OpenAsync has to
 * succeed first, because the constructor leaves _Closed true and CheckForErrors throws on that.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Gardezo.Platform;
using Gardezo.Platform.Protoman;

namespace Gardezo.IqaCore.ProtoMan.Iqa
{
    public class AsyncClient
    {
        public readonly VersionInfo VersionInfo = new VersionInfo("2;IQA;4;" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());

        /// <summary>
        /// Null until OpenAsync or CheckPowerAsync creates one; IsOpen, CloseAsync and
        /// TerminateAsync tolerate the null, while the request methods rely on CheckForErrors to
        /// stop before using it.
        /// </summary>
        private Core _Core;
        /// <summary>
        /// Capacity one, so only one open, power check or request at a time owns _ResponseReceived,
        /// _ResponseID and the read position in _Core.
        /// </summary>
        private readonly SemaphoreSlim _Semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Replaced by each request before it sends and completed by either handler; TrySetResult
        /// keeps a second completion from throwing.
        /// </summary>
        private TaskCompletionSource<bool> _ResponseReceived;
        /// <summary>
        /// Message id the pending request expects in its reply, or -1 when nothing is pending; both
        /// handlers set it back to -1.
        /// </summary>
        private int _ResponseID;
        /// <summary>
        /// Starts true, so any request made before a successful OpenAsync fails in CheckForErrors
        /// instead of dereferencing a null _Core.
        /// </summary>
        private bool _Closed;
        /// <summary>
        /// Error a handler recorded for the waiting request; CheckForErrors throws it once and
        /// clears it.
        /// </summary>
        private Exception _Exception;
        private Stream _Stream;
        /// <summary>
        /// Only when true does each new Link receive _Logger; otherwise it is given null.
        /// </summary>
        private bool _Debug;
        private int _MainLoopSleepTime_ms;
        /// <summary>
        /// Kept unless the constructor receives a non-null logger.
        /// </summary>
        private ILogger _Logger = new Logger((System.IO.StreamWriter)null, true);

        /// <summary>
        /// Raised from _Core_Closed with the same arguments, after any waiting request has been
        /// woken.
        /// </summary>
        public event EventHandler<ClosedEventArgs> Closed;

        /// <summary>
        /// Leaves the client closed with no Core; a null stream throws at once, while a null logger
        /// keeps the default one.
        /// </summary>
        internal AsyncClient(Stream stream, bool debug, int mainLoopSleepTime_ms, ILogger logger)
        {
            _ResponseID = -1;
            _Closed = true;
            _Exception = null;
            _Stream = stream ?? throw new ArgumentNullException(nameof(stream));
            _Debug = debug;
            _MainLoopSleepTime_ms = mainLoopSleepTime_ms;
            if (logger != null)
            {
                _Logger = logger;
            }
        }

        public Task<VersionInfo> OpenAsync()
        {
            return Task.Run(async () =>
            {
                // A new Core and Link are built on every call from the same stream, and the
                // handlers are attached here, before the semaphore is taken.
                _Core = new Core(new Link(_Stream, _MainLoopSleepTime_ms, _Debug ? _Logger : null));
                _Core.Closed += _Core_Closed;
                _Core.MessageReceived += _Core_MessageReceived;
                await _Semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Reset before Open so that a Closed event raised during the handshake becomes
                    // the error CheckForErrors reports below.
                    _Closed = false;
                    _Exception = null;
                    VersionInfo ret;
                    try
                    {
                        ret = _Core.Open();
                    }
                    finally
                    {
                        // Runs even when Open throws, so _Closed afterwards reflects whether the
                        // link actually opened.
                        _Closed = !_Core.IsOpen();
                    }
                    // Throws an error a handler recorded during Open, or a ConnectionException
                    // when the link did not open.
                    CheckForErrors();
                    return ret;
                }
                finally
                {
                    _Semaphore.Release();
                }
            });
        }

        /// <summary>
        /// Keeps an open _Core, so later requests are still answered on it. Any other _Core is
        /// replaced, while holding the semaphore, with a new Core that has no Closed or
        /// MessageReceived handlers attached; OpenAsync has to run afterwards.
        /// </summary>
        public Task<bool> CheckPowerAsync()
        {
            return Task.Run(async () =>
            {
                await _Semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    if (!IsOpen())
                    {
                        _Core = new Core(new Link(_Stream, _MainLoopSleepTime_ms, _Debug ? _Logger : null));
                    }
                    // Runs under the semaphore but without CheckForErrors, so it also works while
                    // _Closed is still true.
                    return _Core.CheckPower();
                }
                finally
                {
                    _Semaphore.Release();
                }
            });
        }

        public bool IsOpen()
        {
            // False when no Core has been created yet.
            return _Core?.IsOpen() ?? false;
        }

        public Task CloseAsync()
        {
            // Does not wait for the semaphore, and does nothing while _Core is null.
            return Task.Run(() =>
            {
                _Core?.Close();
            });
        }

        public Task TerminateAsync(string message)
        {
            // Like CloseAsync, this ignores the semaphore and is a no-op before any Core exists.
            return Task.Run(() =>
            {
                _Core?.Terminate(message);
            });
        }

        public Task<Info> PollAsync()
        {
            return Task.Run(async () =>
            {
                // PollAsync shows the shape every request below follows; only the message id, the
                // payload written and the reply read differ.
                await _Semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Fails before anything is written when the link is closed or an earlier error
                    // is still stored, such as a stray reply recorded while nothing was pending.
                    CheckForErrors();
                    // Created before the message is sent, so a reply arriving right after
                    // WriteMessageEnd already finds a source to complete.
                    _ResponseReceived = new TaskCompletionSource<bool>();
                    // Must equal the id passed to WriteMessageBegin, because _Core_MessageReceived
                    // compares the reply's id with this value.
                    _ResponseID = 7;
                    _Core.WriteMessageBegin(7);
                    _Core.WriteMessageEnd();
                    // Completes on a reply or on close; neither path faults the task, so failures
                    // surface only through the CheckForErrors call that follows.
                    await _ResponseReceived.Task.ConfigureAwait(false);
                    CheckForErrors();
                    // The reply payload is parsed from _Core after the handler has already
                    // consumed the message header.
                    return new Info().Read(_Core);
                }
                finally
                {
                    // Released on every path, including exceptions, so the next request is not
                    // blocked.
                    _Semaphore.Release();
                }
            });
        }

        public Task SetPartNumberAsync(string pnum)
        {
            return Task.Run(async () =>
            {
                await _Semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    CheckForErrors();
                    _ResponseReceived = new TaskCompletionSource<bool>();
                    _ResponseID = 14;
                    _Core.WriteMessageBegin(14);
                    // At most 16 encoded bytes are accepted; for example, a 17-character ASCII
                    // part number throws, and a null string throws from GetBytes.
                    byte[] data = System.Text.Encoding.ASCII.GetBytes(pnum);
                    if (data.Length > 16) throw new Exception(string.Format("Sent string length of {0} for {1} exceeds maximum size of {2}", data.Length, "pnum", 16));
                    for (int i = 0; i < data.Length; i++) _Core.WriteByte(data[i]);
                    // A zero terminator follows the text, so the field on the wire is at most 17
                    // bytes.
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

        public Task<string> GetPartNumberAsync()
        {
            return Task.Run(async () =>
            {
                await _Semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    CheckForErrors();
                    _ResponseReceived = new TaskCompletionSource<bool>();
                    _ResponseID = 4;
                    _Core.WriteMessageBegin(4);
                    _Core.WriteMessageEnd();
                    await _ResponseReceived.Task.ConfigureAwait(false);
                    CheckForErrors();
                    // Seventeen slots hold up to 16 text bytes plus the zero terminator.
                    byte[] data = new byte[17];
                    // Reads one byte at a time until a zero; for example, the bytes 'A', 'B', 0
                    // leave n at 2 and return "AB", with the terminator kept out of the result.
                    int n = 0;
                    while (n < data.Length && (data[n] = _Core.ReadByte()) != 0) n++;
                    // n reaches 17 only when 17 non-zero bytes arrived with no terminator.
                    if (n == data.Length) throw new Exception(string.Format("Received string length for {0} exceeds maximum size of {1}", "retVal", 16));
                    return System.Text.Encoding.ASCII.GetString(data, 0, n);
                }
                finally
                {
                    _Semaphore.Release();
                }
            });
        }

        public Task SetBeeperAsync(bool on, ushort interval)
        {
            return Task.Run(async () =>
            {
                await _Semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    CheckForErrors();
                    _ResponseReceived = new TaskCompletionSource<bool>();
                    _ResponseID = 10;
                    _Core.WriteMessageBegin(10);
                    // The payload is one bool followed by the 16-bit interval, in that order.
                    _Core.WriteBool(on);
                    _Core.WriteUInt16(interval);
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

        public Task ClearAlarmsAsync()
        {
            return Task.Run(async () =>
            {
                await _Semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    CheckForErrors();
                    _ResponseReceived = new TaskCompletionSource<bool>();
                    _ResponseID = 2;
                    _Core.WriteMessageBegin(2);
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

        public Task ShutdownAsync()
        {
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
                }
                finally
                {
                    _Semaphore.Release();
                }
            });
        }

        public Task<TxInfo> TxPollAsync(Tx device)
        {
            return Task.Run(async () =>
            {
                await _Semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    CheckForErrors();
                    _ResponseReceived = new TaskCompletionSource<bool>();
                    _ResponseID = 25;
                    _Core.WriteMessageBegin(25);
                    // The device enum is cast to a single byte, which is all the request carries.
                    _Core.WriteByte((byte)device);
                    _Core.WriteMessageEnd();
                    await _ResponseReceived.Task.ConfigureAwait(false);
                    CheckForErrors();
                    // TxInfo.Read parses the reply fields straight from _Core.
                    return new TxInfo().Read(_Core);
                }
                finally
                {
                    _Semaphore.Release();
                }
            });
        }

        public Task HPAEnableAsync(Tx device, bool on)
        {
            return Task.Run(async () =>
            {
                await _Semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    CheckForErrors();
                    _ResponseReceived = new TaskCompletionSource<bool>();
                    _ResponseID = 6;
                    _Core.WriteMessageBegin(6);
                    // The device byte goes first, then the bool.
                    _Core.WriteByte((byte)device);
                    _Core.WriteBool(on);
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

        public Task SetFETBiasFactorAsync(Tx device, float[] factor)
        {
            return Task.Run(async () =>
            {
                await _Semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    CheckForErrors();
                    _ResponseReceived = new TaskCompletionSource<bool>();
                    _ResponseID = 11;
                    _Core.WriteMessageBegin(11);
                    _Core.WriteByte((byte)device);
                    // At most 5 factors are allowed; a null array throws NullReferenceException
                    // when Length is read.
                    if (factor.Length > 5) throw new Exception(string.Format("Sent array length of {0} for {1} exceeds maximum size of {2}", factor.Length, "factor", 5));
                    // A count byte precedes the values; for example, 3 factors send 3 followed by
                    // three single-precision values.
                    _Core.WriteByte((byte)factor.Length);
                    for (int i = 0; i < factor.Length; i++) _Core.WriteSingle(factor[i]);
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

        public Task<float[]> GetFETBiasFactorAsync(Tx device)
        {
            return Task.Run(async () =>
            {
                await _Semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    CheckForErrors();
                    _ResponseReceived = new TaskCompletionSource<bool>();
                    _ResponseID = 3;
                    _Core.WriteMessageBegin(3);
                    _Core.WriteByte((byte)device);
                    _Core.WriteMessageEnd();
                    await _ResponseReceived.Task.ConfigureAwait(false);
                    CheckForErrors();
                    // The length comes from one reply byte, so it ranges from 0 to 255, and a
                    // count of 0 returns an empty array.
                    float[] retVal = new float[_Core.ReadByte()];
                    // For example, a count byte of 6 throws before any value is read.
                    if (retVal.Length > 5) throw new Exception(string.Format("Received array length of {0} for {1} exceeds maximum size of {2}", retVal.Length, "retVal", 5));
                    for (int i = 0; i < retVal.Length; i++) retVal[i] = _Core.ReadSingle();
                    return retVal;
                }
                finally
                {
                    _Semaphore.Release();
                }
            });
        }

        public Task SetToneSwitchStateAsync(Tx device, bool on)
        {
            return Task.Run(async () =>
            {
                await _Semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    CheckForErrors();
                    _ResponseReceived = new TaskCompletionSource<bool>();
                    _ResponseID = 18;
                    _Core.WriteMessageBegin(18);
                    _Core.WriteByte((byte)device);
                    // The device byte goes first, then the switch state as a bool.
                    _Core.WriteBool(on);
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

        public Task SetAttenuatorValueAsync(Tx device, ushort value)
        {
            return Task.Run(async () =>
            {
                await _Semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    CheckForErrors();
                    _ResponseReceived = new TaskCompletionSource<bool>();
                    _ResponseID = 9;
                    _Core.WriteMessageBegin(9);
                    _Core.WriteByte((byte)device);
                    // The device byte is followed by the 16-bit attenuator value.
                    _Core.WriteUInt16(value);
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
                    _ResponseID = 24;
                    _Core.WriteMessageBegin(24);
                    _Core.WriteByte((byte)device);
                    _Core.WriteMessageEnd();
                    await _ResponseReceived.Task.ConfigureAwait(false);
                    CheckForErrors();
                    // SynthInfo.Read parses the reply fields from _Core.
                    return new SynthInfo().Read(_Core);
                }
                finally
                {
                    _Semaphore.Release();
                }
            });
        }

        public Task SetFrequencyAsync(Synth device, ulong freq)
        {
            return Task.Run(async () =>
            {
                await _Semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    CheckForErrors();
                    _ResponseReceived = new TaskCompletionSource<bool>();
                    _ResponseID = 12;
                    _Core.WriteMessageBegin(12);
                    _Core.WriteByte((byte)device);
                    // The frequency goes out as a 64-bit unsigned value after the device byte.
                    _Core.WriteUInt64(freq);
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

        public Task SetFrequencyStepAsync(Synth device, uint fstep)
        {
            return Task.Run(async () =>
            {
                await _Semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    CheckForErrors();
                    _ResponseReceived = new TaskCompletionSource<bool>();
                    _ResponseID = 13;
                    _Core.WriteMessageBegin(13);
                    _Core.WriteByte((byte)device);
                    // The step goes out as a 32-bit unsigned value after the device byte.
                    _Core.WriteUInt32(fstep);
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

        public Task SynthEnableAsync(Synth device, bool on)
        {
            return Task.Run(async () =>
            {
                await _Semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    CheckForErrors();
                    _ResponseReceived = new TaskCompletionSource<bool>();
                    _ResponseID = 23;
                    _Core.WriteMessageBegin(23);
                    _Core.WriteByte((byte)device);
                    _Core.WriteBool(on);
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

        public Task<uint> GetSynthRegValAsync(Synth device, byte reg)
        {
            return Task.Run(async () =>
            {
                await _Semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    CheckForErrors();
                    _ResponseReceived = new TaskCompletionSource<bool>();
                    _ResponseID = 5;
                    _Core.WriteMessageBegin(5);
                    _Core.WriteByte((byte)device);
                    // The register number follows the device byte; the reply carries a single
                    // 32-bit value.
                    _Core.WriteByte(reg);
                    _Core.WriteMessageEnd();
                    await _ResponseReceived.Task.ConfigureAwait(false);
                    CheckForErrors();
                    return _Core.ReadUInt32();
                }
                finally
                {
                    _Semaphore.Release();
                }
            });
        }

        public Task<RxInfo> RxPollAsync()
        {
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
                    // RxInfo.Read parses the reply fields from _Core.
                    return new RxInfo().Read(_Core);
                }
                finally
                {
                    _Semaphore.Release();
                }
            });
        }

        public Task SetReceiverAttenuationAsync(byte att)
        {
            return Task.Run(async () =>
            {
                await _Semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    CheckForErrors();
                    _ResponseReceived = new TaskCompletionSource<bool>();
                    _ResponseID = 15;
                    _Core.WriteMessageBegin(15);
                    // The whole payload is this single attenuation byte.
                    _Core.WriteByte(att);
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

        public Task SetReceiverBandAsync(bool high)
        {
            return Task.Run(async () =>
            {
                await _Semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    CheckForErrors();
                    _ResponseReceived = new TaskCompletionSource<bool>();
                    _ResponseID = 16;
                    _Core.WriteMessageBegin(16);
                    // The whole payload is this single bool.
                    _Core.WriteBool(high);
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

        public Task SetSweepPointAsync(SweepPoint point)
        {
            return Task.Run(async () =>
            {
                await _Semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    CheckForErrors();
                    _ResponseReceived = new TaskCompletionSource<bool>();
                    _ResponseID = 17;
                    _Core.WriteMessageBegin(17);
                    // The point writes its own fields into the open message; a null point throws
                    // NullReferenceException at this call.
                    point.Write(_Core);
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

        public Task StopSweepAsync()
        {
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
                }
                finally
                {
                    _Semaphore.Release();
                }
            });
        }

        public Task<SweepInfo> SweepPollAsync()
        {
            return Task.Run(async () =>
            {
                await _Semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    CheckForErrors();
                    _ResponseReceived = new TaskCompletionSource<bool>();
                    _ResponseID = 21;
                    _Core.WriteMessageBegin(21);
                    _Core.WriteMessageEnd();
                    await _ResponseReceived.Task.ConfigureAwait(false);
                    CheckForErrors();
                    // SweepInfo.Read parses the reply fields from _Core.
                    return new SweepInfo().Read(_Core);
                }
                finally
                {
                    _Semaphore.Release();
                }
            });
        }

        public Task Switch10MHzAsync(bool on)
        {
            return Task.Run(async () =>
            {
                await _Semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    CheckForErrors();
                    _ResponseReceived = new TaskCompletionSource<bool>();
                    _ResponseID = 22;
                    _Core.WriteMessageBegin(22);
                    _Core.WriteBool(on);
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

        public Task IssueResetAsync()
        {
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
                    CheckForErrors();
                }
                finally
                {
                    _Semaphore.Release();
                }
            });
        }

        /// <summary>
        /// Records a ConnectionException carrying the close message, so a waiting request throws it
        /// from CheckForErrors. It then clears the expected id, wakes that request and raises this
        /// client's Closed event.
        /// </summary>
        private void _Core_Closed(object sender, ClosedEventArgs e)
        {
            _Closed = true;
            // Overwrites any error a reply handler stored earlier.
            _Exception = new ConnectionException(e.Message);
            _ResponseID = -1;
            _ResponseReceived?.TrySetResult(true);
            Closed?.Invoke(this, e);
        }

        /// <summary>
        /// Reads only the reply header and records an error or nothing, then clears the expected id
        /// and wakes the waiting request, which reads any payload itself.
        /// </summary>
        private void _Core_MessageReceived()
        {
            try
            {
                byte messageId = _Core.ReadMessageBegin();
                // Id 0 while a reply is pending is an error reply, and its next byte gives the
                // ProtomanException type.
                if (messageId == 0 && _ResponseID != -1)
                {
                    _Exception = new ProtomanException((ProtomanException.ExceptionType)_Core.ReadByte());
                }
                else if (_ResponseID != messageId)
                {
                    _Exception = new Exception(string.Format("Received message id {0}, expecting {1}", messageId, _ResponseID));
                }
            }
            catch (Exception ex)
            {
                _Exception = ex;
            }
            // Reset whether or not the id matched, so a later message that arrives while nothing
            // is pending is recorded as a mismatch and fails the next request at its first
            // CheckForErrors.
            _ResponseID = -1;
            _ResponseReceived?.TrySetResult(true);
        }

        /// <summary>
        /// Throws the stored error first and clears it, so each error is reported once; only when
        /// none is stored does a closed link produce a ConnectionException.
        /// </summary>
        private void CheckForErrors()
        {
            if (_Exception != null)
            {
                Exception ex = _Exception;
                _Exception = null;
                throw ex;
            }
            if (_Closed) throw new ConnectionException("Connection closed");
        }
    }
}
