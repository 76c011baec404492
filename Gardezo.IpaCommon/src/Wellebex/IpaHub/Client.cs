/*
 * Connects to an instrument server over a string-message transport, performs a versioned
 * handshake, then turns each public method into a request that waits for its matching reply.
 * Incoming text is parsed on pool tasks and routed by type code: the Welcome advances the
 * connection state guarded by _lock, replies complete entries in the _pending table by call id,
 * and event messages are converted to typed arguments and raised through per-event delegates. Open
 * must finish before calls succeed. Close only requests shutdown, and the transport's Disconnected
 * callback is what returns the client to Closed and releases every waiting call.
 */
using Gardezo.IpaCommon;
using Gardezo.Platform;
using Range = Gardezo.Platform.Range;
using Gardezo.Platform.Pim;
using Gardezo.PimPalClient;
using Sweep = Gardezo.PimPalClient.Sweep;
using SweepProgressEventArgs = Gardezo.PimPalClient.SweepProgressEventArgs;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Wellebex.IpaHub
{
    /// <summary>
    /// Client for the IpaHub protocol over a ClientTransport. Open performs the handshake, each
    /// public method is a blocking remote call, and instrument events are requested from the server
    /// only while a local handler exists.
    /// </summary>
    public class Client
        : IClient
    {
        /// <summary>
        /// Owned by this client for its whole life, and reused on each Open after a Close.
        /// </summary>
        private ClientTransport _transport;
        /// <summary>
        /// Set only by _OnWelcome while Opening, and read by Open once the wait ends.
        /// </summary>
        private WelcomeMessage _welcome;
        /// <summary>
        /// Pending calls keyed by call id. Guarded by locking the dictionary itself, not _lock.
        /// </summary>
        private Dictionary<string, PendingCall> _pending = new Dictionary<string, PendingCall>();
        /// <summary>
        /// Guarded by _lock. The cycle is Closed, Opening, Open, Closing, then back to Closed
        /// through the transport's Disconnected callback.
        /// </summary>
        private State _state = State.Closed;
        /// <summary>
        /// Guards _state, _welcome and the attaching and detaching of the transport handlers; Open,
        /// Close, _OnWelcome and the disconnect task all take it. _pending has its own lock, so
        /// completing a call never waits behind a state change.
        /// </summary>
        private object _lock = new object();
        /// <summary>
        /// Manual reset, so a Set that comes before Open starts waiting is still seen. Open resets
        /// it before opening the transport.
        /// </summary>
        private ManualResetEvent _stateChangeEvent = new ManualResetEvent(initialState: false);

        /// <summary>
        /// Raised by OnConnected at the end of a successful Open, on the thread that called Open.
        /// </summary>
        public event EventHandler Connected;
        /// <summary>
        /// Close alone does not raise this; only the transport's Disconnected callback leads here,
        /// so a handler may run some time after Close has returned.
        /// </summary>
        public event EventHandler Disconnected;

        /// <summary>
        /// Only stores the transport. No handlers are attached and nothing is sent until Open.
        /// </summary>
        public Client(ClientTransport transport)
        {
            // These are compared with the server's Welcome in Open, and the version must be
            // numeric parts separated by dots.
            ProtocolName = "IpaHub";
            // Raising the minor number here makes every server with a different minor number fail
            // Open, so client and server versions have to move together.
            ProtocolVersion = "2.12.0";

            // Open and Close are called on this same instance once per session.
            _transport = transport;

            // The default is 60000 ms, used both for the Welcome wait in Open and for each remote
            // call.
            Timeout_ms = 60000;
        }

        /// <summary>
        /// Taken from the Welcome on every successful Open; null before the first one.
        /// </summary>
        public string SessionId
        {
            get;
            // Only Open writes it, from the accepted Welcome, and it keeps the last session's
            // value after a disconnect because nothing clears it.
            private set;
        }

        /// <summary>
        /// Fixed at construction; this class never sends it, and Open only compares it with the
        /// name in the server's Welcome.
        /// </summary>
        public string ProtocolName
        {
            get;
            private set;
        }

        public string ProtocolVersion
        {
            get;
            private set;
        }

        /// <summary>
        /// The server's software version as reported in the Welcome; it plays no part in the
        /// compatibility check.
        /// </summary>
        public string SoftwareVersion
        {
            get;
            // Like SessionId, it keeps the last value after a disconnect and stays null until the
            // first successful Open.
            private set;
        }

        /// <summary>
        /// Milliseconds, passed to WaitHandle.WaitOne.
        /// </summary>
        public int Timeout_ms
        {
            // Open reads it once for its own wait. The public setter allows a change between calls
            // without reopening.
            get;
            set;
        }

        /// <summary>
        /// Blocks until the server's Welcome arrives or Timeout_ms passes, then checks
        /// compatibility and subscribes events. Throws TransportException if the client is not
        /// Closed, on timeout, or if the link drops first, and ProtocolException on an incompatible
        /// server.
        /// </summary>
        public void Open()
        {
            // The state check, the state change and the transport start share one lock, so two
            // concurrent Open calls cannot both pass the Closed check.
            lock (_lock)
            {
                // Only a fully Closed client may open. A client in Closing must wait for the
                // transport's Disconnected callback first.
                if (_state != State.Closed)
                {
                    // Thrown alike for Opening, Open and Closing; the message does not say which
                    // state blocked the call.
                    throw new TransportException("Connection already active");
                }

                // Opening is set before the transport starts, so a Welcome that arrives during
                // _transport.Open is accepted.
                _state = State.Opening;
                _stateChangeEvent.Reset();

                // These are detached only by the disconnect task. This is why Open refuses to run
                // until the state is back to Closed: attaching a second time would deliver every
                // message twice.
                _transport.Disconnected += _OnDisconnected;
                _transport.MessageReceived += _OnMessageReceived;

                // Both transport handlers are attached before the transport opens, so a Welcome
                // that arrives at once is not missed.
                _transport.Open();
            }

            // The wait happens outside the lock because _OnWelcome and _OnDisconnected both need
            // _lock to change state and set the event. Holding it here would block them until the
            // timeout.
            if (!_stateChangeEvent.WaitOne(Timeout_ms))
            {
                // Close only asks the transport to shut down. The state becomes Closed later, when
                // the transport reports Disconnected.
                Close();
                // After Close the state is Closing, so a Welcome that arrives later fails the
                // Opening test in _OnWelcome and is ignored.
                throw new TransportException("Open timed out");
            }

            // The lock is taken again because _OnWelcome or the disconnect task may have changed
            // the state after the wait ended.
            lock (_lock)
            {
                // The event is also set by _OnDisconnected, so waking up does not mean a Welcome
                // arrived. Closed here means the transport dropped before or instead of the
                // Welcome.
                if (_state == State.Closed)
                {
                    throw new TransportException("Connection closed");
                }

                // These are copied before the check below, so after a ProtocolException they still
                // hold the rejected server's session id and software version.
                SessionId = _welcome.SessionId;
                SoftwareVersion = _welcome.SoftwareVersion;

                // int.Parse throws FormatException on any part that is not a plain integer, so a
                // malformed version string fails Open with that exception rather than with
                // ProtocolException.
                int[] myProtocolVersion = Array.ConvertAll(ProtocolVersion.Split('.'), int.Parse);
                // For example, "2.12.3" becomes {2, 12, 3} and "2.12" becomes {2, 12}, which the
                // patch test below reads as a patch of 0.
                int[] serverProtocolVersion = Array.ConvertAll(_welcome.ProtocolVersion.Split('.'), int.Parse);

                // The server must speak the same protocol name with equal major and minor numbers,
                // and its patch number must be at least ours; a missing patch part counts as 0.
                // With ours at 2.12.0, a server at 2.12.3 or 2.12 is accepted, while 2.11.9 or
                // 2.13.0 is rejected.
                if (ProtocolName != _welcome.ProtocolName ||
                    (myProtocolVersion[0] != serverProtocolVersion[0]) ||
                    (myProtocolVersion[1] != serverProtocolVersion[1]) ||
                    (myProtocolVersion.Length > 2 ? myProtocolVersion[2] : 0) > (serverProtocolVersion.Length > 2 ? serverProtocolVersion[2] : 0))
                {
                    // The connection is torn down before the exception is thrown, so a rejected
                    // server never stays open in the background.
                    Close();
                    // It carries both names and both version strings, so the caller can report
                    // exactly which side differs.
                    throw new ProtocolException(
                        ProtocolName,
                        _welcome.ProtocolName,
                        ProtocolVersion,
                        _welcome.ProtocolVersion);
                }

                // Subscriptions go out only after the version check passes, so an incompatible
                // server never receives any. This also replays handlers that were attached while
                // no connection existed, because their add accessors sent nothing then.
                _Subscribe();

                // Connected handlers run while _lock is held. A handler that calls Open or Close
                // on this client runs on the same thread, and since the lock is re-entrant it does
                // not deadlock.
                OnConnected(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Starts an orderly shutdown. It returns before the transport has actually disconnected.
        /// </summary>
        public void Close()
        {
            // Taken so the state check and the move to Closing cannot interleave with _OnWelcome
            // or the disconnect task.
            lock (_lock)
            {
                // Calling this in Closing or Closed does nothing. State only reaches Closed
                // through the transport's Disconnected callback, and only from Closed can Open be
                // called again.
                if ((_state == State.Opening) || (_state == State.Open))
                {
                    // The state is changed before the transport is told to close, so a Welcome
                    // that races with the shutdown already sees Closing.
                    _state = State.Closing;
                    // Called while holding _lock. If the transport reports Disconnected during
                    // this call, _OnDisconnected only queues a task, so nothing here waits on the
                    // lock being held.
                    _transport.Close();
                }
            }
        }

        /// <summary>
        /// Override point for Connected; raised at the end of a successful Open while _lock is
        /// held.
        /// </summary>
        protected virtual void OnConnected(EventArgs e)
        {
            // The ?. operator reads the delegate once, so a handler removed on another thread
            // between the test and the call does not cause a null invoke.
            Connected?.Invoke(this, e);
        }

        /// <summary>
        /// Override point for Disconnected; raised on a pool thread after pending calls have been
        /// released.
        /// </summary>
        protected virtual void OnDisconnected(EventArgs e)
        {
            // By this point the state is Closed and the transport handlers are detached, so a
            // handler here may call Open again.
            Disconnected?.Invoke(this, e);
        }

        /// <summary>
        /// No values are given, so Opening is 0 and default(State) would mean Opening; the _state
        /// initializer sets Closed explicitly for that reason.
        /// </summary>
        private enum State
        {
            Opening,
            Open,
            Closing,
            Closed,
        }

        /// <summary>
        /// Runs on a pool thread, so the transport's callback returns without waiting for the lock
        /// or for Disconnected handlers.
        /// </summary>
        private void _OnDisconnected()
        {
            // Everything after this runs later on a pool thread. Until it runs, the state is still
            // Open or Closing, and a new Open throws "Connection already active".
            Task.Run(() =>
            {
                lock (_lock)
                {
                    // Handlers are detached so a later Open can attach them again without doubling
                    // delivery.
                    _transport.Disconnected -= _OnDisconnected;
                    // Both handlers are removed together under _lock, matching the pair Open
                    // attaches under the same lock.
                    _transport.MessageReceived -= _OnMessageReceived;

                    // Set whatever the previous state was, so a drop during Opening, Open or
                    // Closing ends in Closed alike.
                    _state = State.Closed;
                    // Wakes an Open that is still waiting for the Welcome. Open then sees Closed
                    // and throws "Connection closed".
                    _stateChangeEvent.Set();
                }

                // Every waiting call is released with neither Result nor Error set, which makes
                // _Call throw "Connection closed". Clearing the table means a reply that arrives
                // late finds no entry and is dropped.
                lock (_pending)
                {
                    foreach (PendingCall e in _pending.Values)
                    {
                        e.Event.Set();
                    }

                    // Waking and clearing happen under one lock, so a reply cannot take an entry
                    // between the two steps and fill in a Result for a call that was already
                    // released.
                    _pending.Clear();
                }

                // Raised outside both locks, so handlers may call Open again.
                OnDisconnected(EventArgs.Empty);
            });
        }

        /// <summary>
        /// Each message is handled on its own pool task. Two messages that arrive close together
        /// may therefore be processed, and their events raised, in either order.
        /// </summary>
        private void _OnMessageReceived(string message)
        {
            // Each received string gets its own task, so a slow event handler does not hold up
            // replies for other calls.
            Task.Run(() =>
            {
                // The first array element is the numeric message type, and the message classes
                // read the remaining elements. A parse failure here is raised inside the task, not
                // to the transport.
                JArray array = JArray.Parse(message);
                // The (int) cast needs the first element to be a JSON number; the enum cast then
                // accepts any integer, whether it names a known type or not.
                MessageTypes messageType = (MessageTypes)((int)array[0]);
                // Any other message type is ignored.
                switch (messageType)
                {
                    case MessageTypes.Welcome:
                        // A Welcome is parsed whatever the state; _OnWelcome decides whether it
                        // counts.
                        _OnWelcome(new WelcomeMessage(array));
                        break;

                    case MessageTypes.CallResult:
                        // The CallResultMessage constructor throws MessageParsingException on an
                        // array shorter than three. That ends this task before _pending is
                        // touched, so the waiting caller ends by timeout or disconnect instead.
                        _OnCallResult(new CallResultMessage(array));
                        break;

                    case MessageTypes.CallError:
                        // As with results, a CallError array shorter than five throws in the
                        // constructor and never reaches the waiting call.
                        _OnCallError(new CallErrorMessage(array));
                        break;

                    case MessageTypes.Event:
                        // EventMessage supplies the Name and Args that _OnEvent reads by position.
                        _OnEvent(new EventMessage(array));
                        break;
                }
            });
        }

        /// <summary>
        /// A Welcome is accepted only while Opening. A second Welcome, or one that arrives after a
        /// timeout or disconnect, changes nothing.
        /// </summary>
        private void _OnWelcome(WelcomeMessage message)
        {
            lock (_lock)
            {
                if (_state == State.Opening)
                {
                    // Kept for Open to read after the wait. It is replaced on each accepted
                    // Welcome and never cleared, even on disconnect.
                    _welcome = message;
                    _state = State.Open;
                    // The state change and the Set happen under the same lock, so Open wakes to a
                    // state that already reads Open.
                    _stateChangeEvent.Set();
                }
            }
        }

        /// <summary>
        /// Runs on the message's pool task. It only hands the reply over and wakes the caller; the
        /// caller's own method converts the result.
        /// </summary>
        private void _OnCallResult(CallResultMessage message)
        {
            // Removing the entry under the lock means a result and an error for the same call id
            // cannot both be delivered; whichever comes second finds nothing.
            PendingCall pendingCall = _RemovePendingCall(message.CallId);
            // Null means an unknown id, or a call already released by a disconnect. Such replies
            // are ignored.
            if (pendingCall != null)
            {
                // Result is written before Set, so the thread woken by Set finds it filled.
                pendingCall.Result = message;
                pendingCall.Event.Set();
            }
        }

        /// <summary>
        /// Mirrors _OnCallResult for replies that report a remote failure.
        /// </summary>
        private void _OnCallError(CallErrorMessage message)
        {
            PendingCall pendingCall = _RemovePendingCall(message.CallId);
            if (pendingCall != null)
            {
                // Only Error is filled here, and the entry was removed first, so a later
                // CallResult with the same id finds nothing and is dropped.
                pendingCall.Error = message;
                pendingCall.Event.Set();
            }
        }

        /// <summary>
        /// Arguments are positional. Args[0], Args[1] and so on must match the parameter order of
        /// the matching On method, and each is converted with Json.NET's ToObject. Event names not
        /// listed here are ignored. Handlers run on the pool task that parsed the message.
        /// </summary>
        private void _OnEvent(EventMessage message)
        {
            // Names are compared with ==, which is exact and case-sensitive, so the server must
            // send these spellings.
            if (message.Name == "RtfSweepResult")
            {
                // ToObject maps the JSON object's properties onto RtfSweepResultEventArgs by name,
                // using Json.NET's default settings.
                OnRtfSweepResult((message.Args[0] as JToken).ToObject<RtfSweepResultEventArgs>());
            }
            else if (message.Name == "PimPalSweepProgress")
            {
                // This SweepProgressEventArgs is the PimPalClient type chosen by the using alias
                // at the top of the file, not one from another imported namespace.
                OnPimPalSweepProgress((message.Args[0] as JToken).ToObject<SweepProgressEventArgs>());
            }
            else if (message.Name == "PimPalSweepResult")
            {
                OnPimPalSweepResult((message.Args[0] as JToken).ToObject<SweepResultEventArgs>());
            }
            else if (message.Name == "PimPalConnected")
            {
                // The first argument is the serial number and the second is the model, matching
                // OnPimPalConnected.
                OnPimPalConnected((message.Args[0] as JToken).ToObject<string>(), (message.Args[1] as JToken).ToObject<string>());
            }
            else if (message.Name == "PimPalDisconnected")
            {
                // A single serial-number string; PimPalConnected carries the model as well, but
                // this event does not.
                OnPimPalDisconnected((message.Args[0] as JToken).ToObject<string>());
            }
            else if (message.Name == "RlCheckFailed")
            {
                // Two arguments: the failure source, then a JSON array read as a list of FrontPort
                // values.
                OnRlCheckFailed((message.Args[0] as JToken).ToObject<RlFailureSource>(), (message.Args[1] as JToken).ToObject<List<FrontPort>>());
            }
            else if (message.Name == "ShuttingDown")
            {
                // Uses the same ShutdownOptions type that the Shutdown call sends.
                OnShuttingDown((message.Args[0] as JToken).ToObject<ShutdownOptions>());
            }
            else if (message.Name == "SettingsChanged")
            {
                // The value is converted to object, so handlers get whatever Json.NET produces for
                // that target rather than a value of the setting's own type.
                OnSettingsChanged((message.Args[0] as JToken).ToObject<string>(), (message.Args[1] as JToken).ToObject<object>());
            }
            else if (message.Name == "SweepProgress")
            {
                // Six arguments in this order: sweep number, progress, finished, sweep index,
                // sweep count, then a string passed on as ex.
                OnSweepProgress((message.Args[0] as JToken).ToObject<int>(), (message.Args[1] as JToken).ToObject<double>(), (message.Args[2] as JToken).ToObject<bool>(), (message.Args[3] as JToken).ToObject<int>(), (message.Args[4] as JToken).ToObject<int>(), (message.Args[5] as JToken).ToObject<string>());
            }
            else if (message.Name == "TxPowerSweepProgress")
            {
                // Same layout as SweepProgress without the leading sweep number.
                OnTxPowerSweepProgress((message.Args[0] as JToken).ToObject<double>(), (message.Args[1] as JToken).ToObject<bool>(), (message.Args[2] as JToken).ToObject<int>(), (message.Args[3] as JToken).ToObject<int>(), (message.Args[4] as JToken).ToObject<string>());
            }
            else if (message.Name == "BandPortPairChanged")
            {
                // Four arguments in this order: band-port pair name, band name, port configuration
                // id, port configuration name.
                OnBandPortPairChanged((message.Args[0] as JToken).ToObject<string>(), (message.Args[1] as JToken).ToObject<string>(), (message.Args[2] as JToken).ToObject<int>(), (message.Args[3] as JToken).ToObject<string>());
            }
            else if (message.Name == "TagsLoaded")
            {
                // The JSON array becomes a HashSet, so a tag repeated in the message collapses to
                // a single entry.
                OnTagsLoaded((message.Args[0] as JToken).ToObject<HashSet<string>>());
            }
            else if (message.Name == "TagsSet")
            {
                // Same conversion as TagsLoaded: a set of strings from Args[0].
                OnTagsSet((message.Args[0] as JToken).ToObject<HashSet<string>>());
            }
            else if (message.Name == "TagAdded")
            {
                // One tag string per message.
                OnTagAdded((message.Args[0] as JToken).ToObject<string>());
            }
            else if (message.Name == "TagRemoved")
            {
                OnTagRemoved((message.Args[0] as JToken).ToObject<string>());
            }
            else if (message.Name == "CurrentTagsSet")
            {
                // A List keeps order and repeats, unlike the sets above, so the current tags
                // arrive in the order the server sent them.
                OnCurrentTagsSet((message.Args[0] as JToken).ToObject<List<string>>());
            }
            else if (message.Name == "CurrentTagAdded")
            {
                // The index comes first, then the tag; CurrentTagMoved puts the tag first instead.
                OnCurrentTagAdded((message.Args[0] as JToken).ToObject<int>(), (message.Args[1] as JToken).ToObject<string>());
            }
            else if (message.Name == "CurrentTagRemoved")
            {
                // Same layout as CurrentTagAdded: index, then tag.
                OnCurrentTagRemoved((message.Args[0] as JToken).ToObject<int>(), (message.Args[1] as JToken).ToObject<string>());
            }
            else if (message.Name == "CurrentTagMoved")
            {
                // The tag comes first, then the from index and the to index.
                OnCurrentTagMoved((message.Args[0] as JToken).ToObject<string>(), (message.Args[1] as JToken).ToObject<int>(), (message.Args[2] as JToken).ToObject<int>());
            }
            else if (message.Name == "CurrentTagsCleared")
            {
                // No Args are read, so this event is raised even if the message carries no
                // arguments.
                OnCurrentTagsCleared();
            }
            else if (message.Name == "NotificationAdded")
            {
                // The Notification is filled from the JSON object by property name.
                OnNotificationAdded((message.Args[0] as JToken).ToObject<Notification>());
            }
            else if (message.Name == "NotificationRemoved")
            {
                // Only the notification's numeric id is sent, not the whole notification.
                OnNotificationRemoved((message.Args[0] as JToken).ToObject<int>());
            }
            else if (message.Name == "NotificationsCleared")
            {
                // Like CurrentTagsCleared, no arguments are read.
                OnNotificationsCleared();
            }
            else if (message.Name == "ReportItemAdded")
            {
                // Report items are identified by a string id, the same id that GetReportItem and
                // RemoveReportItem take.
                OnReportItemAdded((message.Args[0] as JToken).ToObject<string>());
            }
            else if (message.Name == "ReportItemUpdated")
            {
                OnReportItemUpdated((message.Args[0] as JToken).ToObject<string>());
            }
            else if (message.Name == "ReportItemRemoved")
            {
                OnReportItemRemoved((message.Args[0] as JToken).ToObject<string>());
            }
            else if (message.Name == "ReportItemMoved")
            {
                // The id, then the new position, the same order that MoveReportItem sends.
                OnReportItemMoved((message.Args[0] as JToken).ToObject<string>(), (message.Args[1] as JToken).ToObject<int>());
            }
            else if (message.Name == "ReportSiteDetailsChanged")
            {
                // The whole site details object arrives as one argument.
                OnReportSiteDetailsChanged((message.Args[0] as JToken).ToObject<ReportSiteDetails>());
            }
            else if (message.Name == "ReportOpened")
            {
                // No arguments are read.
                OnReportOpened();
            }
            else if (message.Name == "ContractorLogoChanged")
            {
                // Json.NET reads a byte array from a base64 string in the message.
                OnContractorLogoChanged((message.Args[0] as JToken).ToObject<byte[]>());
            }
            else if (message.Name == "RtfCalibrationUpdated")
            {
                // A single bool argument.
                OnRtfCalibrationUpdated((message.Args[0] as JToken).ToObject<bool>());
            }
            else if (message.Name == "RtfCalUpdateProgress")
            {
                // A single int argument.
                OnRtfCalUpdateProgress((message.Args[0] as JToken).ToObject<int>());
            }
        }

        /// <summary>
        /// Sends one request and blocks the calling thread until its reply arrives, the connection
        /// drops, or Timeout_ms passes. Each call has its own wait, so several threads may call at
        /// once.
        /// </summary>
        private CallResultMessage _Call(CallMessage message)
        {
            // The entry is registered before sending, so a reply that comes back before Send
            // returns still finds its waiter.
            PendingCall pendingCall = _AddPendingCall(message);

            // Only Send is inside the try, so a failure while waiting is reported by the checks
            // below and is not wrapped.
            try
            {
                _transport.Send(message.ToJson());
            }
            catch (Exception exception)
            {
                // A call that never left has nothing to wait for, so its entry is dropped before
                // the exception is thrown.
                _RemovePendingCall(message.CallId);
                // The original exception is kept as the inner exception.
                throw new TransportException("Failed to send message", exception);
            }

            // Timeout_ms is read here on every call, so a change applies to calls that start
            // afterwards. Timeout.Infinite (-1) waits without limit.
            if (!pendingCall.Event.WaitOne(Timeout_ms))
            {
                // Raised even if the server later completes the call, so a call that timed out may
                // still have taken effect on the server.
                throw new TransportException("Call timed out");
            }

            // Error is checked first: a CallError reply sets only Error, so the remote failure is
            // reported as RemoteException with the type, summary and details the server sent.
            if (pendingCall.Error != null)
            {
                // The three strings are taken from slots 2, 3 and 4 of the CallError array.
                throw new RemoteException(pendingCall.Error.Type, pendingCall.Error.Summary, pendingCall.Error.Details);
            }

            // Both fields are still null only when _OnDisconnected released the wait.
            if (pendingCall.Result == null)
            {
                throw new TransportException("Connection closed");
            }

            // The result is still a JSON token; each public method converts it to its own return
            // type.
            return pendingCall.Result;
        }

        /// <summary>
        /// Holds the state of one in-flight call. The AutoResetEvent is set once by the reply or
        /// the disconnect and is waited on only by the thread that made the call.
        /// </summary>
        private class PendingCall
        {
            public CallMessage Message;
            /// <summary>
            /// At most one of Result and Error is set, by whichever completion path removes the
            /// entry first.
            /// </summary>
            public CallResultMessage Result;
            public CallErrorMessage Error;
            public AutoResetEvent Event;

            public PendingCall(CallMessage message)
            {
                this.Message = message;
                // Starts unsignalled, so WaitOne blocks until a reply or a disconnect sets it.
                this.Event = new AutoResetEvent(false);
            }
        }

        private PendingCall _AddPendingCall(CallMessage message)
        {
            // Created outside the lock; only the dictionary insert needs it.
            PendingCall pendingCall = new PendingCall(message);

            lock (_pending)
            {
                // Dictionary.Add throws ArgumentException on a duplicate key, so two calls in
                // flight with the same id fail on the second add.
                _pending.Add(message.CallId, pendingCall);
            }

            // Returned so _Call waits on this object directly. Looking it up again by id would
            // fail once a reply had removed it.
            return pendingCall;
        }

        /// <summary>
        /// Returns null when the id is not pending. The entry is removed so that only one
        /// completion path can take it.
        /// </summary>
        private PendingCall _RemovePendingCall(string callId)
        {
            // TryGetValue leaves this null when the id is absent, which is the value returned in
            // that case.
            PendingCall pendingCall;
            lock (_pending)
            {
                if (_pending.TryGetValue(callId, out pendingCall))
                {
                    _pending.Remove(callId);
                }
            }

            return pendingCall;
        }

        /// <summary>
        /// Sends one Subscribe for each event that already has a local handler. Called from Open
        /// once the session is accepted.
        /// </summary>
        private void _Subscribe()
        {
            // A non-null backing delegate means at least one local handler exists, the same test
            // the add accessors make.
            if (_RtfSweepResult != null)
            {
                // The string must match the name tested in _OnEvent, or events sent for this
                // subscription would never be dispatched.
                _transport.Send(new SubscribeMessage("RtfSweepResult").ToJson());
            }

            // One Subscribe per event name, however many handlers are attached to it.
            if (_PimPalSweepProgress != null)
            {
                _transport.Send(new SubscribeMessage("PimPalSweepProgress").ToJson());
            }

            if (_PimPalSweepResult != null)
            {
                _transport.Send(new SubscribeMessage("PimPalSweepResult").ToJson());
            }

            if (_PimPalConnected != null)
            {
                _transport.Send(new SubscribeMessage("PimPalConnected").ToJson());
            }

            if (_PimPalDisconnected != null)
            {
                _transport.Send(new SubscribeMessage("PimPalDisconnected").ToJson());
            }

            if (_RlCheckFailed != null)
            {
                _transport.Send(new SubscribeMessage("RlCheckFailed").ToJson());
            }

            if (_ShuttingDown != null)
            {
                _transport.Send(new SubscribeMessage("ShuttingDown").ToJson());
            }

            if (_SettingsChanged != null)
            {
                _transport.Send(new SubscribeMessage("SettingsChanged").ToJson());
            }

            if (_SweepProgress != null)
            {
                // SweepProgress and TxPowerSweepProgress are separate subscriptions even though
                // their argument layouts overlap.
                _transport.Send(new SubscribeMessage("SweepProgress").ToJson());
            }

            if (_TxPowerSweepProgress != null)
            {
                _transport.Send(new SubscribeMessage("TxPowerSweepProgress").ToJson());
            }

            if (_BandPortPairChanged != null)
            {
                _transport.Send(new SubscribeMessage("BandPortPairChanged").ToJson());
            }

            if (_TagsLoaded != null)
            {
                _transport.Send(new SubscribeMessage("TagsLoaded").ToJson());
            }

            if (_TagsSet != null)
            {
                _transport.Send(new SubscribeMessage("TagsSet").ToJson());
            }

            if (_TagAdded != null)
            {
                _transport.Send(new SubscribeMessage("TagAdded").ToJson());
            }

            if (_TagRemoved != null)
            {
                _transport.Send(new SubscribeMessage("TagRemoved").ToJson());
            }

            if (_CurrentTagsSet != null)
            {
                _transport.Send(new SubscribeMessage("CurrentTagsSet").ToJson());
            }

            if (_CurrentTagAdded != null)
            {
                _transport.Send(new SubscribeMessage("CurrentTagAdded").ToJson());
            }

            if (_CurrentTagRemoved != null)
            {
                _transport.Send(new SubscribeMessage("CurrentTagRemoved").ToJson());
            }

            if (_CurrentTagMoved != null)
            {
                _transport.Send(new SubscribeMessage("CurrentTagMoved").ToJson());
            }

            if (_CurrentTagsCleared != null)
            {
                // Events that carry no arguments are subscribed in the same way.
                _transport.Send(new SubscribeMessage("CurrentTagsCleared").ToJson());
            }

            if (_NotificationAdded != null)
            {
                _transport.Send(new SubscribeMessage("NotificationAdded").ToJson());
            }

            if (_NotificationRemoved != null)
            {
                _transport.Send(new SubscribeMessage("NotificationRemoved").ToJson());
            }

            if (_NotificationsCleared != null)
            {
                _transport.Send(new SubscribeMessage("NotificationsCleared").ToJson());
            }

            if (_ReportItemAdded != null)
            {
                _transport.Send(new SubscribeMessage("ReportItemAdded").ToJson());
            }

            if (_ReportItemUpdated != null)
            {
                _transport.Send(new SubscribeMessage("ReportItemUpdated").ToJson());
            }

            if (_ReportItemRemoved != null)
            {
                _transport.Send(new SubscribeMessage("ReportItemRemoved").ToJson());
            }

            if (_ReportItemMoved != null)
            {
                _transport.Send(new SubscribeMessage("ReportItemMoved").ToJson());
            }

            if (_ReportSiteDetailsChanged != null)
            {
                _transport.Send(new SubscribeMessage("ReportSiteDetailsChanged").ToJson());
            }

            if (_ReportOpened != null)
            {
                _transport.Send(new SubscribeMessage("ReportOpened").ToJson());
            }

            if (_ContractorLogoChanged != null)
            {
                _transport.Send(new SubscribeMessage("ContractorLogoChanged").ToJson());
            }

            if (_RtfCalibrationUpdated != null)
            {
                _transport.Send(new SubscribeMessage("RtfCalibrationUpdated").ToJson());
            }

            if (_RtfCalUpdateProgress != null)
            {
                // A new event needs an entry here as well as a branch in _OnEvent and its own add
                // and remove accessors.
                _transport.Send(new SubscribeMessage("RtfCalUpdateProgress").ToJson());
            }
        }

        /// <summary>
        /// All remote calls below follow one pattern: a fresh 16-character id from KeyGenerator,
        /// the method name, then the arguments in order. The result is converted with ToObject to
        /// the declared return type.
        /// </summary>
        public IpaMeasurementData Poll()
        {
            // No arguments follow the name, so the call array has only three slots.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "Poll"));
            // The result token is mapped onto IpaMeasurementData by property name.
            return (result.Result as JToken).ToObject<IpaMeasurementData>();
        }

        public DiagnosticData DiagnosticPoll()
        {
            // Same shape as Poll, with a different method name and result type.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "DiagnosticPoll"));
            return (result.Result as JToken).ToObject<DiagnosticData>();
        }

        /// <summary>
        /// Methods that return void still wait for the reply, so a remote failure reaches the
        /// caller as RemoteException and a lost link as TransportException.
        /// </summary>
        public void Shutdown(ShutdownOptions option)
        {
            // Returns only after the server's reply arrives, so the caller knows the request was
            // handled before continuing.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "Shutdown", option));
        }

        public string[] GetUpdatesApplied()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetUpdatesApplied"));
            // A JSON array of strings becomes a string array.
            return (result.Result as JToken).ToObject<string[]>();
        }

        public string GetSerialNumber()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetSerialNumber"));
            // The reply token is converted straight to a string.
            return (result.Result as JToken).ToObject<string>();
        }

        public CalData GetCalData()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetCalData"));
            return (result.Result as JToken).ToObject<CalData>();
        }

        public DateTime GetCalDate()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetCalDate"));
            // Json.NET reads the DateTime from the reply token.
            return (result.Result as JToken).ToObject<DateTime>();
        }

        public DateTime GetCalDueDate()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetCalDueDate"));
            // Same conversion as GetCalDate.
            return (result.Result as JToken).ToObject<DateTime>();
        }

        public string GetCalSignature()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetCalSignature"));
            return (result.Result as JToken).ToObject<string>();
        }

        public bool GetCalSignatureIsValid()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetCalSignatureIsValid"));
            // The bool comes from the server.
            return (result.Result as JToken).ToObject<bool>();
        }

        /// <summary>
        /// Null from the server stays null here, because the target type is nullable.
        /// </summary>
        public int? GetCalEventId()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetCalEventId"));
            return (result.Result as JToken).ToObject<int?>();
        }

        public void SetCalInfo(DateTime calDate, DateTime calDueDate, int? calEventId, string signature)
        {
            // Arguments go in this order: cal date, due date, event id, signature. The server
            // reads them by position.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetCalInfo", calDate, calDueDate, calEventId, signature));
        }

        public double GetMonitorPortGain_dB(TransceiverId trId, FrontPort rxPort)
        {
            // The transceiver id and the front port are the call's two arguments, in that order.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetMonitorPortGain_dB", trId, rxPort));
            return (result.Result as JToken).ToObject<double>();
        }

        public Settings GetSettings()
        {
            // The whole Settings object comes back in one reply.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetSettings"));
            return (result.Result as JToken).ToObject<Settings>();
        }

        public void SetSetting(string property, object value)
        {
            // The value is passed as object, so whatever type the caller supplies goes into the
            // argument list unchanged.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetSetting", property, value));
        }

        public bool SetTesting(bool tx1, bool tx2, bool checkRl)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetTesting", tx1, tx2, checkRl));
            // The three flags are sent in the order tx1, tx2, checkRl, and the server's bool reply
            // is returned.
            return (result.Result as JToken).ToObject<bool>();
        }

        public UiSettings GetUiSettings()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetUiSettings"));
            return (result.Result as JToken).ToObject<UiSettings>();
        }

        public bool IsSimulated()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "IsSimulated"));
            // The bool reply is returned as sent.
            return (result.Result as JToken).ToObject<bool>();
        }

        public bool IsConfigured()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "IsConfigured"));
            // Same pattern as IsSimulated.
            return (result.Result as JToken).ToObject<bool>();
        }

        public bool IsHwInitialised()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "IsHwInitialised"));
            // Same pattern as IsSimulated.
            return (result.Result as JToken).ToObject<bool>();
        }

        public Configuration GetConfiguration()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetConfiguration"));
            // The whole Configuration object comes back in one reply.
            return (result.Result as JToken).ToObject<Configuration>();
        }

        public Dictionary<ModeId, MeasurementData> GetAllMeasurements()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetAllMeasurements"));
            // The outer keys are ModeId values, which Json.NET reads from the reply's property
            // names.
            return (result.Result as JToken).ToObject<Dictionary<ModeId, MeasurementData>>();
        }

        public Dictionary<ModeId, Dictionary<string, MeasurementData>> GetAllBandPortPairMeasurements()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetAllBandPortPairMeasurements"));
            // Two levels of keys: ModeId, then a string, each leading to one MeasurementData.
            return (result.Result as JToken).ToObject<Dictionary<ModeId, Dictionary<string, MeasurementData>>>();
        }

        public void Sleep(bool sleep)
        {
            // The flag is the only argument.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "Sleep", sleep));
        }

        public void StayAwake(bool stayAwake)
        {
            // The flag is the only argument.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "StayAwake", stayAwake));
        }

        public void Identify(string text, int timeout_ms)
        {
            // timeout_ms is sent to the server as an ordinary argument. This call's own wait still
            // uses Timeout_ms.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "Identify", text, timeout_ms));
        }

        public void SetIxaInstrumentState(IxaInstrumentState state)
        {
            // Pairs with GetIxaInstrumentState, which converts its reply to this same type.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetIxaInstrumentState", state));
        }

        public IxaInstrumentState GetIxaInstrumentState()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetIxaInstrumentState"));
            // The reply is converted to IxaInstrumentState.
            return (result.Result as JToken).ToObject<IxaInstrumentState>();
        }

        public void SetIxaTxSwitchModuleState(IxaTxSwitchModuleState state)
        {
            // Pairs with GetIxaTxSwitchModuleState.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetIxaTxSwitchModuleState", state));
        }

        public IxaTxSwitchModuleState GetIxaTxSwitchModuleState()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetIxaTxSwitchModuleState"));
            return (result.Result as JToken).ToObject<IxaTxSwitchModuleState>();
        }

        public void SetIxaRtfSwitchModuleState(IxaRtfSwitchModuleState state)
        {
            // Pairs with GetIxaRtfSwitchModuleState.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetIxaRtfSwitchModuleState", state));
        }

        public IxaRtfSwitchModuleState GetIxaRtfSwitchModuleState()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetIxaRtfSwitchModuleState"));
            return (result.Result as JToken).ToObject<IxaRtfSwitchModuleState>();
        }

        public void SetTxSwitchModuleRelays(TxSwitchModuleRelays state)
        {
            // The whole relay state goes as one argument.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetTxSwitchModuleRelays", state));
        }

        public void SetTxSwitchModuleLeds(bool solid1, bool solid2, bool flash1, bool flash2)
        {
            // Four LED flags in the order solid1, solid2, flash1, flash2.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetTxSwitchModuleLeds", solid1, solid2, flash1, flash2));
        }

        public ReportData GetReportData(string pimUnits, string distanceUnits, string returnLossUnits, string language, string timeZone)
        {
            // Five strings are sent in order: PIM units, distance units, return-loss units,
            // language, time zone. GeneratePdf sends the same five after a file name.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetReportData", pimUnits, distanceUnits, returnLossUnits, language, timeZone));
            return (result.Result as JToken).ToObject<ReportData>();
        }

        public ReportItem GetReportItem(string id)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetReportItem", id));
            // The item is fetched by the same string id that report item events carry.
            return (result.Result as JToken).ToObject<ReportItem>();
        }

        public void RemoveReportItem(string id)
        {
            // Removal is by string id.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "RemoveReportItem", id));
        }

        public void MoveReportItem(string id, int newPosition)
        {
            // The id, then the new position.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "MoveReportItem", id, newPosition));
        }

        public void RecordResult()
        {
            // No arguments. RecordGeotaggedResult is the same call with four location values.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "RecordResult"));
        }

        public void RecordGeotaggedResult(double latitude, double longitude, double accuracy_m, double age_ms)
        {
            // Latitude, longitude, accuracy in metres and age in milliseconds are sent as doubles,
            // in that order.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "RecordGeotaggedResult", latitude, longitude, accuracy_m, age_ms));
        }

        public void RecordPlot(PlotState state)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "RecordPlot", state));
        }

        public void RecordGeotaggedPlot(PlotState state, double latitude, double longitude, double accuracy_m, double age_ms)
        {
            // The plot state comes first, then the same four location values as
            // RecordGeotaggedResult.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "RecordGeotaggedPlot", state, latitude, longitude, accuracy_m, age_ms));
        }

        public void RecordPhotoFromDisk(string fileName, bool copy)
        {
            // The file name, then the copy flag.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "RecordPhotoFromDisk", fileName, copy));
        }

        public void RecordPhoto(byte[] photo, string ext)
        {
            // The photo bytes and the extension are the two arguments.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "RecordPhoto", photo, ext));
        }

        public void ClearReport()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "ClearReport"));
        }

        public void OpenReport(string fileName)
        {
            // Takes a file name; MergeReport takes the same argument.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "OpenReport", fileName));
        }

        public void MergeReport(string fileName)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "MergeReport", fileName));
        }

        public void SaveReport(string fileName)
        {
            // Takes a single file name.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SaveReport", fileName));
        }

        public void GeneratePdf(string fileName, string pimUnits, string distanceUnits, string returnLossUnits, string language, string timeZone)
        {
            // The file name comes first, then the same five strings as GetReportData.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GeneratePdf", fileName, pimUnits, distanceUnits, returnLossUnits, language, timeZone));
        }

        public void SetReportSiteDetails(ReportSiteDetails siteDetails)
        {
            // The whole site details object is one argument.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetReportSiteDetails", siteDetails));
        }

        public void SetContractorLogo(string filename)
        {
            // Sends a file name, whereas GetContractorLogo returns image bytes.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetContractorLogo", filename));
        }

        public byte[] GetContractorLogo()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetContractorLogo"));
            // The reply is converted to a byte array.
            return (result.Result as JToken).ToObject<byte[]>();
        }

        public void ClearContractorLogo()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "ClearContractorLogo"));
        }

        public void SetReportItemComment(string id, string comment)
        {
            // The item id, then the comment text.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetReportItemComment", id, comment));
        }

        public void OpenState(string fileName)
        {
            // OpenState and SaveState each take a single file name.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "OpenState", fileName));
        }

        public void SaveState(string fileName)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SaveState", fileName));
        }

        public void ResetState()
        {
            // No arguments.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "ResetState"));
        }

        public HashSet<string> GetAllTags()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetAllTags"));
            // The reply array becomes a HashSet, so repeated tags collapse to one.
            return (result.Result as JToken).ToObject<HashSet<string>>();
        }

        public void SetTags(HashSet<string> tags)
        {
            // The whole set is sent as one argument.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetTags", tags));
        }

        public void RemoveTag(string tag)
        {
            // A single tag string.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "RemoveTag", tag));
        }

        public List<string> GetCurrentTags()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetCurrentTags"));
            // A List keeps the order the server returns.
            return (result.Result as JToken).ToObject<List<string>>();
        }

        public void SetCurrentTags(List<string> tags)
        {
            // The whole list is one argument.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetCurrentTags", tags));
        }

        public void AddCurrentTag(string tag)
        {
            // A single tag string.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "AddCurrentTag", tag));
        }

        public void RemoveCurrentTag(string tag, int index)
        {
            // The tag, then its index.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "RemoveCurrentTag", tag, index));
        }

        public void MoveCurrentTag(string tag, int indexFrom, int indexTo)
        {
            // The tag, then the from index and the to index, the same order as the CurrentTagMoved
            // event.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "MoveCurrentTag", tag, indexFrom, indexTo));
        }

        public void ClearCurrentTags()
        {
            // No arguments.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "ClearCurrentTags"));
        }

        public void SetReportItemTags(string id, List<string> tags)
        {
            // The item id, then its tag list.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetReportItemTags", id, tags));
        }

        public List<Notification> GetAllNotifications()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetAllNotifications"));
            // The reply array becomes a list of Notification objects.
            return (result.Result as JToken).ToObject<List<Notification>>();
        }

        public void AddNotification(Notification n)
        {
            // The whole notification is one argument.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "AddNotification", n));
        }

        public void RemoveNotification(int id)
        {
            // Removal is by numeric id, the same id that NotificationRemoved events carry.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "RemoveNotification", id));
        }

        public void ClearNotifications()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "ClearNotifications"));
        }

        public bool StartRtfSweep(MeasurementType type, bool calculateDistance, bool checkRl)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "StartRtfSweep", type, calculateDistance, checkRl));
            // The bool reply is returned without being checked here.
            return (result.Result as JToken).ToObject<bool>();
        }

        public void StopRtfSweep()
        {
            // No arguments.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "StopRtfSweep"));
        }

        public bool SetRtfCalibrationDate(DateTime calDate, DateTime calDueDate, int? calEventId, string rtfSerialNumber)
        {
            // Cal date, due date, event id, RTF serial number, in that order.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetRtfCalibrationDate", calDate, calDueDate, calEventId, rtfSerialNumber));
            return (result.Result as JToken).ToObject<bool>();
        }

        public byte[] GetRtfCalData(string rtfSerialNumber)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetRtfCalData", rtfSerialNumber));
            // The serial number is sent, and a byte array comes back.
            return (result.Result as JToken).ToObject<byte[]>();
        }

        public void RequestControl()
        {
            // No arguments.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "RequestControl"));
        }

        public void SetLocked(bool locked)
        {
            // A single flag.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetLocked", locked));
        }

        public void SetMode(ModeId mode)
        {
            // A single ModeId argument.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetMode", mode));
        }

        public void SetRxFrequency(double freq_kHz)
        {
            // A single frequency in kHz.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetRxFrequency", freq_kHz));
        }

        public ModeConfigurationResult ConfigureMode(ModeConfiguration config)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "ConfigureMode", config));
            // The configuration travels as one argument and a ModeConfigurationResult comes back.
            return (result.Result as JToken).ToObject<ModeConfigurationResult>();
        }

        public bool GetMaxHoldEnabled()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetMaxHoldEnabled"));
            // GetMaxHoldEnabled and SetMaxHoldEnabled each return the server's bool reply.
            return (result.Result as JToken).ToObject<bool>();
        }

        public bool SetMaxHoldEnabled(bool isEnabled)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetMaxHoldEnabled", isEnabled));
            // The bool reply is returned as sent.
            return (result.Result as JToken).ToObject<bool>();
        }

        public List<int> GetDtpCalKeys(ModeConfiguration config)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetDtpCalKeys", config));
            // The configuration is sent, and a list of ints comes back.
            return (result.Result as JToken).ToObject<List<int>>();
        }

        public bool StartDtpCalibration(bool checkRl)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "StartDtpCalibration", checkRl));
            // A single flag; the server's bool reply is returned.
            return (result.Result as JToken).ToObject<bool>();
        }

        public Dictionary<TransmitterID, double> GetTxFrequencies_kHz(int product, string bandName)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetTxFrequencies_kHz", product, bandName));
            // Product, then band name. The reply's property names are read as TransmitterID keys.
            return (result.Result as JToken).ToObject<Dictionary<TransmitterID, double>>();
        }

        public Dictionary<TransmitterID, Range> GetTxSweepRanges_kHz(string bandName)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetTxSweepRanges_kHz", bandName));
            // A dictionary of Range values keyed by TransmitterID.
            return (result.Result as JToken).ToObject<Dictionary<TransmitterID, Range>>();
        }

        public Dictionary<TransmitterID, double> GetTxSweepFixedFrequencies_kHz(string bandName)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetTxSweepFixedFrequencies_kHz", bandName));
            // Same key type as GetTxFrequencies_kHz, but only the band name is sent.
            return (result.Result as JToken).ToObject<Dictionary<TransmitterID, double>>();
        }

        public void SetTxPowerSetpoint(TransmitterID id, double powerSetpoint_dBm)
        {
            // Transmitter id first, then the setpoint.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetTxPowerSetpoint", id, powerSetpoint_dBm));
        }

        public void SetTxFrequency(TransmitterID id, double freq_kHz)
        {
            // Transmitter id first, then the frequency.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetTxFrequency", id, freq_kHz));
        }

        public bool StartHotSwapping()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "StartHotSwapping"));
            // StartHotSwapping and StopHotSwapping each return the server's bool reply.
            return (result.Result as JToken).ToObject<bool>();
        }

        public bool StopHotSwapping()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "StopHotSwapping"));
            // The bool reply is returned as sent.
            return (result.Result as JToken).ToObject<bool>();
        }

        public bool GetHotSwapping()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetHotSwapping"));
            // Reads the state without changing it.
            return (result.Result as JToken).ToObject<bool>();
        }

        public int GetBatteryPercentage()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetBatteryPercentage"));
            // The reply is converted to int.
            return (result.Result as JToken).ToObject<int>();
        }

        public int GetBatteryCapacity()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetBatteryCapacity"));
            // The reply is converted to int.
            return (result.Result as JToken).ToObject<int>();
        }

        public bool InitialiseBatteryEeprom(string serialNumber, DateTime manufactureDate, int unitOnSec, int rfOnSec, BatteryType batteryType)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "InitialiseBatteryEeprom", serialNumber, manufactureDate, unitOnSec, rfOnSec, batteryType));
            // Five arguments in order: serial number, manufacture date, unit-on seconds, RF-on
            // seconds, battery type.
            return (result.Result as JToken).ToObject<bool>();
        }

        public void SetBatteryUnitOnSeconds(int seconds)
        {
            // A single count of seconds.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetBatteryUnitOnSeconds", seconds));
        }

        public int GetBatteryUnitOnSeconds()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetBatteryUnitOnSeconds"));
            // The reply is converted to int.
            return (result.Result as JToken).ToObject<int>();
        }

        public void SetBatteryRfOnSeconds(int seconds)
        {
            // A single count of seconds.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetBatteryRfOnSeconds", seconds));
        }

        public int GetBatteryRfOnSeconds()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetBatteryRfOnSeconds"));
            // The reply is converted to int.
            return (result.Result as JToken).ToObject<int>();
        }

        public string GetBatterySerialNumber()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetBatterySerialNumber"));
            // The reply is converted to a string.
            return (result.Result as JToken).ToObject<string>();
        }

        public DateTime GetBatteryManufactureDate()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetBatteryManufactureDate"));
            // Json.NET reads the DateTime from the reply token.
            return (result.Result as JToken).ToObject<DateTime>();
        }

        public int GetTotalUnitOnSeconds()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetTotalUnitOnSeconds"));
            // The reply is converted to int.
            return (result.Result as JToken).ToObject<int>();
        }

        public int GetTotalRfOnSeconds()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetTotalRfOnSeconds"));
            // The reply is converted to int.
            return (result.Result as JToken).ToObject<int>();
        }

        public BatteryEepromState GetBatteryEepromState()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetBatteryEepromState"));
            // The reply is converted to BatteryEepromState.
            return (result.Result as JToken).ToObject<BatteryEepromState>();
        }

        public void StartTxPowerSweep(bool sweepTx1, bool sweepTx2, Range txRange_dBm, double step_dB, int sweepCount)
        {
            // Arguments in order: the two sweep flags, the range as one Range, the step, then the
            // sweep count.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "StartTxPowerSweep", sweepTx1, sweepTx2, txRange_dBm, step_dB, sweepCount));
        }

        public void StopTxPowerSweep()
        {
            // No arguments.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "StopTxPowerSweep"));
        }

        public void SaveTxPowerSweepResult(string filename)
        {
            // A single file name.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SaveTxPowerSweepResult", filename));
        }

        public Version CheckUpdates()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "CheckUpdates"));
            // The reply is converted to System.Version; ApplyUpdate sends a value of the same
            // type.
            return (result.Result as JToken).ToObject<Version>();
        }

        public bool ApplyUpdate(Version version)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "ApplyUpdate", version));
            // A single Version argument; the server's bool reply is returned.
            return (result.Result as JToken).ToObject<bool>();
        }

        public void SetClock(DateTime time)
        {
            // A single DateTime argument.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetClock", time));
        }

        public NetDeviceData GetNetDeviceData()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetNetDeviceData"));
            // The reply is converted to NetDeviceData.
            return (result.Result as JToken).ToObject<NetDeviceData>();
        }

        public void EnableWiFiHotspot(bool enable)
        {
            // A single flag.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "EnableWiFiHotspot", enable));
        }

        public void SetWiFiHotspotConfiguration(string ssid, string region, int channel)
        {
            // SSID, region and channel, in that order.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetWiFiHotspotConfiguration", ssid, region, channel));
        }

        public string GetWifiModuleFccId()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetWifiModuleFccId"));
            // The reply is converted to a string.
            return (result.Result as JToken).ToObject<string>();
        }

        public List<DriveData> GetDrives()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetDrives"));
            // The reply array becomes a list of DriveData.
            return (result.Result as JToken).ToObject<List<DriveData>>();
        }

        public List<FileData> GetFiles(string path)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetFiles", path));
            // A single path; the reply becomes a list of FileData.
            return (result.Result as JToken).ToObject<List<FileData>>();
        }

        public List<FileData> GetFilesWithExtensions(string path, List<string> extensions)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetFilesWithExtensions", path, extensions));
            // The path and the extension list are the two arguments.
            return (result.Result as JToken).ToObject<List<FileData>>();
        }

        public void DeleteFile(string path)
        {
            // DeleteFile, DeleteAllInDirectory and DeleteDirectory each take a single path.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "DeleteFile", path));
        }

        public void DeleteAllInDirectory(string path)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "DeleteAllInDirectory", path));
        }

        public void DeleteDirectory(string path)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "DeleteDirectory", path));
        }

        public void RenameFileSystemEntry(string sourcePath, string destinationPath)
        {
            // The source path, then the destination path.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "RenameFileSystemEntry", sourcePath, destinationPath));
        }

        public void CreateDirectory(string path)
        {
            // A single path.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "CreateDirectory", path));
        }

        public void SetUsbStorageOn(bool on)
        {
            // A single flag.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetUsbStorageOn", on));
        }

        public byte[] GetScaledImage(string filename, int width, int height)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetScaledImage", filename, width, height));
            // The file name, width and height are sent, and image bytes come back.
            return (result.Result as JToken).ToObject<byte[]>();
        }

        public void CreateInstrumentXml(string model, string build, string serialNumber, string coreConf, string stateConf)
        {
            // Five strings in the order model, build, serial number, core config, state config.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "CreateInstrumentXml", model, build, serialNumber, coreConf, stateConf));
        }

        public void StartTxCalPoint(TransmitterID id, double attenuator_dB, TxPowerLevel val)
        {
            // Id, attenuator and power level, in that order. StopTxCalPoint with the same id
            // returns a double.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "StartTxCalPoint", id, attenuator_dB, val));
        }

        public double StopTxCalPoint(TransmitterID id)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "StopTxCalPoint", id));
            // A single transmitter id; the reply is converted to double.
            return (result.Result as JToken).ToObject<double>();
        }

        public double GetRxCalPoint(int averages)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetRxCalPoint", averages));
            // The averages count is sent as an int, and the result is a double.
            return (result.Result as JToken).ToObject<double>();
        }

        /// <summary>
        /// Json.NET maps the two values to Item1 and Item2, so the server's reply must use that
        /// shape.
        /// </summary>
        public Tuple<double, double> DoRlCalPoint(TransmitterID id, double attenuator_dB, int settlingDelay_ms)
        {
            // Id, attenuator and settling delay, in that order.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "DoRlCalPoint", id, attenuator_dB, settlingDelay_ms));
            return (result.Result as JToken).ToObject<Tuple<double, double>>();
        }

        public double GetRxInstantRawPower()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetRxInstantRawPower"));
            // No arguments; the reply is converted to double.
            return (result.Result as JToken).ToObject<double>();
        }

        public void SetControlMode(ControlMode mode)
        {
            // A single ControlMode argument.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetControlMode", mode));
        }

        public void SetPowerControlEnabled(bool enabled)
        {
            // A single flag.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetPowerControlEnabled", enabled));
        }

        public void SetMonitorPortMode(MonitorPortMode mode)
        {
            // A single MonitorPortMode argument.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetMonitorPortMode", mode));
        }

        public void EnableOvershootAvoidance(TransmitterID id, bool enable)
        {
            // The transmitter id, then the flag.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "EnableOvershootAvoidance", id, enable));
        }

        public bool HasAllTxCalData()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "HasAllTxCalData"));
            // The bool reply is returned as sent.
            return (result.Result as JToken).ToObject<bool>();
        }

        public void SetTxAttenuator(TransmitterID id, double attenuator_dB)
        {
            // The transmitter id, then the attenuator value.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetTxAttenuator", id, attenuator_dB));
        }

        public void SetTxSynthPower(TransmitterID id, TxPowerLevel val)
        {
            // The transmitter id, then the power level; GetTxSynthPower reads it back as the same
            // type.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetTxSynthPower", id, val));
        }

        public TxPowerLevel GetTxSynthPower(TransmitterID id)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetTxSynthPower", id));
            // The reply is converted to TxPowerLevel.
            return (result.Result as JToken).ToObject<TxPowerLevel>();
        }

        public double GetTxInstantRawPower(TransmitterID id)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetTxInstantRawPower", id));
            // GetTxInstantRawPower, GetTxCachedRawPower and GetTxRawReversePower share one shape:
            // an id in, a double out.
            return (result.Result as JToken).ToObject<double>();
        }

        public double GetTxCachedRawPower(TransmitterID id)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetTxCachedRawPower", id));
            return (result.Result as JToken).ToObject<double>();
        }

        public double GetTxRawReversePower(TransmitterID id)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetTxRawReversePower", id));
            return (result.Result as JToken).ToObject<double>();
        }

        public bool ForceChargerOff(bool off)
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "ForceChargerOff", off));
            // Returns the server's bool reply; GetChargerForcedOff reads the state separately.
            return (result.Result as JToken).ToObject<bool>();
        }

        public bool GetChargerForcedOff()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetChargerForcedOff"));
            // The bool reply is returned as sent.
            return (result.Result as JToken).ToObject<bool>();
        }

        public int GetPortConfigurationId()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetPortConfigurationId"));
            // The reply is converted to int.
            return (result.Result as JToken).ToObject<int>();
        }

        public void SetPortConfigurationId(int portConfigurationId)
        {
            // A single int argument.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetPortConfigurationId", portConfigurationId));
        }

        public void SetBandName(string bandName)
        {
            // A single band name.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetBandName", bandName));
        }

        public void SetPortConfigurationIdAndBandName(int portConfigurationId, string bandName)
        {
            // Both values go in one call, so the server receives them together instead of as two
            // requests.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetPortConfigurationIdAndBandName", portConfigurationId, bandName));
        }

        public bool GetDc12vOn()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetDc12vOn"));
            // The bool reply is returned as sent.
            return (result.Result as JToken).ToObject<bool>();
        }

        public void SetDc12vOn(bool on)
        {
            // A single flag.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "SetDc12vOn", on));
        }

        /// <summary>
        /// Nullable, so an absent reading comes back as null instead of failing the conversion.
        /// </summary>
        public double? GetPimPalTemperature()
        {
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "GetPimPalTemperature"));
            return (result.Result as JToken).ToObject<double?>();
        }

        public void StartPimPalSweep(CharacterisationConfiguration configuration, Sweep sweep, SweepType type)
        {
            // The configuration, the Sweep and the SweepType are the three arguments; Sweep comes
            // from PimPalClient through the alias at the top of the file.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "StartPimPalSweep", configuration, sweep, type));
        }

        public void StopPimPalSweep()
        {
            // No arguments.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "StopPimPalSweep"));
        }

        public void CheckConnectedPimPal()
        {
            // No arguments.
            CallResultMessage result = _Call(new CallMessage(KeyGenerator.Generate(16), "CheckConnectedPimPal"));
        }

        /// <summary>
        /// Backing delegate for the RtfSweepResult event below. All the events that follow use the
        /// same pattern.
        /// </summary>
        event RtfSweepResultEventHandler _RtfSweepResult;

        /// <summary>
        /// Subscribe is sent only when the first handler is added, and Unsubscribe only when the
        /// last one is removed, and neither is sent while disconnected. Handlers added while
        /// disconnected are requested later by _Subscribe during Open.
        /// </summary>
        public event RtfSweepResultEventHandler RtfSweepResult
        {
            add
            {
                // The count is taken before adding: only a change from no handlers to some
                // handlers needs a Subscribe.
                bool hadNoHandlers = _RtfSweepResult == null;
                _RtfSweepResult += value;

                // IsConnected is tested instead of _state, so the add accessor never takes _lock.
                if (hadNoHandlers && _transport.IsConnected)
                {
                    // Sent directly with Send rather than through _Call, so no call id is
                    // registered and no reply is awaited.
                    _transport.Send(new SubscribeMessage("RtfSweepResult").ToJson());
                }
            }

            remove
            {
                _RtfSweepResult -= value;

                // After the removal the list is empty, so the server is told to stop sending this
                // event.
                if (_RtfSweepResult == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("RtfSweepResult").ToJson());
                }
            }
        }

        /// <summary>
        /// Invoked from _OnEvent on a pool thread, never on the thread that opened the client.
        /// </summary>
        protected virtual void OnRtfSweepResult(RtfSweepResultEventArgs e)
        {
            // The handlers run synchronously on the task that parsed the message, one after
            // another.
            _RtfSweepResult?.Invoke(e);
        }

        /// <summary>
        /// Backing delegate that _Subscribe tests and OnPimPalSweepProgress invokes.
        /// </summary>
        event PimPalSweepProgressEventHandler _PimPalSweepProgress;

        public event PimPalSweepProgressEventHandler PimPalSweepProgress
        {
            add
            {
                // Same pattern as RtfSweepResult: the null test before += decides whether a
                // Subscribe is needed.
                bool hadNoHandlers = _PimPalSweepProgress == null;
                _PimPalSweepProgress += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("PimPalSweepProgress").ToJson());
                }
            }

            remove
            {
                _PimPalSweepProgress -= value;

                if (_PimPalSweepProgress == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("PimPalSweepProgress").ToJson());
                }
            }
        }

        protected virtual void OnPimPalSweepProgress(SweepProgressEventArgs e)
        {
            // Handlers receive the PimPalClient SweepProgressEventArgs that _OnEvent converted.
            _PimPalSweepProgress?.Invoke(e);
        }

        event PimPalSweepResultEventHandler _PimPalSweepResult;

        public event PimPalSweepResultEventHandler PimPalSweepResult
        {
            add
            {
                bool hadNoHandlers = _PimPalSweepResult == null;
                _PimPalSweepResult += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("PimPalSweepResult").ToJson());
                }
            }

            remove
            {
                _PimPalSweepResult -= value;

                if (_PimPalSweepResult == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("PimPalSweepResult").ToJson());
                }
            }
        }

        protected virtual void OnPimPalSweepResult(SweepResultEventArgs e)
        {
            // Handlers receive the SweepResultEventArgs that _OnEvent converted from Args[0].
            _PimPalSweepResult?.Invoke(e);
        }

        event PimPalConnectedEventHandler _PimPalConnected;

        public event PimPalConnectedEventHandler PimPalConnected
        {
            add
            {
                bool hadNoHandlers = _PimPalConnected == null;
                _PimPalConnected += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("PimPalConnected").ToJson());
                }
            }

            remove
            {
                _PimPalConnected -= value;

                if (_PimPalConnected == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("PimPalConnected").ToJson());
                }
            }
        }

        protected virtual void OnPimPalConnected(string serialNumber, string model)
        {
            // The serial number and the model are passed on in the order _OnEvent read them from
            // Args[0] and Args[1].
            _PimPalConnected?.Invoke(serialNumber, model);
        }

        event PimPalDisconnectedEventHandler _PimPalDisconnected;

        public event PimPalDisconnectedEventHandler PimPalDisconnected
        {
            add
            {
                bool hadNoHandlers = _PimPalDisconnected == null;
                _PimPalDisconnected += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("PimPalDisconnected").ToJson());
                }
            }

            remove
            {
                _PimPalDisconnected -= value;

                if (_PimPalDisconnected == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("PimPalDisconnected").ToJson());
                }
            }
        }

        protected virtual void OnPimPalDisconnected(string serialNumber)
        {
            // The serial number from Args[0] is the only value passed on.
            _PimPalDisconnected?.Invoke(serialNumber);
        }

        event RlCheckFailedEventHandler _RlCheckFailed;

        public event RlCheckFailedEventHandler RlCheckFailed
        {
            add
            {
                bool hadNoHandlers = _RlCheckFailed == null;
                _RlCheckFailed += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("RlCheckFailed").ToJson());
                }
            }

            remove
            {
                _RlCheckFailed -= value;

                if (_RlCheckFailed == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("RlCheckFailed").ToJson());
                }
            }
        }

        protected virtual void OnRlCheckFailed(RlFailureSource source, List<FrontPort> ports)
        {
            // ports is the list converted from Args[1]; every handler receives that same list
            // object.
            _RlCheckFailed?.Invoke(source, ports);
        }

        event ShuttingDownEventHandler _ShuttingDown;

        public event ShuttingDownEventHandler ShuttingDown
        {
            add
            {
                bool hadNoHandlers = _ShuttingDown == null;
                _ShuttingDown += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("ShuttingDown").ToJson());
                }
            }

            remove
            {
                _ShuttingDown -= value;

                if (_ShuttingDown == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("ShuttingDown").ToJson());
                }
            }
        }

        protected virtual void OnShuttingDown(ShutdownOptions option)
        {
            // The option converted from Args[0] is passed on.
            _ShuttingDown?.Invoke(option);
        }

        event SettingsChangedEventHandler _SettingsChanged;

        public event SettingsChangedEventHandler SettingsChanged
        {
            add
            {
                // The name sent here matches the strings in _Subscribe and _OnEvent, so all three
                // have to change together.
                bool hadNoHandlers = _SettingsChanged == null;
                _SettingsChanged += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("SettingsChanged").ToJson());
                }
            }

            remove
            {
                _SettingsChanged -= value;

                if (_SettingsChanged == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("SettingsChanged").ToJson());
                }
            }
        }

        protected virtual void OnSettingsChanged(string property, object value)
        {
            // value is whatever ToObject<object> produced in _OnEvent.
            _SettingsChanged?.Invoke(property, value);
        }

        /// <summary>
        /// Backing delegate for SweepProgress. Its arguments come positionally from the event
        /// message, in the order given in _OnEvent.
        /// </summary>
        event SweepProgressEventHandler _SweepProgress;

        public event SweepProgressEventHandler SweepProgress
        {
            add
            {
                bool hadNoHandlers = _SweepProgress == null;
                _SweepProgress += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("SweepProgress").ToJson());
                }
            }

            remove
            {
                _SweepProgress -= value;

                if (_SweepProgress == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("SweepProgress").ToJson());
                }
            }
        }

        protected virtual void OnSweepProgress(int sweepNumber, double progress, bool finished, int sweepIndex, int sweepCount, string ex)
        {
            // ex is passed as a string, not as an Exception object.
            _SweepProgress?.Invoke(sweepNumber, progress, finished, sweepIndex, sweepCount, ex);
        }

        event TxPowerSweepProgressEventHandler _TxPowerSweepProgress;

        public event TxPowerSweepProgressEventHandler TxPowerSweepProgress
        {
            add
            {
                bool hadNoHandlers = _TxPowerSweepProgress == null;
                _TxPowerSweepProgress += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("TxPowerSweepProgress").ToJson());
                }
            }

            remove
            {
                _TxPowerSweepProgress -= value;

                if (_TxPowerSweepProgress == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("TxPowerSweepProgress").ToJson());
                }
            }
        }

        protected virtual void OnTxPowerSweepProgress(double progress_dBm, bool finished, int sweepIndex, int sweepCount, string ex)
        {
            // progress_dBm takes the first slot here, where SweepProgress puts its sweep number.
            _TxPowerSweepProgress?.Invoke(progress_dBm, finished, sweepIndex, sweepCount, ex);
        }

        event BandPortPairChangedEventHandler _BandPortPairChanged;

        public event BandPortPairChangedEventHandler BandPortPairChanged
        {
            add
            {
                bool hadNoHandlers = _BandPortPairChanged == null;
                _BandPortPairChanged += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("BandPortPairChanged").ToJson());
                }
            }

            remove
            {
                _BandPortPairChanged -= value;

                if (_BandPortPairChanged == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("BandPortPairChanged").ToJson());
                }
            }
        }

        protected virtual void OnBandPortPairChanged(string bandPortPairName, string bandName, int portConfigurationId, string portConfigurationName)
        {
            // The four values are passed on in the order _OnEvent read them.
            _BandPortPairChanged?.Invoke(bandPortPairName, bandName, portConfigurationId, portConfigurationName);
        }

        event TagsLoadedEventHandler _TagsLoaded;

        public event TagsLoadedEventHandler TagsLoaded
        {
            add
            {
                bool hadNoHandlers = _TagsLoaded == null;
                _TagsLoaded += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("TagsLoaded").ToJson());
                }
            }

            remove
            {
                _TagsLoaded -= value;

                if (_TagsLoaded == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("TagsLoaded").ToJson());
                }
            }
        }

        protected virtual void OnTagsLoaded(HashSet<string> tags)
        {
            // The set converted from Args[0] is passed on.
            _TagsLoaded?.Invoke(tags);
        }

        event TagsSetEventHandler _TagsSet;

        public event TagsSetEventHandler TagsSet
        {
            add
            {
                bool hadNoHandlers = _TagsSet == null;
                _TagsSet += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("TagsSet").ToJson());
                }
            }

            remove
            {
                _TagsSet -= value;

                if (_TagsSet == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("TagsSet").ToJson());
                }
            }
        }

        protected virtual void OnTagsSet(HashSet<string> tags)
        {
            // Same argument type as TagsLoaded.
            _TagsSet?.Invoke(tags);
        }

        event TagAddedEventHandler _TagAdded;

        public event TagAddedEventHandler TagAdded
        {
            add
            {
                bool hadNoHandlers = _TagAdded == null;
                _TagAdded += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("TagAdded").ToJson());
                }
            }

            remove
            {
                _TagAdded -= value;

                if (_TagAdded == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("TagAdded").ToJson());
                }
            }
        }

        protected virtual void OnTagAdded(string tag)
        {
            // The single tag string is passed on.
            _TagAdded?.Invoke(tag);
        }

        event TagRemovedEventHandler _TagRemoved;

        public event TagRemovedEventHandler TagRemoved
        {
            add
            {
                bool hadNoHandlers = _TagRemoved == null;
                _TagRemoved += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("TagRemoved").ToJson());
                }
            }

            remove
            {
                _TagRemoved -= value;

                if (_TagRemoved == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("TagRemoved").ToJson());
                }
            }
        }

        protected virtual void OnTagRemoved(string tag)
        {
            // The single tag string is passed on.
            _TagRemoved?.Invoke(tag);
        }

        event CurrentTagsSetEventHandler _CurrentTagsSet;

        public event CurrentTagsSetEventHandler CurrentTagsSet
        {
            add
            {
                bool hadNoHandlers = _CurrentTagsSet == null;
                _CurrentTagsSet += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("CurrentTagsSet").ToJson());
                }
            }

            remove
            {
                _CurrentTagsSet -= value;

                if (_CurrentTagsSet == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("CurrentTagsSet").ToJson());
                }
            }
        }

        protected virtual void OnCurrentTagsSet(List<string> tags)
        {
            // The ordered list is passed on unchanged.
            _CurrentTagsSet?.Invoke(tags);
        }

        event CurrentTagAddedEventHandler _CurrentTagAdded;

        public event CurrentTagAddedEventHandler CurrentTagAdded
        {
            add
            {
                bool hadNoHandlers = _CurrentTagAdded == null;
                _CurrentTagAdded += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("CurrentTagAdded").ToJson());
                }
            }

            remove
            {
                _CurrentTagAdded -= value;

                if (_CurrentTagAdded == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("CurrentTagAdded").ToJson());
                }
            }
        }

        protected virtual void OnCurrentTagAdded(int index, string tag)
        {
            // The index, then the tag.
            _CurrentTagAdded?.Invoke(index, tag);
        }

        event CurrentTagRemovedEventHandler _CurrentTagRemoved;

        public event CurrentTagRemovedEventHandler CurrentTagRemoved
        {
            add
            {
                bool hadNoHandlers = _CurrentTagRemoved == null;
                _CurrentTagRemoved += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("CurrentTagRemoved").ToJson());
                }
            }

            remove
            {
                _CurrentTagRemoved -= value;

                if (_CurrentTagRemoved == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("CurrentTagRemoved").ToJson());
                }
            }
        }

        protected virtual void OnCurrentTagRemoved(int index, string tag)
        {
            // The index, then the tag.
            _CurrentTagRemoved?.Invoke(index, tag);
        }

        event CurrentTagMovedEventHandler _CurrentTagMoved;

        public event CurrentTagMovedEventHandler CurrentTagMoved
        {
            add
            {
                bool hadNoHandlers = _CurrentTagMoved == null;
                _CurrentTagMoved += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("CurrentTagMoved").ToJson());
                }
            }

            remove
            {
                _CurrentTagMoved -= value;

                if (_CurrentTagMoved == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("CurrentTagMoved").ToJson());
                }
            }
        }

        protected virtual void OnCurrentTagMoved(string tag, int indexFrom, int indexTo)
        {
            // The tag, then the from index and the to index.
            _CurrentTagMoved?.Invoke(tag, indexFrom, indexTo);
        }

        event CurrentTagsClearedEventHandler _CurrentTagsCleared;

        public event CurrentTagsClearedEventHandler CurrentTagsCleared
        {
            add
            {
                bool hadNoHandlers = _CurrentTagsCleared == null;
                _CurrentTagsCleared += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("CurrentTagsCleared").ToJson());
                }
            }

            remove
            {
                _CurrentTagsCleared -= value;

                if (_CurrentTagsCleared == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("CurrentTagsCleared").ToJson());
                }
            }
        }

        /// <summary>
        /// This event has no arguments; the message's argument list is not read.
        /// </summary>
        protected virtual void OnCurrentTagsCleared()
        {
            _CurrentTagsCleared?.Invoke();
        }

        event NotificationAddedEventHandler _NotificationAdded;

        public event NotificationAddedEventHandler NotificationAdded
        {
            add
            {
                bool hadNoHandlers = _NotificationAdded == null;
                _NotificationAdded += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("NotificationAdded").ToJson());
                }
            }

            remove
            {
                _NotificationAdded -= value;

                if (_NotificationAdded == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("NotificationAdded").ToJson());
                }
            }
        }

        protected virtual void OnNotificationAdded(Notification n)
        {
            // The notification converted from Args[0] is passed on.
            _NotificationAdded?.Invoke(n);
        }

        event NotificationRemovedEventHandler _NotificationRemoved;

        public event NotificationRemovedEventHandler NotificationRemoved
        {
            add
            {
                bool hadNoHandlers = _NotificationRemoved == null;
                _NotificationRemoved += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("NotificationRemoved").ToJson());
                }
            }

            remove
            {
                _NotificationRemoved -= value;

                if (_NotificationRemoved == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("NotificationRemoved").ToJson());
                }
            }
        }

        protected virtual void OnNotificationRemoved(int id)
        {
            // Only the numeric id is passed on.
            _NotificationRemoved?.Invoke(id);
        }

        event NotificationsClearedEventHandler _NotificationsCleared;

        public event NotificationsClearedEventHandler NotificationsCleared
        {
            add
            {
                bool hadNoHandlers = _NotificationsCleared == null;
                _NotificationsCleared += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("NotificationsCleared").ToJson());
                }
            }

            remove
            {
                _NotificationsCleared -= value;

                if (_NotificationsCleared == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("NotificationsCleared").ToJson());
                }
            }
        }

        protected virtual void OnNotificationsCleared()
        {
            // No arguments are passed.
            _NotificationsCleared?.Invoke();
        }

        event ReportItemAddedEventHandler _ReportItemAdded;

        public event ReportItemAddedEventHandler ReportItemAdded
        {
            add
            {
                bool hadNoHandlers = _ReportItemAdded == null;
                _ReportItemAdded += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("ReportItemAdded").ToJson());
                }
            }

            remove
            {
                _ReportItemAdded -= value;

                if (_ReportItemAdded == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("ReportItemAdded").ToJson());
                }
            }
        }

        protected virtual void OnReportItemAdded(string id)
        {
            // The item id is passed on.
            _ReportItemAdded?.Invoke(id);
        }

        event ReportItemUpdatedEventHandler _ReportItemUpdated;

        public event ReportItemUpdatedEventHandler ReportItemUpdated
        {
            add
            {
                bool hadNoHandlers = _ReportItemUpdated == null;
                _ReportItemUpdated += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("ReportItemUpdated").ToJson());
                }
            }

            remove
            {
                _ReportItemUpdated -= value;

                if (_ReportItemUpdated == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("ReportItemUpdated").ToJson());
                }
            }
        }

        protected virtual void OnReportItemUpdated(string id)
        {
            // The item id is passed on.
            _ReportItemUpdated?.Invoke(id);
        }

        event ReportItemRemovedEventHandler _ReportItemRemoved;

        public event ReportItemRemovedEventHandler ReportItemRemoved
        {
            add
            {
                bool hadNoHandlers = _ReportItemRemoved == null;
                _ReportItemRemoved += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("ReportItemRemoved").ToJson());
                }
            }

            remove
            {
                _ReportItemRemoved -= value;

                if (_ReportItemRemoved == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("ReportItemRemoved").ToJson());
                }
            }
        }

        protected virtual void OnReportItemRemoved(string id)
        {
            // The item id is passed on.
            _ReportItemRemoved?.Invoke(id);
        }

        event ReportItemMovedEventHandler _ReportItemMoved;

        public event ReportItemMovedEventHandler ReportItemMoved
        {
            add
            {
                bool hadNoHandlers = _ReportItemMoved == null;
                _ReportItemMoved += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("ReportItemMoved").ToJson());
                }
            }

            remove
            {
                _ReportItemMoved -= value;

                if (_ReportItemMoved == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("ReportItemMoved").ToJson());
                }
            }
        }

        protected virtual void OnReportItemMoved(string id, int newPosition)
        {
            // The item id, then the new position.
            _ReportItemMoved?.Invoke(id, newPosition);
        }

        event ReportSiteDetailsChangedEventHandler _ReportSiteDetailsChanged;

        public event ReportSiteDetailsChangedEventHandler ReportSiteDetailsChanged
        {
            add
            {
                bool hadNoHandlers = _ReportSiteDetailsChanged == null;
                _ReportSiteDetailsChanged += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("ReportSiteDetailsChanged").ToJson());
                }
            }

            remove
            {
                _ReportSiteDetailsChanged -= value;

                if (_ReportSiteDetailsChanged == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("ReportSiteDetailsChanged").ToJson());
                }
            }
        }

        protected virtual void OnReportSiteDetailsChanged(ReportSiteDetails siteDetails)
        {
            // The site details converted from Args[0] are passed on.
            _ReportSiteDetailsChanged?.Invoke(siteDetails);
        }

        event ReportOpenedEventHandler _ReportOpened;

        public event ReportOpenedEventHandler ReportOpened
        {
            add
            {
                bool hadNoHandlers = _ReportOpened == null;
                _ReportOpened += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("ReportOpened").ToJson());
                }
            }

            remove
            {
                _ReportOpened -= value;

                if (_ReportOpened == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("ReportOpened").ToJson());
                }
            }
        }

        protected virtual void OnReportOpened()
        {
            // No arguments are passed.
            _ReportOpened?.Invoke();
        }

        event ContractorLogoChangedEventHandler _ContractorLogoChanged;

        public event ContractorLogoChangedEventHandler ContractorLogoChanged
        {
            add
            {
                bool hadNoHandlers = _ContractorLogoChanged == null;
                _ContractorLogoChanged += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("ContractorLogoChanged").ToJson());
                }
            }

            remove
            {
                _ContractorLogoChanged -= value;

                if (_ContractorLogoChanged == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("ContractorLogoChanged").ToJson());
                }
            }
        }

        protected virtual void OnContractorLogoChanged(byte[] logo)
        {
            // The logo bytes decoded in _OnEvent are passed on.
            _ContractorLogoChanged?.Invoke(logo);
        }

        event RtfCalibrationUpdatedEventHandler _RtfCalibrationUpdated;

        public event RtfCalibrationUpdatedEventHandler RtfCalibrationUpdated
        {
            add
            {
                bool hadNoHandlers = _RtfCalibrationUpdated == null;
                _RtfCalibrationUpdated += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("RtfCalibrationUpdated").ToJson());
                }
            }

            remove
            {
                _RtfCalibrationUpdated -= value;

                if (_RtfCalibrationUpdated == null && _transport.IsConnected)
                {
                    _transport.Send(new UnsubscribeMessage("RtfCalibrationUpdated").ToJson());
                }
            }
        }

        protected virtual void OnRtfCalibrationUpdated(bool success)
        {
            // success is the single bool argument.
            _RtfCalibrationUpdated?.Invoke(success);
        }

        event RtfCalUpdateProgressEventHandler _RtfCalUpdateProgress;

        public event RtfCalUpdateProgressEventHandler RtfCalUpdateProgress
        {
            add
            {
                bool hadNoHandlers = _RtfCalUpdateProgress == null;
                _RtfCalUpdateProgress += value;

                if (hadNoHandlers && _transport.IsConnected)
                {
                    _transport.Send(new SubscribeMessage("RtfCalUpdateProgress").ToJson());
                }
            }

            remove
            {
                _RtfCalUpdateProgress -= value;

                if (_RtfCalUpdateProgress == null && _transport.IsConnected)
                {
                    // Last of the events; it follows the same unsubscribe rule as the rest.
                    _transport.Send(new UnsubscribeMessage("RtfCalUpdateProgress").ToJson());
                }
            }
        }

        protected virtual void OnRtfCalUpdateProgress(int progress)
        {
            // progress is the int read from Args[0].
            _RtfCalUpdateProgress?.Invoke(progress);
        }
    }
}
