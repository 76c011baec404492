/*
 * Runs a JSON-array message protocol over a ServerTransport and leaves the real work to
 * subclasses. When a client connects, the server makes a 16-character connection id, maps the
 * transport's session object to it and sends a welcome message before calling OnConnected. Each
 * incoming message is parsed as a JSON array whose first element picks Call, Subscribe or
 * Unsubscribe. A Call is sent by name to an abstract method that receives the caller's connection
 * id, and the result or exception goes back under the same call id. Subclasses push events through
 * the protected On* helpers, which run the matching C# event and then send an EventMessage to
 * every connection subscribed to that name. Configure must run before Start or Stop, because both
 * use the transport it stores.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Mirotix.AISG.Library;
using Gardezo.AisgLibrary;
using Mirotix.Platform;
using Mirotix.Platform.PIM;
using Gardezo.BPIM;
using Gardezo.BPIM.Production;

namespace Wellebex.BPIM_1
{
	/// <summary>
	/// Subclasses supply the transport through Configure and implement every abstract call target
	/// and the connect and disconnect hooks. Everything they receive is keyed by connection id,
	/// never by the raw session object.
	/// </summary>
	public abstract class Server
    {
		/// <summary>
		/// Fixes the protocol name and version reported in every welcome message. The logger may be
		/// null, because _Log checks for null and then writes nothing.
		/// </summary>
		protected Server(ILogger logger = null)
		{
			this.ProtocolName = "BPIM";
			this.ProtocolVersion = "2.1";
			this._logger = logger;
		}

		/// <summary>
		/// Hooks this server's handlers to the transport's three events. Until this runs,
		/// _transport is null and Start or Stop throws a NullReferenceException.
		/// </summary>
		protected void Configure(ServerTransport transport)
		{
			this._transport = transport;
			this._transport.Connected += this._OnConnected;
			this._transport.Disconnected += this._OnDisconnected;
			this._transport.MessageReceived += this._OnMessageReceived;
		}

		public string ProtocolName { get; private set; }
		public string ProtocolVersion { get; private set; }
		/// <summary>
		/// Goes out in the welcome message as it stands at connect time. If a subclass never sets
		/// it, clients receive null.
		/// </summary>
		public string SoftwareVersion { get; protected set; }
		/// <summary>
		/// A message is written when this threshold compares greater than or equal to the message's
		/// level, so the order of the LogLevel enum values decides how much Debug and Error output
		/// appears.
		/// </summary>
		public LogLevel LogLevel { get; set; }

		public virtual void Start()
		{
			this._transport.Start();
		}

		public virtual void Stop()
		{
			this._transport.Stop();
		}

		private void _OnConnected(object session)
		{
			// The id is what every abstract method and event target sees in place of the
			// transport's session object.
			string connectionId = KeyGenerator.Generate(16);
			// Dictionary.Add throws if this session object is already mapped, so a repeated
			// connect for the same object sends no second welcome and does not call OnConnected
			// again.
			this._connections.Add(session, connectionId);

			// The welcome goes out before OnConnected runs, so the client already knows its id
			// when subclass code starts using it.
			WelcomeMessage message = new WelcomeMessage(connectionId, this.ProtocolName, this.ProtocolVersion, this.SoftwareVersion);
			this._transport.Send(session, message.ToJson());
			this.OnConnected(connectionId);
		}

		/// <summary>
		/// A session that was never mapped is ignored. For a known session, OnDisconnected still
		/// sees the id mapped, then the mapping is removed, then the id is dropped from every
		/// event's subscriber set so later broadcasts skip it.
		/// </summary>
		private void _OnDisconnected(object session)
		{
			string connectionId;
			if (this._connections.TryGetValue(session, out connectionId))
			{
				this.OnDisconnected(connectionId);
				this._connections.Remove(session);

				// The out argument reuses the session parameter, which is no longer needed at this
				// point. Removing an id that never subscribed to an event does nothing.
				foreach (var id in this._events)
					id.Value.TryRemove(connectionId, out session);
			}
		}

		/// <summary>
		/// Any failure here is logged at Error and nothing is sent back: malformed JSON, a first
		/// element that is not an integer, or a Subscribe or Unsubscribe from an unmapped session,
		/// which makes the _connections indexer throw KeyNotFoundException. A message type outside
		/// the three cases is dropped silently.
		/// </summary>
		private void _OnMessageReceived(object session, string message)
		{
			this._Log(LogLevel.Debug, "[wellebex] Recv: {0}", message);

			try
			{
				JArray array = JArray.Parse(message);
				// The first array element must be an integer that matches a MessageTypes value.
				// The message classes read the rest of the array.
				MessageTypes msgTy = (MessageTypes)(int)array[0];

				switch (msgTy)
				{
					case MessageTypes.Call:
						// _OnCallMessage catches its own exceptions and answers with an error
						// message. Only failures in building the CallMessage reach the catch
						// below.
						this._OnCallMessage(new CallMessage(array), session);
						break;

					case MessageTypes.Subscribe:
						this._OnSubscribeMessage(new SubscribeMessage(array), session);
						break;

					case MessageTypes.Unsubscribe:
						this._OnUnsubscribeMessage(new UnsubscribeMessage(array), session);
						break;
				}
			}
			catch (System.Exception ex)
			{
				this._Log(LogLevel.Error, "[wellebex] Error: {0}", ex);
			}
		}

		/// <summary>
		/// A null name or a name missing from _events is ignored without a reply. TryAdd does
		/// nothing when the id is already present, so subscribing twice still leaves one entry and
		/// the client gets each event once.
		/// </summary>
		private void _OnSubscribeMessage(SubscribeMessage message, object session)
		{
			ConcurrentDictionary<string, object> subscribers;
			if (message.Name != null && this._events.TryGetValue(message.Name, out subscribers))
				subscribers.TryAdd(this._connections[session], session);
		}

		/// <summary>
		/// Removing a subscription that does not exist does nothing. The out argument overwrites
		/// the local session copy after the lookup has already used it.
		/// </summary>
		private void _OnUnsubscribeMessage(UnsubscribeMessage message, object session)
		{
			ConcurrentDictionary<string, object> subscribers;
			if (message.Name != null && this._events.TryGetValue(message.Name, out subscribers))
				subscribers.TryRemove(this._connections[session], out session);
		}

		/// <summary>
		/// With connectionIds null, the event goes to every subscriber of the name. Otherwise it
		/// goes only to listed ids that are also subscribed. For example, subscribers {A, B} and
		/// connectionIds {B, C} send only to B. The name must be a key in _events, or the indexer
		/// throws KeyNotFoundException.
		/// </summary>
		private void _RaiseEvent(IEnumerable<string> connectionIds, string name, params object[] args)
		{
			// The event is serialized once, and the same string goes to each recipient.
			string s = new EventMessage(name, args).ToJson();
			this._Log(LogLevel.Debug, "[wellebex] Send: {0}", s);

			if (connectionIds == null)
				foreach (var id in this._events[name])
					this._transport.Send(id.Value, s);
			else
			{
				ConcurrentDictionary<string, object> dict = this._events[name];

				foreach (var id in connectionIds)
				{
					object value;
					if (dict.TryGetValue(id, out value))
						this._transport.Send(value, s);
				}
			}
		}

		/// <summary>
		/// Each case looks up the caller's connection id and converts positional arguments from
		/// Args with JToken.ToObject. A missing index, an element that is not a JToken (the as cast
		/// gives null), a failed conversion, an unknown name or an exception from the subclass all
		/// end in a CallErrorMessage. The reply always goes to the calling session.
		/// </summary>
		private void _OnCallMessage(CallMessage message, object session)
		{
			Message m;

			try
			{
				object returnValue = null;

				switch (message.Name)
				{
					case "GetSystemConfiguration":
						// Methods that return a value set returnValue, and void methods leave it
						// null, so their result message carries null.
						returnValue = this.GetSystemConfiguration(this._connections[session]);

						break;
					case "AddInstrument":
						// Arguments are positional, in this order: name, model, front-end device
						// id, transceiver serial number. A client that sends them in another order
						// gets the values swapped, not an error.
						this.AddInstrument(this._connections[session], (message.Args[0] as JToken).ToObject<string>(), (message.Args[1] as JToken).ToObject<string>(), (message.Args[2] as JToken).ToObject<string>(), (message.Args[3] as JToken).ToObject<string>());

						break;
					case "RemoveInstrument":
						this.RemoveInstrument(this._connections[session], (message.Args[0] as JToken).ToObject<int>());

						break;
					case "ChangeInstrumentName":
						this.ChangeInstrumentName(this._connections[session], (message.Args[0] as JToken).ToObject<int>(), (message.Args[1] as JToken).ToObject<string>());

						break;
					case "LinkRTF":
						this.LinkRTF(this._connections[session], (message.Args[0] as JToken).ToObject<int>(), (message.Args[1] as JToken).ToObject<string>());

						break;
					case "GetIQAModel":
						returnValue = this.GetIQAModel(this._connections[session], (message.Args[0] as JToken).ToObject<string>());

						break;
					case "AddIQA":
						this.AddIQA(this._connections[session], (message.Args[0] as JToken).ToObject<string>(), (message.Args[1] as JToken).ToObject<string>(), (message.Args[2] as JToken).ToObject<string>());

						break;
					case "RemoveIQA":
						this.RemoveIQA(this._connections[session], (message.Args[0] as JToken).ToObject<string>());

						break;
					case "Attach":
						// The returned bool comes back to the client as the call result. The
						// subclass decides what attaching means for this connection id.
						returnValue = this.Attach(this._connections[session], (message.Args[0] as JToken).ToObject<int>());

						break;
					case "Detach":
						this.Detach(this._connections[session]);

						break;
					case "Poll":
						returnValue = this.Poll(this._connections[session]);

						break;
					case "SetTxOn":
						// Args[0] is converted to TransmitterID and Args[1] to the on or off flag.
						this.SetTxOn(this._connections[session], (message.Args[0] as JToken).ToObject<TransmitterID>(), (message.Args[1] as JToken).ToObject<bool>());

						break;
					case "CalibrateDTP":
						returnValue = this.CalibrateDTP(this._connections[session]);

						break;
					case "CancelRTFSweep":
						this.CancelRTFSweep(this._connections[session]);

						break;
					case "AISGModemOpened":
						returnValue = this.AISGModemOpened(this._connections[session]);

						break;
					case "SetAISGModemPower":
						this.SetAISGModemPower(this._connections[session], (message.Args[0] as JToken).ToObject<ModemPowerChannel>());

						break;
					case "GetAISGModemPower":
						returnValue = this.GetAISGModemPower(this._connections[session]);

						break;
					case "ScanAISG":
						this.ScanAISG(this._connections[session]);

						break;
					case "GetScanningAISG":
						returnValue = this.GetScanningAISG(this._connections[session]);

						break;
					case "GetAISGDevices":
						returnValue = this.GetAISGDevices(this._connections[session]);

						break;
					case "ConnectAISGNode":
						returnValue = this.ConnectAISGNode(this._connections[session], (message.Args[0] as JToken).ToObject<string>());

						break;
					case "DisconnectAISGNode":
						returnValue = this.DisconnectAISGNode(this._connections[session]);

						break;
					case "GetNumberAntennas":
						returnValue = this.GetNumberAntennas(this._connections[session]);

						break;
					case "SetAntennaTilt":
						// The antenna index must convert to a byte and the tilt to a double. The
						// subclass's bool result becomes the reply value.
						returnValue = this.SetAntennaTilt(this._connections[session], (message.Args[0] as JToken).ToObject<byte>(), (message.Args[1] as JToken).ToObject<double>());

						break;
					case "GetAntennaTilt":
						returnValue = this.GetAntennaTilt(this._connections[session], (message.Args[0] as JToken).ToObject<byte>());

						break;
					case "GetAntennaTiltRange":
						returnValue = this.GetAntennaTiltRange(this._connections[session], (message.Args[0] as JToken).ToObject<byte>());

						break;
					case "SetTMAGain":
						// Same argument shape as SetAntennaTilt: a byte subunit index, then a gain
						// value as a double.
						returnValue = this.SetTMAGain(this._connections[session], (message.Args[0] as JToken).ToObject<byte>(), (message.Args[1] as JToken).ToObject<double>());

						break;
					case "GetTMAGain":
						returnValue = this.GetTMAGain(this._connections[session], (message.Args[0] as JToken).ToObject<byte>());

						break;
					case "GetAISGInfo":
						returnValue = this.GetAISGInfo(this._connections[session]);

						break;
					case "GetAISGDeviceType":
						returnValue = this.GetAISGDeviceType(this._connections[session]);

						break;
					case "GetConnectedAISGNode":
						returnValue = this.GetConnectedAISGNode(this._connections[session]);

						break;
					case "ResetAISGNode":
						returnValue = this.ResetAISGNode(this._connections[session]);

						break;
					case "SetPaused":
						this.SetPaused(this._connections[session], (message.Args[0] as JToken).ToObject<bool>());

						break;
					case "GetMeasurements":
						returnValue = this.GetMeasurements(this._connections[session]);

						break;
					case "Reset":
						this.Reset(this._connections[session]);

						break;
					case "ResetPeaks":
						this.ResetPeaks(this._connections[session]);

						break;
					case "Trigger":
						this.Trigger(this._connections[session]);

						break;
					case "ResetState":
						this.ResetState(this._connections[session]);

						break;
					case "SetMaster":
						this.SetMaster(this._connections[session], (message.Args[0] as JToken).ToObject<bool>());

						break;
					case "SetLocked":
						this.SetLocked(this._connections[session], (message.Args[0] as JToken).ToObject<bool>());

						break;
					case "SetLowNoiseSpectrumMode":
						this.SetLowNoiseSpectrumMode(this._connections[session], (message.Args[0] as JToken).ToObject<bool>());

						break;
					case "SetMode":
						this.SetMode(this._connections[session], (message.Args[0] as JToken).ToObject<ModeID>());

						break;
					case "GetMode":
						returnValue = this.GetMode(this._connections[session]);

						break;
					case "Configure":
						// The call name "Configure" resolves to the abstract Configure(string,
						// ModeConfiguration) overload by its argument types, not to the protected
						// Configure(ServerTransport) that wires up the transport.
						returnValue = this.Configure(this._connections[session], (message.Args[0] as JToken).ToObject<ModeConfiguration>());

						break;
					case "GetProducts":
						returnValue = this.GetProducts(this._connections[session]);

						break;
					case "ExportPlotData":
						this.ExportPlotData(this._connections[session], (message.Args[0] as JToken).ToObject<string>());

						break;
					case "GetInstrumentConfiguration":
						returnValue = this.GetInstrumentConfiguration(this._connections[session]);

						break;
					case "GetNotifications":
						returnValue = this.GetNotifications(this._connections[session]);

						break;
					case "AddNotification":
						this.AddNotification(this._connections[session], (message.Args[0] as JToken).ToObject<Notification>());

						break;
					case "RemoveNotification":
						this.RemoveNotification(this._connections[session], (message.Args[0] as JToken).ToObject<int>());

						break;
					case "ClearNotifications":
						this.ClearNotifications(this._connections[session]);

						break;
					case "GetProductionState":
						returnValue = this.GetProductionState(this._connections[session]);

						break;
					case "NewTest":
						// The second argument goes to the subclass's parameter named duplicate.
						this.NewTest(this._connections[session], (message.Args[0] as JToken).ToObject<string>(), (message.Args[1] as JToken).ToObject<string>());

						break;
					case "DeleteTest":
						this.DeleteTest(this._connections[session], (message.Args[0] as JToken).ToObject<string>());

						break;
					case "SelectTest":
						this.SelectTest(this._connections[session], (message.Args[0] as JToken).ToObject<string>());

						break;
					case "SetTestMetadata":
						this.SetTestMetadata(this._connections[session], (message.Args[0] as JToken).ToObject<Metadata>());

						break;
					case "NewStep":
						// Args[0] is the insert position and Args[1] the step configuration object
						// converted from JSON.
						this.NewStep(this._connections[session], (message.Args[0] as JToken).ToObject<int>(), (message.Args[1] as JToken).ToObject<StepConfiguration>());

						break;
					case "DeleteStep":
						this.DeleteStep(this._connections[session], (message.Args[0] as JToken).ToObject<int>());

						break;
					case "MoveStep":
						// Both integers are positional: the step id first, then the target
						// position.
						this.MoveStep(this._connections[session], (message.Args[0] as JToken).ToObject<int>(), (message.Args[1] as JToken).ToObject<int>());

						break;
					case "ConfigureStep":
						this.ConfigureStep(this._connections[session], (message.Args[0] as JToken).ToObject<int>(), (message.Args[1] as JToken).ToObject<StepConfiguration>());

						break;
					case "SetTesting":
						this.SetTesting(this._connections[session], (message.Args[0] as JToken).ToObject<bool>());

						break;
					case "NextTestStep":
						this.NextTestStep(this._connections[session]);

						break;
					case "ContinueStepMeasurement":
						this.ContinueStepMeasurement(this._connections[session]);

						break;
					case "PrintTestReport":
						// Three positional arguments: the units string, the language string, then
						// the detailedFilename flag.
						this.PrintTestReport(this._connections[session], (message.Args[0] as JToken).ToObject<string>(), (message.Args[1] as JToken).ToObject<string>(), (message.Args[2] as JToken).ToObject<bool>());

						break;
					default:
						// An unknown name becomes an error reply that carries this message, under
						// the caller's call id.
						throw new System.Exception(string.Format("Method named '{0}' does not exist", message.Name));
				}

				// The reply reuses the request's CallId so the client can match it to its pending
				// call.
				m = new CallResultMessage(message.CallId, returnValue);
			}
			catch (System.Exception ex)
			{
				this._Log(LogLevel.Error, "[wellebex] Error: {0}", ex);

				m = new CallErrorMessage(message.CallId, ex);
			}

			// Serializing and sending happen outside the try. If either throws, the exception
			// reaches _OnMessageReceived's catch, which logs it, and the client gets no reply.
			string s = m.ToJson();
			this._Log(LogLevel.Debug, "[wellebex] Send: {0}", s);
			this._transport.Send(session, s);
		}

		/// <summary>
		/// Formatting is left to the logger. Nothing is done when the logger is null or the level
		/// is filtered out.
		/// </summary>
		private void _Log(LogLevel logLevel, string format, params object[] args)
		{
			if (this.LogLevel >= logLevel && this._logger != null)
				this._logger.Log(format, args);
		}

		public event AISGModemConnectionChangedEventHandler AISGModemConnectionChanged;

		/// <summary>
		/// Every On* helper follows the same order: local C# handlers run first, then the event
		/// goes to subscribed clients under the matching _events key. If a local handler throws,
		/// the network event is not sent. A null connectionIds means all subscribers.
		/// </summary>
		protected void OnAISGModemConnectionChanged(string id, bool connected, IEnumerable<string> connectionIds = null)
		{
			AISGModemConnectionChanged?.Invoke(connectionIds, id, connected);
			// The arguments go into EventMessage in this order, id then connected, which is the
			// order clients receive them in.
			this._RaiseEvent(connectionIds, "AISGModemConnectionChanged", id, connected);
		}

		public event AISGNodeDiscoveredEventHandler AISGNodeDiscovered;

		protected void OnAISGNodeDiscovered(string id, IEnumerable<string> connectionIds = null)
		{
			AISGNodeDiscovered?.Invoke(connectionIds, id);
			// The event name string must match a key in _events exactly, or _RaiseEvent throws
			// when it looks up the subscriber set.
			this._RaiseEvent(connectionIds, "AISGNodeDiscovered", id);
		}

		public event AISGNodeConnectTimeoutEventHandler AISGNodeConnectTimeout;

		protected void OnAISGNodeConnectTimeout(IEnumerable<string> connectionIds = null)
		{
			AISGNodeConnectTimeout?.Invoke(connectionIds);
			// Events with no payload still send an EventMessage, with an empty argument list.
			this._RaiseEvent(connectionIds, "AISGNodeConnectTimeout");
		}

		public event AISGNodeTimeoutEventHandler AISGNodeTimeout;

		protected void OnAISGNodeTimeout(IEnumerable<string> connectionIds = null)
		{
			AISGNodeTimeout?.Invoke(connectionIds);
			this._RaiseEvent(connectionIds, "AISGNodeTimeout");
		}

		public event AISGNodeConnectedEventHandler AISGNodeConnected;

		protected void OnAISGNodeConnected(string id, IEnumerable<string> connectionIds = null)
		{
			AISGNodeConnected?.Invoke(connectionIds, id);
			this._RaiseEvent(connectionIds, "AISGNodeConnected", id);
		}

		public event AISGNodeDisconnectedEventHandler AISGNodeDisconnected;

		protected void OnAISGNodeDisconnected(string id, IEnumerable<string> connectionIds = null)
		{
			AISGNodeDisconnected?.Invoke(connectionIds, id);
			this._RaiseEvent(connectionIds, "AISGNodeDisconnected", id);
		}

		public event AISGModemPowerStateChangedEventHandler AISGModemPowerStateChanged;

		protected void OnAISGModemPowerStateChanged(IEnumerable<string> connectionIds = null)
		{
			AISGModemPowerStateChanged?.Invoke(connectionIds);
			// Only the fact of a change is sent. A client that wants the new channel has to call
			// GetAISGModemPower.
			this._RaiseEvent(connectionIds, "AISGModemPowerStateChanged");
		}

		public event AISGModemOverCurrentStateChangedEventHandler AISGModemOverCurrentStateChanged;

		protected void OnAISGModemOverCurrentStateChanged(bool overCurrent, IEnumerable<string> connectionIds = null)
		{
			AISGModemOverCurrentStateChanged?.Invoke(connectionIds, overCurrent);
			this._RaiseEvent(connectionIds, "AISGModemOverCurrentStateChanged", overCurrent);
		}

		public event AISGScanStartedEventHandler AISGScanStarted;

		protected void OnAISGScanStarted(IEnumerable<string> connectionIds = null)
		{
			AISGScanStarted?.Invoke(connectionIds);
			this._RaiseEvent(connectionIds, "AISGScanStarted");
		}

		public event AISGScanCompleteEventHandler AISGScanComplete;

		protected void OnAISGScanComplete(IEnumerable<string> connectionIds = null)
		{
			AISGScanComplete?.Invoke(connectionIds);
			this._RaiseEvent(connectionIds, "AISGScanComplete");
		}

		public event NotificationAddedEventHandler NotificationAdded;

		protected void OnNotificationAdded(Notification n, IEnumerable<string> connectionIds = null)
		{
			NotificationAdded?.Invoke(connectionIds, n);
			// The Notification object is passed as it is to EventMessage, which serializes it for
			// the clients.
			this._RaiseEvent(connectionIds, "NotificationAdded", n);
		}

		public event NotificationRemovedEventHandler NotificationRemoved;

		protected void OnNotificationRemoved(int id, IEnumerable<string> connectionIds = null)
		{
			NotificationRemoved?.Invoke(connectionIds, id);
			// Only the removed notification's integer id is sent, not the whole notification.
			this._RaiseEvent(connectionIds, "NotificationRemoved", id);
		}

		public event NotificationsClearedEventHandler NotificationsCleared;

		protected void OnNotificationsCleared(IEnumerable<string> connectionIds = null)
		{
			NotificationsCleared?.Invoke(connectionIds);
			this._RaiseEvent(connectionIds, "NotificationsCleared");
		}

		public event TestChangedEventHandler TestChanged;

		protected void OnTestChanged(ProductionState state, IEnumerable<string> connectionIds = null)
		{
			TestChanged?.Invoke(connectionIds, state);
			// The whole ProductionState goes out, so subscribers get a full snapshot, not a
			// difference.
			this._RaiseEvent(connectionIds, "TestChanged", state);
		}

		public event TestMetadataChangedEventHandler TestMetadataChanged;

		protected void OnTestMetadataChanged(Metadata m, IEnumerable<string> connectionIds = null)
		{
			TestMetadataChanged?.Invoke(connectionIds, m);
			this._RaiseEvent(connectionIds, "TestMetadataChanged", m);
		}

		public event TestStepEventEventHandler TestStepEvent;

		protected void OnTestStepEvent(StepEvent e, IEnumerable<string> connectionIds = null)
		{
			TestStepEvent?.Invoke(connectionIds, e);
			// The StepEvent object is passed to local handlers and clients unchanged.
			this._RaiseEvent(connectionIds, "TestStepEvent", e);
		}

		public event TestCompleteEventHandler TestComplete;

		protected void OnTestComplete(TestResult testResult, IEnumerable<string> connectionIds = null)
		{
			TestComplete?.Invoke(connectionIds, testResult);
			this._RaiseEvent(connectionIds, "TestComplete", testResult);
		}

		public event TestStepCompleteEventHandler TestStepComplete;

		protected void OnTestStepComplete(bool pass, IEnumerable<string> connectionIds = null)
		{
			TestStepComplete?.Invoke(connectionIds, pass);
			// Only the pass flag is sent. Step details come through TestStepEvent or
			// GetProductionState.
			this._RaiseEvent(connectionIds, "TestStepComplete", pass);
		}

		public event SystemConfigurationChangedEventHandler SystemConfigurationChanged;

		protected void OnSystemConfigurationChanged(SystemConfiguration c, IEnumerable<string> connectionIds = null)
		{
			SystemConfigurationChanged?.Invoke(connectionIds, c);
			// The whole SystemConfiguration goes to subscribers, the same type
			// GetSystemConfiguration returns.
			this._RaiseEvent(connectionIds, "SystemConfigurationChanged", c);
		}

		/// <summary>
		/// Every delegate takes the target connection ids first, with the same meaning as in
		/// _RaiseEvent: null means all subscribers. The event's payload follows.
		/// </summary>
		public delegate void AISGModemConnectionChangedEventHandler(IEnumerable<string> connectionIds, string id, bool connected);
		public delegate void AISGNodeDiscoveredEventHandler(IEnumerable<string> connectionIds, string id);
		public delegate void AISGNodeConnectTimeoutEventHandler(IEnumerable<string> connectionIds);
		public delegate void AISGNodeTimeoutEventHandler(IEnumerable<string> connectionIds);
		public delegate void AISGNodeConnectedEventHandler(IEnumerable<string> connectionIds, string id);
		public delegate void AISGNodeDisconnectedEventHandler(IEnumerable<string> connectionIds, string id);
		public delegate void AISGModemPowerStateChangedEventHandler(IEnumerable<string> connectionIds);
		public delegate void AISGModemOverCurrentStateChangedEventHandler(IEnumerable<string> connectionIds, bool overCurrent);
		public delegate void AISGScanStartedEventHandler(IEnumerable<string> connectionIds);
		public delegate void AISGScanCompleteEventHandler(IEnumerable<string> connectionIds);
		public delegate void NotificationAddedEventHandler(IEnumerable<string> connectionIds, Notification n);
		public delegate void NotificationRemovedEventHandler(IEnumerable<string> connectionIds, int id);
		public delegate void NotificationsClearedEventHandler(IEnumerable<string> connectionIds);
		public delegate void TestChangedEventHandler(IEnumerable<string> connectionIds, ProductionState state);
		public delegate void TestMetadataChangedEventHandler(IEnumerable<string> connectionIds, Metadata m);
		public delegate void TestStepEventEventHandler(IEnumerable<string> connectionIds, StepEvent e);
		public delegate void TestCompleteEventHandler(IEnumerable<string> connectionIds, TestResult testResult);
		public delegate void TestStepCompleteEventHandler(IEnumerable<string> connectionIds, bool pass);
		public delegate void SystemConfigurationChangedEventHandler(IEnumerable<string> connectionIds, SystemConfiguration c);

		/// <summary>
		/// Null until Configure runs. All sends, starts and stops go through it.
		/// </summary>
		private ServerTransport _transport;
		/// <summary>
		/// Maps the transport's session object to its generated id. Every call handler reads it
		/// through the indexer, so a session that is not mapped makes the lookup throw.
		/// </summary>
		private readonly Dictionary<object, string> _connections = new Dictionary<object, string>();

		/// <summary>
		/// Fixed when the server is built. Only these names can be subscribed to or raised. Each
		/// inner dictionary maps connection id to session object, which is what _RaiseEvent sends
		/// to.
		/// </summary>
		private readonly Dictionary<string, ConcurrentDictionary<string, object>> _events = new Dictionary<string, ConcurrentDictionary<string, object>>
        {
            {"AISGModemConnectionChanged", new ConcurrentDictionary<string, object>()},
            {"AISGNodeDiscovered", new ConcurrentDictionary<string, object>()},
            {"AISGNodeConnectTimeout", new ConcurrentDictionary<string, object>()},
            {"AISGNodeTimeout", new ConcurrentDictionary<string, object>()},
            {"AISGNodeConnected", new ConcurrentDictionary<string, object>()},
            {"AISGNodeDisconnected", new ConcurrentDictionary<string, object>()},
            {"AISGModemPowerStateChanged", new ConcurrentDictionary<string, object>()},
            {"AISGModemOverCurrentStateChanged", new ConcurrentDictionary<string, object>()},
            {"AISGScanStarted", new ConcurrentDictionary<string, object>()},
            {"AISGScanComplete", new ConcurrentDictionary<string, object>()},
            {"NotificationAdded", new ConcurrentDictionary<string, object>()},
            {"NotificationRemoved", new ConcurrentDictionary<string, object>()},
            {"NotificationsCleared", new ConcurrentDictionary<string, object>()},
            {"TestChanged", new ConcurrentDictionary<string, object>()},
            {"TestMetadataChanged", new ConcurrentDictionary<string, object>()},
            {"TestStepEvent", new ConcurrentDictionary<string, object>()},
            {"TestComplete", new ConcurrentDictionary<string, object>()},
            {"TestStepComplete", new ConcurrentDictionary<string, object>()},
            {"SystemConfigurationChanged", new ConcurrentDictionary<string, object>()}
        };
		/// <summary>
		/// Optional. A null logger turns off all logging.
		/// </summary>
		private readonly ILogger _logger;
		/// <summary>
		/// Called after the welcome message has been sent, with the new id.
		/// </summary>
		protected abstract void OnConnected(string connectionId);
		/// <summary>
		/// Called while the id is still mapped and still listed as a subscriber. Cleanup happens
		/// afterwards.
		/// </summary>
		protected abstract void OnDisconnected(string connectionId);
		/// <summary>
		/// The call targets below each take the caller's connection id first and are reached only
		/// through the name switch in _OnCallMessage. A returned value is serialized into the
		/// CallResultMessage.
		/// </summary>
		public abstract SystemConfiguration GetSystemConfiguration(string connectionId);
		public abstract void AddInstrument(string connectionId, string name, string model, string frontEndDeviceID, string transceiverSerialNumber);
		public abstract void RemoveInstrument(string connectionId, int id);
		public abstract void ChangeInstrumentName(string connectionId, int instrumentID, string newName);
		public abstract void LinkRTF(string connectionId, int instrumentID, string rtfSerialNumber);
		public abstract string GetIQAModel(string connectionId, string ipAddress);
		public abstract void AddIQA(string connectionId, string ipAddress, string model, string name);
		public abstract void RemoveIQA(string connectionId, string ipAddress);
		/// <summary>
		/// Its bool result is sent to the client as it is.
		/// </summary>
		public abstract bool Attach(string connectionId, int instrumentID);
		public abstract void Detach(string connectionId);
		public abstract PollData Poll(string connectionId);
		public abstract void SetTxOn(string connectionId, TransmitterID id, bool on);
		public abstract bool CalibrateDTP(string connectionId);
		public abstract void CancelRTFSweep(string connectionId);
		public abstract bool AISGModemOpened(string connectionId);
		public abstract void SetAISGModemPower(string connectionId, ModemPowerChannel channel);
		public abstract ModemPowerChannel GetAISGModemPower(string connectionId);
		public abstract void ScanAISG(string connectionId);
		public abstract bool GetScanningAISG(string connectionId);
		public abstract List<string> GetAISGDevices(string connectionId);
		/// <summary>
		/// Takes the serial number from Args[0]. The subclass decides what the returned bool means.
		/// </summary>
		public abstract bool ConnectAISGNode(string connectionId, string serialNumber);
		public abstract bool DisconnectAISGNode(string connectionId);
		public abstract uint GetNumberAntennas(string connectionId);
		public abstract bool SetAntennaTilt(string connectionId, byte antenna, double tilt_deg);
		public abstract double GetAntennaTilt(string connectionId, byte antenna);
		public abstract Range GetAntennaTiltRange(string connectionId, byte antenna);
		public abstract bool SetTMAGain(string connectionId, byte subunit, double gain_dB);
		public abstract double GetTMAGain(string connectionId, byte subunit);
		public abstract AISGInfo GetAISGInfo(string connectionId);
		public abstract int GetAISGDeviceType(string connectionId);
		public abstract string GetConnectedAISGNode(string connectionId);
		public abstract bool ResetAISGNode(string connectionId);
		public abstract void SetPaused(string connectionId, bool paused);
		public abstract Dictionary<ModeID, MeasurementData> GetMeasurements(string connectionId);
		public abstract void Reset(string connectionId);
		public abstract void ResetPeaks(string connectionId);
		public abstract void Trigger(string connectionId);
		public abstract void ResetState(string connectionId);
		public abstract void SetMaster(string connectionId, bool master);
		public abstract void SetLocked(string connectionId, bool locked);
		public abstract void SetLowNoiseSpectrumMode(string connectionId, bool lowNoiseMode);
		public abstract void SetMode(string connectionId, ModeID mode);
		public abstract ModeID GetMode(string connectionId);
		/// <summary>
		/// Overload reached by the "Configure" call name. Its ModeConfigurationResult becomes the
		/// reply value.
		/// </summary>
		public abstract ModeConfigurationResult Configure(string connectionId, ModeConfiguration m);
		public abstract List<Product> GetProducts(string connectionId);
		public abstract void ExportPlotData(string connectionId, string pimUnits);
		public abstract InstrumentConfiguration GetInstrumentConfiguration(string connectionId);
		public abstract List<Notification> GetNotifications(string connectionId);
		public abstract void AddNotification(string connectionId, Notification n);
		public abstract void RemoveNotification(string connectionId, int id);
		public abstract void ClearNotifications(string connectionId);
		public abstract ProductionState GetProductionState(string connectionId);
		/// <summary>
		/// Gets a test name and a second string named duplicate, both passed through as the client
		/// sent them.
		/// </summary>
		public abstract void NewTest(string connectionId, string name, string duplicate);
		public abstract void DeleteTest(string connectionId, string name);
		public abstract void SelectTest(string connectionId, string name);
		public abstract void SetTestMetadata(string connectionId, Metadata m);
		public abstract void NewStep(string connectionId, int position, StepConfiguration c);
		public abstract void DeleteStep(string connectionId, int id);
		public abstract void MoveStep(string connectionId, int id, int position);
		public abstract void ConfigureStep(string connectionId, int id, StepConfiguration c);
		public abstract void SetTesting(string connectionId, bool enabled);
		public abstract void NextTestStep(string connectionId);
		public abstract void ContinueStepMeasurement(string connectionId);
		/// <summary>
		/// Last of the call targets. It has no return value, so the client receives a null result
		/// when it succeeds.
		/// </summary>
		public abstract void PrintTestReport(string connectionId, string pimUnits, string language, bool detailedFilename);
	}
}
