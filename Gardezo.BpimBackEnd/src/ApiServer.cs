/*
 * Serves the instrument control API over FastCGI. A request under the api path is parsed, from a
 * GET path and query string or from a POSTed XML document, into a batch of typed commands bound to
 * one ApiSession found by its token. RunBatchCommand merges each run of adjacent configuration
 * commands into a single ModeConfiguration applied through Configure, and sends every other
 * command through RunCommand's dispatch switch. Handlers check the session, call BpimServer with
 * the token and return Responses serialised into one PIM XML document. Sessions come from Connect
 * and leave through Disconnect; SetTrigger starts the sweeps whose results the sample getters
 * read.
 */
using FastCgi;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Gardezo.BpimCommon;

#pragma warning disable CA1416 // Platform compatibility
#pragma warning disable IDE0058 // Expression value is never used

namespace Gardezo.BpimBackEnd
{
    /// <summary>
    /// One instance serves every API client. Per-client state lives in the ApiSession objects held
    /// in m_sessions, instrument state lives behind BpimServer, and the session token carried by
    /// each command is what links the two.
    /// </summary>
    public class ApiServer
    {

        #region Constructors..

        //Assuming this is returned within a XDocument, this defines the namespace to use for all elements
        private static readonly XNamespace NS = "http://www.instruments.example";

        /// <summary>
        /// Every handler below passes the session token to this server, which is how the server
        /// ties attaching, master control and measurements to a particular client.
        /// </summary>
        private readonly BpimServer m_bpimServer;
        /// <summary>
        /// May be null; the constructor then registers no handler, and the class is driven only
        /// through its public methods such as Connect, RunBatchCommand and RunCommand.
        /// </summary>
        private readonly FastCgiServer m_cgiServer;
        /// <summary>
        /// May be null; the calls made on it in this class go through the null-conditional
        /// operator, and it is also handed to each new ApiSession.
        /// </summary>
        private readonly Platform.ILevelledLogger m_logger;
        /// <summary>
        /// Keyed by the token from Connect. An entry leaves only through Disconnect, which SetExit,
        /// EndAllSessions and the session timeout all end up calling, and any token not in the
        /// table fails in GetSession.
        /// </summary>
        private readonly Dictionary<string, ApiSession> m_sessions = new Dictionary<string, ApiSession>();

        //Commands that can be merged into a single mode configuration when sent together in a batch
        private readonly string[] CONFIGURE_COMMANDS = new string[] { "setproducts", "settxport", "setrxport", "setdutport", "setimmode", "setimorder", "setpxx", "setsingleim", "setsweepstep", "settxfreqs", "settxsweepranges", "settxpower", "settestportcableloss" };

        /// <summary>
        /// Registering under the public path name "api" sends every request below it to
        /// CommandHandler, which works out the session token and command from PATH_INFO or from the
        /// posted XML.
        /// </summary>
        public ApiServer(BpimServer bpimServer, FastCgiServer cgiServer, Platform.ILevelledLogger logger)
        {
            m_bpimServer = bpimServer;
            m_cgiServer = cgiServer;
            m_logger = logger;

            if (m_cgiServer != null)
            {
                //We intentionally use "/api" instead of "/backend/api" to prevent unnecessary marshalling through the frontend
                m_cgiServer.AddHandler(FastCgiServer.Visibility.Public, "api", CommandHandler);
            }
        }

        #endregion

        #region Methods..

        /// <summary>
        /// Drops every client at once: each session is detached from the server, removed from
        /// m_sessions and stripped of its sweep state by Disconnect. A failure for one session is
        /// swallowed so the loop still reaches the rest.
        /// </summary>
        public void EndAllSessions()
        {
            //create a snapshot of the session list as it will be mutated by Disconnect()
            foreach (string token in m_sessions.Keys.ToList())
            {
                // The lookup is repeated because the snapshot may name a token that is no longer
                // in the table by the time the loop reaches it; such tokens are skipped rather
                // than disconnected twice.
                if (m_sessions.TryGetValue(token, out ApiSession session))
                {
                    try
                    {
                        Disconnect(session);
                    }
                    catch (Exception ex)
                    {
                        // Ignore exceptions sessions already disconnected
                        _ = ex;
                    }
                }
            }
        }

        #endregion

        #region Command implementations..

        /// <summary>
        /// No connection or master check is made, so any valid session can unlock every instrument;
        /// the response carries no outputs.
        /// </summary>
        private Response UnlockAllInstruments(Command command)
        {
            m_bpimServer.UnlockAllInstruments();
            return new Response(command.Action, "");
        }

        #endregion

        #region CGI..

        /// <summary>
        /// Writes the CGI header first so that every path, failures included, answers with an XML
        /// body, and always returns 0. Requests go three ways: a path starting with connect opens a
        /// session, a GET with at least two path parts runs one command, and any other POST runs an
        /// XML batch. Anything else, such as a GET with a single part that is not connect, gets
        /// only the header.
        /// </summary>
        private int CommandHandler(FastCgiServer server, FastCGIRequest request)
        {
            StreamWriter sw = new StreamWriter(request.OutputStream);
            sw.Write("Content-Type: application/xml; charset=UTF-8\r\n\r\n");
            try
            {
                // Example: "/TOKEN/GetVersion" splits into ["TOKEN", "GetVersion"] and "/connect"
                // into ["connect"]; empty entries are dropped, so doubled or trailing slashes add
                // no parts. The connect test comes before the method test, so both GET and POST
                // open a session.
                string pathInfo = request.Parameters.GetValue("PATH_INFO");
                var pathParts = pathInfo.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (pathParts.Length != 0 && pathParts[0] == "connect")
                {
                    ConnectionToXml(Connect()).Save(sw);
                }
                else if (request.Parameters.GetValue("REQUEST_METHOD") == "GET" && pathParts.Length >= 2)
                {
                    // The first part must be a token issued by Connect; GetSession throws for
                    // anything else, and the outer catch turns that into an error document.
                    string token = pathParts[0];
                    ApiSession session = GetSession(token);

                    // With exactly two parts the command is the second; with three or more it is
                    // the third, so "/TOKEN/x/GetVersion" runs GetVersion and the middle part and
                    // any later parts are ignored.
                    string command = pathParts.Length == 2 ? pathParts[1] : pathParts[2];

                    // Only %20 is turned back into a space; any other escaped character reaches
                    // the inputs still encoded.
                    string queryString = request.Parameters.GetValue("QUERY_STRING");
                    //We must account for the fact that the web server may encode certain characters when parsing the query string...
                    queryString = queryString.Replace("%20", " ");

                    //parse the query string to simple name/value pairs
                    var pairs = queryString.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Split('='));

                    //Build a batch command...
                    BatchCommand batchCommand = new BatchCommand(new Command(session, command, pairs.Select(pair => NameValuePairToInput(pair[0], pair[1]))));
                    // A GET always yields a batch of one command. Each query pair is split on '='
                    // with the name as a type tag and the value as text, so "Double=1.5&Integer=2"
                    // becomes the inputs [1.5, 2] in query order. A pair without '=' throws while
                    // the command is built, before this try, so the outer catch reports it.
                    try
                    {
                        BatchResponseToXml(RunBatchCommand(batchCommand)).Save(sw);
                    }
                    catch (Exception ex)
                    {
                        // A failure inside the batch run is reported as one response with empty
                        // Action and Units and an error Status holding the exception message, the
                        // same shape CreateErrorResponse builds; results of commands that had
                        // already run are not written.
                        var errorResponse = BatchResponseToXml(new BatchResponse(new Response("", "", new Status(true, 0, ex.Message))));
                        errorResponse.Save(sw);
                    }
                }
                else if (request.Parameters.GetValue("REQUEST_METHOD") == "POST")
                {
                    //We must account for the client adding garbage characters at the start of the body
                    var reader = new StreamReader(request.InputStream);
                    // The whole body is read as text and everything before the first '<' is cut
                    // off. A body with no '<' makes IndexOf return -1, Substring then throws, and
                    // the outer catch reports it.
                    var body = reader.ReadToEnd();
                    body = body.Substring(body.IndexOf('<'));

                    //Parse the XML into native commands
                    var batchCommand = XmlToBatchCommand(XDocument.Parse(body));
                    // The token in the XML is resolved by XmlToBatchCommand before this try, so a
                    // bad token or malformed document is answered by the outer catch instead, in
                    // the same error shape.
                    try
                    {
                        BatchResponseToXml(RunBatchCommand(batchCommand)).Save(sw);
                    }
                    catch (Exception ex)
                    {
                        var errorResponse = CreateErrorResponse(ex);
                        errorResponse.Save(sw);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches session lookup failures, malformed queries and XML parse errors from any
                // branch; the header is already written, so only the error document follows it.
                var errorResponse = CreateErrorResponse(ex);
                errorResponse.Save(sw);
            }

            //Response should be complete...
            return 0;
        }

        /// <summary>
        /// Error documents carry one Response whose Action and Units are empty, so a client cannot
        /// tell from it which command failed; the Status has Error true and Code 0.
        /// </summary>
        private static XDocument CreateErrorResponse(Exception ex)
        {
            return BatchResponseToXml(new BatchResponse(new Response("", "", new Status(true, 0, ex.Message))));
        }

        #endregion

        #region Sessions..

        /// <summary>
        /// Any token not in m_sessions gets the same timed-out message, whether the session
        /// expired, was ended by SetExit, or the token was never issued.
        /// </summary>
        public ApiSession GetSession(string token)
        {
            if (m_sessions.TryGetValue(token, out ApiSession session))
            {
                return session;
            }

            throw new ArgumentException("Invalid token, session has timed out.", nameof(token));
        }

        /// <summary>
        /// Creates the session, stores it and subscribes to its timeout before anything else, so
        /// the token is usable even if the auto-attach below fails. Dictionary.Add throws if the
        /// generated token is already present, which CommandHandler reports as an error.
        /// </summary>
        public Connection Connect()
        {
            string token = Wellebex.Bpim.KeyGenerator.Generate(16);
            ApiSession session = new ApiSession(token, m_logger);
            m_sessions.Add(token, session);
            session.TimedOut += OnSessionTimedOut;

            // The analyser list is built from the system configuration and module statuses rather
            // than from live instruments; see GetAnalyzers for how each state is chosen.
            var analyzers = GetAnalyzers();

            //Attach straight away when there is only one instrument and it is ready to use
            if (m_bpimServer.SystemConfigurationManager.AutoStartInstrument && analyzers.Analyzers.Length == 1 && analyzers.Analyzers[0].InstrumentState == ModuleStatus.Available)
            {
                // Attaches through the same path as a client SetMeasBand call with one input, so
                // the session also becomes master, locks the instrument, and switches to
                // production use and the Time mode. The returned Response is not inspected, so a
                // failed attach still yields a token, just with no instrument attached.
                SetMeasBand(new Command(session, "SetMeasBand", analyzers.Analyzers[0].BandIndex));
            }

            // GetAnalyzerGroups builds its own analyser list again rather than reusing the one
            // above.
            var analyzerGroups = GetAnalyzerGroups();
            // Both collections travel in the Connection, but ConnectionToXml writes only the token
            // and the analysers.
            return new Connection(token, analyzers, analyzerGroups);
        }

        /// <summary>
        /// The log line comes first because the session's Instrument is cleared further down. The
        /// server is told to detach before the session leaves the table, and the sweep fields are
        /// cleared so their collections are released and later reads find no samples.
        /// </summary>
        private void Disconnect(ApiSession session)
        {
            session.Instrument?.InstrumentLogger?.LogInfo($"Disconnecting API Session to instrument: {session.Token}");

            m_bpimServer.Detach(session.Token);
            m_sessions.Remove(session.Token);

            //Remove any pending sweep...
            session.Samples = null;
            session.Sample = null;
            session.SampleCount = 0;
            session.SampleTotal = 0;
            session.DtpSweepSampleCount = 0;
            session.RtfSamples = null;
            session.DtpSweepSamples = null;
            session.Instrument = null;

            // After this the session's TimedOut event no longer reaches OnSessionTimedOut, so a
            // session that has already been ended is not disconnected a second time through that
            // event.
            session.TimedOut -= OnSessionTimedOut;
        }

        /// <summary>
        /// Raised through the TimedOut event subscribed in Connect; sender is cast to ApiSession,
        /// so the event must be raised by the session object itself.
        /// </summary>
        private void OnSessionTimedOut(object sender, EventArgs e)
        {
            m_logger?.LogWarning($"Session has timed out - {((ApiSession)sender).Token}");
            Disconnect((ApiSession)sender);
        }

        /// <summary>
        /// Ends the session that sent it. The response is still produced, but any later command
        /// with that token fails in GetSession.
        /// </summary>
        private Response SetExit(Command command)
        {
            Disconnect(command.Session);
            return new Response(command.Action, "");
        }

        #endregion

        #region Batch Command entry point..

        /// <summary>
        /// Only the first command's session timer is reset here, since XmlToBatchCommand and the
        /// GET path both bind every command of a batch to a single session. RunCommand resets the
        /// timer again for each non-configuration command it runs.
        /// </summary>
        public BatchResponse RunBatchCommand(BatchCommand batchCommand)
        {
            if (batchCommand.Commands.Length != 0)
            {
                batchCommand.Commands[0].Session.ResetTimer();
            }

            //Split the batch into runs of configuration commands and runs of other commands
            var commandGroups = new List<List<Command>>();
            var currentGroup = new List<Command>();
            // Consecutive commands are grouped by whether their action is in CONFIGURE_COMMANDS,
            // compared in lower case. Example: [SetTxPower, SetTxFreqs, SetTrigger, GetSamples,
            // SetProducts] gives the groups [[SetTxPower, SetTxFreqs], [SetTrigger, GetSamples],
            // [SetProducts]].
            foreach (var command in batchCommand.Commands)
            {
                // The first command always opens the first group; an empty batch leaves no groups
                // and returns an empty BatchResponse.
                if (currentGroup.Count == 0)
                {
                    currentGroup.Add(command);
                }
                else if (CONFIGURE_COMMANDS.Contains(currentGroup.Last().Action.ToLower()) ^ CONFIGURE_COMMANDS.Contains(command.Action.ToLower()))
                {
                    // The XOR is true only when the last command in the group and this one fall on
                    // different sides of the configuration list, so a change of kind closes the
                    // group and starts a new one.
                    commandGroups.Add(currentGroup);
                    currentGroup = new List<Command>() { command };
                }
                else
                {
                    currentGroup.Add(command);
                }
            }

            // The loop never closes the final group, so it is added here.
            if (currentGroup.Count > 0)
            {
                commandGroups.Add(currentGroup);
            }

            var responses = new List<Response>();
            foreach (var commandGroup in commandGroups)
            {
                // Every member of a group is of the same kind, so the first command decides how
                // the whole group runs.
                if (CONFIGURE_COMMANDS.Contains(commandGroup.First().Action.ToLower()))
                {
                    //Collect the configuration commands into a single mode configuration...
                    var rejectedCommands = new List<Command>();
                    // All setters in the group write into this one configuration, and a later
                    // setter overwrites what an earlier one set, so two SetTxPower commands leave
                    // only the second's powers. Port setters copy their maps from ProductionState
                    // rather than from this configuration, so the last port setter's maps replace
                    // earlier ones whole.
                    var configuration = new ModeConfiguration();
                    foreach (var command in commandGroup)
                    {
                        // Each setter gets the shared configuration, so it either stores its
                        // values and returns null or returns a Response to reject the command.
                        // Exceptions such as a failed input cast are not caught in this method and
                        // abandon the whole batch. The default arm is never reached, since every
                        // name in CONFIGURE_COMMANDS has a case.
                        Response response = command.Action.ToLower() switch
                        {
                            "setproducts" => SetProducts(command, configuration),
                            "settxport" => SetTxPort(command, configuration),
                            "setrxport" => SetRxPort(command, configuration),
                            "setdutport" => SetDutPort(command, configuration),
                            "setimmode" => SetImMode(command, configuration),
                            "setimorder" => SetImOrder(command, configuration),
                            "setpxx" => SetPxx(command, configuration),
                            "setsingleim" => SetSingleIm(command, configuration),
                            "setsweepstep" => SetSweepStep(command, configuration),
                            "settxfreqs" => SetTxFreqs(command, configuration),
                            "settxsweepranges" => SetTxSweepRanges(command, configuration),
                            "settxpower" => SetTxPower(command, configuration),
                            "settestportcableloss" => SetTestPortCableLoss(command, configuration),
                            _ => throw new InvalidProgramException()
                        };

                        //A response is only returned when the command could not be added to the configuration
                        if (response != null)
                        {
                            // Rejections are added at once, ahead of the responses for earlier
                            // accepted commands of the same group, so response order can differ
                            // from command order. Example: [SetTxPower valid, SetProducts invalid]
                            // returns the SetProducts error first and the SetTxPower result
                            // second.
                            responses.Add(response);
                            rejectedCommands.Add(command);
                        }
                    }

                    //...and apply it in one go
                    var configureResponse = Configure(commandGroup.First(), configuration);

                    // Configure has already run here even when every command was rejected, then
                    // with an empty configuration. It uses the group's first command, rejected or
                    // not, for the master check and for its own Action.
                    foreach (var rejectedCommand in rejectedCommands)
                    {
                        // Dropping the rejected commands leaves only the accepted ones to receive
                        // the shared configuration result.
                        commandGroup.Remove(rejectedCommand);
                    }

                    // Each accepted command gets a response under its own action name but with
                    // Configure's outputs, so a single configuration failure Status is repeated
                    // once for every accepted command in the group.
                    responses.AddRange(commandGroup.Select(command => new Response(command.Action, "", configureResponse.Outputs)));
                }
                else
                {
                    // Other commands run one by one, in order, through RunCommand, which turns
                    // each failure into an error response instead of ending the batch.
                    foreach (var command in commandGroup)
                    {
                        responses.Add(RunCommand(command));
                    }
                }
            }

            return new BatchResponse(responses);
        }

        #endregion

        #region Singular Command entry point..

        /// <summary>
        /// Action names are matched after ToLower, so they are case-insensitive. Each call resets
        /// the session timer and, when an instrument is attached, logs the action and its inputs to
        /// that instrument's logger. Any exception from a handler, including InvalidCastException
        /// when an input has the wrong type tag, is logged and returned as an error Status with its
        /// message; an unknown name also yields an error Status.
        /// </summary>
        public Response RunCommand(Command command)
        {
            try
            {
                command.Session.ResetTimer();
                command.Session.Instrument?.InstrumentLogger?.LogDebug($"[API] {command.Action} - {string.Join(", ", command.Inputs)}");

                switch (command.Action.ToLower())
                {
                    //Configure 
                    case "getversion": return GetVersion(command);
                    // The analyser and group listings, version, timeouts, IQA management,
                    // renaming, unlock, log and attach commands do not check for an attached
                    // instrument; most other handlers begin with CheckInstrumentConnection or
                    // CheckInstrumentMaster.
                    case "getanalyzers": return GetAnalyzers(command);
                    case "settimeout": return SetTimeout(command);
                    case "startinstruments": return StartInstruments(command);
                    case "settxontimeout": return SetTxOnTimeout(command);
                    case "addiqa": return AddIqa(command);
                    case "removeiqa": return RemoveIqa(command);
                    case "renameinstrument": return RenameInstrument(command);
                    case "setexit": return SetExit(command);
                    case "getinstrumenttxstate": return GetInstrumentTxState(command);
                    case "unlockallinstruments": return UnlockAllInstruments(command);
                    case "generatelogfile": return GenerateLogFile(command);
                    case "setmeasband": return SetMeasBand(command);
                    case "addinstrumentgroup": return AddInstrumentGroup(command);
                    case "removeinstrumentgroup": return RemoveInstrumentGroup(command);
                    case "getinstrumentgroups": return GetInstrumentGroups(command);
                    case "getinstrumentgroupdef": return GetInstrumentGroupDef(command);
                    case "addinstrumenttogroup": return AddInstrumentToGroup(command);
                    case "removeinstrumentfromgroup": return RemoveInstrumentFromGroup(command);
                    case "renameinstrumentgroup": return RenameInstrumentGroup(command);
                    case "getinstrumentdef": return GetInstrumentDef(command);
                    case "gettestsetdef": return GetTestSetDef(command);
                    case "getcalinfo": return GetCalInfo(command);
                    case "getproducts": return GetProducts(command);
                    case "geterror": return GetError(command);
                    case "getimfreqs": return GetImFreqs(command);
                    case "getimorder": return GetImOrder(command);
                    case "getimpower": return GetImPower(command);
                    case "getimpowerdbc": return GetImPowerDbc(command);
                    case "getimpeakpower": return GetImPeakPower(command);
                    case "getimpeakpowerdbc": return GetImPeakPowerDbc(command);
                    case "getimstatus": return GetImStatus(command);
                    case "getsamples": return GetSamples(command);
                    case "getsweepstep": return GetSweepStep(command);
                    case "gettxsweepranges": return GetTxSweepRanges(command);
                    case "gettxfreqs": return GetTxFreqs(command);
                    case "gettxon": return GetTxOn(command);
                    case "gettxpower": return GetTxPower(command);
                    case "gettxpowersetpoints": return GetTxPowerSetpoints(command);
                    case "gettxstatus": return GetTxStatus(command);
                    case "gettxrange": return GetTxRange(command);
                    case "getrxrange": return GetRxRange(command);
                    case "gettestportcableloss": return GetTestPortCableLoss(command);
                    case "getinterlockstatus": return GetInterlockStatus(command);
                    case "setmodestandard": return SetModeStandard(command);
                    case "setmodesweeptx": return SetModeSweepTx(command);
                    case "setmodertf": return SetModeRtf(command);
                    case "setpreset": return SetPreset(command);
                    case "setinit": return SetInit(command);
                    case "resetpeaks": return ResetPeaks(command);
                    // RunBatchCommand never sends configuration actions here, since they go
                    // through its grouping path. Direct callers of RunCommand reach these cases,
                    // where the setter gets a null configuration and applies its change at once
                    // through Configure.
                    case "setproducts": return SetProducts(command);
                    case "settxport": return SetTxPort(command);
                    case "setrxport": return SetRxPort(command);
                    case "settrigger": return SetTrigger(command);
                    case "setdutport": return SetDutPort(command);
                    case "setimmode": return SetImMode(command);
                    case "setimorder": return SetImOrder(command);
                    case "setpxx": return SetPxx(command);
                    case "setsingleim": return SetSingleIm(command);
                    case "setsweepstep": return SetSweepStep(command);
                    case "settxsweepranges": return SetTxSweepRanges(command);
                    case "settxfreqs": return SetTxFreqs(command);
                    case "settxon": return SetTxOn(command);
                    case "settxpower": return SetTxPower(command);
                    case "settestportcableloss": return SetTestPortCableLoss(command);
                    // These four actions are accepted and answered with an empty success response;
                    // no instrument call is made.
                    case "setalc":
                    case "setimavg":
                    case "setsettlingtime":
                    case "setvahold":
                        return new Response(command.Action, "");

                    //Configure - RTF..
                    case "rtf.getpimlocator": return GetPimLocator(command);
                    // Actions with the rtf. prefix act on the RTF side of the instrument and most
                    // refuse BPIM instruments; several map to handlers with different names, such
                    // as rtf.gettx1freq to GetRtfFixedToneFreq.
                    case "rtf.getmeasurements": return GetRtfMeasurements(command);
                    case "rtf.getrlsweeprange": return GetRtfRlSweepRange(command);
                    case "rtf.gettx1freq": return GetRtfFixedToneFreq(command);
                    case "rtf.gettx2sweeprange": return GetRtfSweptFrequencyRange(command);
                    case "rtf.gettxsweepranges": return GetRtfTxSweepRanges(command);
                    case "rtf.getvelocityfactor": return GetRtfVelocityFactor(command);
                    case "rtf.getmaxdistance": return GetRtfMaxDistance(command);
                    case "rtf.getdtpsamples": return GetRtfDtpSamples(command);
                    case "rtf.getdtpsweeppoints": return GetRtfDtpSweepPoints(command);
                    case "rtf.getdtppeak": return GetRtfDtpPeak(command);
                    case "rtf.getrlsamples": return GetRtfRlSamples(command);
                    case "rtf.getrlpeak": return GetRtfRlPeak(command);
                    case "rtf.getcalibrated": return RtfGetCalibrated(command);
                    case "rtf.setpimlocator": return SetPimLocator(command);
                    case "rtf.setmeasurements": return SetRtfMeasurements(command);
                    case "rtf.setrlsweeprange": return SetRtfRlSweepRange(command);
                    case "rtf.settx1freq": return SetRtfFixedToneFreq(command);
                    case "rtf.settx2sweeprange": return SetRtfSweptFrequencyRange(command);
                    case "rtf.settxsweepranges": return SetRtfTxSweepRanges(command);
                    case "rtf.setvelocityfactor": return SetRtfVelocityFactor(command);
                    case "rtf.setmaxdistance": return SetRtfMaxDistance(command);
                    case "rtf.calibrate": return RtfCalibrateDtp(command);

                    //Configure - AISG..
                    case "aisg.getmodemopened": return AisgGetModemOpened(command);
                    // aisg. actions are forwarded to the server with the session token. Reads of
                    // modem and scan state need only a running connection, while anything that
                    // changes the modem or node, and the antenna, TMA, info and reset calls, need
                    // master control.
                    case "aisg.getmodempower": return AisgGetModemPower(command);
                    case "aisg.getscanning": return AisgScanning(command);
                    case "aisg.getdevices": return AisgGetDevices(command);
                    case "aisg.getdevicetype": return AisgGetDeviceType(command);
                    case "aisg.getconnectednode": return AisgGetConnectedNode(command);
                    case "aisg.setmodempower": return AisgSetModemPower(command);
                    case "aisg.broadcastreset": return AisgBroadcastReset(command);
                    case "aisg.scan": return AisgScan(command);
                    case "aisg.connectnode": return AisgConnectNode(command);
                    case "aisg.disconnectnode": return AisgDisconnectNode(command);
                    case "aisg.getantennacount": return AisgGetAntennaCount(command);
                    case "aisg.settilt": return AisgSetAntennaTilt(command);
                    case "aisg.gettilt": return AisgGetAntennaTilt(command);
                    case "aisg.getantennatiltrange": return AisgGetAntennaTiltRange(command);
                    case "aisg.setgain": return AisgSetTmaGain(command);
                    case "aisg.getgain": return AisgGetTmaGain(command);
                    case "aisg.getinfo": return AisgGetInfo(command);
                    case "aisg.reset": return AisgResetNode(command);

                    //Non Spec Commands...
                    case "getappdatafolder": return GetAppDataFolder(command);
                }

                // Reached only when no case returned; the unknown name is echoed in the error
                // message.
                return new Response(command.Action, "", new Status(true, 0, $"Command named '{command.Action}' does not exist"));
            }
            catch (Exception e)
            {
                command.Session.Instrument?.InstrumentLogger?.LogError($"API Exception. Command: {command.Action}", e);
                return new Response(command.Action, "", new Status(true, 0, e.Message));
            }
        }

        #endregion

        /// <summary>
        /// Inputs are the new name (String) then the group index (Integer); the direct casts need
        /// exactly those types, as produced by the String and Integer input tags.
        /// </summary>
        private Response RenameInstrumentGroup(Command command)
        {
            var newName = (string)command.Inputs[0];
            var index = (int)command.Inputs[1];
            m_bpimServer.RenameInstrumentGroup(command.Session.Token, index, newName);
            return new Response(command.Action, "");
        }

        /// <summary>
        /// Inputs are the group index then the instrument's band index, both Integer; whether the
        /// pair is valid is left to the server.
        /// </summary>
        private Response RemoveInstrumentFromGroup(Command command)
        {
            var groupIndex = (int)command.Inputs[0];
            var bandIndex = (int)command.Inputs[1];

            m_bpimServer.RemoveInstrumentFromGroup(command.Session.Token, groupIndex, bandIndex);
            return new Response(command.Action, "");
        }

        /// <summary>
        /// Same input order as RemoveInstrumentFromGroup: group index first, band index second,
        /// both Integer.
        /// </summary>
        private Response AddInstrumentToGroup(Command command)
        {
            var groupIndex = (int)command.Inputs[0];
            var bandIndex = (int)command.Inputs[1];

            m_bpimServer.AddInstrumentToGroup(command.Session.Token, groupIndex, bandIndex);
            return new Response(command.Action, "");
        }

        /// <summary>
        /// Resolves a group id from an Integer input or, with no input, from the session's attached
        /// group, then builds a definition listing each member instrument. An input of any other
        /// type leaves the id at 0, which is then rejected as invalid.
        /// </summary>
        private Response GetInstrumentGroupDef(Command command)
        {
            int instrumentGroupId = 0;
            string name;

            if (command.Inputs.Length != 0)
            {
                try
                {
                    //check if the input is a valid integer
                    if (command.Inputs[0].GetType().Name == "Int32")
                    {
                        // TryGetValue here serves only as an existence check; the group is looked
                        // up again by id further down.
                        instrumentGroupId = (int)command.Inputs[0];
                        if (!(m_bpimServer.SystemConfiguration.InstrumentGroups.TryGetValue(instrumentGroupId, out SystemConfiguration.InstrumentGroup _)))
                        {
                            throw new KeyNotFoundException($"The instrument group with ID {instrumentGroupId} was not found");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Lookup failures become an error Status with a fixed prefix rather than an
                    // exception.
                    return new Response(command.Action, "", new Status(true, 0, $"Unable to get instrument group definition. {ex.Message}"));
                }
            }
            else
            {
                //No input was given so check connection and work off the session
                Response checkResponse = CheckInstrumentConnection(command);
                // With no input the session must pass CheckInstrumentConnection before its
                // InstrumentGroup id is read.
                if (checkResponse != null) return checkResponse;

                instrumentGroupId = command.Session.InstrumentGroup.Id;
            }

            //Get the name of the instrument group
            if (instrumentGroupId > 0)
            {
                // Only positive ids are accepted; an id of 0 or less, such as one left by a
                // non-Integer input, gets the invalid id error.
                name = m_bpimServer.SystemConfiguration.InstrumentGroups[instrumentGroupId].Name;
            }
            else
            {
                return new Response(command.Action, "", new Status(true, 0, $"Unable to get instrument group definition. Invalid group Id ({instrumentGroupId})"));
            }

            //Create a new instrument group definition to keep track of the instruments
            var instrumentGroupDef = new InstrumentGroupDefinition(name);

            // Each member goes through GetInstrumentDefinition, which throws for unknown modules
            // or for an instrument that cannot be described without starting it; that exception is
            // not caught here, so RunCommand reports it and no partial definition is returned.
            foreach (var instrumentId in m_bpimServer.SystemConfiguration.InstrumentGroups[instrumentGroupId].InstrumentIds)
            {
                //Get the definition for each instrument in a group
                var instrumentDef = GetInstrumentDefinition(instrumentId);

                instrumentGroupDef.Instruments.Add(instrumentDef);
            }

            // The definition is returned as an XElement output, which OutputToXml nests inside a
            // String element.
            return new Response(command.Action, "", InstrumentGroupDefinitionToXml(instrumentGroupDef));
        }

        private Response RemoveInstrumentGroup(Command command)
        {
            // The single Integer input identifies the group; the server does the removal for this
            // token.
            var index = (int)command.Inputs[0];
            m_bpimServer.RemoveInstrumentGroup(command.Session.Token, index);
            return new Response(command.Action, "");
        }

        /// <summary>
        /// Inputs are the group name, a mode name parsed case-insensitively into
        /// InstrumentGroupMode, then any number of Integer band indexes. Example: ["G1",
        /// &lt;mode&gt;, 3, 5] asks for group G1 with instruments [3, 5]; an unknown mode name
        /// makes Enum.Parse throw, which RunCommand reports.
        /// </summary>
        private Response AddInstrumentGroup(Command command)
        {
            List<int> instruments = new();
            var name = (string)command.Inputs[0];
            var mode = (InstrumentGroupMode)Enum.Parse(typeof(InstrumentGroupMode), (string)command.Inputs[1], true);

            if (command.Inputs.Length > 2)
            {
                for (int i = 2; i < command.Inputs.Length; i++)
                {
                    //Add the band indexes to the list of instruments
                    instruments.Add((int)command.Inputs[i]);
                }
            }

            m_bpimServer.AddInstrumentGroup(command.Session.Token, name, mode, instruments);

            return new Response(command.Action, "");
        }


        /// <summary>
        /// Returns the group collection as one output, written as a String element of AnalyzerGroup
        /// children; no session check is made.
        /// </summary>
        private Response GetInstrumentGroups(Command command)
        {
            return new Response(command.Action, "", GetAnalyzerGroups());
        }

        #region AISG Commands

        private Response AisgGetModemOpened(Command command)
        {
            // Read-only AISG queries such as this need only an attached, running instrument.
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            return new Response(command.Action, "", m_bpimServer.AISGModemOpened(command.Session.Token));
        }

        private Response AisgSetModemPower(Command command)
        {
            // Changing modem power needs master control. The channel name is parsed
            // case-insensitively, and a name that does not parse gets the error listing the
            // accepted choices.
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            if (Enum.TryParse((string)command.Inputs[0], true, out AISGModemPowerChannel powerChannel))
            {
                m_bpimServer.SetAISGModemPower(command.Session.Token, powerChannel);
                return new Response(command.Action, "");
            }

            return new Response(command.Action, "", new Status(true, 0, "Invalid AISG Power Channel selection. valid values are Off, RS485 or RF"));
        }

        private Response AisgGetModemPower(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            // The power channel comes back as one output holding its enum name.
            return new Response(command.Action, "", m_bpimServer.GetAISGModemPower(command.Session.Token).ToString());
        }

        private Response AisgBroadcastReset(Command command)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            m_bpimServer.AISGBroadcastReset(command.Session.Token);
            return new Response(command.Action, "");
        }

        private Response AisgScan(Command command)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            // Only starts the scan; this response carries no devices.
            m_bpimServer.ScanAISG(command.Session.Token);
            return new Response(command.Action, "");
        }

        private Response AisgScanning(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            // The scanning state is returned as the server gives it, as one output.
            return new Response(command.Action, "", m_bpimServer.GetScanningAISG(command.Session.Token));
        }

        private Response AisgGetDevices(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            // ToArray passes the devices as separate outputs, each serialised on its own by
            // OutputToXml.
            return new Response(command.Action, "", m_bpimServer.GetAISGDevices(command.Session.Token).ToArray());
        }

        private Response AisgConnectNode(Command command)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            // The node to connect is named by its serial number, the first input, which must be a
            // String.
            var serialNumber = (string)command.Inputs[0];

            m_bpimServer.ConnectAISGNode(command.Session.Token, serialNumber);

            return new Response(command.Action, "");
        }

