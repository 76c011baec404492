/*
 * Runs the server side of the BPIM protocol over one or more ServerTransport instances, turning
 * transport callbacks into connection ids, call dispatch and event delivery. When a session
 * connects it is given a generated connection id and a welcome message, and later JSON array
 * messages from that session are routed by their first element to call handling or to subscription
 * changes. Call messages are matched by name, their positional arguments deserialized through
 * WellebexBpimSourceGenerationContext, passed to an abstract method that a derived class
 * implements, and answered with a result or error message carrying the same call id. Derived
 * classes report state changes through the protected On methods, which fire a local .NET event and
 * then send an event message to the sessions subscribed to that name. Configure must run before
 * Start or Stop, and every transport callback is handled on a thread-pool task, so implementations
 * see concurrent calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Gardezo.BpimCommon;
using Gardezo.BpimCommon.PimPal;
using Gardezo.BpimCommon.Production;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.PimPalClient;
using Sweep = Gardezo.PimPalClient.Sweep;
using SweepProgressEventArgs = Gardezo.PimPalClient.SweepProgressEventArgs;

namespace Wellebex.Bpim {
/// <summary>
/// Derived classes supply the operations and the software version, and call Configure with their
/// transports before Start. This base class owns connection bookkeeping, subscriptions and the wire
/// format.
/// </summary>
public abstract class Server {

  /// <summary>
  /// Set only by Configure. Start and Stop iterate it, so either one throws NullReferenceException
  /// if Configure has not been called. The caller's list is stored as is, so later changes the
  /// caller makes to that list are seen by Start and Stop.
  /// </summary>
  private List<ServerTransport> _transports;

  /// <summary>
  /// Optional. When it is null, _Log writes nothing whatever LogLevel is set to.
  /// </summary>
  private readonly ILogger               _logger;
  /// <summary>
  /// Maps each transport session object to the connection id it was given on connect. An entry
  /// exists from just before the welcome message is sent until the session disconnects, and
  /// messages from a session with no entry are dropped by _OnMessageReceived.
  /// </summary>
  private readonly ConcurrentDictionary<object,string> _connections = new ConcurrentDictionary<object,string>();

  /// <summary>
  /// Subscription table that maps each event name to the connections subscribed to it, with each
  /// connection mapped to the transport and session used to reach it. The outer dictionary is
  /// filled here and only read afterwards, so only the inner dictionaries change under concurrent
  /// access. A connection appears at most once per event, keyed by its id. These keys are the only
  /// names clients can subscribe to and the only names _RaiseEvent accepts. A new event needs an
  /// entry here as well as its On method, or subscribing to it and raising it both throw
  /// KeyNotFoundException.
  /// </summary>
  private readonly Dictionary<string, ConcurrentDictionary<string, Tuple<ServerTransport,object>>> _events = new Dictionary<string,ConcurrentDictionary<string,Tuple<ServerTransport,object>>>() {
    {"GroupTestingStatusChanged", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"GroupTestProgress", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"NotificationAdded", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"NotificationRemoved", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"NotificationsCleared", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"TestChanged", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"TestMetadataChanged", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"TestStepEvent", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"StepEvent", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"TestComplete", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"TestStepComplete", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"TestStepStarted", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"StepResultChanged", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"SystemConfigurationChanged", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"PimPalSweepProgress", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"PimPalSweepResult", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"PimPalStepProgress", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"PimPalStepsUpdated", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"PimPalCalibrationStateChanged", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"PimPalConnected", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"PimPalDisconnected", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"RTFCalibrationUpdated", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"RTFCalUpdateProgress", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"CalibrationInfoUpdated", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"AISGModemConnectionChanged", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"AISGNodeDiscovered", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"AISGNodeConnectTimeout", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"AISGNodeTimeout", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"AISGNodeConnected", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"AISGNodeDisconnected", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"AISGModemPowerStateChanged", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"AISGModemOverCurrentStateChanged", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"AISGScanStarted", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()},
    {"AISGScanComplete", new ConcurrentDictionary<string,Tuple<ServerTransport,object>>()}
  };
  
  /// <summary>
  /// The protocol name and version are the same for every instance and are sent in each welcome
  /// message. The logger may be left null to turn logging off.
  /// </summary>
  protected Server(ILogger logger = null) {
    ProtocolName = "BPIM";
    ProtocolVersion = "2.2";
    _logger = logger;
  }

  /// <summary>
  /// Overload for a single transport. It wraps the transport in a new list so the rest of the class
  /// deals only with lists.
  /// </summary>
  protected void Configure(ServerTransport transport) {
    Configure(new List<ServerTransport>() {
        transport
      });
  }

  /// <summary>
  /// Attaches this server's three handlers to each transport's events. Calling it again replaces
  /// _transports for Start and Stop, but the handlers on the earlier transports stay attached, so
  /// those transports still deliver connections and messages here.
  /// </summary>
  protected void Configure(List<ServerTransport> transports) {
    _transports = transports;
    foreach (var t in _transports) {
      t.Connected += _OnConnected;
      t.Disconnected += _OnDisconnected;
      t.MessageReceived += _OnMessageReceived;
    }
  }

  /// <summary>
  /// The protocol name and version are sent to each client in its welcome message. Both are set
  /// once in the constructor, and the private setters keep derived classes from changing them.
  /// </summary>
  public string ProtocolName {
    get; private set;
  }

  public string ProtocolVersion {
    get; private set;
  }

  /// <summary>
  /// Sent in the welcome message alongside the protocol name and version. Only a derived class can
  /// set it, and if it has not been set by the time a session connects, null is passed.
  /// </summary>
  public string SoftwareVersion {
    get; protected set;
  }

  /// <summary>
  /// Threshold for _Log. A message is written only when this value compares greater than or equal
  /// to the message's level, so a larger value admits more levels. Each _Log call reads it afresh,
  /// so a change takes effect on the next message.
  /// </summary>
  public LogLevel LogLevel {
    get; set;
  }

  /// <summary>
  /// Starts each configured transport in list order. The handlers were attached in Configure, so
  /// callbacks from a transport reach this class as soon as that transport starts.
  /// </summary>
  public virtual void Start() {
    foreach (var t in _transports) {
      t.Start();
    }
  }

  /// <summary>
  /// Stops each transport in list order. Sessions leave _connections only through a transport's
  /// Disconnected callback, not here.
  /// </summary>
  public virtual void Stop() {
    foreach (var t in _transports) {
      t.Stop();
    }
  }

  /// <summary>
  /// Called on a thread-pool task after the connection id has been registered and the welcome
  /// message has been handed to the transport.
  /// </summary>
  protected abstract void OnConnected(string connectionId);
  /// <summary>
  /// Called after the id has been removed from _connections but before its event subscriptions are
  /// removed. Events raised in the meantime can therefore still reach that session.
  /// </summary>
  protected abstract void OnDisconnected(string connectionId);

  /// <summary>
  /// These are the operations clients can call. Each one receives the caller's connection id first,
  /// then the call's arguments in the order of its Args array, which _OnCallMessage converts from
  /// JSON. Any exception thrown here becomes a CallError reply. Each message is handled on its own
  /// task, so these methods can run concurrently, including for the same connection.
  /// </summary>
  public abstract SystemConfiguration GetSystemConfiguration(string connectionId);
  /// <summary>
  /// Args[0] to Args[3] become the name, model, front-end device id and transceiver serial number.
  /// The Instrument returned is serialized into the call result.
  /// </summary>
  public abstract SystemConfiguration.Instrument AddInstrument(string connectionId, string name, string model, string frontEndDeviceID, string transceiverSerialNumber);
  public abstract SystemConfiguration.Instrument AddIqa(string connectionId, string ipAddress, string model, string name);
  public abstract void RenameInstrument(string connectionId, int instrumentId, string newName);
  public abstract string GetIqaModel(string connectionId, string ipAddress);
  public abstract void RemoveIqa(string connectionId, string ipAddress);
  public abstract void RemoveInstrument(string connectionId, int id);
  public abstract void LinkRtf(string connectionId, int instrumentId, string rtfSerialNumber);
  public abstract SystemConfiguration.InstrumentGroup AddInstrumentGroup(string connectionId, string name, InstrumentGroupMode groupMode, List<int> instrumentIds);
  public abstract void AddInstrumentToGroup(string connectionId, int groupId, int instrumentId);
  public abstract void RemoveInstrumentFromGroup(string connectionId, int groupId, int instrumentId);
  public abstract void RemoveInstrumentGroup(string connectionId, int groupId);
  public abstract void RenameInstrumentGroup(string connectionId, int groupId, string newName);
  public abstract InstrumentGroupConfiguration GetInstrumentGroupConfiguration(string connectionId);
  public abstract void StartInstruments(string connectionId);
  public abstract bool Attach(string connectionId, int instrumentId);
  public abstract void Detach(string connectionId);
  public abstract PollData Poll(string connectionId);
  public abstract void SetTxOn(string connectionId, TransmitterID id, bool on);
  public abstract void SetTonesOn(string connectionId, bool txOn);
  public abstract bool CalibrateDTP(string connectionId);
  public abstract void CancelRTFSweep(string connectionId);
  public abstract void SetPaused(string connectionId, bool paused);
  /// <summary>
  /// Measurements come back keyed by mode, and the dictionary is serialized into the call result
  /// exactly as returned.
  /// </summary>
  public abstract Dictionary<ModeId, MeasurementData> GetMeasurements(string connectionId);
  public abstract void Reset(string connectionId);
  public abstract void ResetPeaks(string connectionId);
  public abstract void Trigger(string connectionId, bool switchTxOn, bool tx1, bool tx2);
  public abstract void StopMeasurement(string connectionId);
  public abstract void ResetState(string connectionId);
  public abstract bool SetMaster(string connectionId, bool master);
  public abstract bool SetUse(string connectionId, Use use);
  public abstract void SetLocked(string connectionId, bool locked);
  public abstract void SetLowNoiseSpectrumMode(string connectionId, bool lowNoiseMode);
  public abstract void SetMode(string connectionId, ModeId mode);
  public abstract ModeId GetMode(string connectionId);
  /// <summary>
  /// Overloads the protected Configure methods by signature. A client call named "Configure" always
  /// reaches this method, never transport setup.
  /// </summary>
  public abstract ModeConfigurationResult Configure(string connectionId, ModeConfiguration m);
  public abstract List<Product> GetProducts(string connectionId);
  public abstract void ExportPlotData(string connectionId, string pimUnits);
  public abstract InstrumentConfiguration GetInstrumentConfiguration(string connectionId);
  public abstract void SetAllInstrumentsTonesOn(string connectionId, bool txOn);
  public abstract GroupPollData GroupPoll(string connectionId);
  public abstract Dictionary<ModeId, MeasurementData> GetGroupedMeasurements(string connectionId, int instrumentId);
  public abstract List<Notification> GetNotifications(string connectionId);
  public abstract void AddNotification(string connectionId, Notification n);
  public abstract void RemoveNotification(string connectionId, int id);
  public abstract void ClearNotifications(string connectionId);
  public abstract ProductionState GetProductionState(string connectionId);
  public abstract void NewTest(string connectionId, string name, string duplicate);
  public abstract void DeleteTest(string connectionId, string name);
  public abstract void SelectTest(string connectionId, string name);
  public abstract void SetTestPimUnits(string connectionId, string pimUnits);
  public abstract void SetTestMetadata(string connectionId, Metadata m);
  public abstract void NewTestStep(string connectionId, int position, StepConfiguration c);
  public abstract void NewStep(string connectionId, int testStepId, int position, StepConfiguration c);
  public abstract void DeleteTestStep(string connectionId, int id);
  public abstract void DeleteStep(string connectionId, int id);
  public abstract void MoveTestStep(string connectionId, int id, int position);
  public abstract void ConfigureTestStep(string connectionId, int id, StepConfiguration c);
  public abstract void ConfigureStep(string connectionId, int id, StepConfiguration c);
  public abstract void SetTesting(string connectionId, bool enabled, bool autoConfigureForNextTest);
  public abstract void NextTestStep(string connectionId);
  public abstract void ContinueStepMeasurement(string connectionId);
  public abstract void PrintTestReport(string connectionId, string pimUnits, string language, bool detailedFilename, bool generateZipFile);
  public abstract void CheckConnectedPimPal(string connectionId);
  public abstract string GetConnectedAceSerialNumber(string connectionId);
  public abstract string GetConnectedAceModel(string connectionId);
  /// <summary>
  /// Both sweep queries take a CharacterisationConfiguration from Args[0] and return their sweeps
  /// grouped per front port.
  /// </summary>
  public abstract Dictionary<FrontPort, List<Sweep>> GetPimPalFactorySweeps(string connectionId, CharacterisationConfiguration configuration);
  public abstract Dictionary<FrontPort, List<Sweep>> GetPimPalFieldSweeps(string connectionId, CharacterisationConfiguration configuration);
  public abstract void SetSupportedAceBands(string connectionId, string aceSerialNumber, List<string> supportedBands);
  public abstract bool InitialisePimPalFieldSteps(string connectionId, string configurationXml, string unifyServerVersion, Verification verification);
  public abstract Dictionary<FrontPort, Dictionary<CalStepId, PimPalStep>> GetPimPalFieldSteps(string connectionId);
  public abstract void StartPimPalSweep(string connectionId, CharacterisationConfiguration configuration, Sweep sweep, SweepType type);
  public abstract void StartPimPalStep(string connectionId, FrontPort port, CalStepId calStep);
  public abstract void StopPimPalSweep(string connectionId);
  public abstract string GetPimPalFieldResultCollection(string connectionId);
  public abstract string GetLastPimPalVerificationResultMessage(string connectionId);
  public abstract void ClearPimPalFieldResultCollection(string connectionId);
  public abstract bool UpdateVerificationResult(string connectionId, Verification verification);
  public abstract void SetCalibrationInfo(string connectionId, DateTime calDate, DateTime calDueDate, string signature, int? calibrationEventId);
  public abstract string GetTransceiverCalibration(string connectionId);
  public abstract string GetFrontEndCalibration(string connectionId);
  public abstract bool SetRtfCalibrationDate(string connectionId, DateTime calDate, DateTime calDueDate, string rtfSerialNumber);
  public abstract bool AISGModemOpened(string connectionId);
  public abstract void SetAISGModemPower(string connectionId, AISGModemPowerChannel channel);
  public abstract AISGModemPowerChannel GetAISGModemPower(string connectionId);
  public abstract void AISGBroadcastReset(string connectionId);
  public abstract void ScanAISG(string connectionId);
  public abstract bool GetScanningAISG(string connectionId);
  public abstract List<string> GetAISGDevices(string connectionId);
  public abstract bool ConnectAISGNode(string connectionId, string serialNumber);
  public abstract bool DisconnectAISGNode(string connectionId);
  /// <summary>
  /// The count is a uint, which is boxed into the call result like the other value-type returns.
  /// </summary>
  public abstract uint GetNumberAntennas(string connectionId);
  /// <summary>
  /// Antenna and subunit indexes arrive as bytes. A client value outside 0 to 255 fails
  /// deserialization, so the call returns an error before it reaches these methods.
  /// </summary>
  public abstract bool SetAntennaTilt(string connectionId, byte antenna, double tilt_deg);
  public abstract double GetAntennaTilt(string connectionId, byte antenna);
  public abstract Gardezo.Platform.Range GetAntennaTiltRange(string connectionId, byte antenna);
  public abstract bool SetTMAGain(string connectionId, byte subunit, double gain_dB);
  public abstract double GetTMAGain(string connectionId, byte subunit);
  public abstract AISGData GetAISGInfo(string connectionId);
  public abstract int GetAISGDeviceType(string connectionId);
  public abstract string GetConnectedAISGNode(string connectionId);
  public abstract bool ResetAISGNode(string connectionId);

  /// <summary>
  /// Transport Connected callback. The work moves to a thread-pool task, so the transport's
  /// callback returns at once and the steps below run in order on that task.
  /// </summary>
  private void _OnConnected(ServerTransport transport, object session) {
    Task.Run(() => {
        // The generated id becomes this session's key in _events and the first argument of every
        // abstract call made for it.
        var connectionId = KeyGenerator.Generate(16);
        // Registered before the welcome message is sent. The client learns its id only from the
        // welcome message, so any message it sends after reading it finds the session here.
        _connections.TryAdd(session, connectionId);
        // The welcome message carries the id, protocol name, protocol version and software
        // version, and it is serialized to JSON before sending.
        transport.Send(session, new WelcomeMessage(connectionId, ProtocolName, ProtocolVersion, SoftwareVersion).ToJson());
        OnConnected(connectionId);
      });
  }

  /// <summary>
  /// Transport Disconnected callback, which also runs on a thread-pool task.
  /// </summary>
  private void _OnDisconnected(ServerTransport transport, object session) {
    Task.Run(() => {
        string connectionId;
        // Only sessions registered by _OnConnected are cleaned up. A second Disconnected for the
        // same session finds nothing to remove and does nothing.
        if (_connections.TryRemove(session, out connectionId)) {
          OnDisconnected(connectionId);
          // remove any events for this connection
          foreach (var cs in _events) {
            // Every event table is checked. TryRemove simply returns false where the connection
            // never subscribed.
            Tuple<ServerTransport, object> tag;
            cs.Value.TryRemove(connectionId, out tag);
          }
        }
      });
  }

  /// <summary>
  /// Transport MessageReceived callback. Each message is logged at Debug level and handled on its
  /// own task, so two messages from one session may be processed in either order.
  /// </summary>
  private void _OnMessageReceived(ServerTransport transport, object session, string message) {
    Task.Run(() => {
        _Log(LogLevel.Debug, "[wellebex] Recv: {0}", message);
        string connectionId;
        // Messages from sessions with no connection id are ignored and get no reply.
        if (_connections.TryGetValue(session, out connectionId)) {
          // Each protocol message is a JSON array whose first element is the integer message type.
          // The rest of the array is read by the message class chosen below.
          var array = JsonNode.Parse(message)?.AsArray();
          switch ((MessageTypes) (int) array[0]) {
          // Result and error messages from a client need no handling, because this class sends no
          // calls that would expect them.
          case MessageTypes.CallResult:
          case MessageTypes.CallError:
            break;
          // Calls are answered, while subscribe and unsubscribe messages only change _events and
          // get no reply. Any other type value falls through the switch and is ignored.
          case MessageTypes.Call:
            _OnCallMessage(new CallMessage(array), transport, session, connectionId);
            break;
          case MessageTypes.Subscribe:
            _OnSubscribeMessage(new SubscribeMessage(array), transport, session, connectionId);
            break;
          case MessageTypes.Unsubscribe:
            _OnUnsubscribeMessage(new UnsubscribeMessage(array), transport, session, connectionId);
            break;
          }
        }
      });
  }
  
  /// <summary>
  /// Registers the session under the event name for this connection. A repeated subscribe to the
  /// same name leaves the first entry in place, and an unknown name throws KeyNotFoundException on
  /// the handling task.
  /// </summary>
  private void _OnSubscribeMessage(SubscribeMessage message, ServerTransport transport, object session, string connectionId) {
    _events[message.Name].TryAdd(connectionId, Tuple.Create(transport, session));
  }

  /// <summary>
  /// Removes the connection from one event's table. Unsubscribing from an event the connection
  /// never subscribed to has no effect, while an unknown name throws KeyNotFoundException.
  /// </summary>
  private void _OnUnsubscribeMessage(UnsubscribeMessage message, ServerTransport transport, object session, string connectionId) {
    Tuple<ServerTransport,object> tag;
    _events[message.Name].TryRemove(connectionId, out tag);
  }

  /// <summary>
  /// Sends one event message to subscribed connections, building the JSON once and reusing it for
  /// every recipient. When connectionIds is null, every subscriber of the event receives it.
  /// Otherwise only the listed ids that are also subscribed receive it. For example, ids a and b
  /// with only b subscribed give one send, to b, and an empty list gives none.
  /// </summary>
  private void _RaiseEvent(IEnumerable<string> connectionIds, string name, params object[] args) {
    var message = new EventMessage(name, args).ToJson();
    _Log(LogLevel.Debug, "[wellebex] Send: {0}", message);
    if (connectionIds == null) { // notify all connection IDs
      // Enumerating a ConcurrentDictionary does not throw when subscriptions change during the
      // loop. A connection that subscribes or leaves meanwhile may or may not receive this
      // message.
      foreach (var e in _events[name]) {
        e.Value.Item1.Send(e.Value.Item2, message);
      }
    } else { // notify specified connection IDs
      var evt = _events[name];
      // Duplicate ids in the list are not filtered, so such an id receives the message once for
      // each time it appears.
      foreach (var i in connectionIds) {
        Tuple<ServerTransport, object> tag;
        if (evt.TryGetValue(i, out tag)) {
          tag.Item1.Send(tag.Item2, message);
        }
      }
     }
  }

  /// <summary>
  /// Handles one call message. It picks the abstract method by name, converts each positional
  /// argument, invokes the method, and then sends one reply, either a CallResult or a CallError,
  /// carrying the call's id.
  /// </summary>
  private void _OnCallMessage(CallMessage message, ServerTransport transport, object session, string connectionId) {
    Message result;
    string json;

    try {
      // returnValue stays null for operations with no return value, so their CallResult carries a null
      // result.
      object returnValue = null;
      // Method names are matched exactly and case-sensitively, because a C# string switch compares
      // ordinally.
      switch(message.Name) {                        
      case "GetSystemConfiguration":
        // Methods without parameters read nothing from Args. For every call, arguments beyond
        // those the method needs are never checked.
        returnValue = GetSystemConfiguration(connectionId);
        break;
      case "AddInstrument":
        // Every argument is deserialized through the source-generated
        // WellebexBpimSourceGenerationContext. Any type passed to typeof here has to be registered
        // in that context, or the call fails at run time instead of at compile time.
        returnValue = AddInstrument(connectionId, (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.String), WellebexBpimSourceGenerationContext.Default), (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[1], typeof(System.String), WellebexBpimSourceGenerationContext.Default), (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[2], typeof(System.String), WellebexBpimSourceGenerationContext.Default), (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[3], typeof(System.String), WellebexBpimSourceGenerationContext.Default));
        break;
      case "AddIqa":
        // Args[0] to Args[2] become the IP address, model and name, in the order of AddIqa's
        // parameters.
        returnValue = AddIqa(connectionId, (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.String), WellebexBpimSourceGenerationContext.Default), (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[1], typeof(System.String), WellebexBpimSourceGenerationContext.Default), (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[2], typeof(System.String), WellebexBpimSourceGenerationContext.Default));
        break;
      case "RenameInstrument":
        // A missing argument makes the Args index fail. Like any exception here, that failure is
        // caught below and sent back as a CallError.
        RenameInstrument(connectionId, (System.Int32) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Int32), WellebexBpimSourceGenerationContext.Default), (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[1], typeof(System.String), WellebexBpimSourceGenerationContext.Default));
        break;
      case "GetIqaModel":
        returnValue = GetIqaModel(connectionId, (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.String), WellebexBpimSourceGenerationContext.Default));
        break;
      case "RemoveIqa":
        RemoveIqa(connectionId, (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.String), WellebexBpimSourceGenerationContext.Default));
        break;
      case "RemoveInstrument":
        RemoveInstrument(connectionId, (System.Int32) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Int32), WellebexBpimSourceGenerationContext.Default));
        break;
      case "LinkRtf":
        LinkRtf(connectionId, (System.Int32) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Int32), WellebexBpimSourceGenerationContext.Default), (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[1], typeof(System.String), WellebexBpimSourceGenerationContext.Default));
        break;
      case "AddInstrumentGroup":
        // Args[1] is converted to InstrumentGroupMode and Args[2] to a list of int instrument ids
        // before AddInstrumentGroup runs.
        returnValue = AddInstrumentGroup(connectionId, (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.String), WellebexBpimSourceGenerationContext.Default), (InstrumentGroupMode) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[1], typeof(InstrumentGroupMode), WellebexBpimSourceGenerationContext.Default), (System.Collections.Generic.List<System.Int32>) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[2], typeof(System.Collections.Generic.List<System.Int32>), WellebexBpimSourceGenerationContext.Default));
        break;
      case "AddInstrumentToGroup":
        AddInstrumentToGroup(connectionId, (System.Int32) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Int32), WellebexBpimSourceGenerationContext.Default), (System.Int32) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[1], typeof(System.Int32), WellebexBpimSourceGenerationContext.Default));
        break;
      case "RemoveInstrumentFromGroup":
        RemoveInstrumentFromGroup(connectionId, (System.Int32) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Int32), WellebexBpimSourceGenerationContext.Default), (System.Int32) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[1], typeof(System.Int32), WellebexBpimSourceGenerationContext.Default));
        break;
      case "RemoveInstrumentGroup":
        RemoveInstrumentGroup(connectionId, (System.Int32) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Int32), WellebexBpimSourceGenerationContext.Default));
        break;
      case "RenameInstrumentGroup":
        RenameInstrumentGroup(connectionId, (System.Int32) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Int32), WellebexBpimSourceGenerationContext.Default), (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[1], typeof(System.String), WellebexBpimSourceGenerationContext.Default));
        break;
      case "GetInstrumentGroupConfiguration":
        // Argument-free getters pass only the connection id, and the object they return becomes
        // the call result.
        returnValue = GetInstrumentGroupConfiguration(connectionId);
        break;
      case "StartInstruments":
        StartInstruments(connectionId);
        break;
      case "Attach":
        // Attach returns a bool, which is boxed into returnValue and received by the client as the
        // call's result.
        returnValue = Attach(connectionId, (System.Int32) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Int32), WellebexBpimSourceGenerationContext.Default));
        break;
      case "Detach":
        Detach(connectionId);
        break;
      case "Poll":
        // Poll's return object goes back to the client as the call result, the same as GroupPoll's
        // below.
        returnValue = Poll(connectionId);
        break;
      case "SetTxOn":
        // Enum arguments such as TransmitterID are read with whatever converters the serialization
        // context defines for them. A value it cannot convert ends the call with a CallError.
        SetTxOn(connectionId, (TransmitterID) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(TransmitterID), WellebexBpimSourceGenerationContext.Default), (System.Boolean) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[1], typeof(System.Boolean), WellebexBpimSourceGenerationContext.Default));
        break;
      case "SetTonesOn":
        SetTonesOn(connectionId, (System.Boolean) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Boolean), WellebexBpimSourceGenerationContext.Default));
        break;
      case "CalibrateDTP":
        // CalibrateDTP's bool outcome is the call result. The client receives it only when the
        // derived method returns.
        returnValue = CalibrateDTP(connectionId);
        break;
      case "CancelRTFSweep":
        CancelRTFSweep(connectionId);
        break;
      case "SetPaused":
        SetPaused(connectionId, (System.Boolean) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Boolean), WellebexBpimSourceGenerationContext.Default));
        break;
      case "GetMeasurements":
        returnValue = GetMeasurements(connectionId);
        break;
      case "Reset":
        Reset(connectionId);
        break;
      case "ResetPeaks":
        ResetPeaks(connectionId);
        break;
      case "Trigger":
        // Trigger's three booleans map in order to switchTxOn, tx1 and tx2, so the client must
        // send them in that order.
        Trigger(connectionId, (System.Boolean) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Boolean), WellebexBpimSourceGenerationContext.Default), (System.Boolean) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[1], typeof(System.Boolean), WellebexBpimSourceGenerationContext.Default), (System.Boolean) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[2], typeof(System.Boolean), WellebexBpimSourceGenerationContext.Default));
        break;
      case "StopMeasurement":
        StopMeasurement(connectionId);
        break;
      case "ResetState":
        ResetState(connectionId);
        break;
      case "SetMaster":
        returnValue = SetMaster(connectionId, (System.Boolean) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Boolean), WellebexBpimSourceGenerationContext.Default));
        break;
      case "SetUse":
        // SetUse returns a bool like SetMaster above, and both results are passed back unchanged.
        returnValue = SetUse(connectionId, (Use) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(Use), WellebexBpimSourceGenerationContext.Default));
        break;
      case "SetLocked":
        SetLocked(connectionId, (System.Boolean) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Boolean), WellebexBpimSourceGenerationContext.Default));
        break;
      case "SetLowNoiseSpectrumMode":
        SetLowNoiseSpectrumMode(connectionId, (System.Boolean) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Boolean), WellebexBpimSourceGenerationContext.Default));
        break;
      case "SetMode":
        SetMode(connectionId, (ModeId) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(ModeId), WellebexBpimSourceGenerationContext.Default));
        break;
      case "GetMode":
        // The ModeId returned is boxed and serialized like any other enum result.
        returnValue = GetMode(connectionId);
        break;
      case "Configure":
        // Reaches the abstract Configure(string, ModeConfiguration), which is chosen by its
        // argument types, not the protected transport overloads.
        returnValue = Configure(connectionId, (ModeConfiguration) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(ModeConfiguration), WellebexBpimSourceGenerationContext.Default));
        break;
      case "GetProducts":
        returnValue = GetProducts(connectionId);
        break;
      case "ExportPlotData":
        ExportPlotData(connectionId, (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.String), WellebexBpimSourceGenerationContext.Default));
        break;
      case "GetInstrumentConfiguration":
        returnValue = GetInstrumentConfiguration(connectionId);
        break;
      case "SetAllInstrumentsTonesOn":
        SetAllInstrumentsTonesOn(connectionId, (System.Boolean) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Boolean), WellebexBpimSourceGenerationContext.Default));
        break;
      case "GroupPoll":
        returnValue = GroupPoll(connectionId);
        break;
      case "GetGroupedMeasurements":
        returnValue = GetGroupedMeasurements(connectionId, (System.Int32) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Int32), WellebexBpimSourceGenerationContext.Default));
        break;
      case "GetNotifications":
        returnValue = GetNotifications(connectionId);
        break;
      case "AddNotification":
        // A Notification sent by a client is deserialized whole and passed on. The base class does
        // not raise NotificationAdded itself; that happens only when a derived class calls
        // OnNotificationAdded.
        AddNotification(connectionId, (Notification) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(Notification), WellebexBpimSourceGenerationContext.Default));
        break;
      case "RemoveNotification":
        RemoveNotification(connectionId, (System.Int32) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Int32), WellebexBpimSourceGenerationContext.Default));
        break;
      case "ClearNotifications":
        ClearNotifications(connectionId);
        break;
      case "GetProductionState":
        returnValue = GetProductionState(connectionId);
        break;
      case "NewTest":
        NewTest(connectionId, (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.String), WellebexBpimSourceGenerationContext.Default), (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[1], typeof(System.String), WellebexBpimSourceGenerationContext.Default));
        break;
      case "DeleteTest":
        DeleteTest(connectionId, (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.String), WellebexBpimSourceGenerationContext.Default));
        break;
      case "SelectTest":
        SelectTest(connectionId, (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.String), WellebexBpimSourceGenerationContext.Default));
        break;
      case "SetTestPimUnits":
        SetTestPimUnits(connectionId, (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.String), WellebexBpimSourceGenerationContext.Default));
        break;
      case "SetTestMetadata":
        SetTestMetadata(connectionId, (Gardezo.BpimCommon.Production.Metadata) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(Gardezo.BpimCommon.Production.Metadata), WellebexBpimSourceGenerationContext.Default));
        break;
      case "NewTestStep":
        NewTestStep(connectionId, (System.Int32) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Int32), WellebexBpimSourceGenerationContext.Default), (Gardezo.BpimCommon.Production.StepConfiguration) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[1], typeof(Gardezo.BpimCommon.Production.StepConfiguration), WellebexBpimSourceGenerationContext.Default));
        break;
      case "NewStep":
        // NewStep takes three arguments in order: test step id, position and StepConfiguration.
        // NewTestStep above takes only position and configuration.
        NewStep(connectionId, (System.Int32) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Int32), WellebexBpimSourceGenerationContext.Default), (System.Int32) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[1], typeof(System.Int32), WellebexBpimSourceGenerationContext.Default), (Gardezo.BpimCommon.Production.StepConfiguration) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[2], typeof(Gardezo.BpimCommon.Production.StepConfiguration), WellebexBpimSourceGenerationContext.Default));
        break;
      case "DeleteTestStep":
        DeleteTestStep(connectionId, (System.Int32) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Int32), WellebexBpimSourceGenerationContext.Default));
        break;
      case "DeleteStep":
        DeleteStep(connectionId, (System.Int32) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Int32), WellebexBpimSourceGenerationContext.Default));
        break;
      case "MoveTestStep":
        MoveTestStep(connectionId, (System.Int32) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Int32), WellebexBpimSourceGenerationContext.Default), (System.Int32) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[1], typeof(System.Int32), WellebexBpimSourceGenerationContext.Default));
        break;
      case "ConfigureTestStep":
        ConfigureTestStep(connectionId, (System.Int32) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Int32), WellebexBpimSourceGenerationContext.Default), (Gardezo.BpimCommon.Production.StepConfiguration) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[1], typeof(Gardezo.BpimCommon.Production.StepConfiguration), WellebexBpimSourceGenerationContext.Default));
        break;
      case "ConfigureStep":
        ConfigureStep(connectionId, (System.Int32) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Int32), WellebexBpimSourceGenerationContext.Default), (Gardezo.BpimCommon.Production.StepConfiguration) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[1], typeof(Gardezo.BpimCommon.Production.StepConfiguration), WellebexBpimSourceGenerationContext.Default));
        break;
      case "SetTesting":
        SetTesting(connectionId, (System.Boolean) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Boolean), WellebexBpimSourceGenerationContext.Default), (System.Boolean) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[1], typeof(System.Boolean), WellebexBpimSourceGenerationContext.Default));
        break;
      case "NextTestStep":
        NextTestStep(connectionId);
        break;
      case "ContinueStepMeasurement":
        ContinueStepMeasurement(connectionId);
        break;
      case "PrintTestReport":
        // PrintTestReport takes four arguments, two strings followed by two booleans, matching
        // pimUnits, language, detailedFilename and generateZipFile.
        PrintTestReport(connectionId, (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.String), WellebexBpimSourceGenerationContext.Default), (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[1], typeof(System.String), WellebexBpimSourceGenerationContext.Default), (System.Boolean) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[2], typeof(System.Boolean), WellebexBpimSourceGenerationContext.Default), (System.Boolean) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[3], typeof(System.Boolean), WellebexBpimSourceGenerationContext.Default));
        break;
      case "CheckConnectedPimPal":
        CheckConnectedPimPal(connectionId);
        break;
      case "GetConnectedAceSerialNumber":
        returnValue = GetConnectedAceSerialNumber(connectionId);
        break;
      case "GetConnectedAceModel":
        returnValue = GetConnectedAceModel(connectionId);
        break;
      case "GetPimPalFactorySweeps":
        // Sweep results are dictionaries keyed by FrontPort, so the serialization context must be
        // able to write FrontPort as a dictionary key.
        returnValue = GetPimPalFactorySweeps(connectionId, (CharacterisationConfiguration) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(CharacterisationConfiguration), WellebexBpimSourceGenerationContext.Default));
        break;
      case "GetPimPalFieldSweeps":
        returnValue = GetPimPalFieldSweeps(connectionId, (CharacterisationConfiguration) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(CharacterisationConfiguration), WellebexBpimSourceGenerationContext.Default));
        break;
      case "SetSupportedAceBands":
        SetSupportedAceBands(connectionId, (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.String), WellebexBpimSourceGenerationContext.Default), (System.Collections.Generic.List<System.String>) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[1], typeof(System.Collections.Generic.List<System.String>), WellebexBpimSourceGenerationContext.Default));
        break;
      case "InitialisePimPalFieldSteps":
        // InitialisePimPalFieldSteps reads two strings and a Verification, and the bool returned
        // by the derived class becomes the call result.
        returnValue = InitialisePimPalFieldSteps(connectionId, (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.String), WellebexBpimSourceGenerationContext.Default), (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[1], typeof(System.String), WellebexBpimSourceGenerationContext.Default), (Verification) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[2], typeof(Verification), WellebexBpimSourceGenerationContext.Default));
        break;
      case "GetPimPalFieldSteps":
        returnValue = GetPimPalFieldSteps(connectionId);
        break;
      case "StartPimPalSweep":
        // Sweep here is the PimPalClient type selected by the alias in the usings, so the
        // serialization context must know that exact type.
        StartPimPalSweep(connectionId, (CharacterisationConfiguration) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(CharacterisationConfiguration), WellebexBpimSourceGenerationContext.Default), (Sweep) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[1], typeof(Sweep), WellebexBpimSourceGenerationContext.Default), (SweepType) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[2], typeof(SweepType), WellebexBpimSourceGenerationContext.Default));
        break;
      case "StartPimPalStep":
        StartPimPalStep(connectionId, (FrontPort) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(FrontPort), WellebexBpimSourceGenerationContext.Default), (CalStepId) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[1], typeof(CalStepId), WellebexBpimSourceGenerationContext.Default));
        break;
      case "StopPimPalSweep":
        StopPimPalSweep(connectionId);
        break;
      case "GetPimPalFieldResultCollection":
        returnValue = GetPimPalFieldResultCollection(connectionId);
        break;
      case "GetLastPimPalVerificationResultMessage":
        returnValue = GetLastPimPalVerificationResultMessage(connectionId);
        break;
      case "ClearPimPalFieldResultCollection":
        ClearPimPalFieldResultCollection(connectionId);
        break;
      case "UpdateVerificationResult":
        returnValue = UpdateVerificationResult(connectionId, (Verification) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(Verification), WellebexBpimSourceGenerationContext.Default));
        break;
      case "SetCalibrationInfo":
        SetCalibrationInfo(connectionId, (System.DateTime) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.DateTime), WellebexBpimSourceGenerationContext.Default), (System.DateTime) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[1], typeof(System.DateTime), WellebexBpimSourceGenerationContext.Default), (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[2], typeof(System.String), WellebexBpimSourceGenerationContext.Default), (System.Nullable<System.Int32>) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[3], typeof(System.Int32), WellebexBpimSourceGenerationContext.Default));
        break;
      case "GetTransceiverCalibration":
        returnValue = GetTransceiverCalibration(connectionId);
        break;
      case "GetFrontEndCalibration":
        returnValue = GetFrontEndCalibration(connectionId);
        break;
      case "SetRtfCalibrationDate":
        // The dates arrive as JSON and are converted to DateTime by the serializer before
        // SetRtfCalibrationDate runs. A value it cannot parse fails the call.
        returnValue = SetRtfCalibrationDate(connectionId, (System.DateTime) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.DateTime), WellebexBpimSourceGenerationContext.Default), (System.DateTime) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[1], typeof(System.DateTime), WellebexBpimSourceGenerationContext.Default), (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[2], typeof(System.String), WellebexBpimSourceGenerationContext.Default));
        break;
      case "AISGModemOpened":
        returnValue = AISGModemOpened(connectionId);
        break;
      case "SetAISGModemPower":
        // AISGModemPowerChannel is read from Args[0] as an enum, and GetAISGModemPower returns the
        // same type.
        SetAISGModemPower(connectionId, (AISGModemPowerChannel) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(AISGModemPowerChannel), WellebexBpimSourceGenerationContext.Default));
        break;
      case "GetAISGModemPower":
        returnValue = GetAISGModemPower(connectionId);
        break;
      case "AISGBroadcastReset":
        AISGBroadcastReset(connectionId);
        break;
      case "ScanAISG":
        ScanAISG(connectionId);
        break;
      case "GetScanningAISG":
        returnValue = GetScanningAISG(connectionId);
        break;
      case "GetAISGDevices":
        returnValue = GetAISGDevices(connectionId);
        break;
      case "ConnectAISGNode":
        // ConnectAISGNode takes the node's serial number string, and its bool result is returned
        // to the client.
        returnValue = ConnectAISGNode(connectionId, (System.String) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.String), WellebexBpimSourceGenerationContext.Default));
        break;
      case "DisconnectAISGNode":
        returnValue = DisconnectAISGNode(connectionId);
        break;
      case "GetNumberAntennas":
        returnValue = GetNumberAntennas(connectionId);
        break;
      case "SetAntennaTilt":
        // The tilt and gain values are doubles. Together with the byte index in Args[0], they
        // follow the order of the method parameters.
        returnValue = SetAntennaTilt(connectionId, (System.Byte) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Byte), WellebexBpimSourceGenerationContext.Default), (System.Double) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[1], typeof(System.Double), WellebexBpimSourceGenerationContext.Default));
        break;
      case "GetAntennaTilt":
        returnValue = GetAntennaTilt(connectionId, (System.Byte) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Byte), WellebexBpimSourceGenerationContext.Default));
        break;
      case "GetAntennaTiltRange":
        // The range comes back as a Gardezo.Platform.Range. The full name keeps it apart from
        // System.Range, which the System import also brings in.
        returnValue = GetAntennaTiltRange(connectionId, (System.Byte) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Byte), WellebexBpimSourceGenerationContext.Default));
        break;
      case "SetTMAGain":
        returnValue = SetTMAGain(connectionId, (System.Byte) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Byte), WellebexBpimSourceGenerationContext.Default), (System.Double) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[1], typeof(System.Double), WellebexBpimSourceGenerationContext.Default));
        break;
      case "GetTMAGain":
        returnValue = GetTMAGain(connectionId, (System.Byte) System.Text.Json.JsonSerializer.Deserialize((JsonNode)message.Args[0], typeof(System.Byte), WellebexBpimSourceGenerationContext.Default));
        break;
      case "GetAISGInfo":
        returnValue = GetAISGInfo(connectionId);
        break;
      case "GetAISGDeviceType":
        returnValue = GetAISGDeviceType(connectionId);
        break;
      case "GetConnectedAISGNode":
        returnValue = GetConnectedAISGNode(connectionId);
        break;
      case "ResetAISGNode":
        returnValue = ResetAISGNode(connectionId);
        break;
      default:
        // An unknown name is reported like any other failure: it is caught below and returned as a
        // CallError with this text.
        throw new Exception(string.Format("Method named '{0}' does not exist", message.Name));
      }
      // Reached only when the chosen method returned without throwing.
      result = new CallResultMessage(message.CallId, returnValue);
    } catch (Exception e) {
      // Every exception, including argument deserialization errors and exceptions from the derived
      // class, is logged at Error level and turned into an error reply, so the client still gets
      // an answer for its call id.
      _Log(LogLevel.Error, "[wellebex] Error: {0}", e);
      result = new CallErrorMessage(message.CallId, e);
    }

    // Serialization and sending sit outside the try, so an exception from ToJson or Send escapes
    // this method and no reply is sent.
    json = result.ToJson();
    _Log(LogLevel.Debug, "[wellebex] Send: {0}", json);
    // The reply goes back through the same transport and session the call arrived on.
    transport.Send(session, json);
    return;
  }

  /// <summary>
  /// Shared by all logging in this class. The level check comes first and formatting is left to the
  /// logger, so suppressed messages are never formatted here.
  /// </summary>
  private void _Log(LogLevel logLevel, string format, params object[] args) {
    if (LogLevel >= logLevel && _logger != null) {
      _logger.Log(format, args);
    }
  }

  /// <summary>
  /// Each event below follows one pattern: a public .NET event for in-process listeners, and a
  /// protected On method that a derived class calls to fire it. The On method invokes the .NET
  /// event first with the same connectionIds, then sends the event to subscribed clients through
  /// _RaiseEvent under the event's name.
  /// </summary>
  public delegate void GroupTestingStatusChangedEventHandler(IEnumerable<string> connectionIds, bool testing);
  public event GroupTestingStatusChangedEventHandler GroupTestingStatusChanged;

  /// <summary>
  /// connectionIds defaults to null, which means every client subscribed to this event. Pass a list
  /// to limit delivery to those connections.
  /// </summary>
  protected void OnGroupTestingStatusChanged(bool testing, IEnumerable<string> connectionIds = null) {
    if (GroupTestingStatusChanged != null) {
      GroupTestingStatusChanged(connectionIds, testing);
    }
    // The event's arguments are sent in the order given to _RaiseEvent, which here is just the
    // testing flag.
    _RaiseEvent(connectionIds, "GroupTestingStatusChanged", testing);
  }

  public delegate void GroupTestProgressEventHandler(IEnumerable<string> connectionIds, Dictionary<int,int> progress);
  public event GroupTestProgressEventHandler GroupTestProgress;

  /// <summary>
  /// The progress dictionary is serialized once, before any send, so later changes to it do not
  /// affect what subscribers receive.
  /// </summary>
  protected void OnGroupTestProgress(Dictionary<int,int> progress, IEnumerable<string> connectionIds = null) {
    if (GroupTestProgress != null) {
      // Local handlers run synchronously on the thread that called the On method. If one throws,
      // the exception reaches that caller and _RaiseEvent is skipped, so remote clients get
      // nothing.
      GroupTestProgress(connectionIds, progress);
    }
    _RaiseEvent(connectionIds, "GroupTestProgress", progress);
  }

  public delegate void NotificationAddedEventHandler(IEnumerable<string> connectionIds, Notification n);
  public event NotificationAddedEventHandler NotificationAdded;

  /// <summary>
  /// Raised with the whole Notification object as the event's single argument.
  /// </summary>
  protected void OnNotificationAdded(Notification n, IEnumerable<string> connectionIds = null) {
    if (NotificationAdded != null) {
      NotificationAdded(connectionIds, n);
    }
    _RaiseEvent(connectionIds, "NotificationAdded", n);
  }

  public delegate void NotificationRemovedEventHandler(IEnumerable<string> connectionIds, int id);
  public event NotificationRemovedEventHandler NotificationRemoved;

  /// <summary>
  /// Only the notification's id is sent, not the notification itself.
  /// </summary>
  protected void OnNotificationRemoved(int id, IEnumerable<string> connectionIds = null) {
    if (NotificationRemoved != null) {
      NotificationRemoved(connectionIds, id);
    }
    _RaiseEvent(connectionIds, "NotificationRemoved", id);
  }

  public delegate void NotificationsClearedEventHandler(IEnumerable<string> connectionIds);
  public event NotificationsClearedEventHandler NotificationsCleared;

  /// <summary>
  /// Has no payload. The event message is built with an empty argument array, and local handlers
  /// receive only the connection ids.
  /// </summary>
  protected void OnNotificationsCleared(IEnumerable<string> connectionIds = null) {
    if (NotificationsCleared != null) {
      NotificationsCleared(connectionIds);
    }
    _RaiseEvent(connectionIds, "NotificationsCleared");
  }

  public delegate void TestChangedEventHandler(IEnumerable<string> connectionIds, ProductionState state);
  public event TestChangedEventHandler TestChanged;

  /// <summary>
  /// Sends the complete ProductionState object as its single argument.
  /// </summary>
  protected void OnTestChanged(ProductionState state, IEnumerable<string> connectionIds = null) {
    if (TestChanged != null) {
      TestChanged(connectionIds, state);
    }
    _RaiseEvent(connectionIds, "TestChanged", state);
  }

  public delegate void TestMetadataChangedEventHandler(IEnumerable<string> connectionIds, Metadata m);
  public event TestMetadataChangedEventHandler TestMetadataChanged;

  /// <summary>
  /// Carries the Metadata type from the production namespace, the same type that SetTestMetadata
  /// calls deserialize.
  /// </summary>
  protected void OnTestMetadataChanged(Metadata m, IEnumerable<string> connectionIds = null) {
    if (TestMetadataChanged != null) {
      TestMetadataChanged(connectionIds, m);
    }
    _RaiseEvent(connectionIds, "TestMetadataChanged", m);
  }

  public delegate void TestStepEventEventHandler(IEnumerable<string> connectionIds, TestStepEvent e);
  public event TestStepEventEventHandler TestStepEvent;

  /// <summary>
  /// The event member shares its name with the TestStepEvent type. Inside this method the bare name
  /// refers to the event, so the null check tests for subscribers, not the type. StepEvent below
  /// follows the same rule.
  /// </summary>
  protected void OnTestStepEvent(TestStepEvent e, IEnumerable<string> connectionIds = null) {
    if (TestStepEvent != null) {
      TestStepEvent(connectionIds, e);
    }
    _RaiseEvent(connectionIds, "TestStepEvent", e);
  }

  public delegate void StepEventEventHandler(IEnumerable<string> connectionIds, StepEvent e);
  public event StepEventEventHandler StepEvent;

  protected void OnStepEvent(StepEvent e, IEnumerable<string> connectionIds = null) {
    if (StepEvent != null) {
      StepEvent(connectionIds, e);
    }
    _RaiseEvent(connectionIds, "StepEvent", e);
  }

  public delegate void TestCompleteEventHandler(IEnumerable<string> connectionIds, TestResult testResult);
  public event TestCompleteEventHandler TestComplete;

  /// <summary>
  /// The TestResult is sent as the event's only argument after the local TestComplete handlers have
  /// returned.
  /// </summary>
  protected void OnTestComplete(TestResult testResult, IEnumerable<string> connectionIds = null) {
    if (TestComplete != null) {
      TestComplete(connectionIds, testResult);
    }
    _RaiseEvent(connectionIds, "TestComplete", testResult);
  }

  public delegate void TestStepCompleteEventHandler(IEnumerable<string> connectionIds, bool pass);
  public event TestStepCompleteEventHandler TestStepComplete;

  /// <summary>
  /// Sends only the boolean pass flag.
  /// </summary>
  protected void OnTestStepComplete(bool pass, IEnumerable<string> connectionIds = null) {
    if (TestStepComplete != null) {
      TestStepComplete(connectionIds, pass);
    }
    _RaiseEvent(connectionIds, "TestStepComplete", pass);
  }

  public delegate void TestStepStartedEventHandler(IEnumerable<string> connectionIds, int stepId);
  public event TestStepStartedEventHandler TestStepStarted;

  /// <summary>
  /// Sends the started step's id as an int.
  /// </summary>
  protected void OnTestStepStarted(int stepId, IEnumerable<string> connectionIds = null) {
    if (TestStepStarted != null) {
      TestStepStarted(connectionIds, stepId);
    }
    _RaiseEvent(connectionIds, "TestStepStarted", stepId);
  }

  public delegate void StepResultChangedEventHandler(IEnumerable<string> connectionIds, ResultEventArgs stepResult);
  public event StepResultChangedEventHandler StepResultChanged;

  /// <summary>
  /// Forwards the ResultEventArgs object itself as the payload, so clients see its serialized form.
  /// </summary>
  protected void OnStepResultChanged(ResultEventArgs stepResult, IEnumerable<string> connectionIds = null) {
    if (StepResultChanged != null) {
      StepResultChanged(connectionIds, stepResult);
    }
    _RaiseEvent(connectionIds, "StepResultChanged", stepResult);
  }

  public delegate void SystemConfigurationChangedEventHandler(IEnumerable<string> connectionIds, SystemConfiguration c);
  public event SystemConfigurationChangedEventHandler SystemConfigurationChanged;

  /// <summary>
  /// Sends the full SystemConfiguration, the same type that GetSystemConfiguration returns to a
  /// caller.
  /// </summary>
  protected void OnSystemConfigurationChanged(SystemConfiguration c, IEnumerable<string> connectionIds = null) {
    if (SystemConfigurationChanged != null) {
      SystemConfigurationChanged(connectionIds, c);
    }
    _RaiseEvent(connectionIds, "SystemConfigurationChanged", c);
  }

  public delegate void PimPalSweepProgressEventHandler(IEnumerable<string> connectionIds, SweepProgressEventArgs e);
  public event PimPalSweepProgressEventHandler PimPalSweepProgress;

  /// <summary>
  /// SweepProgressEventArgs resolves to the PimPalClient type chosen by the alias in the usings,
  /// not to any other type of that name in the imported namespaces.
  /// </summary>
  protected void OnPimPalSweepProgress(SweepProgressEventArgs e, IEnumerable<string> connectionIds = null) {
    if (PimPalSweepProgress != null) {
      PimPalSweepProgress(connectionIds, e);
    }
    _RaiseEvent(connectionIds, "PimPalSweepProgress", e);
  }

  public delegate void PimPalSweepResultEventHandler(IEnumerable<string> connectionIds, SweepResultEventArgs e);
  public event PimPalSweepResultEventHandler PimPalSweepResult;

  /// <summary>
  /// SweepResultEventArgs has no alias and resolves through the namespace imports.
  /// </summary>
  protected void OnPimPalSweepResult(SweepResultEventArgs e, IEnumerable<string> connectionIds = null) {
    if (PimPalSweepResult != null) {
      PimPalSweepResult(connectionIds, e);
    }
    _RaiseEvent(connectionIds, "PimPalSweepResult", e);
  }

  public delegate void PimPalStepProgressEventHandler(IEnumerable<string> connectionIds, StepProgressEventArgs e);
  public event PimPalStepProgressEventHandler PimPalStepProgress;

  /// <summary>
  /// Forwards the StepProgressEventArgs object unchanged as the only payload.
  /// </summary>
  protected void OnPimPalStepProgress(StepProgressEventArgs e, IEnumerable<string> connectionIds = null) {
    if (PimPalStepProgress != null) {
      PimPalStepProgress(connectionIds, e);
    }
    _RaiseEvent(connectionIds, "PimPalStepProgress", e);
  }

  public delegate void PimPalStepsUpdatedEventHandler(IEnumerable<string> connectionIds, StepsUpdatedEventArgs e);
  public event PimPalStepsUpdatedEventHandler PimPalStepsUpdated;

  /// <summary>
  /// Forwards the StepsUpdatedEventArgs object unchanged as the only payload.
  /// </summary>
  protected void OnPimPalStepsUpdated(StepsUpdatedEventArgs e, IEnumerable<string> connectionIds = null) {
    if (PimPalStepsUpdated != null) {
      PimPalStepsUpdated(connectionIds, e);
    }
    _RaiseEvent(connectionIds, "PimPalStepsUpdated", e);
  }

  public delegate void PimPalCalibrationStateChangedEventHandler(IEnumerable<string> connectionIds, CalibrationState e);
  public event PimPalCalibrationStateChangedEventHandler PimPalCalibrationStateChanged;

  /// <summary>
  /// Sends the CalibrationState value as the single argument.
  /// </summary>
  protected void OnPimPalCalibrationStateChanged(CalibrationState e, IEnumerable<string> connectionIds = null) {
    if (PimPalCalibrationStateChanged != null) {
      PimPalCalibrationStateChanged(connectionIds, e);
    }
    _RaiseEvent(connectionIds, "PimPalCalibrationStateChanged", e);
  }

  public delegate void PimPalConnectedEventHandler(IEnumerable<string> connectionIds, string serialNumber, string model);
  public event PimPalConnectedEventHandler PimPalConnected;

  /// <summary>
  /// Sends two payload values, serial number first and then model. Clients read them by position,
  /// so the order passed to _RaiseEvent must match the delegate's order.
  /// </summary>
  protected void OnPimPalConnected(string serialNumber, string model, IEnumerable<string> connectionIds = null) {
    if (PimPalConnected != null) {
      PimPalConnected(connectionIds, serialNumber, model);
    }
    _RaiseEvent(connectionIds, "PimPalConnected", serialNumber, model);
  }

  public delegate void PimPalDisconnectedEventHandler(IEnumerable<string> connectionIds, string serialNumber);
  public event PimPalDisconnectedEventHandler PimPalDisconnected;

  /// <summary>
  /// Only the serial number is sent; no model accompanies a disconnect.
  /// </summary>
  protected void OnPimPalDisconnected(string serialNumber, IEnumerable<string> connectionIds = null) {
    if (PimPalDisconnected != null) {
      PimPalDisconnected(connectionIds, serialNumber);
    }
    _RaiseEvent(connectionIds, "PimPalDisconnected", serialNumber);
  }

  public delegate void RTFCalibrationUpdatedEventHandler(IEnumerable<string> connectionIds, bool success);
  public event RTFCalibrationUpdatedEventHandler RTFCalibrationUpdated;

  /// <summary>
  /// Sends the success flag. false is delivered the same way as true, so listeners must check the
  /// value.
  /// </summary>
  protected void OnRTFCalibrationUpdated(bool success, IEnumerable<string> connectionIds = null) {
    if (RTFCalibrationUpdated != null) {
      RTFCalibrationUpdated(connectionIds, success);
    }
    _RaiseEvent(connectionIds, "RTFCalibrationUpdated", success);
  }

  public delegate void RTFCalUpdateProgressEventHandler(IEnumerable<string> connectionIds, int progress);
  public event RTFCalUpdateProgressEventHandler RTFCalUpdateProgress;

  /// <summary>
  /// The progress int is passed through unchanged; this class applies no range or scaling to it.
  /// </summary>
  protected void OnRTFCalUpdateProgress(int progress, IEnumerable<string> connectionIds = null) {
    if (RTFCalUpdateProgress != null) {
      RTFCalUpdateProgress(connectionIds, progress);
    }
    _RaiseEvent(connectionIds, "RTFCalUpdateProgress", progress);
  }

  public delegate void CalibrationInfoUpdatedEventHandler(IEnumerable<string> connectionIds, int calibrationEventId);
  public event CalibrationInfoUpdatedEventHandler CalibrationInfoUpdated;

  /// <summary>
  /// Sends the calibration event id. The parameter is a non-nullable int, so a value must always be
  /// supplied.
  /// </summary>
  protected void OnCalibrationInfoUpdated(int calibrationEventId, IEnumerable<string> connectionIds = null) {
    if (CalibrationInfoUpdated != null) {
      CalibrationInfoUpdated(connectionIds, calibrationEventId);
    }
    _RaiseEvent(connectionIds, "CalibrationInfoUpdated", calibrationEventId);
  }

  public delegate void AISGModemConnectionChangedEventHandler(IEnumerable<string> connectionIds, string id, bool connected);
  public event AISGModemConnectionChangedEventHandler AISGModemConnectionChanged;

  /// <summary>
  /// Sends two values in order, the modem id and the connected flag, the same way to local handlers
  /// and to clients.
  /// </summary>
  protected void OnAISGModemConnectionChanged(string id, bool connected, IEnumerable<string> connectionIds = null) {
    if (AISGModemConnectionChanged != null) {
      AISGModemConnectionChanged(connectionIds, id, connected);
    }
    _RaiseEvent(connectionIds, "AISGModemConnectionChanged", id, connected);
  }

  public delegate void AISGNodeDiscoveredEventHandler(IEnumerable<string> connectionIds, string id);
  public event AISGNodeDiscoveredEventHandler AISGNodeDiscovered;

  /// <summary>
  /// Sends the discovered node's id string.
  /// </summary>
  protected void OnAISGNodeDiscovered(string id, IEnumerable<string> connectionIds = null) {
    if (AISGNodeDiscovered != null) {
      AISGNodeDiscovered(connectionIds, id);
    }
    _RaiseEvent(connectionIds, "AISGNodeDiscovered", id);
  }

  public delegate void AISGNodeConnectTimeoutEventHandler(IEnumerable<string> connectionIds);
  public event AISGNodeConnectTimeoutEventHandler AISGNodeConnectTimeout;

  /// <summary>
  /// Carries no payload, so subscribers learn only that the event occurred.
  /// </summary>
  protected void OnAISGNodeConnectTimeout(IEnumerable<string> connectionIds = null) {
    if (AISGNodeConnectTimeout != null) {
      AISGNodeConnectTimeout(connectionIds);
    }
    _RaiseEvent(connectionIds, "AISGNodeConnectTimeout");
  }

  public delegate void AISGNodeTimeoutEventHandler(IEnumerable<string> connectionIds);
  public event AISGNodeTimeoutEventHandler AISGNodeTimeout;

  /// <summary>
  /// A separate event name from AISGNodeConnectTimeout, also with no payload, so clients subscribe
  /// to each one on its own.
  /// </summary>
  protected void OnAISGNodeTimeout(IEnumerable<string> connectionIds = null) {
    if (AISGNodeTimeout != null) {
      AISGNodeTimeout(connectionIds);
    }
    _RaiseEvent(connectionIds, "AISGNodeTimeout");
  }

  public delegate void AISGNodeConnectedEventHandler(IEnumerable<string> connectionIds, string id);
  public event AISGNodeConnectedEventHandler AISGNodeConnected;

  /// <summary>
  /// Sends the connected node's id string as the only argument.
  /// </summary>
  protected void OnAISGNodeConnected(string id, IEnumerable<string> connectionIds = null) {
    if (AISGNodeConnected != null) {
      AISGNodeConnected(connectionIds, id);
    }
    _RaiseEvent(connectionIds, "AISGNodeConnected", id);
  }

  public delegate void AISGNodeDisconnectedEventHandler(IEnumerable<string> connectionIds, string id);
  public event AISGNodeDisconnectedEventHandler AISGNodeDisconnected;

  /// <summary>
  /// Sends the disconnected node's id string as the only argument.
  /// </summary>
  protected void OnAISGNodeDisconnected(string id, IEnumerable<string> connectionIds = null) {
    if (AISGNodeDisconnected != null) {
      AISGNodeDisconnected(connectionIds, id);
    }
    _RaiseEvent(connectionIds, "AISGNodeDisconnected", id);
  }

  public delegate void AISGModemPowerStateChangedEventHandler(IEnumerable<string> connectionIds);
  public event AISGModemPowerStateChangedEventHandler AISGModemPowerStateChanged;

  /// <summary>
  /// Carries no payload. The power state itself can be read through GetAISGModemPower.
  /// </summary>
  protected void OnAISGModemPowerStateChanged(IEnumerable<string> connectionIds = null) {
    if (AISGModemPowerStateChanged != null) {
      AISGModemPowerStateChanged(connectionIds);
    }
    _RaiseEvent(connectionIds, "AISGModemPowerStateChanged");
  }

  public delegate void AISGModemOverCurrentStateChangedEventHandler(IEnumerable<string> connectionIds, bool overCurrent);
  public event AISGModemOverCurrentStateChangedEventHandler AISGModemOverCurrentStateChanged;

  /// <summary>
  /// Sends the over-current flag as the only argument.
  /// </summary>
  protected void OnAISGModemOverCurrentStateChanged(bool overCurrent, IEnumerable<string> connectionIds = null) {
    if (AISGModemOverCurrentStateChanged != null) {
      AISGModemOverCurrentStateChanged(connectionIds, overCurrent);
    }
    _RaiseEvent(connectionIds, "AISGModemOverCurrentStateChanged", overCurrent);
  }

  public delegate void AISGScanStartedEventHandler(IEnumerable<string> connectionIds);
  public event AISGScanStartedEventHandler AISGScanStarted;

  /// <summary>
  /// Announced with no payload; the event's name is the only information clients receive.
  /// </summary>
  protected void OnAISGScanStarted(IEnumerable<string> connectionIds = null) {
    if (AISGScanStarted != null) {
      AISGScanStarted(connectionIds);
    }
    _RaiseEvent(connectionIds, "AISGScanStarted");
  }

  public delegate void AISGScanCompleteEventHandler(IEnumerable<string> connectionIds);
  public event AISGScanCompleteEventHandler AISGScanComplete;

  /// <summary>
  /// Announced with no payload, like AISGScanStarted, under its own subscribable name.
  /// </summary>
  protected void OnAISGScanComplete(IEnumerable<string> connectionIds = null) {
    if (AISGScanComplete != null) {
      AISGScanComplete(connectionIds);
    }
    _RaiseEvent(connectionIds, "AISGScanComplete");
  }

}
}
