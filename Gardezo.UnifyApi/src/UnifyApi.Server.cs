/*
 * Implements the server side of a JSON-array message protocol over one or more transports, leaving
 * the actual device, measurement, calibration, state and report work to a subclass. Transport
 * events come in through three handlers. A connect assigns a generated connection id to the
 * session and sends a welcome message, each incoming text is parsed and routed by its leading type
 * code, and a disconnect drops the id and all of its event subscriptions. Calls are dispatched by
 * name to private unpacking methods, which read positional JSON arguments, invoke the matching
 * abstract method and send back the result or exception under the call's id. Byte streams in
 * either direction pass through proxy objects registered under a stream id, and subclass
 * notifications go to the connections that subscribed to each named event; the maps that change
 * after construction are concurrent dictionaries because thread-pool tasks share them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Gardezo.UnifyApi
{
    public abstract class Server
    {
        /// <summary>
        /// Stays null until Configure runs; Start and Stop both iterate it, so calling either of
        /// them before Configure throws NullReferenceException.
        /// </summary>
        private List<ServerTransport> _transports;


        /// <summary>
        /// Protocol name and version are fixed here and have private setters, so a subclass can
        /// supply only SoftwareVersion; all three values go out in each welcome message.
        /// </summary>
        protected Server()
        {
            ProtocolName = "UnifyApi";
            ProtocolVersion = "3.1.0";
        }

        /// <summary>
        /// Wraps the single transport in a new list so that the one-transport case goes through
        /// exactly the same wiring as the list overload.
        /// </summary>
        protected void Configure(ServerTransport transport)
        {
            Configure(new List<ServerTransport>()
            {
                transport
            });
        }

        /// <summary>
        /// Keeps the list by reference and attaches the three handlers to every transport in it. A
        /// transport added to the list later would be started by Start without its handlers
        /// attached. Calling Configure again replaces the list that Start and Stop walk, but
        /// nothing detaches the handlers on the earlier transports, so those transports still feed
        /// this server.
        /// </summary>
        protected void Configure(List<ServerTransport> transports)
        {
            _transports = transports;
            foreach (var transport in _transports)
            {
                transport.Connected += _OnConnected;
                transport.Disconnected += _OnDisconnected;
                transport.MessageReceived += _OnMessageReceived;
            }
        }

        public string ProtocolName { get; private set; }
        public string ProtocolVersion { get; private set; }
        public string SoftwareVersion { get; protected set; }
        /// <summary>
        /// Threshold for _Log. Each message's level is compared with it using &gt;=, so the enum's
        /// numeric order decides which messages reach the console.
        /// </summary>
        public LogLevel LogLevel { get; set; }


        /// <summary>
        /// Starts the transports in list order. An override that does not call base.Start leaves
        /// them stopped.
        /// </summary>
        public virtual void Start()
        {
            foreach (var transport in _transports)
            {
                transport.Start();
            }
        }

        /// <summary>
        /// Stops the transports in list order. Nothing is removed from _connections or the
        /// subscription maps here; that cleanup happens only through each transport's Disconnected
        /// event.
        /// </summary>
        public virtual void Stop()
        {
            foreach (var transport in _transports)
            {
                transport.Stop();
            }
        }

        /// <summary>
        /// Runs the handshake on a thread-pool task so the transport's event thread returns at
        /// once. Until TryAdd has run, _OnMessageReceived finds no connection id for this session
        /// and ignores its messages. The subclass hook OnConnected runs only after the welcome has
        /// been handed to the transport.
        /// </summary>
        private void _OnConnected(ServerTransport transport, object session)
        {
            Task.Run(() =>
            {
                // The generated key becomes the connection id. Every abstract method receives it
                // for this session, and it is the key in every event subscription map.
                var connectionId = KeyGenerator.Generate(16);
                _connections.TryAdd(session, connectionId);

                // The welcome carries the new id together with the protocol name, the protocol
                // version and SoftwareVersion, which is null if the subclass never set it.
                var message = new WelcomeMessage(
                    connectionId,
                    ProtocolName,
                    ProtocolVersion,
                    SoftwareVersion);

                transport.Send(session, message.ToJson());
                OnConnected(connectionId);
            });
        }

        /// <summary>
        /// Cleanup also runs on a thread-pool task. Only sessions that completed the connect path
        /// are known; for an unknown session nothing happens and OnDisconnected is not called.
        /// </summary>
        private void _OnDisconnected(ServerTransport transport, object session, Exception error)
        {
            Task.Run(() =>
            {
                if (_connections.TryRemove(session, out var connectionId))
                {
                    // The subclass is told first. The connection's event subscriptions are removed
                    // only after OnDisconnected returns, so events raised in the meantime can
                    // still be sent to this session's transport.
                    OnDisconnected(connectionId, error);
                    // Every event's subscriber map is checked because one connection can be
                    // subscribed to any number of events; TryRemove does nothing for events it
                    // never joined.
                    foreach (var eventSubscribers in _events)
                    {
                        eventSubscribers.Value.TryRemove(connectionId, out var _);
                    }
                }
            });
        }

        protected abstract void OnConnected(string connectionId);

        protected abstract void OnDisconnected(string connectionId, Exception error);

        /// <summary>
        /// Runs on whatever thread the transport raises MessageReceived on. Subscribe, unsubscribe
        /// and all stream messages are handled inline here, in the order this method is invoked.
        /// Calls are handed to a task inside _OnCallMessage, so two calls from one connection may
        /// finish and reply in either order.
        /// </summary>
        private void _OnMessageReceived(ServerTransport transport, object session, string message)
        {
            // Every raw message is logged before any check, including messages from sessions that
            // are then ignored.
            _Log(LogLevel.Debug, "[wellebex] Recv: {0}", message);
            // A message from a session that has no connection id is dropped without a reply.
            if (_connections.TryGetValue(session, out var connectionId))
            {
                try
                {
                    // A message must be a JSON array whose first element is the type code.
                    // Anything else, such as a JSON object or malformed text, throws here; the
                    // failure is only logged and the client gets no reply.
                    var data = JArray.Parse(message);
                    // The token is converted to int and then cast to the enum. The cast does not
                    // check the value, so a code that matches no case below falls through the
                    // switch and the message is silently ignored. A first element that cannot be
                    // converted to int throws.
                    var messageType = (MessageType)(int)data[0];
                    switch (messageType)
                    {
                    // Each message class is built from the whole array and reads its own fields
                    // from it; if its constructor throws, the failure lands in the catch below.
                    case MessageType.Call:
                        _OnCallMessage(new CallMessage(data), transport, session, connectionId);
                        break;
                    case MessageType.Subscribe:
                        _OnSubscribeMessage(new SubscribeMessage(data), transport, session, connectionId);
                        break;
                    case MessageType.Unsubscribe:
                        _OnUnsubscribeMessage(new UnsubscribeMessage(data), transport, session, connectionId);
                        break;
                    // The three data messages (completed, error, next) go to source proxies, which
                    // receive bytes the client pushes. Subscribe and unsubscribe go to sink
                    // proxies, which serve bytes the server produced.
                    case MessageType.StreamCompleted:
                        _OnStreamCompletedMessage(new StreamCompletedMessage(data));
                        break;
                    case MessageType.StreamError:
                        _OnStreamErrorMessage(new StreamErrorMessage(data));
                        break;
                    case MessageType.StreamNext:
                        _OnStreamNextMessage(new StreamNextMessage(data));
                        break;
                    case MessageType.StreamSubscribe:
                        _OnStreamSubscribeMessage(new StreamSubscribeMessage(data));
                        break;
                    case MessageType.StreamUnsubscribe:
                        _OnStreamUnsubscribeMessage(new StreamUnsubscribeMessage(data));
                        break;
                    }
                }
                catch (Exception e)
                {
                    // Only parsing and routing failures reach this catch. Exceptions from the call
                    // itself are raised on the task in _OnCallMessage and handled there.
                    _Log(LogLevel.Error, "[wellebex] Error: {0}", e);
                }
            }
        }

        /// <summary>
        /// Runs the named method on a thread-pool task and answers with one message carrying the
        /// request's CallId: either a result or an error. Exceptions from argument unpacking, from
        /// the subclass override and from an unknown name are all turned into the error reply.
        /// </summary>
        private void _OnCallMessage(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            Task.Run(() =>
            {
                Message response;
                try
                {
                    // Stays null for the void methods, so their success reply carries a null
                    // result.
                    object result = null;
                    // Names match exactly and case-sensitively. A null name matches no case label
                    // and reaches the default case.
                    switch (message.Name)
                    {
                    case "StartScan":
                        __StartScan(message, transport, session, connectionId);
                        break;
                    case "StopScan":
                        __StopScan(message, transport, session, connectionId);
                        break;
                    case "ClearDeviceList":
                        __ClearDeviceList(message, transport, session, connectionId);
                        break;
                    case "AddNetworkDevice":
                        __AddNetworkDevice(message, transport, session, connectionId);
                        break;
                    case "GetDevices":
                        result = __GetDevices(message, transport, session, connectionId);
                        break;
                    case "GetDevice":
                        result = __GetDevice(message, transport, session, connectionId);
                        break;
                    case "GetInstrument":
                        result = __GetInstrument(message, transport, session, connectionId);
                        break;
                    case "ConnectDevice":
                        __ConnectDevice(message, transport, session, connectionId);
                        break;
                    case "DisconnectDevice":
                        __DisconnectDevice(message, transport, session, connectionId);
                        break;
                    case "ResetDeviceState":
                        __ResetDeviceState(message, transport, session, connectionId);
                        break;
                    case "IdentifyDevice":
                        __IdentifyDevice(message, transport, session, connectionId);
                        break;
                    case "SetDeviceLocked":
                        __SetDeviceLocked(message, transport, session, connectionId);
                        break;
                    case "SetDeviceSoundOn":
                        __SetDeviceSoundOn(message, transport, session, connectionId);
                        break;
                    case "SetDevicePort":
                        __SetDevicePort(message, transport, session, connectionId);
                        break;
                    case "GetLimits":
                        result = __GetLimits(message, transport, session, connectionId);
                        break;
                    case "RemoveLimit":
                        __RemoveLimit(message, transport, session, connectionId);
                        break;
                    case "ConfigureLimit":
                        result = __ConfigureLimit(message, transport, session, connectionId);
                        break;
                    case "GetAllTags":
                        result = __GetAllTags(message, transport, session, connectionId);
                        break;
                    case "ClearAllTags":
                        __ClearAllTags(message, transport, session, connectionId);
                        break;
                    case "SetSelectedTest":
                        __SetSelectedTest(message, transport, session, connectionId);
                        break;
                    case "GetSelectedTest":
                        result = __GetSelectedTest(message, transport, session, connectionId);
                        break;
                    case "SetSelectedTrace":
                        __SetSelectedTrace(message, transport, session, connectionId);
                        break;
                    case "GetSelectedTrace":
                        result = __GetSelectedTrace(message, transport, session, connectionId);
                        break;
                    case "StartMeasurement":
                        __StartMeasurement(message, transport, session, connectionId);
                        break;
                    case "StopMeasurement":
                        __StopMeasurement(message, transport, session, connectionId);
                        break;
                    case "GetTests":
                        result = __GetTests(message, transport, session, connectionId);
                        break;
                    case "RemoveTest":
                        __RemoveTest(message, transport, session, connectionId);
                        break;
                    case "ConfigureTest":
                        result = __ConfigureTest(message, transport, session, connectionId);
                        break;
                    case "GetStates":
                        result = __GetStates(message, transport, session, connectionId);
                        break;
                    case "LoadState":
                        __LoadState(message, transport, session, connectionId);
                        break;
                    case "NewState":
                        result = __NewState(message, transport, session, connectionId);
                        break;
                    case "DeleteState":
                        __DeleteState(message, transport, session, connectionId);
                        break;
                    case "RenameState":
                        __RenameState(message, transport, session, connectionId);
                        break;
                    case "SetSettings":
                        result = __SetSettings(message, transport, session, connectionId);
                        break;
                    case "GetSettings":
                        result = __GetSettings(message, transport, session, connectionId);
                        break;
                    case "GetReportLogo":
                        result = __GetReportLogo(message, transport, session, connectionId);
                        break;
                    case "SetReportLogo":
                        __SetReportLogo(message, transport, session, connectionId);
                        break;
                    case "ClearReportLogo":
                        __ClearReportLogo(message, transport, session, connectionId);
                        break;
                    case "GetCalibrations":
                        result = __GetCalibrations(message, transport, session, connectionId);
                        break;
                    case "SetSelectedCalibration":
                        __SetSelectedCalibration(message, transport, session, connectionId);
                        break;
                    case "GetSelectedCalibration":
                        result = __GetSelectedCalibration(message, transport, session, connectionId);
                        break;
                    case "StartCalibrationSweep":
                        __StartCalibrationSweep(message, transport, session, connectionId);
                        break;
                    case "ApplyCalibration":
                        __ApplyCalibration(message, transport, session, connectionId);
                        break;
                    case "ClearCalibration":
                        __ClearCalibration(message, transport, session, connectionId);
                        break;
                    case "CancelCalibration":
                        __CancelCalibration(message, transport, session, connectionId);
                        break;
                    case "StoreCalibration":
                        __StoreCalibration(message, transport, session, connectionId);
                        break;
                    case "LoadCalibration":
                        __LoadCalibration(message, transport, session, connectionId);
                        break;
                    case "GetOSLCalibrationKits":
                        result = __GetOSLCalibrationKits(message, transport, session, connectionId);
                        break;
                    case "SelectOSLCalibrationKit":
                        __SelectOSLCalibrationKit(message, transport, session, connectionId);
                        break;
                    case "NewReport":
                        __NewReport(message, transport, session, connectionId);
                        break;
                    case "ConfigureReport":
                        result = __ConfigureReport(message, transport, session, connectionId);
                        break;
                    case "RecordTrace":
                        __RecordTrace(message, transport, session, connectionId);
                        break;
                    case "RecordImage":
                        __RecordImage(message, transport, session, connectionId);
                        break;
                    case "OpenReport":
                        __OpenReport(message, transport, session, connectionId);
                        break;
                    case "MergeReport":
                        __MergeReport(message, transport, session, connectionId);
                        break;
                    case "SaveReport":
                        result = __SaveReport(message, transport, session, connectionId);
                        break;
                    case "PrintReport":
                        result = __PrintReport(message, transport, session, connectionId);
                        break;
                    case "PrintTrace":
                        result = __PrintTrace(message, transport, session, connectionId);
                        break;
                    default:
                        // An unknown name becomes an error reply through the catch below rather
                        // than a dropped message.
                        throw new Exception($"Method named '{message.Name}' does not exist");
                    }
                    response = new CallResultMessage(message.CallId, result);
                }
                catch (Exception e)
                {
                    _Log(LogLevel.Error, "[wellebex] Error: {0}", e);
                    // The error reply reuses the call's CallId so the client can match it to its
                    // request; the exception object is handed to CallErrorMessage for
                    // serialization.
                    response = new CallErrorMessage(message.CallId, e);
                }
                // Serialization and Send sit outside the try block, so only failures inside the
                // call itself produce an error reply.
                var data = response.ToJson();
                _Log(LogLevel.Debug, "[wellebex] Send: {0}", data);
                // The reply goes back on the same transport and session that the request came in
                // on.
                transport.Send(session, data);
            });
        }
        /// <summary>
        /// Subclass contract. Each method receives the caller's connection id first, and the
        /// private __ methods below supply the remaining arguments from the call's positional JSON
        /// array. Return values become the reply's result, void methods reply with a null result,
        /// and any exception thrown becomes an error reply. Parameters and return values of type
        /// IStreamSource&lt;byte[]&gt; are bridged to the client through stream proxies and are not
        /// serialized directly.
        /// </summary>
        public abstract void StartScan(string connectionId);
        public abstract void StopScan(string connectionId);
        public abstract void ClearDeviceList(string connectionId);
        public abstract void AddNetworkDevice(string connectionId, string host);
        public abstract IList<Device> GetDevices(string connectionId);
        public abstract Device GetDevice(string connectionId, string serialNumber);
        public abstract Instrument GetInstrument(string connectionId, string model);
        public abstract void ConnectDevice(string connectionId, string serialNumber);
        public abstract void DisconnectDevice(string connectionId, string serialNumber);
        public abstract void ResetDeviceState(string connectionId, string serialNumber);
        public abstract void IdentifyDevice(string connectionId, string serialNumber);
        public abstract void SetDeviceLocked(string connectionId, string serialNumber, bool locked);
        public abstract void SetDeviceSoundOn(string connectionId, string serialNumber, bool soundOn);
        public abstract void SetDevicePort(string connectionId, string serialNumber, int port);
        public abstract IList<LimitConfigurationResult> GetLimits(string connectionId);
        public abstract void RemoveLimit(string connectionId, string limitId);
        public abstract LimitConfigurationResult ConfigureLimit(string connectionId, Limit limit, ConfigurationMode configurationMode);
        public abstract IList<string> GetAllTags(string connectionId);
        public abstract void ClearAllTags(string connectionId);
        public abstract void SetSelectedTest(string connectionId, string testId);
        public abstract string GetSelectedTest(string connectionId);
        public abstract void SetSelectedTrace(string connectionId, string traceId);
        public abstract string GetSelectedTrace(string connectionId);
        public abstract void StartMeasurement(string connectionId, bool testReturnLoss);
        public abstract void StopMeasurement(string connectionId);
        public abstract IList<TestConfigurationResult> GetTests(string connectionId);
        public abstract void RemoveTest(string connectionId, string testId);
        public abstract TestConfigurationResult ConfigureTest(string connectionId, Test test, ConfigurationMode configurationMode);
        public abstract IList<string> GetStates(string connectionId);
        public abstract void LoadState(string connectionId, string name);
        public abstract string NewState(string connectionId, string name);
        public abstract void DeleteState(string connectionId, string name);
        public abstract void RenameState(string connectionId, string oldName, string newName);
        public abstract SettingsConfigurationResult SetSettings(string connectionId, Settings settings);
        public abstract Settings GetSettings(string connectionId);
        /// <summary>
        /// Streams returned from this method and from SaveReport, PrintReport and PrintTrace must
        /// expose Headers. These are copied into the reply and extended with a stream-id.
        /// </summary>
        public abstract IStreamSource<byte[]> GetReportLogo(string connectionId);
        /// <summary>
        /// Like the inputs to RecordImage, OpenReport and MergeReport, the logo is a proxy fed by
        /// later StreamNext, StreamCompleted and StreamError messages from the client, not the data
        /// itself.
        /// </summary>
        public abstract void SetReportLogo(string connectionId, IStreamSource<byte[]> logo);
        public abstract void ClearReportLogo(string connectionId);
        public abstract IList<Calibration> GetCalibrations(string connectionId, IList<string> deviceSerialNumbers);
        public abstract void SetSelectedCalibration(string connectionId, string calibrationId);
        public abstract string GetSelectedCalibration(string connectionId);
        public abstract void StartCalibrationSweep(string connectionId, string sweepName);
        public abstract void ApplyCalibration(string connectionId);
        public abstract void ClearCalibration(string connectionId);
        public abstract void CancelCalibration(string connectionId);
        public abstract void StoreCalibration(string connectionId, string name);
        public abstract void LoadCalibration(string connectionId, string name);
        public abstract IList<string> GetOSLCalibrationKits(string connectionId);
        public abstract void SelectOSLCalibrationKit(string connectionId, string calKit);
        public abstract void NewReport(string connectionId);
        public abstract ReportConfiguration ConfigureReport(string connectionId, ReportConfiguration reportConfiguration);
        public abstract void RecordTrace(string connectionId, string traceId, string comment);
        public abstract void RecordImage(string connectionId, IStreamSource<byte[]> image, string comment, IList<string> tags);
        public abstract void OpenReport(string connectionId, IStreamSource<byte[]> report);
        public abstract void MergeReport(string connectionId, IStreamSource<byte[]> report);
        public abstract IStreamSource<byte[]> SaveReport(string connectionId);
        public abstract IStreamSource<byte[]> PrintReport(string connectionId);
        public abstract IStreamSource<byte[]> PrintTrace(string connectionId, string traceId, int width, int height);

        /// <summary>
        /// Registers the connection for one named event. Unknown names and a null name are ignored
        /// without a reply; the null check is needed because Dictionary.TryGetValue throws
        /// ArgumentNullException on a null key. Subscribing twice keeps the first transport and
        /// session because TryAdd does not overwrite.
        /// </summary>
        private void _OnSubscribeMessage(SubscribeMessage message, ServerTransport transport, object session, string connectionId)
        {
            if (message.Name != null && _events.TryGetValue(message.Name, out var subscribers))
            {
                subscribers.TryAdd(connectionId, Tuple.Create(transport, session));
            }
        }

        /// <summary>
        /// Unsubscribing from an unknown name, or from an event the connection never joined, has no
        /// effect. The transport and session parameters are not used.
        /// </summary>
        private void _OnUnsubscribeMessage(UnsubscribeMessage message, ServerTransport transport, object session, string connectionId)
        {
            if (message.Name != null && _events.TryGetValue(message.Name, out var subscribers))
            {
                subscribers.TryRemove(connectionId, out var _);
            }
        }

        /// <summary>
        /// Serializes the event once and sends the same text to each recipient. With null
        /// connectionIds, every subscriber of the event gets it; otherwise only ids that are both
        /// listed and subscribed do. For example, connectionIds "a" and "b" with subscribers "b"
        /// and "c" sends to "b" only. A connection that has not subscribed never receives the
        /// event, even when it is named explicitly.
        /// </summary>
        private void _RaiseEvent(IEnumerable<string> connectionIds, string name, object[] args)
        {
            var data = new EventMessage(name, args).ToJson();
            _Log(LogLevel.Debug, "[wellebex] Send: {0}", data);
            if (connectionIds == null)
            {
                // The indexer throws for a name that is not a key of _events; every caller in this
                // class passes one of the fixed names.
                foreach (var subscriber in _events[name])
                {
                    // Item1 is the transport and Item2 the session captured at subscription time,
                    // so each event goes out on the transport that carried the subscribe.
                    subscriber.Value.Item1.Send(subscriber.Value.Item2, data);
                }
            }
            else
            {
                var subscribers = _events[name];
                foreach (var connectionId in connectionIds)
                {
                    // Listed ids that are not subscribed, including ids of connections that have
                    // already disconnected, are skipped without error.
                    if (subscribers.TryGetValue(connectionId, out var subscriber))
                    {
                        subscriber.Item1.Send(subscriber.Item2, data);
                    }
                }
            }
        }

        /// <summary>
        /// Maps each transport session object to its connection id. It is filled in _OnConnected,
        /// read by _OnMessageReceived and cleared per session in _OnDisconnected. A session's
        /// presence here is what lets its messages be processed.
        /// </summary>
        private readonly ConcurrentDictionary<object, string> _connections = new ConcurrentDictionary<object, string>();

        /// <summary>
        /// Maps an event name to its subscribers, where each subscriber entry maps a connection id
        /// to the transport and session that subscribed. The outer dictionary is never changed
        /// after this initializer. Only the inner maps change, from the subscribe, unsubscribe and
        /// disconnect paths on different threads, while _RaiseEvent reads them; that is why the
        /// inner maps are concurrent. These keys must match the names the On methods at the end
        /// pass, or the indexer in _RaiseEvent throws.
        /// </summary>
        private readonly Dictionary<string, ConcurrentDictionary<string, Tuple<ServerTransport, object>>> _events = new Dictionary<string, ConcurrentDictionary<string, Tuple<ServerTransport, object>>>()
        {
            { "DeviceAdded", new ConcurrentDictionary<string, Tuple<ServerTransport, object>>() },
            { "DeviceRemoved", new ConcurrentDictionary<string, Tuple<ServerTransport, object>>() },
            { "DeviceConnected", new ConcurrentDictionary<string, Tuple<ServerTransport, object>>() },
            { "DeviceDisconnected", new ConcurrentDictionary<string, Tuple<ServerTransport, object>>() },
            { "MeasurementResult", new ConcurrentDictionary<string, Tuple<ServerTransport, object>>() },
            { "MeasurementError", new ConcurrentDictionary<string, Tuple<ServerTransport, object>>() },
            { "MeasurementCancelled", new ConcurrentDictionary<string, Tuple<ServerTransport, object>>() },
            { "MeasurementReturnLossTestFailed", new ConcurrentDictionary<string, Tuple<ServerTransport, object>>() },
            { "MeasurementSuccess", new ConcurrentDictionary<string, Tuple<ServerTransport, object>>() },
            { "MeasurementFullResults", new ConcurrentDictionary<string, Tuple<ServerTransport, object>>() },
            { "CalibrationSweepProgress", new ConcurrentDictionary<string, Tuple<ServerTransport, object>>() },
            { "CalibrationSucceeded", new ConcurrentDictionary<string, Tuple<ServerTransport, object>>() },
            { "CalibrationFailed", new ConcurrentDictionary<string, Tuple<ServerTransport, object>>() },
            { "CalibrationCancelled", new ConcurrentDictionary<string, Tuple<ServerTransport, object>>() }
        };
        /// <summary>
        /// Holds streams the server produces for the client, keyed by the generated stream id that
        /// the call's reply headers gave to the client. Entries leave through StreamUnsubscribe or
        /// through the removal callback each proxy is given.
        /// </summary>
        private readonly ConcurrentDictionary<string, IStreamSinkProxy> _streamSinkProxies = new ConcurrentDictionary<string, IStreamSinkProxy>();
        /// <summary>
        /// Holds streams the client pushes to the server, keyed by the stream-id the client put in
        /// the headers of its call argument.
        /// </summary>
        private readonly ConcurrentDictionary<string, IStreamSourceProxy> _streamSourceProxies = new ConcurrentDictionary<string, IStreamSourceProxy>();

        /// <summary>
        /// A stream message whose id has no registered proxy is ignored, and no error is sent back.
        /// </summary>
        private void _OnStreamCompletedMessage(StreamCompletedMessage message)
        {
            if (_streamSourceProxies.TryGetValue(message.StreamId, out var proxy))
            {
                proxy.StreamCompleted(message);
            }
        }

        private void _OnStreamErrorMessage(StreamErrorMessage message)
        {
            if (_streamSourceProxies.TryGetValue(message.StreamId, out var proxy))
            {
                proxy.StreamError(message);
            }
        }

        /// <summary>
        /// No buffering or reordering happens here; each chunk reaches its proxy in the order this
        /// method is called.
        /// </summary>
        private void _OnStreamNextMessage(StreamNextMessage message)
        {
            if (_streamSourceProxies.TryGetValue(message.StreamId, out var proxy))
            {
                proxy.StreamNext(message);
            }
        }

        private void _OnStreamSubscribeMessage(StreamSubscribeMessage message)
        {
            // A sink proxy stays registered after a subscribe; only StreamUnsubscribe or the
            // proxy's removal callback takes it out.
            if (_streamSinkProxies.TryGetValue(message.StreamId, out var proxy))
            {
                proxy.StreamSubscribe(message);
            }
        }

        /// <summary>
        /// Unlike the other stream handlers, this one removes the entry first. A later subscribe
        /// for the same id is then ignored, and the proxy is told to unsubscribe only if it was
        /// still registered.
        /// </summary>
        private void _OnStreamUnsubscribeMessage(StreamUnsubscribeMessage message)
        {
            if (_streamSinkProxies.TryRemove(message.StreamId, out var proxy))
            {
                proxy.StreamUnsubscribe(message);
            }
        }

        /// <summary>
        /// Writes to the console using composite formatting. Every caller passes the message text
        /// as an argument, never as the format, so braces inside it do not disturb the formatting.
        /// </summary>
        private void _Log(LogLevel logLevel, string format, params object[] args)
        {
            // A message prints when the threshold is greater than or equal to its level. A
            // threshold equal to LogLevel.Debug therefore prints Debug messages and every level
            // ordered below Debug.
            if(LogLevel >= logLevel)
            {
                Console.WriteLine(format, args);
            }
        }

        /// <summary>
        /// Every __ method has the same signature so the dispatch switch can call them uniformly.
        /// Only the stream methods use transport and session. Methods without arguments, like this
        /// one, just forward the connection id.
        /// </summary>
        private void __StartScan(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            StartScan(connectionId);
        }

        private void __StopScan(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            StopScan(connectionId);
        }

        private void __ClearDeviceList(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            ClearDeviceList(connectionId);
        }

        private void __AddNetworkDevice(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            // Arguments are positional, and Args[0] is the host. If the element is not a JToken,
            // the as-cast yields null and ToObject throws; ToObject also throws when the JSON
            // cannot be converted to the target type. Either failure reaches the catch in
            // _OnCallMessage and becomes an error reply.
            var host = (message.Args[0] as JToken).ToObject<string>();
            AddNetworkDevice(connectionId, host);
        }

        private object __GetDevices(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            return GetDevices(connectionId);
        }

        private object __GetDevice(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var serialNumber = (message.Args[0] as JToken).ToObject<string>();
            return GetDevice(connectionId, serialNumber);
        }

        private object __GetInstrument(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var model = (message.Args[0] as JToken).ToObject<string>();
            return GetInstrument(connectionId, model);
        }

        private void __ConnectDevice(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var serialNumber = (message.Args[0] as JToken).ToObject<string>();
            ConnectDevice(connectionId, serialNumber);
        }

        private void __DisconnectDevice(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var serialNumber = (message.Args[0] as JToken).ToObject<string>();
            DisconnectDevice(connectionId, serialNumber);
        }

        private void __ResetDeviceState(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var serialNumber = (message.Args[0] as JToken).ToObject<string>();
            ResetDeviceState(connectionId, serialNumber);
        }

        private void __IdentifyDevice(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var serialNumber = (message.Args[0] as JToken).ToObject<string>();
            IdentifyDevice(connectionId, serialNumber);
        }

        private void __SetDeviceLocked(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var serialNumber = (message.Args[0] as JToken).ToObject<string>();
            // The second positional argument must convert to bool; the serial number is always
            // read from the first.
            var locked = (message.Args[1] as JToken).ToObject<bool>();
            SetDeviceLocked(connectionId, serialNumber, locked);
        }

        private void __SetDeviceSoundOn(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var serialNumber = (message.Args[0] as JToken).ToObject<string>();
            var soundOn = (message.Args[1] as JToken).ToObject<bool>();
            SetDeviceSoundOn(connectionId, serialNumber, soundOn);
        }

        private void __SetDevicePort(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var serialNumber = (message.Args[0] as JToken).ToObject<string>();
            // The port goes through ToObject<int>, so a JSON value that does not fit an int fails
            // conversion and produces an error reply.
            var port = (message.Args[1] as JToken).ToObject<int>();
            SetDevicePort(connectionId, serialNumber, port);
        }

        private object __GetLimits(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            return GetLimits(connectionId);
        }

        private void __RemoveLimit(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var limitId = (message.Args[0] as JToken).ToObject<string>();
            RemoveLimit(connectionId, limitId);
        }

        private object __ConfigureLimit(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            // The limit object and the mode are deserialized from Args[0] and Args[1] using
            // Newtonsoft's default rules for their types, and the returned configuration result
            // becomes the reply.
            var limit = (message.Args[0] as JToken).ToObject<Limit>();
            var configurationMode = (message.Args[1] as JToken).ToObject<ConfigurationMode>();
            return ConfigureLimit(connectionId, limit, configurationMode);
        }

        private object __GetAllTags(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            return GetAllTags(connectionId);
        }

        private void __ClearAllTags(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            ClearAllTags(connectionId);
        }

        private void __SetSelectedTest(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var testId = (message.Args[0] as JToken).ToObject<string>();
            SetSelectedTest(connectionId, testId);
        }

        private object __GetSelectedTest(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            return GetSelectedTest(connectionId);
        }

        private void __SetSelectedTrace(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var traceId = (message.Args[0] as JToken).ToObject<string>();
            SetSelectedTrace(connectionId, traceId);
        }

        private object __GetSelectedTrace(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            return GetSelectedTrace(connectionId);
        }

        private void __StartMeasurement(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var testReturnLoss = (message.Args[0] as JToken).ToObject<bool>();
            StartMeasurement(connectionId, testReturnLoss);
        }

        private void __StopMeasurement(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            StopMeasurement(connectionId);
        }

        private object __GetTests(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            return GetTests(connectionId);
        }

        private void __RemoveTest(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var testId = (message.Args[0] as JToken).ToObject<string>();
            RemoveTest(connectionId, testId);
        }

        private object __ConfigureTest(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var test = (message.Args[0] as JToken).ToObject<Test>();
            var configurationMode = (message.Args[1] as JToken).ToObject<ConfigurationMode>();
            return ConfigureTest(connectionId, test, configurationMode);
        }

        private object __GetStates(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            return GetStates(connectionId);
        }

        private void __LoadState(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var name = (message.Args[0] as JToken).ToObject<string>();
            LoadState(connectionId, name);
        }

        private object __NewState(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var name = (message.Args[0] as JToken).ToObject<string>();
            return NewState(connectionId, name);
        }

        private void __DeleteState(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var name = (message.Args[0] as JToken).ToObject<string>();
            DeleteState(connectionId, name);
        }

        private void __RenameState(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            // The old name comes first and the new name second; a client that swaps them renames
            // in the opposite direction.
            var oldName = (message.Args[0] as JToken).ToObject<string>();
            var newName = (message.Args[1] as JToken).ToObject<string>();
            RenameState(connectionId, oldName, newName);
        }

        private object __SetSettings(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            // The whole Settings object is deserialized from one argument, and the subclass's
            // SettingsConfigurationResult is the reply.
            var settings = (message.Args[0] as JToken).ToObject<Settings>();
            return SetSettings(connectionId, settings);
        }

        private object __GetSettings(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            return GetSettings(connectionId);
        }

        /// <summary>
        /// Turns a server-side stream into one the client can pull. The subclass stream is wrapped
        /// in a sink proxy under a freshly generated id. The proxy is registered so that
        /// StreamSubscribe and StreamUnsubscribe messages can find it. The call's result is the
        /// stream's headers plus that id, not the data. The proxy sends its messages over the same
        /// transport and session as the call and holds a callback that removes its own map entry.
        /// </summary>
        private object __GetReportLogo(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var stream = GetReportLogo(connectionId);
            // Stream ids come from the same generator as connection ids but live in a separate
            // map, so they are never looked up as connections.
            var streamId = KeyGenerator.Generate(16);
            var proxy = new StreamSinkProxy<byte[]>(
                streamId,
                stream,
                (m) => transport.Send(session, m.ToJson()),
                () => { _streamSinkProxies.TryRemove(streamId, out var _); });
            // Registration happens before this method returns, and the reply with the id is sent
            // only afterwards, so a client that subscribes right after the reply finds the proxy.
            _streamSinkProxies.TryAdd(streamId, proxy);

            // The headers are copied so the stream's own dictionary is left untouched. The indexer
            // overwrites any stream-id the stream already had. For example, headers with only a
            // content-type entry come back with that entry plus stream-id set to the generated id.
            var headers = new Dictionary<string, string>(stream.Headers);
            headers["stream-id"] = streamId;
            return headers;
        }

        /// <summary>
        /// The client-to-server counterpart of __GetReportLogo. Args[0] is a string-to-string
        /// header map that must contain a stream-id key; a missing key throws KeyNotFoundException
        /// and the call replies with an error. The source proxy is registered under that id before
        /// SetReportLogo runs, so data messages carrying the id reach it. The call itself replies
        /// with a null result.
        /// </summary>
        private void __SetReportLogo(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var logo = (message.Args[0] as JToken).ToObject<Dictionary<string, string>>();
            // Here the client chooses the stream id, unlike server-to-client streams, whose ids
            // come from KeyGenerator.
            var streamId = logo["stream-id"];
            var proxy = new StreamSourceProxy<byte[]>(
                streamId,
                logo,
                (m) => transport.Send(session, m.ToJson()),
                () => { _streamSourceProxies.TryRemove(streamId, out var _); });
            // TryAdd does not replace an existing entry, so if the id is already registered,
            // stream messages with it keep going to the earlier proxy.
            _streamSourceProxies.TryAdd(streamId, proxy);
            SetReportLogo(connectionId, proxy);
        }

        private void __ClearReportLogo(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            ClearReportLogo(connectionId);
        }

        private object __GetCalibrations(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            // Args[0] is a JSON array of serial numbers, deserialized as IList<string> and passed
            // unchanged to the override.
            var deviceSerialNumbers = (message.Args[0] as JToken).ToObject<IList<string>>();
            return GetCalibrations(connectionId, deviceSerialNumbers);
        }

        private void __SetSelectedCalibration(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var calibrationId = (message.Args[0] as JToken).ToObject<string>();
            SetSelectedCalibration(connectionId, calibrationId);
        }

        private object __GetSelectedCalibration(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            return GetSelectedCalibration(connectionId);
        }

        private void __StartCalibrationSweep(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var sweepName = (message.Args[0] as JToken).ToObject<string>();
            StartCalibrationSweep(connectionId, sweepName);
        }

        private void __ApplyCalibration(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            ApplyCalibration(connectionId);
        }

        private void __ClearCalibration(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            ClearCalibration(connectionId);
        }

        private void __CancelCalibration(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            CancelCalibration(connectionId);
        }

        private void __StoreCalibration(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var name = (message.Args[0] as JToken).ToObject<string>();
            StoreCalibration(connectionId, name);
        }

        private void __LoadCalibration(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var name = (message.Args[0] as JToken).ToObject<string>();
            LoadCalibration(connectionId, name);
        }

        private object __GetOSLCalibrationKits(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            return GetOSLCalibrationKits(connectionId);
        }

        private void __SelectOSLCalibrationKit(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var calKit = (message.Args[0] as JToken).ToObject<string>();
            SelectOSLCalibrationKit(connectionId, calKit);
        }

        private void __NewReport(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            NewReport(connectionId);
        }

        private object __ConfigureReport(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var reportConfiguration = (message.Args[0] as JToken).ToObject<ReportConfiguration>();
            return ConfigureReport(connectionId, reportConfiguration);
        }

        private void __RecordTrace(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var traceId = (message.Args[0] as JToken).ToObject<string>();
            var comment = (message.Args[1] as JToken).ToObject<string>();
            RecordTrace(connectionId, traceId, comment);
        }

        /// <summary>
        /// Takes three positional arguments: a stream header map carrying the client's stream-id, a
        /// comment string and a JSON array of tags. The proxy is created and registered before the
        /// comment and tags are converted.
        /// </summary>
        private void __RecordImage(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var image = (message.Args[0] as JToken).ToObject<Dictionary<string, string>>();
            var streamId = image["stream-id"];
            var proxy = new StreamSourceProxy<byte[]>(
                streamId,
                image,
                (m) => transport.Send(session, m.ToJson()),
                () => { _streamSourceProxies.TryRemove(streamId, out var _); });
            _streamSourceProxies.TryAdd(streamId, proxy);

            var comment = (message.Args[1] as JToken).ToObject<string>();
            var tags = (message.Args[2] as JToken).ToObject<IList<string>>();
            RecordImage(connectionId, proxy, comment, tags);
        }

        /// <summary>
        /// Opens a report from client-supplied bytes using the same stream-id handshake as
        /// __SetReportLogo.
        /// </summary>
        private void __OpenReport(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var report = (message.Args[0] as JToken).ToObject<Dictionary<string, string>>();
            var streamId = report["stream-id"];
            var proxy = new StreamSourceProxy<byte[]>(
                streamId,
                report,
                (m) => transport.Send(session, m.ToJson()),
                () => { _streamSourceProxies.TryRemove(streamId, out var _); });
            _streamSourceProxies.TryAdd(streamId, proxy);
            OpenReport(connectionId, proxy);
        }

        /// <summary>
        /// Identical to __OpenReport except that the proxy goes to MergeReport.
        /// </summary>
        private void __MergeReport(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var report = (message.Args[0] as JToken).ToObject<Dictionary<string, string>>();
            var streamId = report["stream-id"];
            var proxy = new StreamSourceProxy<byte[]>(
                streamId,
                report,
                (m) => transport.Send(session, m.ToJson()),
                () => { _streamSourceProxies.TryRemove(streamId, out var _); });
            _streamSourceProxies.TryAdd(streamId, proxy);
            MergeReport(connectionId, proxy);
        }

        /// <summary>
        /// Uses the same server-to-client handshake as __GetReportLogo. The reply carries the
        /// report stream's headers plus a generated stream-id, which the client then uses in its
        /// StreamSubscribe message.
        /// </summary>
        private object __SaveReport(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var stream = SaveReport(connectionId);
            var streamId = KeyGenerator.Generate(16);
            var proxy = new StreamSinkProxy<byte[]>(
                streamId,
                stream,
                (m) => transport.Send(session, m.ToJson()),
                () => { _streamSinkProxies.TryRemove(streamId, out var _); });
            _streamSinkProxies.TryAdd(streamId, proxy);

            var headers = new Dictionary<string, string>(stream.Headers);
            headers["stream-id"] = streamId;
            return headers;
        }

        /// <summary>
        /// Same handshake again; the stream returned by PrintReport is what the client subscribes
        /// to.
        /// </summary>
        private object __PrintReport(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var stream = PrintReport(connectionId);
            var streamId = KeyGenerator.Generate(16);
            var proxy = new StreamSinkProxy<byte[]>(
                streamId,
                stream,
                (m) => transport.Send(session, m.ToJson()),
                () => { _streamSinkProxies.TryRemove(streamId, out var _); });
            _streamSinkProxies.TryAdd(streamId, proxy);

            var headers = new Dictionary<string, string>(stream.Headers);
            headers["stream-id"] = streamId;
            return headers;
        }

        /// <summary>
        /// The arguments are the trace id, the width and the height, in that order. The two
        /// integers go straight to PrintTrace with no range check here, so whether zero or negative
        /// sizes are accepted is decided by the override.
        /// </summary>
        private object __PrintTrace(CallMessage message, ServerTransport transport, object session, string connectionId)
        {
            var traceId = (message.Args[0] as JToken).ToObject<string>();
            var width = (message.Args[1] as JToken).ToObject<int>();
            var height = (message.Args[2] as JToken).ToObject<int>();
            var stream = PrintTrace(connectionId, traceId, width, height);
            var streamId = KeyGenerator.Generate(16);
            var proxy = new StreamSinkProxy<byte[]>(
                streamId,
                stream,
                (m) => transport.Send(session, m.ToJson()),
                () => { _streamSinkProxies.TryRemove(streamId, out var _); });
            _streamSinkProxies.TryAdd(streamId, proxy);

            var headers = new Dictionary<string, string>(stream.Headers);
            headers["stream-id"] = streamId;
            return headers;
        }

        /// <summary>
        /// Each event below follows one pattern: a public C# event for in-process listeners and a
        /// protected On method that the subclass calls. The On method invokes the C# event
        /// synchronously first and then sends to remote subscribers, so an exception from an
        /// in-process handler stops the remote send. Null connectionIds target every subscriber of
        /// that event; a list narrows it to those ids.
        /// </summary>
        public delegate void DeviceAddedEventHandler(IEnumerable<string> connectionIds, Device device);
        public event DeviceAddedEventHandler DeviceAdded;

        /// <summary>
        /// For example, OnDeviceAdded(device, new[] { id }) notifies local handlers with that
        /// one-element list, then sends a DeviceAdded event whose single argument is the device,
        /// and only if that connection subscribed.
        /// </summary>
        protected void OnDeviceAdded(Device device, IEnumerable<string> connectionIds = null)
        {
            DeviceAdded?.Invoke(connectionIds, device);
            _RaiseEvent(connectionIds, "DeviceAdded", new object[] { device });
        }

        public delegate void DeviceRemovedEventHandler(IEnumerable<string> connectionIds, string serialNumber);
        public event DeviceRemovedEventHandler DeviceRemoved;

        protected void OnDeviceRemoved(string serialNumber, IEnumerable<string> connectionIds = null)
        {
            DeviceRemoved?.Invoke(connectionIds, serialNumber);
            _RaiseEvent(connectionIds, "DeviceRemoved", new object[] { serialNumber });
        }

        public delegate void DeviceConnectedEventHandler(IEnumerable<string> connectionIds, string serialNumber);
        public event DeviceConnectedEventHandler DeviceConnected;

        protected void OnDeviceConnected(string serialNumber, IEnumerable<string> connectionIds = null)
        {
            DeviceConnected?.Invoke(connectionIds, serialNumber);
            _RaiseEvent(connectionIds, "DeviceConnected", new object[] { serialNumber });
        }

        public delegate void DeviceDisconnectedEventHandler(IEnumerable<string> connectionIds, string serialNumber);
        public event DeviceDisconnectedEventHandler DeviceDisconnected;

        protected void OnDeviceDisconnected(string serialNumber, IEnumerable<string> connectionIds = null)
        {
            DeviceDisconnected?.Invoke(connectionIds, serialNumber);
            _RaiseEvent(connectionIds, "DeviceDisconnected", new object[] { serialNumber });
        }

        public delegate void MeasurementResultEventHandler(IEnumerable<string> connectionIds, MeasurementResult result);
        public event MeasurementResultEventHandler MeasurementResult;

        /// <summary>
        /// The this. prefix selects the event member, which has the same name as the
        /// MeasurementResult type used for the parameter.
        /// </summary>
        protected void OnMeasurementResult(MeasurementResult result, IEnumerable<string> connectionIds = null)
        {
            this.MeasurementResult?.Invoke(connectionIds, result);
            _RaiseEvent(connectionIds, "MeasurementResult", new object[] { result });
        }

        public delegate void MeasurementErrorEventHandler(IEnumerable<string> connectionIds, MeasurementError error);
        public event MeasurementErrorEventHandler MeasurementError;

        /// <summary>
        /// The event and the parameter's type again share a name, and this. picks the event.
        /// </summary>
        protected void OnMeasurementError(MeasurementError error, IEnumerable<string> connectionIds = null)
        {
            this.MeasurementError?.Invoke(connectionIds, error);
            _RaiseEvent(connectionIds, "MeasurementError", new object[] { error });
        }

        public delegate void MeasurementCancelledEventHandler(IEnumerable<string> connectionIds);
        public event MeasurementCancelledEventHandler MeasurementCancelled;

        /// <summary>
        /// Events with no payload send an empty argument array, so the client receives only the
        /// event name.
        /// </summary>
        protected void OnMeasurementCancelled(IEnumerable<string> connectionIds = null)
        {
            MeasurementCancelled?.Invoke(connectionIds);
            _RaiseEvent(connectionIds, "MeasurementCancelled", new object[] { });
        }

        public delegate void MeasurementReturnLossTestFailedEventHandler(IEnumerable<string> connectionIds);
        public event MeasurementReturnLossTestFailedEventHandler MeasurementReturnLossTestFailed;

        protected void OnMeasurementReturnLossTestFailed(IEnumerable<string> connectionIds = null)
        {
            MeasurementReturnLossTestFailed?.Invoke(connectionIds);
            _RaiseEvent(connectionIds, "MeasurementReturnLossTestFailed", new object[] { });
        }

        public delegate void MeasurementSuccessEventHandler(IEnumerable<string> connectionIds);
        public event MeasurementSuccessEventHandler MeasurementSuccess;

        protected void OnMeasurementSuccess(IEnumerable<string> connectionIds = null)
        {
            MeasurementSuccess?.Invoke(connectionIds);
            _RaiseEvent(connectionIds, "MeasurementSuccess", new object[] { });
        }

        public delegate void MeasurementFullResultsEventHandler(IEnumerable<string> connectionIds, MeasurementResult result);
        public event MeasurementFullResultsEventHandler MeasurementFullResults;

        /// <summary>
        /// Carries the same MeasurementResult type as OnMeasurementResult but is sent under its own
        /// name, so clients subscribe to the two separately.
        /// </summary>
        protected void OnMeasurementFullResults(MeasurementResult result, IEnumerable<string> connectionIds = null)
        {
            MeasurementFullResults?.Invoke(connectionIds, result);
            _RaiseEvent(connectionIds, "MeasurementFullResults", new object[] { result });
        }

        public delegate void CalibrationSweepProgressEventHandler(IEnumerable<string> connectionIds, double progress);
        public event CalibrationSweepProgressEventHandler CalibrationSweepProgress;

        /// <summary>
        /// Progress is sent as a plain double whose scale is whatever the subclass passes; nothing
        /// here bounds it.
        /// </summary>
        protected void OnCalibrationSweepProgress(double progress, IEnumerable<string> connectionIds = null)
        {
            CalibrationSweepProgress?.Invoke(connectionIds, progress);
            _RaiseEvent(connectionIds, "CalibrationSweepProgress", new object[] { progress });
        }

        public delegate void CalibrationSucceededEventHandler(IEnumerable<string> connectionIds);
        public event CalibrationSucceededEventHandler CalibrationSucceeded;

        protected void OnCalibrationSucceeded(IEnumerable<string> connectionIds = null)
        {
            CalibrationSucceeded?.Invoke(connectionIds);
            _RaiseEvent(connectionIds, "CalibrationSucceeded", new object[] { });
        }

        public delegate void CalibrationFailedEventHandler(IEnumerable<string> connectionIds, string error);
        public event CalibrationFailedEventHandler CalibrationFailed;

        /// <summary>
        /// The error is a string here, whereas OnMeasurementError carries a MeasurementError
        /// object.
        /// </summary>
        protected void OnCalibrationFailed(string error, IEnumerable<string> connectionIds = null)
        {
            CalibrationFailed?.Invoke(connectionIds, error);
            _RaiseEvent(connectionIds, "CalibrationFailed", new object[] { error });
        }

        public delegate void CalibrationCancelledEventHandler(IEnumerable<string> connectionIds);
        public event CalibrationCancelledEventHandler CalibrationCancelled;

        /// <summary>
        /// Nothing in this class raises this event when a CancelCalibration call arrives; the
        /// subclass decides when to call it.
        /// </summary>
        protected void OnCalibrationCancelled(IEnumerable<string> connectionIds = null)
        {
            CalibrationCancelled?.Invoke(connectionIds);
            _RaiseEvent(connectionIds, "CalibrationCancelled", new object[] { });
        }
    }
}