        private Response AisgDisconnectNode(Command command)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            m_bpimServer.DisconnectAISGNode(command.Session.Token);
            return new Response(command.Action, "");
        }

        private Response AisgGetAntennaCount(Command command)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            // Counting antennas needs master control, unlike the other read-only AISG queries.
            return new Response(command.Action, "", m_bpimServer.GetNumberAntennas(command.Session.Token));
        }

        private Response AisgSetAntennaTilt(Command command)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            // Convert.ToByte accepts Integer, Double or String inputs; a value outside 0 to 255
            // throws OverflowException, which RunCommand reports.
            var ant = Convert.ToByte(command.Inputs[0]);
            // The invariant culture keeps a text value such as "2.5" from being read with the
            // host's decimal separator.
            var value = Convert.ToDouble(command.Inputs[1], CultureInfo.InvariantCulture);
            m_bpimServer.SetAntennaTilt(command.Session.Token, ant, value);

            return new Response(command.Action, "");
        }

        private Response AisgGetAntennaTilt(Command command)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            var ant = Convert.ToByte(command.Inputs[0]);
            var value = m_bpimServer.GetAntennaTilt(command.Session.Token, ant);

            // The tilt comes back as one output with units "Deg".
            return new Response(command.Action, "Deg", value);
        }

        private Response AisgGetAntennaTiltRange(Command command)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            var ant = Convert.ToByte(command.Inputs[0]);
            var range = m_bpimServer.GetAntennaTiltRange(command.Session.Token, ant);

            // The range is reported as two outputs, start then end, in degrees.
            return new Response(command.Action, "Deg", range.Start, range.End);
        }

        private Response AisgSetTmaGain(Command command)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            // Same input pattern as the tilt setter: a byte-sized TMA id and a gain read with the
            // invariant culture.
            var tmaID = Convert.ToByte(command.Inputs[0]);
            var gain = Convert.ToDouble(command.Inputs[1], CultureInfo.InvariantCulture);
            m_bpimServer.SetTMAGain(command.Session.Token, tmaID, gain);

            return new Response(command.Action, "");
        }

        private Response AisgGetTmaGain(Command command)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            var tmaID = Convert.ToByte(command.Inputs[0]);
            var gain = m_bpimServer.GetTMAGain(command.Session.Token, tmaID);

            // The gain comes back as one output with units "dB".
            return new Response(command.Action, "dB", gain);
        }

        private Response AisgGetInfo(Command command)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            // The AISG info is passed through as the single output, as the server returns it.
            return new Response(command.Action, "", m_bpimServer.GetAISGInfo(command.Session.Token));
        }

        private Response AisgGetDeviceType(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            return new Response(command.Action, "", m_bpimServer.GetAISGDeviceType(command.Session.Token));
        }

        private Response AisgGetConnectedNode(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            return new Response(command.Action, "", m_bpimServer.GetConnectedAISGNode(command.Session.Token));
        }

        private Response AisgResetNode(Command command)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            // The server's reset result is returned as the single output.
            return new Response(command.Action, "", m_bpimServer.ResetAISGNode(command.Session.Token));
        }

        #endregion AISG Commands

        #region Product & Instrument Commands

        private static Response GetVersion(Command command)
        {
            // Needs no session state; the version comes from SoftwareInfo.
            return new Response(command.Action, "", Platform.SoftwareInfo.Version);
        }

        /// <summary>
        /// Retrieves the instrument definition for a given instrument from the current BPIM configuration file
        /// </summary>
        /// <param name="instrumentId">Instrument ID</param>
        /// <returns>The instrument definition represented by an object</returns>
        private InstrumentDefinition GetInstrumentDefinition(int instrumentId)
        {
            // The instrument, its transceiver and its front end must all exist in the system
            // configuration, or a KeyNotFoundException names the missing one. These checks run
            // even when live data is used below.
            if (!(m_bpimServer.SystemConfiguration.Instruments.TryGetValue(instrumentId, out SystemConfiguration.Instrument instrument)))
            {
                throw new KeyNotFoundException($"The instrument with ID {instrumentId} was not found");
            }

            if (!(m_bpimServer.SystemConfiguration.Transceivers.TryGetValue(instrument.TransceiverSerialNumber, out SystemConfiguration.Transceiver transceiver)))
            {
                throw new KeyNotFoundException($"The transceiver with serial number {instrument.TransceiverSerialNumber} was not found");
            }

            if (!(m_bpimServer.SystemConfiguration.FrontEnds.TryGetValue(instrument.FrontEndDeviceId, out SystemConfiguration.FrontEnd frontEnd)))
            {
                throw new KeyNotFoundException($"The front end with ID {instrument.FrontEndDeviceId} was not found");
            }

            //Check if the instrument is there
            if (m_bpimServer.Instruments.TryGetValue(instrumentId, out Instrument liveInstrument))
            {
                // A running instrument in m_bpimServer.Instruments is preferred, since it supplies
                // the real firmware version and loaded configurations; if reading it throws, the
                // failure is logged and the description is rebuilt from configuration files.
                try
                {
                    return new InstrumentDefinition(m_bpimServer.SystemConfiguration.Instruments[instrumentId].Name,
                                                                    liveInstrument.Model, liveInstrument.SerialNumber, liveInstrument.FirmwareVersion, liveInstrument.Bpim.Transceiver.Configuration,
                                                                    liveInstrument.Bpim.FrontEnd.Configuration);
                }
                catch (Exception ex)
                {
                    // Error getting instrument info, so fall back to the system configuration.
                    m_logger?.LogInfo($"Unable to get full instrument definition for instrument {instrumentId} - {instrument.Name} ({instrument.Model}) without starting it. {ex.Message}");
                }
            }

            // Get configuration info from the system configuration, will need to start the instrument to get calibration info
            var name = instrument.Name;
            var model = instrument.Model;
            var trModel = transceiver.Model;
            var feModel = frontEnd.Model;
            var buildStandard = transceiver.BuildStandard;
            var feBuildStandard = frontEnd.BuildStandard;

            string serialNumber;
            // A BPIM instrument is identified by both serials joined with a comma, such as
            // "FE1,TR1", matching the two-part form that RenameInstrument and GetInstrumentTxState
            // accept; other types use the transceiver serial alone.
            if (instrument.InstrumentType == InstrumentType.Bpim)
            {
                serialNumber = frontEnd.SerialNumber + "," + instrument.TransceiverSerialNumber;
            }
            else
            {
                serialNumber = instrument.TransceiverSerialNumber;
            }


            // Both model names are needed to find configuration files; without them the instrument
            // would have to be started before it can be described, so the method throws.
            if (string.IsNullOrEmpty(trModel) || string.IsNullOrEmpty(feModel))
            {
                // Cannot reinitialise a BPIM instrument without starting it
                throw new Exception($"Unable to get instrument definition for BPIM instrument {instrumentId} - {name} ({model}) without starting it");
            }

            //get the receiver supported bands and corresponding parameters
            BpimCore.Transceiver.TransceiverConfiguration trConfiguration;
            // This default value is replaced in every case of the switch below, and an unknown
            // instrument type throws instead.
            BpimCore.FrontEnd.FrontEndConfiguration feConfiguration = new BpimCore.FrontEnd.FrontEndConfiguration();

            switch (instrument.InstrumentType)
            {
                case InstrumentType.Bpim:
                    // BPIM models map directly to a transceiver config file and a front-end
                    // configuration.
                    trConfiguration = new BpimCore.Transceiver.TransceiverConfiguration(m_bpimServer.BpimTransceiverManager.GetConfigFilePath(trModel));
                    feConfiguration = m_bpimServer.BpimFrontEndManager.GetFrontEndConfiguration(feModel);
                    break;
                case InstrumentType.Iba:
                case InstrumentType.Simulated:
                    // Iba and simulated instruments also choose their files by build standard.
                    trConfiguration = new BpimCore.Transceiver.TransceiverConfiguration(m_bpimServer.IbaTransceiverManager.GetConfigFilePath(trModel, buildStandard));
                    feConfiguration = m_bpimServer.IbaFrontEndManager.GetFrontEndConfiguration(feModel, feBuildStandard);
                    break;
                case InstrumentType.Iqa:
                    trConfiguration = new BpimCore.Transceiver.TransceiverConfiguration(m_bpimServer.IqaTransceiverManager.GetConfigFilePath(trModel));
                    // IQA front-end configuration is looked up by the device's IP address, found
                    // from the serial number chosen above.
                    feConfiguration = m_bpimServer.IqaFrontEndManager.GetFrontEndConfiguration(m_bpimServer.IqaTransceiverManager.GetIqaIpAddress(serialNumber));
                    break;
                default:
                    throw new ApplicationException("Invalid Instrument Type");
            }

            // Without a running instrument the firmware version is reported as "Unknown".
            return new InstrumentDefinition(name, model, serialNumber, "Unknown", trConfiguration, feConfiguration);
        }

        /// <summary>
        /// An input may name the instrument (String) or give its id (Integer). With no input, the
        /// session's attached instrument is described from live data, which needs a running
        /// connection.
        /// </summary>
        private Response GetInstrumentDef(Command command)
        {
            InstrumentDefinition instrumentDef;
            if (command.Inputs.Length != 0) // could be an instrument ID or instrument Name
            {
                try
                {
                    int id = 0;
                    var inputType = command.Inputs[0].GetType();

                    if (inputType.Name == "String")
                    {
                        // assume we have been given the instrument name
                        var node = m_bpimServer.SystemConfiguration.Instruments.FirstOrDefault(i => i.Value.Name == (string)command.Inputs[0]);
                        // FirstOrDefault on a dictionary returns a default pair whose Value is
                        // null when no name matches; if names repeat, the first entry met in
                        // enumeration wins.
                        if (node.Value == null)
                        {
                            throw new KeyNotFoundException($"The instrument with Name {(string)command.Inputs[0]} was not found");
                        }
                        id = node.Key;
                    }
                    else if (inputType.Name == "Int32")
                    {
                        // assume we have been given an instrument ID
                        id = (int)command.Inputs[0];
                    }
                    else
                    {
                        // Other input types, such as Double, are rejected with a message listing
                        // the accepted ones.
                        throw new ArgumentException($"The input type ({inputType.Name}) of {command.Inputs[0]} is not supported. Valid Types are Integer (Band Index) or String (Instrument Name)");
                    }

                    instrumentDef = GetInstrumentDefinition(id);
                    return new Response(command.Action, "", InstrumentDefinitionToXml(instrumentDef));
                }
                catch (Exception ex)
                {
                    // Every failure in this branch, including those from GetInstrumentDefinition,
                    // is returned as an error Status rather than thrown.
                    return new Response(command.Action, "", new Status(true, 0, $"Unable to get instrument definition. {ex.Message}"));
                }
            }

            //Use the session ID to get instrument information
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            // Only the display name comes from the system configuration; model, serial, firmware
            // and both configurations come from the live instrument.
            instrumentDef = new(m_bpimServer.SystemConfiguration.Instruments[command.Session.Instrument.Id].Name,
                                        command.Session.Instrument.Model, command.Session.Instrument.SerialNumber, command.Session.Instrument.FirmwareVersion,
                                      command.Session.Instrument.Bpim.Transceiver.Configuration, command.Session.Instrument.Bpim.FrontEnd.Configuration);

            return new Response(command.Action, "", InstrumentDefinitionToXml(instrumentDef));
        }

        private Response GetProducts(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            // One output per configured product, holding the product's name.
            return new Response(command.Action, "", command.Session.Instrument.ProductionState.Products.Select(product => product.Name));
        }

        /// <summary>
        /// Every setter taking a ModeConfiguration follows one contract: with null it applies its
        /// change at once through Configure and returns that result; with a configuration it stores
        /// its values and returns null, or returns an error Response that RunBatchCommand treats as
        /// a rejection. Here each input must be a product name known to Product.ByName and listed
        /// by the front end.
        /// </summary>
        private Response SetProducts(Command command, ModeConfiguration configuration = null)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            // The front end's product list is both the set checked against and the list quoted in
            // error messages.
            var validProducts = command.Session.Instrument.Bpim.FrontEnd.Configuration.Products;

            // Check the requested products against the valid products
            var requestedProducts = new List<Platform.Pim.Product>();
            try
            {
                for (int i = 0; i < command.Inputs.Length; i++)
                {
                    var requestedProduct = Platform.Pim.Product.ByName((string)command.Inputs[i]);
                    if (requestedProduct != null)
                    {
                        requestedProducts.Add(requestedProduct);
                    }
                    else
                    {
                        return new Response(command.Action, "", new Status(true, 0, $"{((string)command.Inputs[i])} is not a valid IM product. Valid products are {string.Join(",", validProducts)}"));
                    }
                }
            }
            catch (Exception ex)
            {
                // A non-String input makes the cast throw; the failure is logged and returned here
                // instead of reaching RunCommand.
                command.Session.Instrument?.InstrumentLogger?.LogError($"API Exception. Command: {command.Action}", ex);
                return new Response(command.Action, "", new Status(true, 0, ex.Message));
            }

            // build sides are not checked. That is left to the low level BPIM dll
            foreach (var requestedProduct in requestedProducts)
            {
                // Names and front-end support are checked in separate passes, so an unknown name
                // is reported before any unsupported one, whatever their order in the inputs.
                if (!validProducts.Contains(requestedProduct))
                {
                    return new Response(command.Action, "", new Status(true, 0, $"IM Product {requestedProduct.Name} is not supported by this instrument. Valid products are {string.Join(",", validProducts)}"));
                }
            }

            if (configuration == null)
            {
                return Configure(command, new ModeConfiguration() { Products = requestedProducts });
            }

            // In batch mode these products replace any set earlier in the same group.
            configuration.Products = requestedProducts;
            return null;
        }

        /// <summary>
        /// With one input the port is applied to every transmit band that offers it; with two, the
        /// first input names a transmit band and the second its port. When the front end lacks
        /// forward PIM support, receive ports follow. Example: "Port2" where bands A and B list
        /// Port2 and band C only Port1 moves A and B to Port2 and leaves C unchanged.
        /// </summary>
        private Response SetTxPort(Command command, ModeConfiguration configuration = null)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            Platform.Pim.FrontPort txPort;
            // Copies of the current production maps, so nothing in the instrument state changes
            // until Configure applies the result, and bands not named keep their current ports.
            var txPorts = new Dictionary<string, Platform.Pim.FrontPort>(command.Session.Instrument.ProductionState.TxPorts);
            var rxPorts = new Dictionary<string, Platform.Pim.FrontPort>(command.Session.Instrument.ProductionState.RxPorts);

            // Get the availaable FrontPorts
            var validFrequencyPorts = command.Session.Instrument.Bpim.FrontEnd.Configuration.TxBands.SelectMany(txBand => txBand.Value.Ports).Distinct().ToList();

            // if there is only a single input argument then we just assume it is port.
            if (command.Inputs.Length == 1)
            {
                // Enum.TryParse is called without ignoreCase, so the port name must match the
                // member's case; the error lists the ports found across all transmit bands.
                if (!(Enum.TryParse((string)command.Inputs[0], out txPort)))
                {
                    return new Response(command.Action, "", new Status(true, 0, $"Invalid Port selection. Valid values are {string.Join(',', validFrequencyPorts)}"));
                }

                foreach (var txBand in command.Session.Instrument.Bpim.FrontEnd.Configuration.TxBands)
                {
                    if (txBand.Value.Ports.Contains(txPort))
                    {
                        txPorts[txBand.Key] = txPort;
                    }
                }

                // Without forward PIM support each receive band offering the same port is moved
                // too, keyed by its own receive band name.
                if (!command.Session.Instrument.Bpim.FrontEnd.Configuration.ForwardPimSupported)
                {
                    foreach (var rxBand in command.Session.Instrument.Bpim.FrontEnd.Configuration.RxBands)
                    {
                        if (rxBand.Value.Ports.Contains(txPort))
                        {
                            rxPorts[rxBand.Key] = txPort;
                        }
                    }
                }

            }
            else // mutliple inputs was given to it.
            {
                if (!(Enum.TryParse((string)command.Inputs[1], out txPort)))
                {
                    return new Response(command.Action, "", new Status(true, 0, $"Invalid Port selection. Valid values are {string.Join(',', validFrequencyPorts)}"));
                }

                var txBand = (string)command.Inputs[0];

                // The band must be one of the front end's transmit band names, and that band must
                // list the chosen port.
                if (!command.Session.Instrument.Bpim.FrontEnd.Configuration.TxBands.ContainsKey(txBand))
                {
                    return new Response(command.Action, "", new Status(true, 0, $"Invalid Band selection. Please use the GetInstrumentDef command to get the instrument's bands"));
                }

                if (!command.Session.Instrument.Bpim.FrontEnd.Configuration.TxBands[txBand].Ports.Contains(txPort))
                {
                    return new Response(command.Action, "", new Status(true, 0, $"The selected band is not available on the selected port. Please use the GetInstrumentDef command to get the instrument's bands"));
                }

                txPorts[txBand] = txPort;
                if (!command.Session.Instrument.Bpim.FrontEnd.Configuration.ForwardPimSupported)
                {
                    // Here the receive map gets its entry under the transmit band's name.
                    rxPorts[txBand] = txPort;
                }
            }


            if (configuration == null)
            {
                // In immediate mode the receive map is sent only when the front end lacks forward
                // PIM support, matching the branches above.
                if (!(command.Session.Instrument.Bpim.FrontEnd.Configuration.ForwardPimSupported))
                {
                    return Configure(command, new ModeConfiguration() { RxPorts = rxPorts, TxPorts = txPorts });
                }
                else
                {
                    return Configure(command, new ModeConfiguration() { TxPorts = txPorts });
                }
            }
            // In batch mode the same test decides which maps overwrite those in the shared
            // configuration.
            if (!command.Session.Instrument.Bpim.FrontEnd.Configuration.ForwardPimSupported)
            {
                configuration.RxPorts = rxPorts;
                configuration.TxPorts = txPorts;
            }
            else
            {
                configuration.TxPorts = txPorts;
            }

            return null;
        }

        /// <summary>
        /// Mirror of SetTxPort with the roles swapped: ports come from receive bands, and transmit
        /// ports follow only when forward PIM is not supported.
        /// </summary>
        private Response SetRxPort(Command command, ModeConfiguration configuration = null)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            Platform.Pim.FrontPort rxPort;
            var rxPorts = new Dictionary<string, Platform.Pim.FrontPort>(command.Session.Instrument.ProductionState.RxPorts);
            var txPorts = new Dictionary<string, Platform.Pim.FrontPort>(command.Session.Instrument.ProductionState.TxPorts);

            // Get the availaable FrontPorts
            var validFrequencyPorts = command.Session.Instrument.Bpim.FrontEnd.Configuration.RxBands.SelectMany(txBand => txBand.Value.Ports).Distinct().ToList();

            if (command.Inputs.Length == 1)
            {
                if (!(Enum.TryParse((string)command.Inputs[0], out rxPort)))
                {
                    return new Response(command.Action, "", new Status(true, 0, $"Invalid Port selection. Valid values are {string.Join(',', validFrequencyPorts)}"));
                }

                foreach (var rxBand in command.Session.Instrument.Bpim.FrontEnd.Configuration.RxBands)
                {
                    if (rxBand.Value.Ports.Contains(rxPort))
                    {
                        rxPorts[rxBand.Key] = rxPort;
                    }
                }

                if (!command.Session.Instrument.Bpim.FrontEnd.Configuration.ForwardPimSupported)
                {
                    foreach (var txBand in command.Session.Instrument.Bpim.FrontEnd.Configuration.TxBands)
                    {
                        if (txBand.Value.Ports.Contains(rxPort))
                        {
                            txPorts[txBand.Key] = rxPort;
                        }
                    }
                }
            }
            else
            {
                if (!(Enum.TryParse((string)command.Inputs[1], out rxPort)))
                {
                    return new Response(command.Action, "", new Status(true, 0, $"Invalid Port selection. Valid values are {string.Join(',', validFrequencyPorts)}"));
                }

                var rxBand = (string)command.Inputs[0];

                if (!command.Session.Instrument.Bpim.FrontEnd.Configuration.RxBands.ContainsKey(rxBand))
                {
                    return new Response(command.Action, "", new Status(true, 0, $"Invalid Band selection. Please use the GetInstrumentDef command to get the instrument's bands"));
                }

                if (!command.Session.Instrument.Bpim.FrontEnd.Configuration.RxBands[rxBand].Ports.Contains(rxPort))
                {
                    return new Response(command.Action, "", new Status(true, 0, $"The selected band is not available on the selected port. Please use the GetInstrumentDef command to get the instrument's bands"));
                }

                rxPorts[rxBand] = rxPort;
                if (!command.Session.Instrument.Bpim.FrontEnd.Configuration.ForwardPimSupported)
                {
                    // The transmit map gets its entry under the receive band's name.
                    txPorts[rxBand] = rxPort;
                }
            }

            if (configuration == null)
            {
                if (!(command.Session.Instrument.Bpim.FrontEnd.Configuration.ForwardPimSupported))
                {
                    return Configure(command, new ModeConfiguration() { RxPorts = rxPorts, TxPorts = txPorts });
                }
                else
                {
                    return Configure(command, new ModeConfiguration() { RxPorts = rxPorts });
                }
            }
            if (!(command.Session.Instrument.Bpim.FrontEnd.Configuration.ForwardPimSupported))
            {
                configuration.RxPorts = rxPorts;
                configuration.TxPorts = txPorts;
            }
            else
            {
                configuration.RxPorts = rxPorts;
            }

            return null;
        }

        private Response GetAnalyzers(Command command)
        {
            // Lists every configured instrument whose modules are known, whether or not any
            // session is attached.
            return new Response(command.Action, "", GetAnalyzers());
        }

        private Response StartInstruments(Command command)
        {
            // The response holds one output, an empty string, because the three-argument call
            // selects the string constructor.
            m_bpimServer.StartInstruments(command.Session.Token);
            return new Response(command.Action, "", "");
        }

        /// <summary>
        /// Inputs are an instrument identifier then the new name. The identifier may be the Integer
        /// id, a String "frontEndSerial,transceiverSerial", or a String holding just the
        /// transceiver serial; failed lookups become an error Status with a fixed prefix, and fewer
        /// than two inputs get their own error.
        /// </summary>
        private Response RenameInstrument(Command command)
        {
            if (command.Inputs.Length > 1)
            {
                string instrumentName = (string)command.Inputs[1];

                try
                {
                    int instrumentID = 0;
                    SystemConfiguration.Instrument instrument = null;

                    var inputType = command.Inputs[0].GetType();

                    if (inputType.Name == "Int32")
                    {
                        instrumentID = (int)command.Inputs[0];

                        if (!(m_bpimServer.SystemConfiguration.Instruments.TryGetValue(instrumentID, out instrument)))
                        {
                            throw new KeyNotFoundException($"The instrument with ID {instrumentID} was not found");
                        }

                        m_bpimServer.RenameInstrument(command.Session.Token, instrumentID, instrumentName);
                    }
                    else if (inputType.Name == "String")
                    {
                        // this could be the front-end Serial Number and Transceiver Serial Number or just the Transceiver Serial Number
                        string[] serialNumbers = ((string)command.Inputs[0]).Split(',');
                        string feDeviceId = "";
                        string trSerial = "";

                        // Two comma-separated parts first resolve the front end by serial to its
                        // device id, then find the instrument with both that front-end id and the
                        // transceiver serial; a single part matches on the transceiver serial
                        // alone and takes the first instrument found.
                        if (serialNumbers.Length == 2)
                        {
                            var feSerial = serialNumbers[0];

                            var fe = m_bpimServer.SystemConfiguration.FrontEnds.FirstOrDefault(fe => fe.Value.SerialNumber == feSerial);
                            if (fe.Value == null)
                            {
                                throw new KeyNotFoundException($"The instrument with FrontEnd Serial number {feSerial} was not found");
                            }

                            feDeviceId = fe.Key;
                            trSerial = serialNumbers[1];

                            var instrumentEntry = m_bpimServer.SystemConfiguration.Instruments.FirstOrDefault(i => i.Value.TransceiverSerialNumber == trSerial && i.Value.FrontEndDeviceId == feDeviceId);
                            if (instrumentEntry.Value == null)
                            {
                                throw new KeyNotFoundException($"The instrument with SerialNumber {(string)command.Inputs[0]} was not found");
                            }

                            instrumentID = instrumentEntry.Key;
                            m_bpimServer.RenameInstrument(command.Session.Token, instrumentID, instrumentName);
                        }
                        else
                        {
                            trSerial = serialNumbers[0];

                            var instrumentEntry = m_bpimServer.SystemConfiguration.Instruments.FirstOrDefault(i => i.Value.TransceiverSerialNumber == trSerial);
                            if (instrumentEntry.Value == null)
                            {
                                throw new KeyNotFoundException($"The instrument with SerialNumber {(string)command.Inputs[0]} was not found");
                            }

                            instrumentID = instrumentEntry.Key;
                            m_bpimServer.RenameInstrument(command.Session.Token, instrumentID, instrumentName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    return new Response(command.Action, "", new Status(true, 0, $"Unable to rename instrument. {ex.Message}"));
                }

                // Success carries no outputs.
                return new Response(command.Action, "");

            }
            return new Response(command.Action, "", new Status(true, 0, "Unable to rename instrument. Command does not have enough inputs"));
        }

        /// <summary>
        /// Resolves an instrument the same ways as RenameInstrument, then reports whether RF is on
        /// and the measured DUT powers of Tx1 and Tx2. An instrument that is configured but not
        /// running reports false and 0 dBm for both, and a power with no reading also reads as 0.
        /// </summary>
        private Response GetInstrumentTxState(Command command)
        {
            try
            {
                int instrumentID = 0;
                SystemConfiguration.Instrument instrument = null;

                var inputType = command.Inputs[0].GetType();

                if (inputType.Name == "Int32")
                {
                    instrumentID = (int)command.Inputs[0];

                    if (!(m_bpimServer.SystemConfiguration.Instruments.TryGetValue(instrumentID, out instrument)))
                    {
                        throw new KeyNotFoundException($"The instrument with ID {instrumentID} was not found");
                    }
                }
                else if (inputType.Name == "String")
                {
                    // this could be the front-end Serial Number and Transceiver Serial Number or just the Transceiver Serial Number
                    string[] serialNumbers = ((string)command.Inputs[0]).Split(',');
                    string feDeviceId = "";
                    string trSerial = "";

                    if (serialNumbers.Length == 2)
                    {
                        var feSerial = serialNumbers[0];

                        var fe = m_bpimServer.SystemConfiguration.FrontEnds.FirstOrDefault(fe => fe.Value.SerialNumber == feSerial);
                        if (fe.Value == null)
                        {
                            throw new KeyNotFoundException($"The instrument with FrontEnd Serial number {feSerial} was not found");
                        }

                        feDeviceId = fe.Key;
                        trSerial = serialNumbers[1];

                        var instrumentEntry = m_bpimServer.SystemConfiguration.Instruments.FirstOrDefault(i => i.Value.TransceiverSerialNumber == trSerial && i.Value.FrontEndDeviceId == feDeviceId);
                        if (instrumentEntry.Value == null)
                        {
                            throw new KeyNotFoundException($"The instrument with SerialNumber {(string)command.Inputs[0]} was not found");
                        }

                        instrumentID = instrumentEntry.Key;
                        instrument = instrumentEntry.Value;
                    }
                    else // 1 serial number was given so check it against the transceiver list
                    {
                        trSerial = serialNumbers[0];

                        var instrumentEntry = m_bpimServer.SystemConfiguration.Instruments.FirstOrDefault(i => i.Value.TransceiverSerialNumber == trSerial);
                        if (instrumentEntry.Value == null)
                        {
                            throw new KeyNotFoundException($"The instrument with SerialNumber {(string)command.Inputs[0]} was not found");
                        }

                        instrumentID = instrumentEntry.Key;
                        instrument = instrumentEntry.Value;
                    }
                }

                var rfOn = false;
                var tx1Power_dBm = 0.0;
                var tx2Power_dBm = 0.0;

                // An id of 0 means nothing was resolved, for example when the input is neither
                // Integer nor String, and the defaults are returned.
                if (instrumentID > 0)
                {
                    if (m_bpimServer.Instruments.TryGetValue(instrumentID, out Instrument liveInstrument))
                    {
                        rfOn = liveInstrument.Bpim.Transceiver.RfOn;
                        tx1Power_dBm = liveInstrument.Bpim.Transceiver.Tx[Platform.Pim.TransmitterID.Tx1].DutPower_dBm ?? default;
                        tx2Power_dBm = liveInstrument.Bpim.Transceiver.Tx[Platform.Pim.TransmitterID.Tx2].DutPower_dBm ?? default;
                    }
                }

                //Get the Instrument TX state and the TX powers
                return new Response(command.Action, "dBm", rfOn, tx1Power_dBm, tx2Power_dBm);
            }
            catch (Exception ex)
            {
                // A missing input or a failed lookup ends up here as an error Status instead of
                // reaching RunCommand's handler.
                return new Response(command.Action, "", new Status(true, 0, $"Unable to get instrument Tx State. {ex.Message}"));
            }
        }

        /// <summary>
        /// The bounds are inclusive: 10 and 1000 are accepted, 9 and 1001 rejected. The value goes
        /// into the system configuration, which is saved at once, so it is not tied to this
        /// session.
        /// </summary>
        private Response SetTxOnTimeout(Command command)
        {
            int timeout = (int)command.Inputs[0];
            if (timeout < 10 || timeout > 1000)
            {
                return new Response(command.Action, "", new Status(true, 0, $"Invalid timeout value ({timeout}s). Supported values are from 10s to 1000s"));
            }

            m_bpimServer.SystemConfigurationManager.TxTimeout_s = timeout;
            m_bpimServer.SaveSystemConfiguration();

            // The accepted value is echoed back with units "s".
            return new Response(command.Action, "s", timeout);
        }

        private Response ResetPeaks(Command command)
        {
            // Needs master control; the reset itself is done by the server for this token.
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            m_bpimServer.ResetPeaks(command.Session.Token);
            return new Response(command.Action, "");
        }

        private Response SetInit(Command command)
        {
            //This command is no longer supported. It always returns success...
            return new Response(command.Action, "");
        }

        /// <summary>
        /// Moves the session to a new instrument or instrument group: pending sweep state is
        /// cleared, whatever the session is attached to is detached, and the Integer id in the
        /// first input is attached. Instrument ids are checked before group ids, so an id present
        /// in both attaches the instrument.
        /// </summary>
        private Response SetMeasBand(Command command)
        {
            //Remove any pending sweep...
            command.Session.Samples = null;
            command.Session.Sample = null;
            command.Session.SampleCount = 0;
            command.Session.SampleTotal = 0;
            command.Session.DtpSweepSampleCount = 0;
            command.Session.RtfSamples = null;
            command.Session.DtpSweepSamples = null;

            if (command.Session.Instrument != null)
            {
                m_logger?.LogInfo($"Session {command.Session.Token} - Detaching from instrument: {command.Session.Instrument.Model}");

                m_bpimServer.Detach(command.Session.Token);
                command.Session.Instrument = null;
            }
            if (command.Session.InstrumentGroup != null)
            {
                m_logger?.LogInfo($"Session {command.Session.Token} - Detaching from instrument group: {command.Session.InstrumentGroup.Name}");

                m_bpimServer.Detach(command.Session.Token);
                command.Session.InstrumentGroup = null;
            }

            // The id is read only after detaching, so an input of the wrong type still leaves the
            // session detached when the cast throws.
            var instrumentId = (int)command.Inputs[0];

            if (m_bpimServer.SystemConfiguration.Instruments.ContainsKey(instrumentId))
            {
                // Attach does not report failure here, so success is judged by finding the
                // instrument in the live table with this token among its clients.
                m_bpimServer.Attach(command.Session.Token, instrumentId);

                // Check if the attach worked
                if (!m_bpimServer.Instruments.TryGetValue(instrumentId, out Instrument instrument) || !instrument.Clients.Contains(command.Session.Token))
                {
                    return new Response(command.Action, "", new Status(true, 0, $"Failed to start the instrument - ID: {instrumentId}"));
                }
                command.Session.Instrument = instrument;
                m_logger?.LogInfo($"Session {command.Session.Token} - Attached to instrument: {instrument.Model}");
            }
            else if (m_bpimServer.SystemConfiguration.InstrumentGroups.ContainsKey(instrumentId))
            {
                m_bpimServer.Attach(command.Session.Token, instrumentId);

                // Check if the attach worked
                if (!m_bpimServer.InstrumentGroups.TryGetValue(instrumentId, out InstrumentGroup instrumentGroup) || !instrumentGroup.Clients.Contains(command.Session.Token))
                {
                    // The same client check is made for a group, against the live group table.
                    return new Response(command.Action, "", new Status(true, 0, $"Failed to start the instrument group - ID: {instrumentId}"));
                }

                command.Session.InstrumentGroup = instrumentGroup;
                m_logger?.LogInfo($"Session {command.Session.Token} - Attached to instrument group: {instrumentGroup.Name}");
            }
            else
            {
                // An id in neither table leaves the session detached and returns an error.
                return new Response(command.Action, "", new Status(true, 0, "Invalid instrument Id. Use the GetAnalyzers command to get a list of instruments."));
            }

            //1 Parameter is provided, continue...
            // This command is specified as being an instrument configuration step. But it predates standard mode configurations..
            // Lets retain the mode of the instrument as-is and just apply any configuration in a mode agnostic way
            if (command.Inputs.Length == 1 || (command.Inputs.Length > 1 && (bool)command.Inputs[1]))
            {
                // With one input, or a true second input, the session takes control: master,
                // locked, production use and the Time mode, and sweep collections are dropped. A
                // false second input leaves the session attached without control, so commands that
                // need master control are refused.
                m_bpimServer.SetMaster(command.Session.Token, true);
                m_bpimServer.SetLocked(command.Session.Token, true);
                m_bpimServer.SetUse(command.Session.Token, Use.Production);
                m_bpimServer.SetMode(command.Session.Token, ModeId.Time);
                SweepStopping(command.Session);
            }

            return new Response(command.Action, "");
        }

        private Response SetModeStandard(Command command)
        {
            // Needs master control; every sweep field is cleared so results from an earlier mode
            // are not read after the switch to the Time mode.
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            //Remove any pending sweep...
            command.Session.Samples = null;
            command.Session.Sample = null;
            command.Session.SampleCount = 0;
            command.Session.SampleTotal = 0;
            command.Session.DtpSweepSampleCount = 0;
            command.Session.RtfSamples = null;
            command.Session.DtpSweepSamples = null;

            m_bpimServer.SetMode(command.Session.Token, ModeId.Time);
            return new Response(command.Action, "");
        }

        private Response SetModeSweepTx(Command command)
        {
            // Switches to the Pim mode and clears sweep state. With three or more MHz inputs it
            // also sets the sweep step, the Tx1 start and the Tx2 end, keeping the other two ends
            // from production state. Example: [1.0, 925.0, 960.0] gives a 1000 kHz step, Tx1 from
            // 925000 kHz to its current end, and Tx2 from its current start to 960000 kHz.
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            //Remove any pending sweep...
            command.Session.Samples = null;
            command.Session.Sample = null;
            command.Session.SampleCount = 0;
            command.Session.SampleTotal = 0;
            command.Session.DtpSweepSampleCount = 0;
            command.Session.RtfSamples = null;
            command.Session.DtpSweepSamples = null;

            m_bpimServer.SetMode(command.Session.Token, ModeId.Pim);
            // FullSweep is cleared first so that any call without a true fourth input ends in
            // stepped sweeping.
            command.Session.FullSweep = false;

            // mode, initial fstep, initial tx1fstop, tx2fstart
            if (command.Inputs.Length >= 3)
            {
                command.Session.FullSweep = false;
                var modeConfiguration = new ModeConfiguration()
                {
                    TxSweepStep_kHz = 1000 * (double)command.Inputs[0],
                    Tx1SweepRange_kHz = new Platform.Range(1000 * (double)command.Inputs[1], command.Session.Instrument.ProductionState.Tx[Platform.Pim.TransmitterID.Tx1].SweepRange_kHz.End),
                    Tx2SweepRange_kHz = new Platform.Range(command.Session.Instrument.ProductionState.Tx[Platform.Pim.TransmitterID.Tx2].SweepRange_kHz.Start, 1000 * (double)command.Inputs[2]),
                };

                var configureResponse = Configure(command, modeConfiguration);
                // Any Status in the outputs counts as failure here, including the non-error Status
                // that Configure returns when the configuration is not accepted.
                if (configureResponse.Outputs.OfType<Status>().Any())
                {
                    return configureResponse;
                }
            }

            // Mode Full Sweep
            if (command.Inputs.Length >= 4)
            {
                // A true fourth input makes SetTrigger wait for the whole sweep and GetSamples
                // return every collected sample instead of only the latest one.
                if ((bool)command.Inputs[3])
                {
                    command.Session.FullSweep = true;
                }
            }

            return new Response(command.Action, "");
        }

        private Response SetPreset(Command command)
        {
            // Needs master control; only Samples is dropped before the server resets the
            // instrument state.
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            //Remove any pending sweep...
            command.Session.Samples = null;

            m_bpimServer.ResetState(command.Session.Token);
            return new Response(command.Action, "");
        }

        private Response SetTimeout(Command command)
        {
            // The input is in seconds: 30 gives 30000 ms, while 0 or a negative value stores -1.
            // The timer is then restarted so the new length counts from now.
            if ((int)command.Inputs[0] > 0)
            {
                command.Session.Timeout_ms = (int)command.Inputs[0] * 1000;
            }
            else
            {
                command.Session.Timeout_ms = -1;
            }

            command.Session.ResetTimer();

            return new Response(command.Action, "");
        }

        private Response AddIqa(Command command)
        {
            // Inputs are the instrument path, an IPv4 address and an IPv6 address; the model is
            // asked of the server using the IPv4 address before the device is added.
            string instrumentPath = (string)command.Inputs[0];
            string ipv4Address = (string)command.Inputs[1];
            string ipv6Address = (string)command.Inputs[2];

            m_bpimServer.AddIqa(command.Session.Token, ipv4Address, m_bpimServer.GetIqaModel(command.Session.Token, ipv4Address), instrumentPath);

            return new Response(command.Action, "");
        }

        private Response RemoveIqa(Command command)
        {
            // The device is named by serial number, which is translated to its IP address before
            // removal.
            string serialNumber = (string)command.Inputs[0];

            m_bpimServer.RemoveIqa(command.Session.Token, m_bpimServer.IqaTransceiverManager.GetIqaIpAddress(serialNumber));

            return new Response(command.Action, "");
        }

        private Response SetModeRtf(Command command)
        {
            // Refuses BPIM instruments, transceivers with no supported RTF models and those with
            // no linked RTF serial. Sweep state is cleared only after these checks pass, so a
            // refused switch leaves pending results in place.
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            if (command.Session.Instrument.InstrumentType == InstrumentType.Bpim)
            {
                return new Response(command.Action, "", new Status(true, 0, $"RTF Mode is not supported by BPIM instruments"));
            }

            var supportedRangers = command.Session.Instrument.Bpim.Transceiver.SupportedRtfModels;
            if (supportedRangers.Count == 0)
            {
                return new Response(command.Action, "", new Status(true, 0, $"This instrument does not support any RTF modules"));
            }

            //Check if the instrument supports Rangers
            var linkedRangerSerial = command.Session.Instrument.Bpim.Transceiver.LinkedRtfSerial;
            if (string.IsNullOrEmpty(linkedRangerSerial))
            {
                return new Response(command.Action, "", new Status(true, 0, $"This instrument does not have a linked RTF module. Please link one via the PIM Portal interface"));
            }

            //Remove any pending sweep...
            command.Session.Samples = null;
            command.Session.Sample = null;
            command.Session.SampleCount = 0;
            command.Session.SampleTotal = 0;
            command.Session.DtpSweepSampleCount = 0;
            command.Session.RtfSamples = null;
            command.Session.DtpSweepSamples = null;

            m_bpimServer.SetMode(command.Session.Token, ModeId.Rtf);
            return new Response(command.Action, "");
        }

        private Response SetPimLocator(Command command)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            // Not in CONFIGURE_COMMANDS, so it is never merged in a batch and always configures at
            // once.
            var configUpdate = new ModeConfiguration() { PimLocator = (bool)command.Inputs[0] };
            return Configure(command, configUpdate);
        }

        private Response GetPimLocator(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            var pimLocator = command.Session.Instrument.ProductionState.PimLocator;
            return new Response(command.Action, "", pimLocator);
        }

        private Response SetRtfRlSweepRange(Command command)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            if (command.Session.Instrument.InstrumentType == InstrumentType.Bpim)
            {
                return new Response(command.Action, "", new Status(true, 0, $"RTF Mode is not supported by BPIM instruments"));
            }

            // Inputs are start and stop in MHz, both Double, converted to kHz; no range check is
            // made before Configure.
            var configUpdate = new ModeConfiguration()
            {
                RtfRlFrequencyRange_kHz = new Platform.Range((double)command.Inputs[0] * 1000, (double)command.Inputs[1] * 1000)
            };

            return Configure(command, configUpdate);
        }

        private Response GetRtfRlSweepRange(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            //Check if the instrument supports Rangers
            if (command.Session.Instrument.InstrumentType == InstrumentType.Bpim)
            {
                return new Response(command.Action, "", new Status(true, 0, $"RTF Mode is not supported by BPIM instruments"));
            }

            // The stored kHz range is reported as two outputs in MHz.
            return new Response(command.Action, "MHz",
                command.Session.Instrument.ProductionState.Rtf.RtfRlFrequencyRange_kHz.Start / 1000,
                command.Session.Instrument.ProductionState.Rtf.RtfRlFrequencyRange_kHz.End / 1000);
        }

        private Response GetRtfMeasurements(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            //Check if the instrument supports Rangers
            if (command.Session.Instrument.InstrumentType == InstrumentType.Bpim)
            {
                return new Response(command.Action, "", new Status(true, 0, $"RTF Mode is not supported by BPIM instruments"));
            }

            // The first output is the return-loss flag, followed by one product name per
            // configured RTF IM product.
            var results = new List<object>() { command.Session.Instrument.ProductionState.Rtf.RtfPerformReturnLossSweep };
            foreach (var product in command.Session.Instrument.ProductionState.Rtf.RtfImProducts)
            {
                results.Add(product.Name);
            }

            return new Response(command.Action, "", results);
        }

        /// <summary>
        /// The first input is a Boolean for the return-loss sweep and any further inputs are
        /// product names; at least the flag is required, so a flag alone asks for return loss with
        /// no products. Names are checked against Product.ByName first, then against the product
        /// names listed for the transceiver's ranger model.
        /// </summary>
        private Response SetRtfMeasurements(Command command)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            //Check if the instrument supports Rangers
            if (command.Session.Instrument.InstrumentType == InstrumentType.Bpim)
            {
                return new Response(command.Action, "", new Status(true, 0, $"RTF Mode is not supported by BPIM instruments"));
            }

            if (command.Inputs.Length < 1)
            {
                return new Response(command.Action, "", new Status(true, 0, $"At least one parameter is required for this command"));
            }

            var performReturnLoss = (bool)command.Inputs[0];

            //Get the RTF Product information
            var model = command.Session.Instrument.Bpim.Transceiver.RangerModel;
            // The RTF table is indexed by the transceiver's ranger model, and its product list
            // holds names, so the later check compares by name.
            var validProducts = command.Session.Instrument.Bpim.Transceiver.Configuration.RTF[model].Products;
            var validImProducts = new List<Platform.Pim.Product>();
            try
            {
                for (int i = 1; i < command.Inputs.Length; i++)
                {
                    var requestedProduct = Platform.Pim.Product.ByName((string)command.Inputs[i]);
                    if (requestedProduct != null)
                    {
                        validImProducts.Add(requestedProduct);
                    }
                    else
                    {
                        return new Response(command.Action, "", new Status(true, 0, $"{((string)command.Inputs[i])} is not a valid IM product. Valid products are {string.Join(",", validProducts)}"));
                    }
                }
            }
            catch (Exception ex)
            {
                command.Session.Instrument?.InstrumentLogger?.LogError($"API Exception. Command: {command.Action}", ex);
                return new Response(command.Action, "", new Status(true, 0, ex.Message));
            }

            foreach (var requestedProduct in validImProducts)
            {
                if (!validProducts.Contains(requestedProduct.Name))
                {
                    return new Response(command.Action, "", new Status(true, 0, $"IM Product {requestedProduct.Name} is not supported in RTF mode. Valid products are {string.Join(",", validProducts)}"));
                }
            }

            //config update
            var configUpdate = new ModeConfiguration()
            {
                RtfPerformReturnLossSweep = performReturnLoss,
                RtfImProducts = validImProducts
            };

            return Configure(command, configUpdate);
        }

        private Response SetRtfFixedToneFreq(Command command)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            //Check if the instrument supports Rangers
            if (command.Session.Instrument.InstrumentType == InstrumentType.Bpim)
            {
                return new Response(command.Action, "", new Status(true, 0, $"RTF Mode is not supported by BPIM instruments"));
            }

            // The Double input is in MHz. The Tx1 band is tried first, so a frequency inside both
            // bands becomes the Tx1 tone. The tone is stored as a zero-width range: 800 MHz
            // becomes 800000 to 800000 kHz.
            var freq = (double)command.Inputs[0] * 1000;

            //Check if the requested frequency is within the instruments bands
            if (command.Session.Instrument.InstrumentConfiguration.Rtf.Tx1FrequencyRange_kHz.Contains(freq))
            {
                var configUpdate = new ModeConfiguration()
                {
                    RtfTx1FrequencyRange_kHz = new Platform.Range(freq, freq)
                };

                return Configure(command, configUpdate);
            }
            else if (command.Session.Instrument.InstrumentConfiguration.Rtf.Tx2FrequencyRange_kHz.Contains(freq))
            {
                var configUpdate = new ModeConfiguration()
                {
                    RtfTx2FrequencyRange_kHz = new Platform.Range(freq, freq)
                };

                return Configure(command, configUpdate);
            }
            else
            {
                // The message quotes the requested value in kHz next to both bands.
                return new Response(command.Action, "", new Status(true, 0, $"Specified RTF Fixed Tone value ({freq} kHz) is not within " +
                                        $"the available transmit bands: Tx1 - {command.Session.Instrument.InstrumentConfiguration.Rtf.Tx1FrequencyRange_kHz} kHz or " +
                                        $"Tx2 - {command.Session.Instrument.InstrumentConfiguration.Rtf.Tx2FrequencyRange_kHz} kHz"));
            }
        }

        private Response GetRtfFixedToneFreq(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            //Check if the instrument supports Rangers
            if (command.Session.Instrument.InstrumentType == InstrumentType.Bpim)
            {
                return new Response(command.Action, "", new Status(true, 0, $"RTF Mode is not supported by BPIM instruments"));
            }

            // Reads the fixed tone as the Tx1 start unless the Tx2 range has zero span, in which
            // case the Tx2 start is used; the value is returned in MHz.
            var fixedTone = command.Session.Instrument.ProductionState.Rtf.RtfTx1FrequencyRange_kHz.Start;
            if (command.Session.Instrument.ProductionState.Rtf.RtfTx2FrequencyRange_kHz.Span == 0)
            {
                fixedTone = command.Session.Instrument.ProductionState.Rtf.RtfTx2FrequencyRange_kHz.Start;
            }

            return new Response(command.Action, "MHz", fixedTone / 1000);
        }

        private Response SetRtfSweptFrequencyRange(Command command)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            //Check if the instrument supports Rangers
            if (command.Session.Instrument.InstrumentType == InstrumentType.Bpim)
            {
                return new Response(command.Action, "", new Status(true, 0, $"RTF Mode is not supported by BPIM instruments"));
            }

            // Both inputs are in MHz. Unlike the fixed tone, the Tx2 band is tried first, and the
            // whole range must fit inside one band; a range that only fits Tx1 is stored as the
            // Tx1 range.
            var sweepRange = new Platform.Range((double)command.Inputs[0] * 1000, (double)command.Inputs[1] * 1000);

            //Check if the requested frequency is within the instruments bands
            if (command.Session.Instrument.InstrumentConfiguration.Rtf.Tx2FrequencyRange_kHz.Contains(sweepRange))
            {
                var configUpdate = new ModeConfiguration()
                {
                    RtfTx2FrequencyRange_kHz = new Platform.Range(sweepRange)
                };

                return Configure(command, configUpdate);
            }
            else if (command.Session.Instrument.InstrumentConfiguration.Rtf.Tx1FrequencyRange_kHz.Contains(sweepRange))
            {
                var configUpdate = new ModeConfiguration()
                {
                    RtfTx1FrequencyRange_kHz = new Platform.Range(sweepRange)
                };

                return Configure(command, configUpdate);
            }
            else
            {
                return new Response(command.Action, "", new Status(true, 0, $"Specified RTF Tx sweep range ({sweepRange} kHz) is not within " +
                                        $"the available transmit bands: Tx1 - {command.Session.Instrument.InstrumentConfiguration.Rtf.Tx1FrequencyRange_kHz} kHz or " +
                                        $"Tx2 - {command.Session.Instrument.InstrumentConfiguration.Rtf.Tx2FrequencyRange_kHz} kHz"));
            }
        }

        private Response SetRtfTxSweepRanges(Command command)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            //Check if the instrument supports Rangers
            if (command.Session.Instrument.InstrumentType == InstrumentType.Bpim)
            {
                return new Response(command.Action, "", new Status(true, 0, $"RTF Mode is not supported by BPIM instruments"));
            }

            // Four MHz inputs, Tx1 start and stop then Tx2 start and stop, set both ranges with no
            // check against the bands here.
            var tx1SweepRange = new Platform.Range((double)command.Inputs[0] * 1000, (double)command.Inputs[1] * 1000);
            var tx2SweepRange = new Platform.Range((double)command.Inputs[2] * 1000, (double)command.Inputs[3] * 1000);

            var configUpdate = new ModeConfiguration()
            {
                RtfTx1FrequencyRange_kHz = tx1SweepRange,
                RtfTx2FrequencyRange_kHz = tx2SweepRange
            };

            return Configure(command, configUpdate);
        }

        private Response GetRtfSweptFrequencyRange(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            //Check if the instrument supports Rangers
            if (command.Session.Instrument.InstrumentType == InstrumentType.Bpim)
            {
                return new Response(command.Action, "", new Status(true, 0, $"RTF Mode is not supported by BPIM instruments"));
            }

            // Returns the Tx2 range unless Tx1 has nonzero span and Tx2 has zero span, so the
            // swept range is reported whichever transmitter holds it.
            var sweepRange = command.Session.Instrument.ProductionState.Rtf.RtfTx2FrequencyRange_kHz;
            if (command.Session.Instrument.ProductionState.Rtf.RtfTx1FrequencyRange_kHz.Span != 0 && command.Session.Instrument.ProductionState.Rtf.RtfTx2FrequencyRange_kHz.Span == 0)
            {
                sweepRange = command.Session.Instrument.ProductionState.Rtf.RtfTx1FrequencyRange_kHz;
            }

            return new Response(command.Action, "MHz", sweepRange.Start / 1000, sweepRange.End / 1000);
        }

        private Response GetRtfTxSweepRanges(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            //Check if the instrument supports Rangers
            if (command.Session.Instrument.InstrumentType == InstrumentType.Bpim)
            {
                return new Response(command.Action, "", new Status(true, 0, $"RTF Mode is not supported by BPIM instruments"));
            }

            return new Response(command.Action, "MHz",
                command.Session.Instrument.ProductionState.Rtf.RtfTx1FrequencyRange_kHz.Start / 1000,
                command.Session.Instrument.ProductionState.Rtf.RtfTx1FrequencyRange_kHz.End / 1000,
                command.Session.Instrument.ProductionState.Rtf.RtfTx2FrequencyRange_kHz.Start / 1000,
                command.Session.Instrument.ProductionState.Rtf.RtfTx2FrequencyRange_kHz.End / 1000);
        }

        private Response SetRtfMaxDistance(Command command)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            //Check if the instrument supports Rangers
            if (command.Session.Instrument.InstrumentType == InstrumentType.Bpim)
            {
                return new Response(command.Action, "", new Status(true, 0, $"RTF Mode is not supported by BPIM instruments"));
            }

            //config update
            var configUpdate = new ModeConfiguration()
            {
                RtfMaxDistance_m = (double)command.Inputs[0]
            };

            return Configure(command, configUpdate);
        }

        private Response GetRtfMaxDistance(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            //Check if the instrument supports Rangers
            if (command.Session.Instrument.InstrumentType == InstrumentType.Bpim)
            {
                return new Response(command.Action, "", new Status(true, 0, $"RTF Mode is not supported by BPIM instruments"));
            }

            return new Response(command.Action, "m", command.Session.Instrument.ProductionState.Rtf.RtfMaxDistance_m);
        }

        private Response SetRtfVelocityFactor(Command command)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            //Check if the instrument supports Rangers
            if (command.Session.Instrument.InstrumentType == InstrumentType.Bpim)
            {
                return new Response(command.Action, "", new Status(true, 0, $"RTF Mode is not supported by BPIM instruments"));
            }

            // Accepts 0 < VF <= 1: 0.66 and 1.0 pass, 0 and 1.2 fail. An input that is not a
            // Double, such as an Integer 1, fails the cast and gets the same range message.
            if (command.Inputs.Length < 1)
            {
                return new Response(command.Action, "", new Status(true, 0, $"This command needs 1 parameter (Double) for Velocity Factor"));
            }

            var vf = 0.0;
            try
            {
                vf = (double)command.Inputs[0];
            }
            catch
            {
                return new Response(command.Action, "", new Status(true, 0, $"Invalid Velocity Factor value. Valid input range for velocity factor is: 0 < VF <= 1.0"));
            }

            if (vf <= 0 || vf > 1)
            {
                return new Response(command.Action, "", new Status(true, 0, $"Invalid Velocity Factor value. Valid input range for velocity factor is: 0 < VF <= 1.0"));
            }

            //config update
            var configUpdate = new ModeConfiguration()
            {
                RtfVelocityFactor = vf
            };

            return Configure(command, configUpdate);
        }

        private Response GetRtfVelocityFactor(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            //Check if the instrument supports Rangers
            if (command.Session.Instrument.InstrumentType == InstrumentType.Bpim)
            {
                return new Response(command.Action, "", new Status(true, 0, $"RTF Mode is not supported by BPIM instruments"));
            }

            return new Response(command.Action, "", command.Session.Instrument.ProductionState.Rtf.RtfVelocityFactor);
        }

        private Response RtfCalibrateDtp(Command command)
        {
            // Needs master control, a non-BPIM instrument and a closed interlock door. After
            // starting calibration the request blocks, waiting on the session's
            // DtpCalibrationResult once per RTF IM product and returning early when
            // DtpCalibrationError is set; with no products configured it returns without waiting.
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            //Check if the instrument supports Rangers
            if (command.Session.Instrument.InstrumentType == InstrumentType.Bpim)
            {
                return new Response(command.Action, "", new Status(true, 0, $"RTF Mode is not supported by BPIM instruments"));
            }

            // Make sure the door is closed
            if (command.Session.Instrument.InterlockDoorOpen)
            {
                return new Response(command.Action, "", new Status(true, 0, $"{Strings.T("InterlockOpen_Title")}. {Strings.T("InterlockOpen_Message")}"));
            }

            // The event is reset before calibration starts so a signal left from an earlier run is
            // not taken as completion.
            command.Session.DtpCalibrationResult.Reset();
            try
            {
                if (!m_bpimServer.CalibrateDTP(command.Session.Token))
                    return new Response(command.Action, "", new Status(true, 0, "DTP Calibration not started successfully, Please check settings"));

                // Wait for the calibration to finish
                int i = 0;
                while (i < command.Session.Instrument.ProductionState.Rtf.RtfImProducts.Count)
                {
                    command.Session.DtpCalibrationResult.WaitOne();

                    if (!string.IsNullOrEmpty(command.Session.DtpCalibrationError))
                    {
                        return new Response(command.Action, "", new Status(true, 0, command.Session.DtpCalibrationError));
                    }

                    i++;
                    // Reset after each wait so the next product's signal is needed before the loop
                    // continues.
                    command.Session.DtpCalibrationResult.Reset();
                }
            }
            catch (Exception ex)
            {
                // An exception is stored in the same error field, full text included, and reported
                // by the check below.
                command.Session.DtpCalibrationError = ex.ToString();
            }


            if (!string.IsNullOrEmpty(command.Session.DtpCalibrationError))
            {
                return new Response(command.Action, "", new Status(true, 0, command.Session.DtpCalibrationError));
            }

            return new Response(command.Action, "");
        }

        private Response RtfGetCalibrated(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            //Check if the instrument supports Rangers
            if (command.Session.Instrument.InstrumentType == InstrumentType.Bpim)
            {
                return new Response(command.Action, "", new Status(true, 0, $"RTF Mode is not supported by BPIM instruments"));
            }

            // A fresh poll is taken so the calibrated flag reflects the server's current state.
            var data = m_bpimServer.Poll(command.Session.Token);

            //check if calibration matches
            return new Response(command.Action, "", data.Rtf.Calibrated);
        }

        private Response GetRtfDtpSamples(Command command)
        {
            // Returns the PIM-type RTF samples closer than the maximum distance, a strict limit,
            // renumbered 1 to n with Total n. The objects are the session's own, so Count and
            // Total change in place. Example: five samples with three PIM ones inside the limit
            // give Counts 1, 2, 3, each with Total 3.
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            //Check if the instrument supports Rangers
            if (command.Session.Instrument.InstrumentType == InstrumentType.Bpim)
            {
                return new Response(command.Action, "", new Status(true, 0, $"RTF Mode is not supported by BPIM instruments"));
            }

            if (command.Session.RtfSamples == null)
            {
                return new Response(command.Action, "");
            }

            // Enumerating a BlockingCollection does not take items out, so the session's
            // collection keeps all its samples.
            var results = new BlockingCollection<RtfSample>();

            foreach (RtfSample s in command.Session.RtfSamples)
            {
                if (s.Type == MeasurementType.PIM && s.Distance_m < command.Session.Instrument.ProductionState.Rtf.RtfMaxDistance_m)
                {
                    results.Add(s);
                }
            }

            int counter = 1;
            foreach (RtfSample s in results)
            {
                s.Count = counter++;
                s.Total = results.Count;
            }

            return new Response(command.Action, "", results);
        }

        private Response GetRtfDtpPeak(Command command)
        {
            // Scans each non-RL series of the current RTF measurement for its highest point with
            // X, the distance, below the maximum distance. Outputs are location, peak in dBm, peak
            // in dBc using that point's two transmit powers, and product name; when nothing
            // qualifies the defaults 0, -200, -200 and the fixed product name are returned.
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            //Check if the instrument supports Rangers
            if (command.Session.Instrument.InstrumentType == InstrumentType.Bpim)
            {
                return new Response(command.Action, "", new Status(true, 0, $"RTF Mode is not supported by BPIM instruments"));
            }

            var results = m_bpimServer.GetMeasurements(command.Session.Token);

            var measurement = results[ModeId.Rtf];

            var maxPower = -200.0;
            var peakPower = -200.0;
            var peakLocation = 0.0;
            var peakProduct = "IM3L";

            if ((measurement != null) && (measurement.Points.Count > 0))
            {
                foreach (var pair in measurement.Metadata)
                {
                    if (pair.Value.Type != MeasurementType.RL)
                    {
                        foreach (var point in measurement.Points[pair.Key].Items)
                        {
                            if ((point.Y > maxPower) && (point.X < command.Session.Instrument.ProductionState.Rtf.RtfMaxDistance_m))
                            {
                                maxPower = point.Y;
                                peakLocation = point.X;
                                peakPower = Platform.Pim.PimUnitConverter.ToDBc(point.Y, point.Tx[Platform.Pim.TransmitterID.Tx1].Power_dBm, point.Tx[Platform.Pim.TransmitterID.Tx2].Power_dBm);
                                peakProduct = measurement.Metadata[pair.Key].Product.Name;
                            }
                        }
                    }
                }
            }

            return new Response(command.Action, "", peakLocation, maxPower, peakPower, peakProduct);
        }

        private Response GetRtfRlSamples(Command command)
        {
            // Same as GetRtfDtpSamples but keeps the RL-type samples.
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            //Check if the instrument supports Rangers
            if (command.Session.Instrument.InstrumentType == InstrumentType.Bpim)
            {
                return new Response(command.Action, "", new Status(true, 0, $"RTF Mode is not supported by BPIM instruments"));
            }

            if (command.Session.RtfSamples == null)
            {
                return new Response(command.Action, "");
            }

            var results = new BlockingCollection<RtfSample>();

            foreach (RtfSample s in command.Session.RtfSamples)
            {
                if (s.Type == MeasurementType.RL && s.Distance_m < command.Session.Instrument.ProductionState.Rtf.RtfMaxDistance_m)
                {
                    results.Add(s);
                }
            }

            int counter = 1;
            foreach (RtfSample s in results)
            {
                s.Count = counter++;
                s.Total = results.Count;
            }

            return new Response(command.Action, "", results);
        }

        private Response GetRtfRlPeak(Command command)
        {
            // Like GetRtfDtpPeak but scans the series that are not PIM and returns only location
            // and level.
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            //Check if the instrument supports Rangers
            if (command.Session.Instrument.InstrumentType == InstrumentType.Bpim)
            {
                return new Response(command.Action, "", new Status(true, 0, $"RTF Mode is not supported by BPIM instruments"));
            }

            var results = m_bpimServer.GetMeasurements(command.Session.Token);

            var measurement = results[ModeId.Rtf];

            var maxPower = -200.0;
            var peakLocation = 0.0;

            if ((measurement != null) && (measurement.Points.Count > 0))
            {
                foreach (var pair in measurement.Metadata)
                {
                    if (pair.Value.Type != MeasurementType.PIM)
                    {
                        foreach (var point in measurement.Points[pair.Key].Items)
                        {
                            if ((point.Y > maxPower) && (point.X < command.Session.Instrument.ProductionState.Rtf.RtfMaxDistance_m))
                            {
                                maxPower = point.Y;
                                peakLocation = point.X;
                            }
                        }
                    }
                }
            }

            return new Response(command.Action, "", peakLocation, maxPower);
        }

        private Response GetRtfDtpSweepPoints(Command command)
        {
            // Returns every DTP sweep point with no distance filter, renumbering the stored
            // objects in place.
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            //Check if the instrument supports Rangers
            if (command.Session.Instrument.InstrumentType == InstrumentType.Bpim)
            {
                return new Response(command.Action, "", new Status(true, 0, $"RTF Mode is not supported by BPIM instruments"));
            }

            if (command.Session.DtpSweepSamples == null)
            {
                return new Response(command.Action, "");
            }

            int counter = 1;
            foreach (DTPSweepSample s in command.Session.DtpSweepSamples)
            {
                s.Count = counter++;
                s.Total = command.Session.DtpSweepSamples.Count;
            }

            return new Response(command.Action, "", command.Session.DtpSweepSamples);
        }

        private Response GetAppDataFolder(Command command)
        {
            var filepath = m_bpimServer.AppDataPath;

            //This is an absolute path so ensure it doesnt break lower level conventions...
            filepath = filepath.Replace("\\", "/");

            return new Response(command.Action, "", filepath);
        }

        private Response GenerateLogFile(Command command)
        {
            try
            {
                var targetFolder = Path.Combine(m_bpimServer.AppDataPath, "Logs");
                // CreateDirectory does nothing when the folder already exists, so repeated calls
                // reuse it.
                Directory.CreateDirectory(targetFolder);

                // Logs from the app data folder and the active instruments and groups are
                // collected into the target folder; the returned file path is then converted to
                // forward slashes.
                var logFilepath = LogAggregator.CollectLogFiles(m_bpimServer.AppDataPath, targetFolder, m_bpimServer.ActiveInstruments, m_bpimServer.ActiveInstrumentGroups);

                //This is an absolute path so ensure it doesnt break lower level conventions...
                logFilepath = logFilepath.Replace("\\", "/");

                return new Response(command.Action, "", logFilepath);
            }
            catch (Exception ex)
            {
                return new Response(command.Action, "", new Status(true, 0, ex.Message));
            }
        }


        private Response GetCalInfo(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            // Three outputs: calibration version, due date and serial number.
            return new Response(command.Action, "", command.Session.Instrument.Bpim.Transceiver.Calibration.Version,
                                                 command.Session.Instrument.Bpim.Transceiver.Calibration.DueDate,
                                                 command.Session.Instrument.Bpim.Transceiver.Calibration.SerialNumber);
        }

        private Response GetInterlockStatus(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            // Two Boolean outputs: whether an interlock module is fitted and whether its door is
            // open.
            return new Response(command.Action, "", command.Session.Instrument.InterlockModuleFitted, command.Session.Instrument.InterlockDoorOpen);
        }

        private Response GetError(Command command)
        {
            // Always answers with an empty success response.
            return new Response(command.Action, "");
        }

        #endregion

        #region Measurement Commands..

        private Response GetImFreqs(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            var tx1Freq = command.Session.Instrument.ProductionState.Tx[Platform.Pim.TransmitterID.Tx1].Frequency_kHz;
            var tx2Freq = command.Session.Instrument.ProductionState.Tx[Platform.Pim.TransmitterID.Tx2].Frequency_kHz;

            // For each configured product the receive frequency is computed from the current Tx1
            // and Tx2 frequencies and returned in MHz, one output per product.
            return new Response(command.Action, "MHz", command.Session.Instrument.ProductionState.Products.Select(product => product.GetRxFrequency_kHz(tx1Freq, tx2Freq) / 1000));
        }

        private Response GetImOrder(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            // Only the first product is used; with no products the index throws and RunCommand
            // reports it.
            var product = command.Session.Instrument.ProductionState.Products[0];

            //Return both IM Order and name of Product for backwards compatibility
            return new Response(command.Action, "", product.Order, product.Name);
        }

        private Response GetImPower(Command command)
        {
            // A measurement error stored by the last trigger is reported first. Otherwise each
            // configured product is matched to its series through the metadata, and the point at
            // the series' Head index is taken as the latest reading. A product with no series or
            // point gets -200, so the outputs always line up one-to-one with the products.
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            if (command.Session.MeasurementException != null)
            {
                return new Response(command.Action, "", new Status(true, 0, command.Session.MeasurementException.Message));
            }

            var power_dBm = new List<double>();

            var mode = m_bpimServer.GetMode(command.Session.Token);
            var measurement = m_bpimServer.GetMeasurements(command.Session.Token)[mode];

            foreach (var product in command.Session.Instrument.ProductionState.Products)
            {
                try
                {
                    var productKey = measurement.Metadata.Where(pair => pair.Value.Product == product).Select(pair => pair.Key).First();
                    var point = measurement.Points[productKey].Items[measurement.Points[productKey].Head];
                    power_dBm.Add(point.Y);
                }
                catch
                {
                    power_dBm.Add(-200);
                }
            }

            return new Response(command.Action, "dBm", power_dBm);
        }

        private Response GetImPowerDbc(Command command)
        {
            // Same lookup as GetImPower, with each reading converted to dBc using the transmit
            // powers stored with that point.
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            if (command.Session.MeasurementException != null)
            {
                return new Response(command.Action, "", new Status(true, 0, command.Session.MeasurementException.Message));
            }

            var power_dBc = new List<double>();

            var mode = m_bpimServer.GetMode(command.Session.Token);
            var measurement = m_bpimServer.GetMeasurements(command.Session.Token)[mode];

            foreach (var product in command.Session.Instrument.ProductionState.Products)
            {
                try
                {
                    var productKey = measurement.Metadata.Where(pair => pair.Value.Product == product).Select(pair => pair.Key).First();
                    var point = measurement.Points[productKey].Items[measurement.Points[productKey].Head];
                    power_dBc.Add(Platform.Pim.PimUnitConverter.ToDBc(point.Y, point.Tx[Platform.Pim.TransmitterID.Tx1].Power_dBm, point.Tx[Platform.Pim.TransmitterID.Tx2].Power_dBm));
                }
                catch
                {
                    power_dBc.Add(-200);
                }
            }

            return new Response(command.Action, "dBc", power_dBc);
        }

        private Response GetImPeakPower(Command command)
        {
            // Reads the stored peak per product from the measurement's Peak table; products
            // without a peak get -200, keeping one output per product.
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            var power_dBm = new List<double>();

            var mode = m_bpimServer.GetMode(command.Session.Token);
            var measurement = m_bpimServer.GetMeasurements(command.Session.Token)[mode];

            foreach (var product in command.Session.Instrument.ProductionState.Products)
            {
                if (measurement.Peak.TryGetValue(product, out Gardezo.BpimCommon.MeasurementPoint point) && (point != null))
                {
                    power_dBm.Add(point.Y);
                }
                else
                {
                    power_dBm.Add(-200);
                }
            }

            return new Response(command.Action, "dBm", power_dBm);
        }

        private Response GetImPeakPowerDbc(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            var power_dBc = new List<double>();

            var mode = m_bpimServer.GetMode(command.Session.Token);
            var measurement = m_bpimServer.GetMeasurements(command.Session.Token)[mode];

            foreach (var product in command.Session.Instrument.ProductionState.Products)
            {
                if (measurement.Peak.TryGetValue(product, out Gardezo.BpimCommon.MeasurementPoint peak) && (peak != null))
                {
                    power_dBc.Add(Platform.Pim.PimUnitConverter.ToDBc(peak.Y, peak.Tx[Platform.Pim.TransmitterID.Tx1].Power_dBm, peak.Tx[Platform.Pim.TransmitterID.Tx2].Power_dBm));
                }
                else
                {
                    power_dBc.Add(-200);
                }
            }

            return new Response(command.Action, "dBc", power_dBc);
        }

        private Response GetImStatus(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            // Always returns false once the connection check passes.
            return new Response(command.Action, "", false);
        }

        private Response SetTrigger(Command command)
        {
            // Starts or joins a sweep and waits for its first result. It needs master control, a
            // valid configuration from a fresh Poll and a closed interlock door. A new sweep
            // starts when there is none, the last one has finished, or a full Pim or RTF sweep has
            // finished adding; otherwise the running sweep is left alone and this call waits on
            // it. ApiServer never adds to the sample collections itself.
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            var mode = m_bpimServer.GetMode(command.Session.Token);

            // Grab a fresh Poll & check the configuration is valid
            var poll = m_bpimServer.Poll(command.Session.Token);
            if (!(poll.Configured))
            {
                return new Response(command.Action, "", new Status(true, 0, "The current mode configuration is invalid. Unable to Trigger."));
            }

            // Make sure the door is closed
            if (command.Session.Instrument.InterlockDoorOpen)
            {
                return new Response(command.Action, "", new Status(true, 0, $"{Strings.T("InterlockOpen_Title")}. {Strings.T("InterlockOpen_Message")}"));
            }

            // Cleared before waiting so that only an error from this trigger is reported at the
            // end.
            command.Session.MeasurementException = null;

            //Start a new sweep if needs be... otherwise leave it running..
            if ((command.Session.Samples == null) || command.Session.Samples.IsCompleted
                || ((mode == ModeId.Pim) && (command.Session.FullSweep) && command.Session.Samples.IsAddingCompleted)
                || ((mode == ModeId.Rtf) && (command.Session.RtfSamples.IsAddingCompleted)))
            {
                // SampleTotal is the number of series in the Time mode, the sum of point counts
                // across series in the Pim mode, and 0 otherwise. Example: Pim series of 40 and 60
                // points give 100.
                command.Session.SampleCount = 1;
                var data = m_bpimServer.GetMeasurements(command.Session.Token);
                command.Session.Measurements = data[mode];
                if (mode == ModeId.Time)
                {
                    command.Session.SampleTotal = command.Session.Measurements.Metadata.Count;
                }
                else if (mode == ModeId.Pim)
                {
                    command.Session.SampleTotal = 0;
                    foreach (var meta in command.Session.Measurements.Metadata)
                    {
                        command.Session.SampleTotal += meta.Value.PointCount;
                    }
                }
                else
                {
                    command.Session.SampleTotal = 0;
                }
                // The sweep's recorded start and end are Tx1's sweep start and Tx2's sweep end.
                command.Session.F1_kHz = command.Session.Instrument.ProductionState.Tx[Platform.Pim.TransmitterID.Tx1].SweepRange_kHz.Start;
                command.Session.F2_kHz = command.Session.Instrument.ProductionState.Tx[Platform.Pim.TransmitterID.Tx2].SweepRange_kHz.End;

                // The session is the lock object, shared with SweepStopping, so SweepStopping
                // cannot clear the new collections between their creation and the trigger.
                lock (command.Session)
                {
                    if (mode == ModeId.Rtf)
                    {
                        command.Session.RtfSamples = new BlockingCollection<RtfSample>();
                        command.Session.DtpSweepSamples = new BlockingCollection<DTPSweepSample>();
                    }
                    else
                    {
                        command.Session.Samples = new BlockingCollection<Sample>();
                    }

                    // Reset comes before Trigger so the new sweep starts from cleared results.
                    m_bpimServer.Reset(command.Session.Token);
                    m_bpimServer.Trigger(command.Session.Token, false, false, false);
                }
            }

            //This command must wait for the first fresh sample to be ready...
            try
            {
                if (mode == ModeId.Rtf)
                {
                    //if a return loss sweep is required or at least 1 IM product is required, then wait for the sweep to finish...
                    if (command.Session.Instrument.ProductionState.Rtf.RtfPerformReturnLossSweep || (command.Session.Instrument.ProductionState.Rtf.RtfImProducts.Count > 0))
                    {
                        // Polled every 10 ms until adding completes; if the instrument stops
                        // running meanwhile, the wait ends with an error.
                        while (!(command.Session.RtfSamples.IsAddingCompleted))
                        {
                            if (command.Session.Instrument.Status != InstrumentStatus.Running)
                            {
                                return new Response(command.Action, "", new Status(true, 0, "The instrument connection has been lost"));
                            }
                            else
                            {
                                System.Threading.Thread.Sleep(10);
                            }
                        }

                        //Update the RTF values
                        foreach (RtfSample item in command.Session.RtfSamples)
                        {
                            // Once the sweep is complete each sample gets the final count as its
                            // Total.
                            item.Total = command.Session.RtfSamples.Count;
                        }

                        //Update DTP sweep values
                        foreach (DTPSweepSample item in command.Session.DtpSweepSamples)
                        {
                            item.Total = command.Session.DtpSweepSamples.Count;
                        }
                    }
                    else
                    {
                        // With nothing to measure, both collections are completed at once so later
                        // checks see a finished sweep.
                        command.Session.RtfSamples.CompleteAdding();
                        command.Session.DtpSweepSamples.CompleteAdding();
                    }
                }
                else if ((mode == ModeId.Pim) && (command.Session.FullSweep))
                {
                    // A full Pim sweep is waited out to the end; GetSamples then returns all of
                    // it.
                    while (!command.Session.Samples.IsAddingCompleted)
                    {
                        if (command.Session.Instrument.Status != InstrumentStatus.Running)
                        {
                            return new Response(command.Action, "", new Status(true, 0, "The instrument connection has been lost"));
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(10);
                        }
                    }
                }
                else if (mode == ModeId.Time)
                {
                    // The client may require intermediate samples to update progress etc..
                    //      but the WebApp is still accessing the device directly!
                    while (!command.Session.Samples.IsAddingCompleted)
                    {
                        if (command.Session.Instrument.Status != InstrumentStatus.Running)
                        {
                            return new Response(command.Action, "", new Status(true, 0, "The instrument connection has been lost"));
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(10);
                        }
                    }
                    // In the Time mode the sweep is waited out, then the first queued sample is
                    // taken and kept as the session's current Sample.
                    command.Session.Sample = command.Session.Samples.Take();
                }
                else
                {
                    // A stepped Pim sweep blocks in Take until the next sample arrives.
                    command.Session.Sample = command.Session.Samples.Take();
                }
            }
            catch (InvalidOperationException)
            {
                // Take throws InvalidOperationException when the collection is completed and
                // empty, which is reported as a failed sweep.
                command.Session.Sample = null;
                return new Response(command.Action, "", new Status(true, 0, "Sweep failed"));
            }

            // Error handling for the trigger...
            if (command.Session.MeasurementException != null)
            {
                // A measurement error recorded while waiting is reported even though the wait
                // itself succeeded.
                return new Response(command.Action, "", new Status(true, 0, command.Session.MeasurementException.Message));
            }

            return new Response(command.Action, "");
        }

        private void SweepStopping(ApiSession session)
        {

            // Called by Configure and by SetMeasBand; only Measurements and Samples are dropped,
            // under the same session lock SetTrigger takes.
            lock (session)
            {
                session.Measurements = null;
                session.Samples = null;
            }

        }

        private Response GetSamples(Command command)
        {
            // In a full Pim sweep every collected sample is returned, each as its own Sample
            // element; otherwise only the Sample last taken by SetTrigger. No samples gives an
            // empty success response, and a recorded measurement error comes back as an error
            // Status.
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            if (command.Session.MeasurementException != null)
            {
                return new Response(command.Action, "", new Status(true, 0, command.Session.MeasurementException.Message));
            }
            else
            {
                if ((m_bpimServer.GetMode(command.Session.Token) == ModeId.Pim) && (command.Session.FullSweep))
                {
                    if (command.Session.Samples == null)
                    {
                        return new Response(command.Action, "");
                    }
                    else
                    {
                        return new Response(command.Action, "", command.Session.Samples);
                    }
                }
                else
                {
                    if (command.Session.Sample == null)
                    {
                        return new Response(command.Action, "");
                    }
                    else
                    {
                        return new Response(command.Action, "", command.Session.Sample);
                    }
                }
            }
        }

        private Response GetSweepStep(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            // The step is stored in kHz and reported in MHz.
            return new Response(command.Action, "MHz", command.Session.Instrument.ProductionState.TxSweepStep_kHz / 1000);
        }

        private Response GetTestSetDef(Command command)
        {
            // Builds a fixed-layout TestSetDef element for the session's instrument from its
            // configurations and current bands; several fields are constants rather than
            // instrument values.
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            var instrName = m_bpimServer.SystemConfiguration.Instruments[command.Session.Instrument.Id].Name;

            // Get ranges from config for active bands
            var txRange = command.Session.Instrument.Bpim.FrontEnd.Configuration.TxBands[command.Session.TxBand].FrequencyRange_kHz;
            // The session's TxBand and RxBand choose which band ranges are reported.
            var rxRange = command.Session.Instrument.Bpim.FrontEnd.Configuration.RxBands[command.Session.RxBand].FrequencyRange_kHz;

            bool dualPort = false;
            // Dual-port means a BPIM front end with option D, or an Iba transceiver with more than
            // one port; any other instrument is reported as single-port.
            if (command.Session.Instrument.InstrumentType == InstrumentType.Bpim && command.Session.Instrument.Bpim.FrontEnd.OptionD)
            {
                dualPort = true;
            }
            else if (command.Session.Instrument.InstrumentType == InstrumentType.Iba &&
                     command.Session.Instrument.Bpim.Transceiver.Configuration.Ports.Count > 1)
            {
                dualPort = true;
            }

            // Option flags E, K, H and W are always false while F comes from the front end, and
            // each transmitter's maximum power is taken from the first band in the instrument
            // configuration.
            return new Response(command.Action, "", new XElement(NS + "TestSetDef",
                                              new XElement(NS + "General",
                                                    new XElement(NS + "ID", instrName),
                                                    new XElement(NS + "Model", command.Session.Instrument.Model),
                                                    new XElement(NS + "Dual_Port", dualPort),
                                                    new XElement(NS + "Options_String", command.Session.Instrument.Bpim.Options),
                                                    new XElement(NS + "Options",
                                                        new XElement(NS + "E", false),
                                                        new XElement(NS + "K", false),
                                                        new XElement(NS + "H", false),
                                                        new XElement(NS + "W", false),
                                                        new XElement(NS + "F", command.Session.Instrument.Bpim.FrontEnd.OptionF)),
                                                    new XElement(NS + "Cal_File", command.Session.Instrument.Bpim.Transceiver.Calibration.CalFile)),
                                              new XElement(NS + "Receiver",
                                                    new XElement(NS + "Fstart_MHz", rxRange.Start / 1000),
                                                    new XElement(NS + "Fstop_MHz", rxRange.End / 1000),
                                                    new XElement(NS + "Fstep_MHz", command.Session.Instrument.Bpim.Transceiver.Configuration.TxFreqStep_kHz / 1000),
                                                    new XElement(NS + "IF_MHz", 90)),
                                              new XElement(NS + "RX_Band",
                                                    new XElement(NS + "Fstart_MHz", rxRange.Start / 1000),
                                                    new XElement(NS + "Fstop_MHz", rxRange.End / 1000)),
                                              new XElement(NS + "TX_1",
                                                    new XElement(NS + "Fstart_MHz", txRange[Platform.Pim.TransmitterID.Tx1].Start / 1000),
                                                    new XElement(NS + "Fstop_MHz", txRange[Platform.Pim.TransmitterID.Tx1].End / 1000),
                                                    new XElement(NS + "Pmax_dBm", command.Session.Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[Platform.Pim.TransmitterID.Tx1.ToString()].PowerRange_dBm.End),
                                                    new XElement(NS + "Pstep_dB", command.Session.Instrument.Bpim.Transceiver.Configuration.TxPowerStep_dB)),
                                              new XElement(NS + "TX_2",
                                                    new XElement(NS + "Fstart_MHz", txRange[Platform.Pim.TransmitterID.Tx2].Start / 1000),
                                                    new XElement(NS + "Fstop_MHz", txRange[Platform.Pim.TransmitterID.Tx2].End / 1000),
                                                    new XElement(NS + "Pmax_dBm", command.Session.Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[Platform.Pim.TransmitterID.Tx2.ToString()].PowerRange_dBm.End),
                                                    new XElement(NS + "Pstep_dB", command.Session.Instrument.Bpim.Transceiver.Configuration.TxPowerStep_dB)),
                                              new XElement(NS + "Low-side", command.Session.Instrument.Bpim.Transceiver.Configuration.Rx.ProductSide == Platform.Pim.ProductSide.Low)));

        }

        private Response GetTxFreqs(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;
            // Both frequencies are stored in kHz and reported in MHz.
            return new Response(command.Action, "MHz", command.Session.Instrument.ProductionState.Tx[Platform.Pim.TransmitterID.Tx1].Frequency_kHz / 1000,
                                                         command.Session.Instrument.ProductionState.Tx[Platform.Pim.TransmitterID.Tx2].Frequency_kHz / 1000);
        }

        private Response GetTxSweepRanges(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            // Four outputs in MHz: Tx1 start and end, then Tx2 start and end.
            return new Response(command.Action, "MHz", command.Session.Instrument.ProductionState.Tx[Platform.Pim.TransmitterID.Tx1].SweepRange_kHz.Start / 1000,
                                                         command.Session.Instrument.ProductionState.Tx[Platform.Pim.TransmitterID.Tx1].SweepRange_kHz.End / 1000,
                                                         command.Session.Instrument.ProductionState.Tx[Platform.Pim.TransmitterID.Tx2].SweepRange_kHz.Start / 1000,
                                                         command.Session.Instrument.ProductionState.Tx[Platform.Pim.TransmitterID.Tx2].SweepRange_kHz.End / 1000);
        }

        private Response GetTxOn(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            var rfOnTx1 = command.Session.Instrument.Bpim.Transceiver.Tx[Platform.Pim.TransmitterID.Tx1].On;
            var rfOnTx2 = command.Session.Instrument.Bpim.Transceiver.Tx[Platform.Pim.TransmitterID.Tx2].On;

            return new Response(command.Action, "", rfOnTx1, rfOnTx2);
        }

        private Response GetTxPower(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            // A transmitter with no power reading reports 0.
            var power_dBm_Tx1 = command.Session.Instrument.Bpim.Transceiver.Tx[Platform.Pim.TransmitterID.Tx1].DutPower_dBm ?? default;
            var power_dBm_Tx2 = command.Session.Instrument.Bpim.Transceiver.Tx[Platform.Pim.TransmitterID.Tx2].DutPower_dBm ?? default;

            return new Response(command.Action, "dBm", power_dBm_Tx1, power_dBm_Tx2);
        }

        private Response GetTxPowerSetpoints(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            var power_dBm_Tx1 = command.Session.Instrument.Bpim.Transceiver.Tx[Platform.Pim.TransmitterID.Tx1].DutPowerSetpoint_dBm;
            var power_dBm_Tx2 = command.Session.Instrument.Bpim.Transceiver.Tx[Platform.Pim.TransmitterID.Tx2].DutPowerSetpoint_dBm;

            return new Response(command.Action, "dBm", power_dBm_Tx1, power_dBm_Tx2);
        }

        private Response GetTestPortCableLoss(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            // One output per test port in the loss table, in the table's enumeration order,
            // without the port names.
            return new Response(command.Action, "dB", command.Session.Instrument.ProductionState.TestPortCableLosses_dB.Select(portCableLoss => portCableLoss.Value));
        }

        private Response GetTxStatus(Command command)
        {
            // Returns six Booleans, three per transmitter: measured DUT power more than 2.0 dB
            // from its setpoint, more than 0.35 dB from it, and both measured power and setpoint
            // under 20 dBm. Each flag is false when the transmitter is off or has no reading.
            // Example: setpoint 43 dBm, reading 42.5 dBm gives false, true, false.
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            var tx1 = command.Session.Instrument.Bpim.Transceiver.Tx[Platform.Pim.TransmitterID.Tx1];
            var tx2 = command.Session.Instrument.Bpim.Transceiver.Tx[Platform.Pim.TransmitterID.Tx2];

            var tx1On = tx1.On;
            var tx2On = tx2.On;

            var tx1Power_dBm = tx1.DutPower_dBm;
            var tx2Power_dBm = tx2.DutPower_dBm;

            var tx1PowerSetpoint_dBm = tx1.DutPowerSetpoint_dBm;
            var tx2PowerSetpoint_dBm = tx2.DutPowerSetpoint_dBm;

            return new Response(command.Action, "", tx1On && tx1Power_dBm.HasValue && Math.Abs(tx1Power_dBm.Value - tx1PowerSetpoint_dBm) > 2.0,
                                                     tx1On && tx1Power_dBm.HasValue && Math.Abs(tx1Power_dBm.Value - tx1PowerSetpoint_dBm) > 0.35,
                                                     tx1On && tx1Power_dBm.HasValue && tx1Power_dBm.Value < 20.0 && tx1PowerSetpoint_dBm < 20.0,
                                                     tx2On && tx2Power_dBm.HasValue && Math.Abs(tx2Power_dBm.Value - tx2PowerSetpoint_dBm) > 2.0,
                                                     tx2On && tx2Power_dBm.HasValue && Math.Abs(tx2Power_dBm.Value - tx2PowerSetpoint_dBm) > 0.35,
                                                     tx2On && tx2Power_dBm.HasValue && tx2Power_dBm.Value < 20.0 && tx2PowerSetpoint_dBm < 20.0);
        }

        private Response GetTxRange(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            // The range belongs to the session's current transmit band and is split by
            // transmitter.
            var range = command.Session.Instrument.Bpim.FrontEnd.Configuration.TxBands[command.Session.TxBand].FrequencyRange_kHz;

            return new Response(command.Action, "MHz",
                range[Platform.Pim.TransmitterID.Tx1].Start / 1000,
                range[Platform.Pim.TransmitterID.Tx1].End / 1000,
                range[Platform.Pim.TransmitterID.Tx2].Start / 1000,
                range[Platform.Pim.TransmitterID.Tx2].End / 1000);
        }

        private Response GetRxRange(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            var range = command.Session.Instrument.Bpim.FrontEnd.Configuration.RxBands[command.Session.RxBand].FrequencyRange_kHz;
            return new Response(command.Action, "MHz", range.Start / 1000, range.End / 1000);
        }

        #endregion

        #region Configuration Commands..

        private Response SetDutPort(Command command, ModeConfiguration configuration = null)
        {
            // Only the connection is checked here; Configure still requires master control, in
            // immediate mode here and in a batch through the group's Configure call. Input 0
            // selects Port1 and any other Integer Port2, for the session's transmit band only.
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null) return checkResponse;

            var txPorts = new Dictionary<string, Platform.Pim.FrontPort>(command.Session.Instrument.ProductionState.TxPorts);
            txPorts[command.Session.TxBand] = ((int)command.Inputs[0]) == 0 ? Platform.Pim.FrontPort.Port1 : Platform.Pim.FrontPort.Port2;

            if (configuration == null)
            {
                return Configure(command, new ModeConfiguration() { TxPorts = txPorts });
            }

            configuration.TxPorts = txPorts;
            return null;
        }

        private Response SetImMode(Command command, ModeConfiguration configuration = null)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            // Input 0 means forward, receiving on the transmit port of the session's TxBand; any
            // other value picks the other port. Example: transmitting on Port1 with input 1
            // receives on Port2. The receive map holds only the session's RxBand, not a copy of
            // the current map.
            var forward = ((int)command.Inputs[0]) == 0;
            var portDut = command.Session.Instrument.ProductionState.TxPorts[command.Session.TxBand];
            var rxPorts = new Dictionary<string, Platform.Pim.FrontPort>()
            {
                [command.Session.RxBand] = forward ? portDut : portDut == Platform.Pim.FrontPort.Port1 ? Platform.Pim.FrontPort.Port2 : Platform.Pim.FrontPort.Port1
            };

            if (configuration == null)
            {
                return Configure(command, new ModeConfiguration() { RxPorts = rxPorts });
            }

            configuration.RxPorts = rxPorts;
            return null;
        }

        private Response SetImOrder(Command command, ModeConfiguration configuration = null)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            // The order is stored on the session before configuring, so it stays changed even if
            // Configure fails. Products are built on the transceiver's product side with orders
            // rising by 2: order 3 gives 3, 5, 7 and 9, or only 3 when SingleIM is set.
            command.Session.ImOrder = (int)command.Inputs[0];
            var products = new List<Platform.Pim.Product>();
            for (int i = 0, n = command.Session.SingleIM ? 1 : 4; i < n; i++)
            {
                products.Add(Platform.Pim.Product.ByOrderAndSide(command.Session.ImOrder + i * 2, command.Session.Instrument.Bpim.Transceiver.Configuration.Rx.ProductSide));
            }

            if (configuration == null)
            {
                return Configure(command, new ModeConfiguration() { Products = products });
            }

            configuration.Products = products;
            return null;
        }

        private Response SetPxx(Command command, ModeConfiguration configuration = null)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            Platform.Pim.FrontPort txPort, rxPort;
            // Input 0 to 3 picks transmit and receive ports together: 0 is Port1/Port1, 1
            // Port1/Port2, 2 Port2/Port1 and 3 Port2/Port2. Every band in the current maps gets
            // the same port, and other values are rejected.
            switch ((int)command.Inputs[0])
            {
                case 0: txPort = Platform.Pim.FrontPort.Port1; rxPort = Platform.Pim.FrontPort.Port1; break;
                case 1: txPort = Platform.Pim.FrontPort.Port1; rxPort = Platform.Pim.FrontPort.Port2; break;
                case 2: txPort = Platform.Pim.FrontPort.Port2; rxPort = Platform.Pim.FrontPort.Port1; break;
                case 3: txPort = Platform.Pim.FrontPort.Port2; rxPort = Platform.Pim.FrontPort.Port2; break;
                default: return new Response(command.Action, "", new Status(true, 0, $"Input {(int)command.Inputs[0]} is not valid"));
            }

            var txPorts = new Dictionary<string, Platform.Pim.FrontPort>();
            foreach (var band in command.Session.Instrument.ProductionState.TxPorts)
            {
                txPorts[band.Key] = txPort;
            }

            var rxPorts = new Dictionary<string, Platform.Pim.FrontPort>();
            foreach (var band in command.Session.Instrument.ProductionState.RxPorts)
            {
                rxPorts[band.Key] = rxPort;
            }

            if (configuration == null)
            {
                return Configure(command, new ModeConfiguration() { TxPorts = txPorts, RxPorts = rxPorts });
            }

            configuration.TxPorts = txPorts;
            configuration.RxPorts = rxPorts;
            return null;
        }

        private Response SetSingleIm(Command command, ModeConfiguration configuration = null)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            // The flag is stored first, then products are rebuilt through SetImOrder with the
            // session's stored order. The new Command keeps the original action name, so any
            // response is labelled as this command.
            command.Session.SingleIM = (bool)command.Inputs[0];
            return SetImOrder(new Command(command.Session, command.Action, command.Session.ImOrder), configuration);
        }

        private Response SetSweepStep(Command command, ModeConfiguration configuration = null)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            // The Double input is in MHz: 0.5 becomes 500 kHz.
            var txSweepStep = 1000 * (double)command.Inputs[0];
            if (configuration == null)
            {
                return Configure(command, new ModeConfiguration() { TxSweepStep_kHz = txSweepStep });
            }

            configuration.TxSweepStep_kHz = txSweepStep;
            return null;
        }

        private Response SetTxFreqs(Command command, ModeConfiguration configuration = null)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;
            // Two MHz inputs, converted to kHz, set the Tx1 and Tx2 frequencies together.
            var txFreqs_kHz_Tx1 = 1000 * (double)command.Inputs[0];
            var txFreqs_kHz_Tx2 = 1000 * (double)command.Inputs[1];

            if (configuration == null)
            {
                return Configure(command, new ModeConfiguration() { Tx1Freq_kHz = txFreqs_kHz_Tx1, Tx2Freq_kHz = txFreqs_kHz_Tx2 });
            }

            configuration.Tx1Freq_kHz = txFreqs_kHz_Tx1;
            configuration.Tx2Freq_kHz = txFreqs_kHz_Tx2;
            return null;
        }

        private Response SetTxSweepRanges(Command command, ModeConfiguration configuration = null)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            // Four MHz inputs: Tx1 start and stop, then Tx2 start and stop.
            var tx1SweepRange_kHz = new Platform.Range(1000 * (double)command.Inputs[0], 1000 * (double)command.Inputs[1]);
            var tx2SweepRange_kHz = new Platform.Range(1000 * (double)command.Inputs[2], 1000 * (double)command.Inputs[3]);

            if (configuration == null)
            {
                return Configure(command, new ModeConfiguration() { Tx1SweepRange_kHz = tx1SweepRange_kHz, Tx2SweepRange_kHz = tx2SweepRange_kHz });
            }

            configuration.Tx1SweepRange_kHz = tx1SweepRange_kHz;
            configuration.Tx2SweepRange_kHz = tx2SweepRange_kHz;
            return null;
        }

        private Response SetTxOn(Command command)
        {
            // With two inputs they are the Tx1 and Tx2 on flags; with fewer, both transmitters are
            // switched off. Switching on is refused while the interlock door is open or in the RTF
            // mode, and switching off is not blocked by either check.
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            var rfOnTx1 = false;
            var rfOnTx2 = false;

            // Params are optional, standardise the TX1 and TX2 ON flags
            if (command.Inputs.Length > 1)
            {
                rfOnTx1 = (bool)command.Inputs[0];
                rfOnTx2 = (bool)command.Inputs[1];
            }

            // Check if the door is open and one or more of the Txs are being turned on
            if ((rfOnTx1 || rfOnTx2) && command.Session.Instrument.InterlockDoorOpen)
            {
                return new Response(command.Action, "", new Status(true, 0, $"{Strings.T("InterlockOpen_Title")}. {Strings.T("InterlockOpen_Message")}"));
            }

            //Server will refuse to switch TX buffers when running RTF Mode
            if ((rfOnTx1 || rfOnTx2) && (command.Session.Instrument.GetMode() == ModeId.Rtf))
            {
                return new Response(command.Action, "", new Status(true, 0, "Unable to switch TX power on while in RTF Mode. Power will be switched on as required"));
            }

            // The asynchronous call is waited on synchronously, so the request blocks until the
            // instrument call completes.
            command.Session.Instrument.SetTxOn(command.Session.Token, rfOnTx1, rfOnTx2).GetAwaiter().GetResult();

            if (rfOnTx1 | rfOnTx2)
            {
                // When either transmitter was switched on, the call also waits in the server's
                // WaitForPowerOk before answering.
                m_bpimServer.WaitForPowerOk(command.Session.Token);
            }

            return new Response(command.Action, "");
        }

        private Response SetTxPower(Command command, ModeConfiguration configuration = null)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            // Inputs are the Tx1 and Tx2 powers in dBm as Doubles, passed on without conversion or
            // range checks here.
            var powerDbm_Tx1 = (double)command.Inputs[0];
            var powerDbm_Tx2 = (double)command.Inputs[1];

            if (configuration == null)
            {
                return Configure(command, new ModeConfiguration() { Tx1Power_dBm = powerDbm_Tx1, Tx2Power_dBm = powerDbm_Tx2 });
            }

            configuration.Tx1Power_dBm = powerDbm_Tx1;
            configuration.Tx2Power_dBm = powerDbm_Tx2;
            return null;
        }

        private Response SetTestPortCableLoss(Command command, ModeConfiguration configuration = null)
        {
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            // One input applies the same loss to every transceiver port; two inputs give a port
            // name and the loss for that port. Ports not named keep their current losses, since
            // the map starts as a copy of the production state.
            var testPortCableLosses_dB = new Dictionary<Platform.Pim.FrontPort, double>(command.Session.Instrument.ProductionState.TestPortCableLosses_dB);

            //Can apply one cable loss to all test ports...
            if (command.Inputs.Length == 1)
            {
                var testPortCableLoss_dB = ((double)command.Inputs[0]);
                foreach (var port in command.Session.Instrument.Bpim.Transceiver.Configuration.Ports)
                {
                    testPortCableLosses_dB[port] = testPortCableLoss_dB;
                }
            }
            else // or two apply an individual cable loss to a test port..
            {
                // The port name must match the enum member's case; the error lists the
                // transceiver's ports.
                if (!(Enum.TryParse((string)command.Inputs[0], out Platform.Pim.FrontPort port)))
                {
                    return new Response(command.Action, "", new Status(true, 0, $"Invalid Port selection. Valid values are {string.Join(',', command.Session.Instrument.Bpim.Transceiver.Configuration.Ports)}"));
                }

                var testPortCableLoss_dB = ((double)command.Inputs[1]);
                testPortCableLosses_dB[port] = testPortCableLoss_dB;
            }

            if (configuration == null)
            {
                return Configure(command, new ModeConfiguration() { TestPortCableLosses_dB = testPortCableLosses_dB });
            }

            configuration.TestPortCableLosses_dB = testPortCableLosses_dB;
            return null;
        }

        #endregion

        private Response CheckInstrumentConnection(Command command)
        {
            // Returns null when the session has an instrument that is running, otherwise a ready
            // error Response; callers return any non-null result unchanged, which in a batch marks
            // the command as rejected.
            if (command.Session.Instrument == null)
            {
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            }

            if (command.Session.Instrument.Status != InstrumentStatus.Running)
            {
                return new Response(command.Action, "", new Status(true, 0, "The instrument connection has been lost"));
            }

            return null;
        }

        private Response CheckInstrumentMaster(Command command)
        {
            Response checkResponse = CheckInstrumentConnection(command);
            if (checkResponse != null)
            {
                return checkResponse;
            }

            // Adds to the connection check that this session's token is the instrument's Master,
            // the role SetMeasBand requests through SetMaster.
            if (command.Session.Token != command.Session.Instrument.Master)
            {
                return new Response(command.Action, "", new Status(true, 0, "This command requires the client to be in control of the instrument"));
            }

            return null;
        }

        #region Type Converters..

        private AnalyzerCollection GetAnalyzers()
        {
            // Lists each configured instrument whose front end and transceiver are both in the
            // system configuration; others are left out. Both modules Available gives Available,
            // either InUse gives InUse, a transceiver with NoPower gives NoPower, and anything
            // else stays NotConnected. Example: front end Available and transceiver NoPower gives
            // NoPower. BandIndex is the instrument's configuration key.
            var instruments = new List<ApiServer.Analyzer>();

            foreach (var instrument in m_bpimServer.SystemConfiguration.Instruments)
            {
                ModuleStatus instrumentState = ModuleStatus.NotConnected;
                //Find the relevant module details...
                if (m_bpimServer.SystemConfiguration.FrontEnds.TryGetValue(instrument.Value.FrontEndDeviceId, out SystemConfiguration.FrontEnd fe)
                            && m_bpimServer.SystemConfiguration.Transceivers.TryGetValue(instrument.Value.TransceiverSerialNumber, out SystemConfiguration.Transceiver te))
                {
                    if (fe.Status == ModuleStatus.Available && te.Status == ModuleStatus.Available)
                    {
                        instrumentState = ModuleStatus.Available;
                    }
                    else if (fe.Status == ModuleStatus.InUse || te.Status == ModuleStatus.InUse)
                    {
                        instrumentState = ModuleStatus.InUse;
                    }
                    else if (te.Status == ModuleStatus.NoPower)
                    {
                        instrumentState = ModuleStatus.NoPower;
                    }

                    instruments.Add(new ApiServer.Analyzer(instrument.Value.Name, instrument.Value.TransceiverSerialNumber, instrumentState, instrument.Key));
                }
            }

            return new AnalyzerCollection(instruments);
        }

        private AnalyzerGroupCollection GetAnalyzerGroups()
        {
            // A group's state is set by its members in priority order NotConnected, InUse,
            // NoPower, then Available. Example: members Available and InUse give InUse. Ids
            // missing from the analyser list are ignored, so a group whose members are all
            // unlisted is reported Available.
            var analyzerGroups = new List<ApiServer.AnalyzerGroup>();
            var analyzers = GetAnalyzers();

            foreach (var group in m_bpimServer.SystemConfiguration.InstrumentGroups)
            {
                var instrumentGroupState = ModuleStatus.Available;

                //Find the relevant module details...
                var associatedAnalyzers = analyzers.Analyzers.Where(a => group.Value.InstrumentIds.Contains(a.BandIndex));

                //set the group state according to the state of the analysers within the group..
                if (associatedAnalyzers.Any(analyzer => analyzer.InstrumentState == ModuleStatus.NotConnected))
                {
                    instrumentGroupState = ModuleStatus.NotConnected;
                }
                else if (associatedAnalyzers.Any(analyzer => analyzer.InstrumentState == ModuleStatus.InUse))
                {
                    instrumentGroupState = ModuleStatus.InUse;
                }
                else if (associatedAnalyzers.Any(analyzer => analyzer.InstrumentState == ModuleStatus.NoPower))
                {
                    instrumentGroupState = ModuleStatus.NoPower;
                }
                else
                {
                    instrumentGroupState = ModuleStatus.Available;
                }

                analyzerGroups.Add(new ApiServer.AnalyzerGroup(group.Value.Name, instrumentGroupState, group.Key, group.Value.InstrumentIds.ToArray()));

            }

            return new AnalyzerGroupCollection(analyzerGroups);
        }

        #endregion

        #region Common Commands..

        private Response Configure(Command command, ModeConfiguration configuration)
        {
            // Shared by every configuring command: it checks master control, drops open sweep
            // collections, applies the configuration and waits for power before reading the
            // result. A rejected configuration returns a Status with Error false and the server's
            // message rather than an error Status.
            Response checkResponse = CheckInstrumentMaster(command);
            if (checkResponse != null) return checkResponse;

            // Tidy up any hanging sweeps..
            SweepStopping(command.Session);

            // Apply the configuration and wait for configuration to end...
            var result = m_bpimServer.Configure(command.Session.Token, configuration);
            m_bpimServer.WaitForPowerOk(command.Session.Token);

            if (result.Configured)
            {
                return new Response(command.Action, "");
            }
            else
            {
                return new Response(command.Action, "", new Status(false, 0, result.ConfigurationErrorMessage));
            }
        }

        #endregion

        #region Input Deserialisation..

        private static object NameValuePairToInput(string name, string value)
        {
            //Converts a GET /api/ query string to an array of strongly typed values...
            switch (name)
            {
                // Type tags come from the query names: "Double=1.5" gives 1.5 and "Integer=7"
                // gives 7, both parsed with the invariant culture, and a malformed number throws.
                case "Double": return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case "Integer": return Convert.ToInt32(value, CultureInfo.InvariantCulture);

                //BPIM supports both the case-insensitive 'true/false' literals and also '1/0' to qualify a boolean input...
                case "Boolean": return value.ToLower() != "false" && value != "0";

                // Boolean is false only for "false" in any case or "0", so "yes" and an empty
                // value are true; String and any unknown tag keep the text.
                case "String":
                default: return value;
            }
        }
        #endregion

        #region Output Serialisation..

        private static XDocument Document(XElement child)
        {
            // Every reply, whether connection, batch or error, is wrapped in one PIM root element
            // that declares the XML Schema instance namespace and a schema location.
            XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";

            return new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                                    new XElement(NS + "PIM",
                                        new XAttribute(XNamespace.Xmlns + "xsi", xsi.NamespaceName),
                                        new XAttribute(xsi + "schemaLocation", "http://www.instruments.example PIMXMLSchema.xsd"),
                                        child));
        }

        private static XDocument ConnectionToXml(Connection connection)
        {
            // Writes the token and one Analyzer element per analyser; the group collection is not
            // written.
            return Document(new XElement(NS + "Connection",
                                new XElement(NS + "Token", connection.Token),
                            connection.AnalyzerCollection.Analyzers.Select(analyzer => AnalyzerToXml(analyzer))));
        }

        private static XElement AnalyzerToXml(Analyzer analyzer)
        {
            // Legacy is always written as false.
            return new XElement(NS + "Analyzer",
                        new XAttribute("Name", analyzer.Name),
                        new XAttribute("SerialNumber", analyzer.SerialNumber),
                        new XAttribute("InstrumentState", analyzer.InstrumentState),
                        new XAttribute("Legacy", false),
                        new XAttribute("BandIndex", analyzer.BandIndex));
        }

        private static XElement AnalyzerGroupToXml(AnalyzerGroup analyzerGroup)
        {
            // Member ids are space-separated, so members 1 and 4 become "1 4".
            return new XElement(NS + "AnalyzerGroup",
                        new XAttribute("Name", analyzerGroup.Name),
                        new XAttribute("GroupIndex", analyzerGroup.GroupIndex),
                        new XAttribute("InstrumentGroupState", analyzerGroup.InstrumentGroupState),
                        new XAttribute("Legacy", false),
                        new XElement(NS + "Analyzers", string.Join(" ", analyzerGroup.Analyzers)));
        }

        private static XElement InstrumentDefinitionToXml(InstrumentDefinition instrumentDefinition)
        {
            // Lists use each item's ToString joined by spaces; frequencies are already in MHz from
            // the band definitions.
            return new XElement(NS + "Instrument",
                new XElement(NS + "Name", instrumentDefinition.Name),
                new XElement(NS + "Model", instrumentDefinition.Model),
                new XElement(NS + "SerialNumber", instrumentDefinition.SerialNumber),
                new XElement(NS + "FirmwareVersion", instrumentDefinition.FirmwareVersion),
                new XElement(NS + "IMProductSide", instrumentDefinition.IMProductSide),
                new XElement(NS + "SupportedProducts", string.Join(" ", instrumentDefinition.SupportedProducts)),
                new XElement(NS + "ForwardPimSupported", instrumentDefinition.ForwardPimSupported),
                new XElement(NS + "Receiver", instrumentDefinition.Receiver.Bands.Select(rxBand => new XElement(NS + "Band",
                                                                                            new XElement(NS + "Name", rxBand.Name),
                                                                                            new XElement(NS + "Fstart_MHz", rxBand.Fstart_MHz),
                                                                                            new XElement(NS + "Fstop_MHz", rxBand.Fstop_MHz),
                                                                                            new XElement(NS + "Ports", string.Join(" ", rxBand.Ports))))),
                new XElement(NS + "Transmitter", instrumentDefinition.Transmitter.Bands.Select(txBand => new XElement(NS + "Band",
                                                                                            new XElement(NS + "Name", txBand.Name),
                                                                                            new XElement(NS + "Tx1", new XElement(NS + "Fstart_MHz", txBand.Tx1Fstart_MHz),
                                                                                                                     new XElement(NS + "Fstop_MHz", txBand.Tx1Fstop_MHz)),
                                                                                            new XElement(NS + "Tx2", new XElement(NS + "Fstart_MHz", txBand.Tx2Fstart_MHz),
                                                                                                                     new XElement(NS + "Fstop_MHz", txBand.Tx2Fstop_MHz)),
                                                                                            new XElement(NS + "Ports", string.Join(" ", txBand.Ports))))));
        }

        private static XElement InstrumentGroupDefinitionToXml(InstrumentGroupDefinition instrumentGroupDefinition)
        {
            // Nests one Instrument element per member, built by InstrumentDefinitionToXml.
            return new XElement(NS + "InstrumentGroup",
                new XElement(NS + "Name", instrumentGroupDefinition.Name),
                new XElement(NS + "SupportedProducts", string.Join(" ", instrumentGroupDefinition.SupportedProducts)),
                new XElement(NS + "Instruments", instrumentGroupDefinition.Instruments.Select(instrument => InstrumentDefinitionToXml(instrument))));

        }

        private static XDocument BatchResponseToXml(BatchResponse batchResponse)
        {
            // One Response element per response, in BatchResponse order.
            return Document(new XElement(NS + "Responses", new XAttribute("Legacy", false), batchResponse.Responses.Select(response => ResponseToXml(response))));
        }

        private static XElement ResponseToXml(Response response)
        {
            // Outputs become child elements in order, each typed by OutputToXml.
            return new XElement(NS + "Response", new XAttribute("Action", response.Action), new XAttribute("Units", response.Units), response.Outputs.Select(output => OutputToXml(output)));
        }

        private static XElement OutputToXml(object output)
        {
            // The element name tells the client the output type: Double and float give Double, int
            // and uint give Integer, bool gives Boolean, and samples and statuses get their own
            // elements. Anything else, including strings, enums and XElements such as the test set
            // and instrument definitions, goes into a String element, where an XElement is nested
            // as a child.
            switch (output)
            {
                //By declaring the XElements directly per case, the intended cast will be invoked regardless of the input type...
                case Double _:
                case float _: return new XElement(NS + "Double", output);
                case int _:
                case uint _: return new XElement(NS + "Integer", output);
                case bool _: return new XElement(NS + "Boolean", output);
                case Sample sample: return SampleToXml(sample);
                case RtfSample sample: return RTFSampleToXml(sample);
                case DTPSweepSample sample: return DTPSweepSampleToXml(sample);
                case Status status: return StatusToXml(status);
                case AnalyzerCollection analyzerCollection: return new XElement(NS + "String", analyzerCollection.Analyzers.Select(analyzer => AnalyzerToXml(analyzer)));
                case AnalyzerGroupCollection analyzerGroupCollection: return new XElement(NS + "String", analyzerGroupCollection.AnalyzerGroups.Select(analyzerGroup => AnalyzerGroupToXml(analyzerGroup)));
                default: return new XElement(NS + "String", output);
            }
        }

        private static XElement StatusToXml(Status status)
        {
            // Error and Code become attributes and Message a child element.
            return new XElement(NS + "Status",
                        new XAttribute("Error", status.Error),
                        new XAttribute("Code", status.Code),
                         new XElement(NS + "Message", status.Message));
        }

        #endregion

        #region Input Serialisation..

        private BatchCommand XmlToBatchCommand(XDocument document)
        {
            // The token is read from the Token attribute of the Commands element under the root,
            // and every Command element anywhere in the document, matched by local name only,
            // joins the batch under that one session. A missing Commands element or Token
            // attribute throws, which CommandHandler reports.
            string token = document.Root.Element(NS + "Commands").Attribute("Token").Value;
            ApiSession session = GetSession(token);
            return new BatchCommand(document.Descendants().Where(command => command.Name.LocalName == "Command").Select(command => XmlToCommand(session, command)));
        }

        private static Command XmlToCommand(ApiSession session, XElement command)
        {
            // Child elements become inputs in document order, their local names serving as type
            // tags; a missing Action attribute throws.
            return new Command(session, command.Attribute("Action").Value, command.Elements().Select(input => XmlToInput(input)));
        }

        private static object XmlToInput(XElement input)
        {
            // Values are read with the XElement explicit conversions, which use XML formats rather
            // than the host culture; unrecognised names keep the element text.
            switch (input.Name.LocalName)
            {
                case "Boolean": return (bool)input;
                case "Double": return (double)input;
                case "Integer": return (int)input;
                default: return (string)input;
            }
        }

        #endregion

        #region Sample Serialisation..

        private static XElement SampleToXml(Sample sample)
        {
            // Frequencies stored in kHz are written in MHz; the Tx1 and Tx2 elements come first,
            // then one IM element per receive entry.
            return new XElement(NS + "Sample",
                        new XAttribute("Count", sample.Count),
                        new XAttribute("Total", sample.Total),
                        new XAttribute("Finished", sample.Finished),
                        new XAttribute("F1", sample.F1_kHz / 1000),
                        new XAttribute("F2", sample.F2_kHz / 1000),
                        new XAttribute("FStep", sample.FStep_kHz / 1000),
                        new XAttribute("SweepLeg", sample.SweepLeg),
                        SampleTxDataToXml("TX1", sample.Tx[Platform.Pim.TransmitterID.Tx1]),
                        SampleTxDataToXml("TX2", sample.Tx[Platform.Pim.TransmitterID.Tx2]),
                        sample.Rx.Select(rx => SampleRxDataToXml(rx)));
        }

        private static XElement SampleTxDataToXml(string name, Sample.TxData tx)
        {
            // Powers are rounded for output, dBm to 2 places and watts to 4, so 43.0149 dBm is
            // written as 43.01.
            return new XElement(NS + name,
                        new XAttribute("Frequency", tx.Frequency_kHz / 1000),
                        new XAttribute("Power_dBm", Math.Round(tx.Power_dBm, 2)),
                        new XAttribute("Power_Watts", Math.Round(tx.Power_Watts, 4)),
                        new XAttribute("Squelched", tx.Squelched),
                        new XAttribute("Unleveled", tx.Unleveled),
                        new XAttribute("CheckTx", tx.CheckTx),
                        new XAttribute("ToneOn", tx.ToneOn),
                        new XAttribute("TempC", tx.Temperature_degC));
        }

        private static XElement SampleRxDataToXml(Sample.RxData rx)
        {
            // dBm and dBc values, current and peak, are rounded to 2 places.
            return new XElement(NS + "IM",
                        new XAttribute("Frequency", rx.Frequency_kHz / 1000),
                        new XAttribute("Power_dBm", Math.Round(rx.Power_dBm, 2)),
                        new XAttribute("Power_dBc", Math.Round(rx.Power_dBc, 2)),
                        new XAttribute("PeakPower_dBm", Math.Round(rx.PeakPower_dBm, 2)),
                        new XAttribute("PeakPower_dBc", Math.Round(rx.PeakPower_dBc, 2)),
                        new XAttribute("IM_Order", rx.IMOrder));
        }

        private static XElement RTFSampleToXml(RtfSample sample)
        {
            // PIM samples become DTPSample elements with product and powers; any other type is
            // written as an RLSample with return loss and no product.
            if (sample.Type == MeasurementType.PIM)
            {
                return new XElement(NS + "RTF.DTPSample",
                            new XAttribute("Count", sample.Count),
                            new XAttribute("Total", sample.Total),
                            new XAttribute("Type", sample.EstimatorType),
                            new XAttribute("IM_Distance_m", sample.Distance_m),
                            new XAttribute("Power_dBm", Math.Round(sample.Power_dBm, 2)),
                            new XAttribute("Power_dBc", Math.Round(sample.Power_dBc, 2)),
                            new XAttribute("IM_Product", sample.Product.Name));
            }
            else
            {
                return new XElement(NS + "RTF.RLSample",
                            new XAttribute("Count", sample.Count),
                            new XAttribute("Total", sample.Total),
                            new XAttribute("Type", sample.EstimatorType),
                            new XAttribute("RL_Distance_m", sample.Distance_m),
                            new XAttribute("RL_dB", sample.ReturnLoss_dB));
            }
        }

        private static XElement DTPSweepSampleToXml(DTPSweepSample sample)
        {
            // Unlike the other samples, the frequency stays in kHz and power and phase are not
            // rounded.
            return new XElement(NS + "RTF.DTPSweepPoint",
                        new XAttribute("Count", sample.Count),
                        new XAttribute("Total", sample.Total),
                        new XAttribute("IM_Product", sample.Product.Name),
                        new XAttribute("IM_Frequency_kHz", sample.Frequency_kHz),
                        new XAttribute("Power_dBm", sample.Power_dBm),
                        new XAttribute("Phase_deg", sample.Phase_deg));
        }

        #endregion

        #region Types..

        /// <summary>
        /// Result of Connect; the token is what every later request must carry.
        /// </summary>
        public class Connection
        {
            public string Token;
            public AnalyzerCollection AnalyzerCollection;
            public AnalyzerGroupCollection AnalyzerGroupCollection;

            public Connection(string token, AnalyzerCollection analyzerCollection, AnalyzerGroupCollection analyzerGroupCollection)
            {
                Token = token;
                AnalyzerCollection = analyzerCollection;
                AnalyzerGroupCollection = analyzerGroupCollection;
            }
        }

        /// <summary>
        /// The params constructor stores the array it is given, while the enumerable one copies
        /// into a new array.
        /// </summary>
        public class AnalyzerCollection
        {
            public Analyzer[] Analyzers;

            public AnalyzerCollection(params Analyzer[] analyzers)
            {
                Analyzers = analyzers;
            }

            public AnalyzerCollection(IEnumerable<Analyzer> analyzers) : this(analyzers.ToArray()) { }
        }

        /// <summary>
        /// BandIndex holds the instrument's key in the system configuration, the id that
        /// SetMeasBand and GetInstrumentDef take.
        /// </summary>
        public class Analyzer
        {
            public string Name;
            public string SerialNumber;
            public int BandIndex;
            public ModuleStatus InstrumentState;

            public Analyzer(string name, string serialNumber, ModuleStatus instrumentState, int bandIndex)
            {
                Name = name;
                SerialNumber = serialNumber;
                InstrumentState = instrumentState;
                BandIndex = bandIndex;
            }
        }

        public class AnalyzerGroup
        {
            public string Name;
            public int GroupIndex;
            public ModuleStatus InstrumentGroupState;
            /// <summary>
            /// Holds member instrument ids; note the constructor takes the state before the index.
            /// </summary>
            public int[] Analyzers;

            public AnalyzerGroup(string name, ModuleStatus instrumentGroupState, int groupIndex, params int[] analyzers)
            {
                Name = name;
                this.InstrumentGroupState = instrumentGroupState;
                GroupIndex = groupIndex;
                Analyzers = analyzers;
            }
        }

        public class AnalyzerGroupCollection
        {
            public AnalyzerGroup[] AnalyzerGroups;

            public AnalyzerGroupCollection(params AnalyzerGroup[] analyzerGroups)
            {
                AnalyzerGroups = analyzerGroups;
            }

            public AnalyzerGroupCollection(IEnumerable<AnalyzerGroup> analyzerGroups) : this(analyzerGroups.ToArray()) { }
        }

        /// <summary>
        /// Defines a request received from the client's HTTP POST
        /// </summary>
        public class BatchCommand
        {
            /// <summary>
            /// Commands run in array order, and RunBatchCommand treats the first one's session as
            /// the batch's session.
            /// </summary>
            public Command[] Commands;

            public BatchCommand(params Command[] commands)
            {
                Commands = commands;
            }

            public BatchCommand(IEnumerable<Command> commands) : this(commands.ToArray()) { }
        }

        /// <summary>
        /// Defines a command within the client's request..
        /// </summary>
        public class Command
        {
            public ApiSession Session;
            public string Action;
            /// <summary>
            /// Inputs hold double, int, bool or string values as parsed from the request; handlers
            /// cast them directly, so a wrong type tag fails with InvalidCastException.
            /// </summary>
            public object[] Inputs;

            public Command(ApiSession session, string action, params object[] inputs)
            {
                Session = session;
                Action = action;
                Inputs = inputs;
            }

            /// <summary>
            /// Takes a non-generic sequence so the LINQ queries from both parsers can be passed as
            /// they are; the query runs once, here.
            /// </summary>
            public Command(ApiSession session, string action, IEnumerable inputs) : this(session, action, inputs.Cast<object>().ToArray()) { }
        }

        /// <summary>
        /// Defines a response to a command
        /// </summary>
        public class BatchResponse
        {
            public Response[] Responses;

            /// <summary>
            /// Provides a response to the client's original request..
            /// </summary>
            /// <param name="responses"></param>
            public BatchResponse(params Response[] responses)
            {
                Responses = responses;
            }

            public BatchResponse(IEnumerable<Response> responses) : this(responses.ToArray()) { }
        }

        /// <summary>
        /// Defines the action response
        /// </summary>
        public class Response
        {
            public string Action;
            public string Units;
            public object[] Outputs;

            /// <summary>
            /// Calling with only action and units gives an empty outputs array, which serialises as
            /// a Response element with no children.
            /// </summary>
            public Response(string action, string units, params object[] outputs)
            {
                Action = action;
                Units = units;
                Outputs = outputs;
            }

            /// <summary>
            /// Without this overload a single string would bind to the IEnumerable overload and
            /// become one output per character; here it stays one output.
            /// </summary>
            public Response(string action, string units, string output) : this(action, units, new List<string>(1) { output }) { }

            /// <summary>
            /// Sequences are flattened into separate outputs, so a list of doubles gives one Double
            /// element each.
            /// </summary>
            public Response(string action, string units, IEnumerable outputs) : this(action, units, outputs.Cast<object>().ToArray()) { }
        }

        /// <summary>
        /// Provides the ability to raise errors
        /// </summary>
        public class Status
        {
            /// <summary>
            /// Every Status built in this file uses Code 0; Error is true for failures and false
            /// only for Configure's rejected configuration.
            /// </summary>
            public bool Error;
            public int Code;
            public string Message;

            public Status(bool error, int code, string message)
            {
                Error = error;
                Code = code;
                Message = message;
            }
        }

        public class InstrumentDefinition
        {
            //Name is the user defined name of the instrument.... i.e. how the user identifies the instrument
            //Design: I have decided to have this additional (Custom) name because some systems will allow a user defined 'name'
            //        that may contain special characters or is longer than the Message.Model (transceiver name) restrictions
            public string Name;

            //Model is the actual choice of instrument at hand
            public string Model;

            //SerialNumber is the physical serial number of the 'instrument'
            public string SerialNumber;

            //FirmwareVersion is the firmware version of the transceiver
            public string FirmwareVersion;

            //IMProductSide is the product side designator of the instrument
            public Platform.Pim.ProductSide IMProductSide;

            //SupportedProducts is the list of IM products supported by the instrument
            public List<Platform.Pim.Product> SupportedProducts;

            public bool ForwardPimSupported;
            public ReceiverDefinition Receiver;
            public TransmitterDefinition Transmitter;

            public InstrumentDefinition(string name, string model, string serialNumber, string firmwareVersion,
                                        BpimCore.Transceiver.TransceiverConfiguration transceiverConfiguration,
                                        BpimCore.FrontEnd.FrontEndConfiguration frontEndConfiguration)
            {
                // Name, model, serial and firmware come from the caller; product side comes from
                // the transceiver configuration, and products, forward PIM support and band tables
                // from the front-end configuration.
                Name = name;
                Model = model;
                SerialNumber = serialNumber;
                FirmwareVersion = firmwareVersion;
                IMProductSide = transceiverConfiguration.Rx.ProductSide;
                // Copied, so later changes to the front end's list do not change this definition.
                SupportedProducts = new List<Platform.Pim.Product>(frontEndConfiguration.Products);
                ForwardPimSupported = frontEndConfiguration.ForwardPimSupported;
                Receiver = new ReceiverDefinition(frontEndConfiguration);
                Transmitter = new TransmitterDefinition(frontEndConfiguration);
            }


            public class ReceiverDefinition
            {
                public List<RxBand> Bands;

                public ReceiverDefinition(BpimCore.FrontEnd.FrontEndConfiguration frontEndConfiguration)
                {
                    // One entry per receive band of the front end, with its range converted from
                    // kHz to MHz and its port list copied.
                    Bands = new List<RxBand>();

                    foreach (var band in frontEndConfiguration.RxBands)
                    {
                        RxBand rxBand = new RxBand
                        {
                            Name = band.Key,
                            Fstart_MHz = band.Value.FrequencyRange_kHz.Start / 1000,
                            Fstop_MHz = band.Value.FrequencyRange_kHz.End / 1000,
                            Ports = new List<Platform.Pim.FrontPort>(band.Value.Ports)
                        };
                        Bands.Add(rxBand);
                    }
                }

                public class RxBand
                {
                    public string Name;
                    public double Fstart_MHz;
                    public double Fstop_MHz;
                    public List<Platform.Pim.FrontPort> Ports;
                }
            }

            public class TransmitterDefinition
            {
                public List<TxBand> Bands;

                public TransmitterDefinition(BpimCore.FrontEnd.FrontEndConfiguration frontEndConfiguration)
                {
                    // One entry per transmit band; each band holds separate Tx1 and Tx2 ranges,
                    // converted to MHz.
                    Bands = new List<TxBand>();

                    //Get a list of all the available Tx Bands
                    foreach (var band in frontEndConfiguration.TxBands)
                    {
                        TxBand txBand = new TxBand
                        {
                            Name = band.Key,
                            Tx1Fstart_MHz = band.Value.FrequencyRange_kHz[Platform.Pim.TransmitterID.Tx1].Start / 1000,
                            Tx1Fstop_MHz = band.Value.FrequencyRange_kHz[Platform.Pim.TransmitterID.Tx1].End / 1000,
                            Tx2Fstart_MHz = band.Value.FrequencyRange_kHz[Platform.Pim.TransmitterID.Tx2].Start / 1000,
                            Tx2Fstop_MHz = band.Value.FrequencyRange_kHz[Platform.Pim.TransmitterID.Tx2].End / 1000,
                            Ports = new List<Platform.Pim.FrontPort>(band.Value.Ports)
                        };
                        Bands.Add(txBand);
                    }
                }

                public class TxBand
                {
                    public string Name;
                    public double Tx1Fstart_MHz;
                    public double Tx1Fstop_MHz;
                    public double Tx2Fstart_MHz;
                    public double Tx2Fstop_MHz;
                    public List<Platform.Pim.FrontPort> Ports;
                }
            }
        }

        public class InstrumentGroupDefinition
        {
            public string Name;
            public List<InstrumentDefinition> Instruments;
            public List<Platform.Pim.Product> SupportedProducts;

            public InstrumentGroupDefinition(string name)
            {
                // Both constructors start SupportedProducts empty.
                Name = name;
                Instruments = new List<InstrumentDefinition>();
                SupportedProducts = new List<Platform.Pim.Product>();
            }

            public InstrumentGroupDefinition(string name, List<InstrumentDefinition> instruments)
            {
                Name = name;
                // Stores the given list itself, so changes the caller makes to it show in the
                // definition.
                Instruments = instruments;
                SupportedProducts = new List<Platform.Pim.Product>();
            }

        }

        public class Sample
        {
            /// <summary>
            /// Count and Total give the sample's place in the sweep; frequencies are kept in kHz
            /// and converted only when written out.
            /// </summary>
            public int Count;
            public int Total;
            public bool Finished;
            public double F1_kHz;
            public double F2_kHz;
            public double FStep_kHz;
            public string SweepLeg;
            public Dictionary<Platform.Pim.TransmitterID, TxData> Tx;
            public RxData[] Rx;

            public Sample(int count, int total, bool finished, double f1_kHz, double f2_kHz, double fStep_kHz, string sweepLeg, Dictionary<Platform.Pim.TransmitterID, TxData> tx, params RxData[] rx)
            {
                Count = count;
                Total = total;
                Finished = finished;
                F1_kHz = f1_kHz;
                F2_kHz = f2_kHz;
                FStep_kHz = fStep_kHz;
                SweepLeg = sweepLeg;
                Tx = tx;
                Rx = rx;
            }

            public Sample(int count, int total, bool finished, double f1_kHz, double f2_kHz, double fStep_kHz, string sweepLeg, Dictionary<Platform.Pim.TransmitterID, TxData> tx, IEnumerable<RxData> rx) :
                         this(count, total, finished, f1_kHz, f2_kHz, fStep_kHz, sweepLeg, tx, rx.ToArray())
            { }

            public class TxData
            {
                /// <summary>
                /// Per-transmitter readings, with power kept in both dBm and watts.
                /// </summary>
                public double Frequency_kHz;
                public double Power_dBm;
                public double Power_Watts;
                public bool Squelched;
                public bool Unleveled;
                public bool CheckTx;
                public bool ToneOn;
                public double Temperature_degC;

                public TxData(double frequency_kHz, double power_dBm, double power_Watts, bool squelched, bool unleveled, bool checkTx, bool toneOn, double temperature_degC)
                {
                    Frequency_kHz = frequency_kHz;
                    Power_dBm = power_dBm;
                    Power_Watts = power_Watts;
                    Squelched = squelched;
                    Unleveled = unleveled;
                    CheckTx = checkTx;
                    ToneOn = toneOn;
                    Temperature_degC = temperature_degC;
                }
            }

            public class RxData
            {
                /// <summary>
                /// Per-product receive readings with current and peak levels in both dBm and dBc,
                /// and the product's IM order.
                /// </summary>
                public double Frequency_kHz;
                public double Power_dBm;
                public double Power_dBc;
                public double PeakPower_dBm;
                public double PeakPower_dBc;
                public int IMOrder;

                public RxData(double frequency_kHz, double power_dBm, double power_dBc, double peakPower_dBm, double peakPower_dBc, int imOrder)
                {
                    Frequency_kHz = frequency_kHz;
                    Power_dBm = power_dBm;
                    Power_dBc = power_dBc;
                    PeakPower_dBm = peakPower_dBm;
                    PeakPower_dBc = peakPower_dBc;
                    IMOrder = imOrder;
                }
            }
        }

        public class RtfSample
        {
            /// <summary>
            /// Two forms share this type: the PIM form carries product and powers, the return-loss
            /// form carries ReturnLoss_dB and leaves Product null. RTFSampleToXml reads
            /// Product.Name for PIM-typed samples, so those must come from the first constructor.
            /// </summary>
            public int Count;
            public int Total;
            public bool Finished;
            public Platform.Pim.Product Product;
            public double Distance_m;
            public double Power_dBm;
            public double Power_dBc;
            public double ReturnLoss_dB;
            public MeasurementType Type;
            public RtfResultsType EstimatorType;

            public RtfSample(int count, int total, bool finished, MeasurementType type, RtfResultsType estimatorType, Platform.Pim.Product product, double distance_m, double power_dBm, double power_dBc)
            {
                Count = count;
                Total = total;
                Finished = finished;
                Type = type;
                EstimatorType = estimatorType;
                Product = product;
                Distance_m = distance_m;
                Power_dBm = power_dBm;
                Power_dBc = power_dBc;
            }

            public RtfSample(int count, int total, bool finished, MeasurementType type, RtfResultsType estimatorType, double distance_m, double rl_dB)
            {
                Count = count;
                Total = total;
                Finished = finished;
                Type = type;
                EstimatorType = estimatorType;
                Distance_m = distance_m;
                ReturnLoss_dB = rl_dB;
            }
        }

        public class DTPSweepSample
        {
            /// <summary>
            /// One point of the DTP sweep for a product, with frequency in kHz, power and phase.
            /// </summary>
            public int Count;
            public int Total;
            public bool Finished;
            public Platform.Pim.Product Product;
            public double Frequency_kHz;
            public double Power_dBm;
            public double Phase_deg;

            public DTPSweepSample(int count, int total, bool finished, Platform.Pim.Product product, double frequency_kHz, double power_dBm, double phase_deg)
            {
                Count = count;
                Total = total;
                Finished = finished;
                Product = product;
                Frequency_kHz = frequency_kHz;
                Power_dBm = power_dBm;
                Phase_deg = phase_deg;
            }
        }

        #endregion
    }
}
