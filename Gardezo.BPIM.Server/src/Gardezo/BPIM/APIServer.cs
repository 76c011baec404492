/*
 * Exposes the instrument server as an XML command API over FastCGI. A client first asks for a
 * connection and gets a session token, then sends single commands as GET paths with query-string
 * inputs, or batches as POSTed XML. Each request becomes a BatchCommand of typed inputs; each
 * Command is dispatched by its lower-cased action name, and the Responses are written back as one
 * XML document. Setters mostly build a ModeConfiguration for Configure, which first drops cached
 * sweep data, while SetTrigger fills the session's sample collections that GetSamples and the RTF
 * getters read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using System.Threading;

using FastCgi;
using Mirotix.AISG.Library;
using Gardezo.AisgLibrary;
using Mirotix.IQACore;
using Mirotix.Platform;
using Mirotix.Platform.PIM;
using Wellebex.BPIM_1;

namespace Gardezo.BPIM
{
    /// <summary>
    /// Keeps no state beyond the session table and the injected server, logger and FastCGI host.
    /// Every request passes through CommandHandler, and every instrument operation reaches the
    /// device through m_bpimServer, with the session token as the client key.
    /// </summary>
    class APIServer
    {
        /// <summary>
        /// Result of a connect request: the new session token together with the analyzer list that
        /// ConnectionToXml writes beside it, so a client can choose an instrument without a second
        /// round trip.
        /// </summary>
        private class Connection
        {
            public string Token;
            public AnalyzerCollection AnalyzerCollection;

            public Connection(string token, AnalyzerCollection analyzerCollection)
            {
                Token = token;
                AnalyzerCollection = analyzerCollection;
            }
        }

        /// <summary>
        /// Wraps an analyzer array so OutputToXml can recognise it by type and render its Analyzer
        /// elements inside one String element. The IEnumerable constructor copies the sequence into
        /// an array once.
        /// </summary>
        private class AnalyzerCollection
        {
            public Analyzer[] Analyzers;

            public AnalyzerCollection(params Analyzer[] analyzers)
            {
                Analyzers = analyzers;
            }

            public AnalyzerCollection(IEnumerable<Analyzer> analyzers) :
                this(analyzers.ToArray()) { }
        }

        /// <summary>
        /// Flat description of one configured instrument as shown to clients. GetAnalyzers builds
        /// it from the system configuration and AnalyzerToXml writes it as attributes.
        /// </summary>
        private class Analyzer
        {
            public string Name;
            public string SerialNumber;
            /// <summary>
            /// Receives the instrument's key in the system configuration's Instruments dictionary,
            /// which is the same integer id that SetMeasBand expects as its first input.
            /// </summary>
            public int BandIndex;
            // NotConnected | NoPower | Available | InUse
            public string InstrumentState;

            public Analyzer(string name, string serialNumber, string instrumentState, int bandIndex)
            {
                Name = name;
                SerialNumber = serialNumber;
                InstrumentState = instrumentState;
                BandIndex = bandIndex;
            }
        }


        /// <summary>
        /// Ordered list of commands that share one session; RunBatchCommand executes them in array
        /// order.
        /// </summary>
        private class BatchCommand
        {
            public Command[] Commands;

            public BatchCommand(params Command[] commands)
            {
                Commands = commands;
            }

            public BatchCommand(IEnumerable<Command> commands) :
                this(commands.ToArray()) { }
        }

        /// <summary>
        /// One action with its decoded inputs. Session is resolved once per request from the token,
        /// so every command in a batch acts on the same session.
        /// </summary>
        private class Command
        {
            public APISession Session;
            public string Action;
            /// <summary>
            /// Holds boxed bool, double, int or string values as produced by XmlToInput or
            /// NameValuePairToInput. Handlers unbox them with direct casts, so an input sent with
            /// the wrong type tag raises InvalidCastException, which RunCommand turns into an error
            /// status. For example, an Integer 1 where a Double is expected fails, because a boxed
            /// int cannot be unboxed as double.
            /// </summary>
            public object[] Inputs;

            public Command(APISession session, string action, params object[] inputs)
            {
                Session = session;
                Action = action;
                Inputs = inputs;
            }

            /// <summary>
            /// Materialises the input sequence at once. For GET requests the query-string pairs are
            /// actually parsed here, so a conversion error surfaces inside CommandHandler's try
            /// block.
            /// </summary>
            public Command(APISession session, string action, IEnumerable inputs) :
                this(session, action, inputs.Cast<object>().ToArray()) { }
        }


        /// <summary>
        /// Collects one Response per executed command, in batch order, for BatchResponseToXml.
        /// </summary>
        private class BatchResponse
        {
            public Response[] Responses;

            public BatchResponse(params Response[] responses)
            {
                Responses = responses;
            }

            /// <summary>
            /// ToArray forces the lazy Select in RunBatchCommand, so the commands actually execute
            /// inside this constructor, one after another.
            /// </summary>
            public BatchResponse(IEnumerable<Response> responses) :
                this(responses.ToArray()) { }
        }

        /// <summary>
        /// Result of one command: the echoed action name, a unit label such as MHz or dBm or an
        /// empty string, and any number of outputs whose runtime types decide their XML element
        /// names.
        /// </summary>
        private class Response
        {
            public string Action;
            public string Units;
            /// <summary>
            /// Empty for a plain acknowledgement. An error is reported by placing a Status object
            /// among the outputs, not through a separate field.
            /// </summary>
            public object[] Outputs;

            /// <summary>
            /// Chosen for single objects such as a Status, a Sample or a number, and for explicit
            /// object arrays. Each argument becomes one output.
            /// </summary>
            public Response(string action, string units, params object[] outputs)
            {
                Action = action;
                Units = units;
                Outputs = outputs;
            }

            // A string is one output, not the sequence of its characters.
            public Response(string action, string units, string output) :
                this(action, units, new object[] { output }) { }

            /// <summary>
            /// Takes lists and collections, including BlockingCollection instances, and spreads
            /// their elements into separate outputs. Enumerating a BlockingCollection this way
            /// reads a snapshot and removes nothing.
            /// </summary>
            public Response(string action, string units, IEnumerable outputs) :
                this(action, units, outputs.Cast<object>().ToArray()) { }
        }

        /// <summary>
        /// Error flag, numeric code and message, rendered by StatusToXml. Every Status built in
        /// this class passes 0 as the code. Configure reports a rejected configuration with Error
        /// set to false, so SetModeSweepTx detects failures by the presence of a Status rather than
        /// by the flag.
        /// </summary>
        private class Status
        {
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


        /// <summary>
        /// One reading handed to API clients: a single time-mode reading or one step of a Tx sweep.
        /// Count and Total place it in the sweep; it also carries the Tx1/Tx2 sweep limits and
        /// step, per-transmitter state and one RxData per IM product. SampleToXml converts the kHz
        /// fields to MHz.
        /// </summary>
        public class Sample
        {
            public int Count;
            public int Total;
            public bool Finished;
            public double F1_kHz;
            public double F2_kHz;
            public double FStep_kHz;
            public string SweepLeg;
            /// <summary>
            /// Keyed by transmitter. SampleToXml indexes both Tx1 and Tx2, so both entries must be
            /// present for a sample to be written out.
            /// </summary>
            public Dictionary<TransmitterID, TxData> Tx;
            /// <summary>
            /// One entry per intermodulation product, each written as an IM element in array order.
            /// </summary>
            public RxData[] Rx;

            public Sample(int count, int total, bool finished, double f1_kHz, double f2_kHz, double fStep_kHz, string sweepLeg, Dictionary<TransmitterID, TxData> tx, params RxData[] rx)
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

            /// <summary>
            /// Copies the receiver sequence into the array field.
            /// </summary>
            public Sample(int count, int total, bool finished, double f1_kHz, double f2_kHz, double fStep_kHz, string sweepLeg, Dictionary<TransmitterID, TxData> tx, IEnumerable<RxData> rx) :
                this(count, total, finished, f1_kHz, f2_kHz, fStep_kHz, sweepLeg, tx, rx.ToArray()) { }

            /// <summary>
            /// Transmitter readings for one sample. SampleTxDataToXml rounds power to 2 decimals in
            /// dBm and 4 in watts, and converts the frequency to MHz.
            /// </summary>
            public class TxData
            {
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

            /// <summary>
            /// Receiver reading for one IM product: current and peak power in both dBm and dBc, and
            /// the product's order.
            /// </summary>
            public class RxData
            {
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

        /// <summary>
        /// One RTF result point. A DTP sample gives a distance with the IM power there; an RL
        /// sample gives a distance with a return-loss value. Count and Total are not fixed at
        /// construction: SetTrigger and the RTF sample getters rewrite them on the stored objects.
        /// </summary>
        public class RTFSample
        {
            public int Count;
            public int Total;
            public bool Finished;
            public MeasurementType Type;
            public RtfResultsType EstimatorType;
            public Product Product;
            public double Distance_m;
            public double Power_dBm;
            public double Power_dBc;
            public double RL_dB;

            /// <summary>
            /// DTP form: fills the product and power fields and leaves RL_dB at 0.
            /// </summary>
            public RTFSample(int count, int total, bool finished, MeasurementType type, RtfResultsType estimatorType,
                             Product product, double distance_m, double power_dBm, 
                             double power_dBc)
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

            /// <summary>
            /// RL form: leaves Product null and both power fields at 0. RTFSampleToXml reads
            /// Product only for DTP samples, so this null is never dereferenced there.
            /// </summary>
            public RTFSample(int count, int total, bool finished, MeasurementType type, RtfResultsType estimatorType,
                             double distance_m, double rl_dB)
            {
                Count = count;
                Total = total;
                Finished = finished;
                Type = type;
                EstimatorType = estimatorType;
                Distance_m = distance_m;
                RL_dB = rl_dB;
            }
        }

        /// <summary>
        /// Namespace applied to every element this class writes. XmlToBatchCommand requires it on
        /// the Commands element, while Command and input elements are matched by local name only.
        /// </summary>
        static readonly XNamespace NS = "http://www.pim-api.example";


        /// <summary>
        /// Shared instrument server. Every handler passes it the session token so the server can
        /// tell API clients apart.
        /// </summary>
        private BPIMServer m_bpimServer;
        private FastCGIServer m_cgiServer;
        /// <summary>
        /// May be null: Log checks before use, and APISession receives it unchanged.
        /// </summary>
        private ILogger m_logger;
        /// <summary>
        /// Token-to-session map, filled by Connect and emptied by Disconnect. GetSession rejects
        /// any token not present, including the tokens of timed-out sessions.
        /// </summary>
        private Dictionary<string, APISession> m_sessions = new Dictionary<string, APISession>();

        /// <summary>
        /// Stores the collaborators and registers the request handler, so the API can take requests
        /// as soon as the constructor returns.
        /// </summary>
        public APIServer(BPIMServer bpimServer, FastCGIServer cgiServer, ILogger logger)
        {
            m_bpimServer = bpimServer;
            m_cgiServer = cgiServer;
            m_logger = logger;
            // Routes every FastCGI request under the name 'api' to CommandHandler. Requests can
            // arrive before any session exists, which is why only the connect path works without a
            // token.
            m_cgiServer.AddHandler(FastCGIServer.Visibility.Global, "api", CommandHandler);
        }

        /// <summary>
        /// Lets the class run without a logger by dropping messages when none was supplied.
        /// </summary>
        private void Log(string format, params object[] args)
        {
            if (m_logger != null)
                m_logger.Log(format, args);
        }

        /// <summary>
        /// Handles one FastCGI request and always answers with XML. PATH_INFO picks the route: a
        /// first segment 'connect' opens a session, a GET with at least two segments runs one
        /// command, and a POST runs an XML batch. Requests matching none of these get only the
        /// header. Any exception, from a bad token to malformed input, becomes one Response with an
        /// empty action and an error Status. The method returns 0 in every case.
        /// </summary>
        private int CommandHandler(FastCGIServer server, FastCGIRequest request)
        {
            // The success and error paths share this writer, so everything written to it follows
            // the header below.
            var output = new StreamWriter(request.OutputStream);

            // The CGI header block must end with an empty line before any XML, so the web server
            // can separate headers from body; it is written before the try so error replies carry
            // it too.
            output.Write("Content-Type: application/xml; charset=UTF-8\r\n\r\n");

            try
            {
                // Non-SOAP syntax.
                string[] parts = request.Parameters.GetValue("PATH_INFO").Split(new char[] { '/' },
                                                                                 StringSplitOptions.RemoveEmptyEntries);
                // Empty segments are dropped, so '/connect' and 'connect/' both give parts[0] ==
                // 'connect'. This check applies to every request method.
                if (parts.Length > 0
                    && parts[0] == "connect")
                {
                    // Get connection token.
                    ConnectionToXml(Connect()).Save(output);
                }
                else if (request.Parameters.GetValue("REQUEST_METHOD") == "GET"
                    && parts.Length >= 2)
                {
                    // Single command.
                    // Get the session for the token.
                    string token = parts[0];
                    // An unknown or expired token throws here, and the catch below turns the
                    // exception into the error document.
                    APISession session = GetSession(token);
                    // Parse out the command.
                    string commandString = (parts.Length == 2 ? parts[1] : parts[2]);
                    // Parse out the arguments.
                    var properties = request.Parameters.GetValue("QUERY_STRING")
                                          .Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                                          .Select(s => s.Split('='));
                    // For a path such as /TOKEN/GetTxFreqs the action is parts[1]. With three or
                    // more segments, as in /TOKEN/x/SetTxFreqs, the action is parts[2] and
                    // parts[1] is ignored. Each query item is typed by its name, so
                    // '?Double=1850&Double=1930' yields the inputs 1850.0 and 1930.0 in order. An
                    // item without '=' makes pair[1] throw while the Command is built, which ends
                    // in the error document.
                    var batchCommand = new BatchCommand(new Command(session,
                                                                    commandString,
                                                                    properties.Select(pair => NameValuePairToInput(pair[0], pair[1]))));

                    // Run the command.
                    BatchResponseToXml(RunBatchCommand(batchCommand)).Save(output);
                }
                else if (request.Parameters.GetValue("REQUEST_METHOD") == "POST")
                {
                    // Chain of commands.
                    // Read command text from the body.
                    string commandsString = new StreamReader(request.InputStream).ReadToEnd();
                    // Drops any text before the first '<' so XDocument.Parse starts at the XML. A
                    // body with no '<' makes IndexOf return -1 and Substring throw, which is
                    // reported through the catch block.
                    commandsString = commandsString.Substring(commandsString.IndexOf('<'));
                    // A batch carries its own token, so the session is resolved inside
                    // XmlToBatchCommand rather than from the path.
                    var batchCommand = XmlToBatchCommand(XDocument.Parse(commandsString));
                    // Run the command.
                    BatchResponseToXml(RunBatchCommand(batchCommand)).Save(output);
                }
            }
            catch (Exception ex)
            {
                // The error document has the same Responses shape as a normal answer. Its Status
                // message is the full exception text, stack trace included.
                BatchResponseToXml(new BatchResponse(new Response("",
                                                                  "",
                                                                  new Status(true,
                                                                             0,
                                                                             ex.ToString())))).Save(output);
            }

            // FastCGI application status. Errors are signalled in the XML body, never through this
            // value.
            return 0;
        }

        /// <summary>
        /// The single session lookup used by both the GET and POST routes. It never creates a
        /// session; only Connect does.
        /// </summary>
        private APISession GetSession(string token)
        {
            APISession session;
            if (m_sessions.TryGetValue(token, out session))
                return session;
            throw new ArgumentException("Invalid token, session has timed out.", "token");
        }

        /// <summary>
        /// Creates and registers a session, then subscribes to its timeout so an idle session is
        /// torn down through Disconnect.
        /// </summary>
        private Connection Connect()
        {
            // The generated key is both the client's token and the dictionary key. Dictionary.Add
            // throws if the same key is already registered.
            string token = KeyGenerator.Generate(16);
            var session = new APISession(token, m_logger);
            m_sessions.Add(token, session);
            session.TimedOut += OnSessionTimedOut;
            // Automatically connect to instrument if this is the only one available.
            var analyzers = GetAnalyzers();
            // With exactly one configured instrument the session attaches at once, using the
            // configuration key stored in BandIndex. With zero or several instruments, the client
            // must call SetMeasBand itself. The Response from that attach is discarded, so a
            // failed attach still returns the token.
            if (analyzers.Analyzers.Length == 1)
                SetMeasBand(new Command(session, "SetMeasBand", analyzers.Analyzers[0].BandIndex));
            // Returns the analyzer snapshot taken before the automatic attach, so its
            // InstrumentState values show the states as they were before that attach.
            return new Connection(token,
                                  analyzers);
        }

        /// <summary>
        /// Releases the instrument on the server first, then forgets the token, so later requests
        /// with it fail in GetSession. Clearing Instrument makes any handler still holding this
        /// session treat it as unconnected, and removing the handler stops further timeout
        /// callbacks into OnSessionTimedOut.
        /// </summary>
        private void Disconnect(APISession session)
        {
            m_bpimServer.Detach(session.Token);
            m_sessions.Remove(session.Token);
            session.Instrument = null;
            session.TimedOut -= OnSessionTimedOut;
        }

        /// <summary>
        /// Runs when a session raises TimedOut. The cast assumes the sender is the session itself.
        /// </summary>
        private void OnSessionTimedOut(object sender, EventArgs e)
        {
            Log("Session has timed out - {0}", ((APISession)sender).Token);
            Disconnect((APISession)sender);
        }

        #region Commands

        /// <summary>
        /// Ends the session on request. The reply still carries the action name, because the
        /// Command object outlives the session's removal.
        /// </summary>
        private Response SetExit(Command command)
        {
            Disconnect(command.Session);
            return new Response(command.Action,
                                "");
        }

        /// <summary>
        /// Select is lazy, and the BatchResponse constructor enumerates it, running each command in
        /// order. RunCommand catches its own exceptions, so one failing command yields an error
        /// Response and the rest of the batch still runs.
        /// </summary>
        private BatchResponse RunBatchCommand(BatchCommand batchCommand)
        {
            return new BatchResponse(batchCommand.Commands.Select(command => RunCommand(command)));
        }

        /// <summary>
        /// Dispatches on the lower-cased action, so 'SetTxFreqs', 'settxfreqs' and 'SETTXFREQS' all
        /// match. The session timer is reset before dispatch, so even an unknown or failing command
        /// keeps the session alive. Any exception from a handler, such as a bad cast or a missing
        /// input, comes back as an error Status carrying the exception text.
        /// </summary>
        private Response RunCommand(Command command)
        {
            try
            {
                command.Session.ResetTimer();
                switch (command.Action.ToLower())
                {
                    case "getversion":
                        return GetVersion(command);
                    case "getinstrumentdef":
                        return GetInstrumentDef(command);
                    case "getproducts":
                        return GetProducts(command);
                    // Setters.
                    case "setalc":
                        // SetAlc, SetImAvg, SetSettlingTime and SetVaHold get an empty response
                        // and change no state, so clients sending them still receive a success
                        // reply.
                        return new Response(command.Action, "");
                    case "setimavg":
                        return new Response(command.Action, "");
                    case "setproducts":
                        return SetProducts(command);
                    case "setsettlingtime":
                        return new Response(command.Action, "");
                    case "settxport":
                        return SetTxPort(command);
                    case "setrxport":
                        return SetRxPort(command);
                    case "setvahold":
                        return new Response(command.Action, "");
                    case "getanalyzers":
                        return GetAnalyzers(command);
                    case "resetpeaks":
                        return ResetPeaks(command);
                    case "setexit":
                        return SetExit(command);
                    case "setinit":
                        return SetInit(command);
                    case "setmeasband":
                        return SetMeasBand(command);
                    case "setmodestandard":
                        return SetModeStandard(command);
                    case "setmodesweeptx":
                        return SetModeSweepTx(command);
                    case "setpreset":
                        return SetPreset(command);
                    case "settimeout":
                        return SetTimeout(command);
                    case "settrigger":
                        return SetTrigger(command);
                    case "getcalinfo":
                        return GetCalInfo(command);
                    case "geterror":
                        return GetError(command);
                    case "getimfreqs":
                        return GetImFreqs(command);
                    case "getimorder":
                        return GetImOrder(command);
                    case "getimpower":
                        return GetImPower(command);
                    case "getimpowerdbc":
                        return GetImPowerDbc(command);
                    case "getimpeakpower":
                        return GetImPeakPower(command);
                    case "getimpeakpowerdbc":
                        return GetImPeakPowerDbc(command);
                    case "getimstatus":
                        return GetImStatus(command);
                    case "getsamples":
                        return GetSamples(command);
                    case "getsweepstep":
                        return GetSweepStep(command);
                    case "gettxsweepranges":
                        return GetTxSweepRanges(command);
                    case "gettestsetdef":
                        return GetTestSetDef(command);
                    case "gettxfreqs":
                        return GetTxFreqs(command);
                    case "gettxon":
                        return GetTxOn(command);
                    case "gettxpower":
                        return GetTxPower(command);
                    case "gettxpowersetpoints":
                        return GetTxPowerSetpoints(command);
                    case "gettxstatus":
                        return GetTxStatus(command);
                    case "gettxrange":
                        return GetTxRange(command);
                    case "getrxrange":
                        return GetRxRange(command);
                    case "setdutport":
                        return SetDutPort(command);
                    case "setimmode":
                        return SetImMode(command);
                    case "setimorder":
                        return SetImOrder(command);
                    case "setpxx":
                        return SetPxx(command);
                    case "setsingleim":
                        return SetSingleIm(command);
                    case "setsweepstep":
                        return SetSweepStep(command);
                    case "settxfreqs":
                        return SetTxFreqs(command);
                    case "settxsweepranges":
                        return SetTxSweepRanges(command);
                    case "settxon":
                        return SetTxOn(command);
                    case "settxpower":
                        return SetTxPower(command);
                    case "addiqa":
                        return AddIQA(command);
                    case "removeiqa":
                        return RemoveIQA(command);
                    case "settestportcableloss":
                        return SetTestPortCableLoss(command);
                    case "gettestportcableloss":
                        return GetTestPortCableLoss(command);
                    case "setmodertf":
                        return SetModeRTF(command);
                    // Actions with an 'rtf.' or 'aisg.' prefix are matched as whole strings. The
                    // dot is part of the name, not a separate routing level.
                    case "rtf.setmeasurements":
                        return SetRTFMeasurements(command);
                    case "rtf.getmeasurements":
                        return GetRTFMeasurements(command);
                    case "rtf.setrlsweeprange":
                        return SetRTFRLSweepRange(command);
                    case "rtf.getrlsweeprange":
                        return GetRTFRLSweepRange(command);
                    case "rtf.settx1freq":
                        return SetRTFFixedToneFreq(command);
                    case "rtf.gettx1freq":
                        return GetRTFFixedToneFreq(command);
                    case "rtf.settx2sweeprange":
                        return SetRTFSweptFrequencyRange(command);
                    case "rtf.gettx2sweeprange":
                        return GetRTFSweptFrequencyRange(command);
                    case "rtf.setvelocityfactor":
                        return SetRTFVelocityFactor(command);
                    case "rtf.getvelocityfactor":
                        return GetRTFVelocityFactor(command);
                    case "rtf.setmaxdistance":
                        return SetRTFMaxDistance(command);
                    case "rtf.getmaxdistance":
                        return GetRTFMaxDistance(command);
                    case "rtf.getdtpsamples":
                        return GetRTFDTPSamples(command);
                    case "rtf.getdtppeak":
                        return GetRTFDTPPeak(command);
                    case "rtf.getrlsamples":
                        return GetRTFRLSamples(command);
                    case "rtf.getrlpeak":
                        return GetRTFRLPeak(command);
                    case "rtf.calibrate":
                        return RTFCalibrateDTP(command);
                    case "rtf.getcalibrated":
                        return RTFGetCalibrated(command);
                    
                    // AISG commands
                    case "aisg.getmodemopened":
                        // Each AISG handler passes the session token to the server and, before
                        // that, returns an error Status when no instrument is attached.
                        return AISGGetModemOpened(command);
                    case "aisg.setmodempower":
                        return AISGSetModemPower(command);
                    case "aisg.getmodempower":
                        return AISGGetModemPower(command);
                    case "aisg.scan":
                        return AISGScan(command);
                    case "aisg.getscanning":
                        return AISGScanning(command);                    
                    case "aisg.getdevices":
                        return GetAISGDevices(command);
                    case "aisg.connectnode":
                        return ConnectAISGNode(command);
                    case "aisg.disconnectnode":
                        return DisconnectAISGNode(command);
                    case "aisg.getantennacount":
                        return AISGGetAntennaCount(command);
                    case "aisg.settilt":
                        return SetAntennaTilt(command);
                    case "aisg.gettilt":
                        return GetAntennaTilt(command);
                    case "aisg.getantennatiltrange":
                        return GetAntennaTiltRange(command);
                    case "aisg.setgain":
                        return SetTMAGain(command);
                    case "aisg.getgain":
                        return GetTMAGain(command);
                    case "aisg.getinfo":
                        return GetAISGInfo(command);
                    case "aisg.getdevicetype":
                        return GetAISGDeviceType(command);
                    case "aisg.getconnectednode":
                        return GetConnectedAISGNode(command);
                    case "aisg.reset":
                        return ResetAISGNode(command);

                    case "getappdatafolder":
                        return GetAppDataFolder(command);
                    default:
                        // An unknown action produces an error Status naming the action as it was
                        // sent, in its original case.
                        return new Response(command.Action, "", new Status(true, 0, String.Format("Command named '{0}' does not exist", command.Action)));
                }
            }
            catch (Exception ex)
            {
                // The Status message carries the exception text with its stack trace. Action is
                // kept so the client can match the error to its command within a batch.
                return new Response(command.Action, "", new Status(true, 0, ex.ToString()));
            }
        }

        /// <summary>
        /// Returns the server's value for the modem as the single output; OutputToXml picks its
        /// element name from its runtime type.
        /// </summary>
        private Response AISGGetModemOpened(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            return new Response(command.Action, "", m_bpimServer.AISGModemOpened(command.Session.Token));
        }

        /// <summary>
        /// Logs the request on the instrument, then parses the first input as a ModemPowerChannel
        /// name ignoring case, so 'rf' and 'RF' both match.
        /// </summary>
        private Response AISGSetModemPower(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            // Writes the action and its inputs, joined by ', ', to the instrument's own log, e.g.
            // '[API] SetTxFreqs - 1850, 1930'. Most state-changing handlers do this; the read-only
            // getters do not.
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));
            ModemPowerChannel channel;
            // The (string) cast requires a String input; an Integer input throws
            // InvalidCastException before TryParse runs.
            if (Enum.TryParse(((string)command.Inputs[0]), true, out channel))
            {
                m_bpimServer.SetAISGModemPower(command.Session.Token, channel);
                return new Response(command.Action, "");
            }
            else
                return new Response(command.Action, "", new Status(true, 0, "Invalid AISG Power Channel selection. valid values are Off, RS485 or RF"));
        }

        /// <summary>
        /// Converts the server's enum value to its name and wraps it in an explicit array, so it
        /// becomes one String output.
        /// </summary>
        private Response AISGGetModemPower(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));            
            return new Response(command.Action, "", new object[] { m_bpimServer.GetAISGModemPower(command.Session.Token).ToString() });
        }

        /// <summary>
        /// Returns as soon as ScanAISG returns. The scanning state is queried separately through
        /// the aisg.getscanning action.
        /// </summary>
        private Response AISGScan(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));
            m_bpimServer.ScanAISG(command.Session.Token);
            return new Response(command.Action, "");
        }

        private Response AISGScanning(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            return new Response(command.Action, "", m_bpimServer.GetScanningAISG(command.Session.Token));
        }

        private Response GetAISGDevices(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));            
            return new Response(command.Action, "", m_bpimServer.GetAISGDevices(command.Session.Token));
        }

        /// <summary>
        /// The first input names the node and must be a String; the server receives it unchanged,
        /// together with the session token.
        /// </summary>
        private Response ConnectAISGNode(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));
            m_bpimServer.ConnectAISGNode(command.Session.Token, (string)command.Inputs[0]);
            return new Response(command.Action, "");
        }

        /// <summary>
        /// Takes no inputs; only the session token identifies which node connection the server
        /// drops.
        /// </summary>
        private Response DisconnectAISGNode(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));
            m_bpimServer.DisconnectAISGNode(command.Session.Token);
            return new Response(command.Action, "");
        }

        private Response AISGGetAntennaCount(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));            
            return new Response(command.Action, "", m_bpimServer.GetNumberAntennas(command.Session.Token));
        }

        private Response SetAntennaTilt(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));
            m_bpimServer.SetAntennaTilt(command.Session.Token, Convert.ToByte(command.Inputs[0]), Convert.ToDouble(command.Inputs[1], CultureInfo.InvariantCulture));
            return new Response(command.Action, "");
        }

        /// <summary>
        /// Uses the same byte conversion for the antenna number as SetAntennaTilt, so the number
        /// must fit 0..255.
        /// </summary>
        private Response GetAntennaTilt(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            return new Response(command.Action, "", m_bpimServer.GetAntennaTilt(command.Session.Token, Convert.ToByte(command.Inputs[0])));
        }               
        
        private Response GetAntennaTiltRange(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            return new Response(command.Action, "", m_bpimServer.GetAntennaTiltRange(command.Session.Token, Convert.ToByte(command.Inputs[0])));
        }        

        /// <summary>
        /// Mirrors SetAntennaTilt: a byte-sized device number and an invariant-culture double for
        /// the gain.
        /// </summary>
        private Response SetTMAGain(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));
            m_bpimServer.SetTMAGain(command.Session.Token, Convert.ToByte(command.Inputs[0]), Convert.ToDouble(command.Inputs[1], CultureInfo.InvariantCulture));
            return new Response(command.Action, "");
        }

        private Response GetTMAGain(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            return new Response(command.Action, "", m_bpimServer.GetTMAGain(command.Session.Token, Convert.ToByte(command.Inputs[0])));
        }

        private Response GetAISGInfo(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            return new Response(command.Action, "", m_bpimServer.GetAISGInfo(command.Session.Token));
        }

        private Response GetAISGDeviceType(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            return new Response(command.Action, "", m_bpimServer.GetAISGDeviceType(command.Session.Token));
        }

        private Response GetConnectedAISGNode(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));            
            return new Response(command.Action, "", m_bpimServer.GetConnectedAISGNode(command.Session.Token));
        }

        /// <summary>
        /// Logged like the other state changes; the server's reset result is returned as the
        /// output.
        /// </summary>
        private Response ResetAISGNode(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));
            return new Response(command.Action, "", m_bpimServer.ResetAISGNode(command.Session.Token));
        }        

        /// <summary>
        /// Needs no attached instrument, so it works right after connecting.
        /// </summary>
        private Response GetVersion(Command command)
        {
            return new Response(command.Action,
                                "",
                                SoftwareInfo.Version);
        }

        /// <summary>
        /// Describes the attached instrument as one XML tree, which OutputToXml places inside a
        /// String output element.
        /// </summary>
        private Response GetInstrumentDef(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));

            // Get the device serial numbers.
            string serialNumbers;
            // Trace instruments report the front-end and transceiver serials joined by a comma,
            // e.g. 'A1,B2'; other types report only the transceiver serial.
            if (command.Session.Instrument.InstrumentType == InstrumentType.Trace)
                serialNumbers = string.Format("{0},{1}", command.Session.Instrument.BPIM.FrontEnd.SerialNumber, command.Session.Instrument.BPIM.Transceiver.SerialNumber);
            else
                serialNumbers = command.Session.Instrument.BPIM.Transceiver.SerialNumber;

            // Get the instrument name.
            var name = m_bpimServer.SystemConfiguration.Instruments[command.Session.Instrument.ID].Name;

            // Get the RxBand configurations.
            var rxBands = command.Session.Instrument.BPIM.FrontEnd.Configuration.RxBands;

            // Get the TxBand configurations.
            var txBands = command.Session.Instrument.BPIM.FrontEnd.Configuration.TxBands;

            // Band limits are stored in kHz and divided by 1000.0, so 1805000 kHz appears as 1805
            // MHz. Port lists are space-separated. Every Tx band must define ranges for both Tx1
            // and Tx2, because both are indexed.
            return new Response(command.Action,
                                "",
                                new XElement(NS + "Instrument",
                                             new XElement(NS + "Name", name),
                                             new XElement(NS + "Model", command.Session.Instrument.BPIM.Model),
                                             new XElement(NS + "SerialNumber", serialNumbers),
                                             new XElement(NS + "IMProductSide", command.Session.Instrument.BPIM.Transceiver.Configuration.Rx.ProductSide),
                                             new XElement(NS + "Receiver", rxBands.Select(rxBand => new XElement(NS + "Band",
                                                                                                                 new XElement(NS + "Name", rxBand.Key),
                                                                                                                 new XElement(NS + "Fstart_MHz", rxBand.Value.FrequencyRange_kHz.Start / 1000.0),
                                                                                                                 new XElement(NS + "Fstop_MHz", rxBand.Value.FrequencyRange_kHz.End / 1000.0),
                                                                                                                 new XElement(NS + "Ports", string.Join(" ", rxBand.Value.Ports))))),
                                             new XElement(NS + "Transmitter", txBands.Select(txBand => new XElement(NS + "Band",
                                                                                                                    new XElement(NS + "Name", txBand.Key),
                                                                                                                    new XElement(NS + "Tx1",
                                                                                                                                 new XElement(NS + "Fstart_MHz", txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1].Start / 1000.0),
                                                                                                                                 new XElement(NS + "Fstop_MHz", txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1].End / 1000.0)),
                                                                                                                    new XElement(NS + "Tx2",
                                                                                                                                 new XElement(NS + "Fstart_MHz", txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2].Start / 1000.0),
                                                                                                                                 new XElement(NS + "Fstop_MHz", txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2].End / 1000.0)),
                                                                                                                    new XElement(NS + "Ports", string.Join(" ", txBand.Value.Ports)))))));
        }

        /// <summary>
        /// Names of the active products in the order the production state lists them, one String
        /// output each.
        /// </summary>
        private Response GetProducts(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));

            return new Response(command.Action,
                                "",
                                command.Session.Instrument.ProductionState.Products.Select(product => product.Name));
        }

        /// <summary>
        /// Replaces the product list with the named products in input order. Each input must be a
        /// String.
        /// </summary>
        private Response SetProducts(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));
            // Configure clears cached samples before applying the change, so the next SetTrigger
            // starts a fresh measurement with the new products.
            return Configure(command, new ModeConfiguration()
                                          {
                                              Products = command.Inputs.Select(input => Product.ByName((string)input))
                                                                       .ToList(),
                                          });
        }

        /// <summary>
        /// Sets the transmit port either for every Tx band that offers it (one input) or for one
        /// named band (two inputs: band name, then port).
        /// </summary>
        private Response SetTxPort(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));

            FrontPort port;
            // Works on a copy of the current band-to-port map, so unchanged bands go to Configure
            // with their present ports and the production state's own dictionary is not modified
            // here.
            var txPorts = new Dictionary<string, FrontPort>(command.Session.Instrument.ProductionState.TxPorts);

            // With one input the port name, such as 'Port2', applies to all bands. The
            // Enum.TryParse overload used here is case-sensitive, unlike the one in
            // AISGSetModemPower, so 'port2' is rejected.
            if (command.Inputs.Length == 1)
            {
                // NOTE: Crafted for SG-114
                //  Apply to all bands.
                if (!Enum.TryParse((string)command.Inputs[0], out port))
                    return new Response(command.Action,
                                        "",
                                        new Status(true,
                                                   0,
                                                   "Invalid Port selection. valid values are Port1 or Port2"));
                // A band without the chosen port keeps its current port rather than failing. With
                // bands A {Port1, Port2} and B {Port1}, input 'Port2' moves only A.
                foreach (var band in command.Session.Instrument.BPIM.FrontEnd.Configuration.TxBands)
                    if (band.Value.Ports.Contains(port))
                        txPorts[band.Key] = port;
            }
            else
            {
                // NOTE: Crafted for the new switch matrix
                //  Apply to specific band.
                if (!Enum.TryParse((string)command.Inputs[1], out port))
                    return new Response(command.Action,
                                        "",
                                        new Status(true,
                                                   0,
                                                   "Invalid Port selection. valid values are Port1 or Port2"));
                // With two inputs the band name comes first. It is checked against the front end's
                // Tx bands, then against that band's ports, before the map is changed.
                var txBandName = (string)command.Inputs[0];
                if (!command.Session.Instrument.BPIM.FrontEnd.Configuration.TxBands.ContainsKey(txBandName))
                    return new Response(command.Action,
                                        "",
                                        new Status(true,
                                                   0,
                                                   "Invalid Band selection. Please use the GetInstrumentDef command to get the instrument's bands"));
                if (!command.Session.Instrument.BPIM.FrontEnd.Configuration.TxBands[txBandName].Ports.Contains(port))
                    return new Response(command.Action,
                                        "",
                                        new Status(true,
                                                   0,
                                                   "The selected band is not available on the selected port. Please use the GetInstrumentDef command to get the instrument's bands"));

                txPorts[txBandName] = port;
            }
            
            return Configure(command, new ModeConfiguration()
                                          {
                                              TxPorts = txPorts,                                            
                                          });
        }

        /// <summary>
        /// Receive-side twin of SetTxPort: it edits a copy of the Rx band-to-port map, with the
        /// same one-input and two-input forms and the same case-sensitive port parsing.
        /// </summary>
        private Response SetRxPort(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));

            var rxPorts = new Dictionary<string, FrontPort>(command.Session.Instrument.ProductionState.RxPorts);

            FrontPort port;
            if (command.Inputs.Length == 1)
            {
                // NOTE: Crafted for SG-114
                //  Apply to all bands.
                if (!Enum.TryParse((string)command.Inputs[0], out port))
                    return new Response(command.Action,
                                        "",
                                        new Status(true,
                                                   0,
                                                   "Invalid Port selection. valid values are Port1 or Port2"));
                // As for Tx bands, an Rx band without the requested port keeps its current port.
                foreach (var band in command.Session.Instrument.BPIM.FrontEnd.Configuration.RxBands)
                    if (band.Value.Ports.Contains(port))
                        rxPorts[band.Key] = port;
            }
            else
            {
                // NOTE: Crafted for the new switch matrix
                //  Apply to specific band.
                if (!Enum.TryParse((string)command.Inputs[1], out port))
                    return new Response(command.Action,
                                        "",
                                        new Status(true,
                                                   0,
                                                   "Invalid Port selection. valid values are Port1 or Port2"));
                var rxBandName = (string)command.Inputs[0];
                if (!command.Session.Instrument.BPIM.FrontEnd.Configuration.RxBands.ContainsKey(rxBandName))
                    return new Response(command.Action,
                                        "",
                                        new Status(true,
                                                   0,
                                                   "Invalid Band selection. Please use the GetInstrumentDef command to get the instrument's bands"));
                if (!command.Session.Instrument.BPIM.FrontEnd.Configuration.RxBands[rxBandName].Ports.Contains(port))
                    return new Response(command.Action,
                                        "",
                                        new Status(true,
                                                   0,
                                                   "The selected band is not available on the selected port. Please use the GetInstrumentDef command to get the instrument's bands"));

                rxPorts[rxBandName] = port;
            }

            return Configure(command, new ModeConfiguration()
                                          {
                                              RxPorts = rxPorts,
                                          });
        }

        /// <summary>
        /// Lists all configured instruments with their states. It needs no attached instrument, so
        /// a client can pick one before calling SetMeasBand.
        /// </summary>
        private Response GetAnalyzers(Command command)
        {
            return new Response(command.Action,
                                "",
                                GetAnalyzers());
        }

        /// <summary>
        /// Asks the server to reset peaks for this session's instrument; the reply has no outputs.
        /// </summary>
        private Response ResetPeaks(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));
            m_bpimServer.ResetPeaks(command.Session.Token);
            return new Response(command.Action, "");
        }

        /// <summary>
        /// Does nothing beyond the timer reset in RunCommand; the reply has no outputs.
        /// </summary>
        private Response SetInit(Command command)
        {
            return new Response(command.Action, "");
        }

        /// <summary>
        /// Switches the session to the instrument whose configuration key is the first input, an
        /// Integer. Steps in order: detach from any current instrument; attach and confirm the
        /// server lists this token as a client; make this client master and locked in Time mode;
        /// drop cached sweep data; apply a Production configuration. Session.Instrument is assigned
        /// last, so until then handlers that check it treat the session as unconnected.
        /// </summary>
        private Response SetMeasBand(Command command)
        {
            // Automatically detach from instrument.
           if (command.Session.Instrument != null)
            {
                Log("Session {0} - Detaching from instrument: {1}", command.Session.Token, command.Session.Instrument.BPIM.Model);
                m_bpimServer.Detach(command.Session.Token);
                command.Session.Instrument = null;
            }

            // Always true here, because the block above clears Instrument, so every call attempts
            // an attach.
            if (command.Session.Instrument == null)
            {
                // A Double input fails this unboxing cast; only an Integer works, such as the
                // BandIndex value that Connect passes.
                int id = (int)command.Inputs[0];

                // Rejects ids absent from the system configuration before any attach is attempted.
                // GetAnalyzers reports the valid ids in the BandIndex attribute.
                if (!m_bpimServer.SystemConfiguration.Instruments.Keys.Contains(id))
                    return new Response(command.Action, "", new Status(true, 0, "Invalid instrument Id. Use the GetAnalyzers command to get a list of instruments."));
                m_bpimServer.Attach(command.Session.Token, id);
                // Attach returns no result here, so success is checked afterwards: the instrument
                // must now be running on the server and must list this session's token among its
                // clients.
                if (!m_bpimServer.Instruments.ContainsKey(id) || !m_bpimServer.Instruments[id].Clients.Contains(command.Session.Token))
                    return new Response(command.Action, "", new Status(true, 0, String.Format("Failed to start the instrument - ID: {0}", id)));

                // Set some client specific variables.
                m_bpimServer.SetMaster(command.Session.Token, true);
                m_bpimServer.SetLocked(command.Session.Token, true);
                m_bpimServer.SetMode(command.Session.Token, ModeID.Time);

                // Clears measurement and sample references left from the previous instrument,
                // under the session lock.
                SweepStopping(command.Session);

                // Try configuration again if it fails.  This could happen if the last instrument configured FStart or FStop.
                if (!m_bpimServer.Configure(command.Session.Token, new ModeConfiguration { Use = Use.Production }).Configured)
                {
                    // ResetState returns the instrument to its defaults so the second Configure
                    // starts from a valid state; the result of that second attempt is not checked.
                    Log("The selected instrument's configuration is invalid. Resetting to defaults.");
                    m_bpimServer.ResetState(command.Session.Token);
                    m_bpimServer.Configure(command.Session.Token, new ModeConfiguration { Use = Use.Production });
                }

                // Taken from the server's running instruments, not from the system configuration,
                // so later handlers reach the live device objects.
                command.Session.Instrument = m_bpimServer.Instruments[id];

                Log("Session {0} - Attached to instrument: {1}", command.Session.Token, command.Session.Instrument.BPIM.Model);
            }

            return new Response(command.Action, "");
        }

        /// <summary>
        /// Clears every cached sample, counter and RTF result so no data from another mode can be
        /// read back, then selects Time mode.
        /// </summary>
        private Response SetModeStandard(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));
            command.Session.Samples = null;
            command.Session.Sample = null;
            command.Session.SampleCount = 0;
            command.Session.SampleTotal = 0;
            command.Session.RTFSamples = null;

            m_bpimServer.SetMode(command.Session.Token, ModeID.Time);

            return new Response(command.Action, "");
        }

        /// <summary>
        /// Enters PIM sweep mode. All inputs are optional: a step in MHz, a new start for the Tx1
        /// sweep range in MHz, a new end for the Tx2 sweep range in MHz, and a Boolean that turns
        /// on full-sweep collection.
        /// </summary>
        private Response SetModeSweepTx(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));
            command.Session.Samples = null;
            command.Session.Sample = null;
            command.Session.SampleCount = 0;
            command.Session.SampleTotal = 0;
            command.Session.RTFSamples = null;

            m_bpimServer.SetMode(command.Session.Token, ModeID.PIM);
            // Set before any input is read, so a call without the fourth input always returns to
            // step-by-step sampling.
            command.Session.FullSweep = false;

            // f,f,f (Step, TX1_Stop, TX2_Start)
            // SweepRange is automatically recalculated.  This is less efficient, but easier to do in terms of code.
            if (command.Inputs.Length >= 3)
            {
                command.Session.FullSweep = false;
                // Only one end of each range changes; the other end keeps its current value.
                // Inputs 0.1, 1930.0 and 1990.0 give a 100 kHz step, Tx1 from 1930000 kHz to its
                // present end, and Tx2 from its present start to 1990000 kHz.
                var configureResponse = Configure(command, new ModeConfiguration
                                   {
                                       SweepStep_kHz = (double)command.Inputs[0] * 1000.0,
                                       Tx1SweepRange_kHz = new Range((double)command.Inputs[1] * 1000.0, command.Session.Instrument.ProductionState.Tx[TransmitterID.Tx1].SweepRange_kHz.End),
                                       Tx2SweepRange_kHz = new Range(command.Session.Instrument.ProductionState.Tx[TransmitterID.Tx2].SweepRange_kHz.Start, (double)command.Inputs[2] * 1000.0),
                                   });
                // Any Status ends the call before FullSweep can be set, including one from a
                // rejected configuration whose Error flag is false.
                if (configureResponse.Outputs.OfType<Status>().Any())
                    return configureResponse;
            }

            // b (Boolean for FullSweep)
            if (command.Inputs.Length >= 4 && (bool)command.Inputs[3])
                command.Session.FullSweep = true;

            return new Response(command.Action, "");
        }

        /// <summary>
        /// Restores the server's default state for this session. Only the Samples collection is
        /// cleared; the single Sample and the counters stay as they were.
        /// </summary>
        private Response SetPreset(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));
            command.Session.Samples = null;

            m_bpimServer.ResetState(command.Session.Token);

            return new Response(command.Action, "");
        }

        /// <summary>
        /// The timeout arrives in seconds as an Integer and is stored in milliseconds, so 30
        /// becomes 30000. The timer restarts here so the new length counts from now, not from the
        /// reset RunCommand already made with the old length.
        /// </summary>
        private Response SetTimeout(Command command)
        {
            command.Session.Timeout_ms = (int)command.Inputs[0] * 1000;
            command.Session.ResetTimer();
            return new Response(command.Action, "");
        }

        /// <summary>
        /// Three String inputs in order: address, model, name. No attached instrument is needed;
        /// the server receives them with the session token.
        /// </summary>
        private Response AddIQA(Command command)
        {
            string ipAddress = (string)command.Inputs[0];
            string model = (string)command.Inputs[1];
            string name = (string)command.Inputs[2];

            m_bpimServer.AddIQA(command.Session.Token, ipAddress, model, name);
            return new Response(command.Action, "");
        }

        /// <summary>
        /// One String input: the address given to AddIQA.
        /// </summary>
        private Response RemoveIQA(Command command)
        {
            string ipAddress = (string)command.Inputs[0];

            m_bpimServer.RemoveIQA(command.Session.Token, ipAddress);
            return new Response(command.Action, "");
        }

        /// <summary>
        /// Enters RTF mode only on non-Trace instruments whose transceiver supports at least one
        /// RTF module and has one linked. If any check fails, mode and samples stay unchanged,
        /// because they are cleared only after all checks pass.
        /// </summary>
        private Response SetModeRTF(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));
            if (command.Session.Instrument.InstrumentType == InstrumentType.Trace)
                return new Response(command.Action, "", new Status(true, 0, "RTF Mode is not supported by BPIM instruments"));

            if (command.Session.Instrument.BPIM.Transceiver.SupportedRTFs.Count == 0)
                return new Response(command.Action, "", new Status(true, 0, "This instrument does not support any RTF modules"));
            if (string.IsNullOrEmpty(command.Session.Instrument.BPIM.Transceiver.LinkedRTFSerial))
                return new Response(command.Action, "", new Status(true, 0, "This instrument does not have a linked RTF module. Please link one via the PIM Portal interface"));
                
            command.Session.Samples = null;
            command.Session.Sample = null;
            command.Session.SampleCount = 0;
            command.Session.SampleTotal = 0;
            command.Session.RTFSamples = null;

            m_bpimServer.SetMode(command.Session.Token, ModeID.RTF);

            return new Response(command.Action, "");
        }

        /// <summary>
        /// Takes start and end in MHz and stores them in kHz, so 700.0 and 960.0 become 700000 and
        /// 960000.
        /// </summary>
        private Response SetRTFRLSweepRange(Command command)        
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));
            if (command.Session.Instrument.InstrumentType == InstrumentType.Trace)
                return new Response(command.Action, "", new Status(true, 0, "RTF Mode is not supported by BPIM instruments"));
            return Configure(command, new ModeConfiguration
            {
                RTFRLFrequencyRange_kHz = new Range((double)command.Inputs[0] * 1000.0, (double)command.Inputs[1] * 1000.0)
            });            
        }

        /// <summary>
        /// Reads the same range back from the production state, converted to MHz.
        /// </summary>
        private Response GetRTFRLSweepRange(Command command)        
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            if (command.Session.Instrument.InstrumentType == InstrumentType.Trace)
                return new Response(command.Action, "", new Status(true, 0, "RTF Mode is not supported by BPIM instruments"));
            return new Response(command.Action,
                                "MHz",                                     
                                command.Session.Instrument.ProductionState.RTF.RTFRLFrequencyRange_kHz.Start / 1000.0,
                                command.Session.Instrument.ProductionState.RTF.RTFRLFrequencyRange_kHz.End / 1000.0);
        }

        /// <summary>
        /// The first output is the RL-sweep flag as a Boolean, followed by one String per selected
        /// RTF IM product, the same layout rtf.setmeasurements takes as input.
        /// </summary>
        private Response GetRTFMeasurements(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            if (command.Session.Instrument.InstrumentType == InstrumentType.Trace)
                return new Response(command.Action, "", new Status(true, 0, "RTF Mode is not supported by BPIM instruments"));
            List<object> measurements = new List<object>();

            measurements.Add(command.Session.Instrument.ProductionState.RTF.RTFPerformRLSweep);

            foreach (var item in command.Session.Instrument.ProductionState.RTF.RTFIMProducts)
            {
                measurements.Add(item.Name);
            }            

            return new Response(command.Action,
                                "",
                                measurements);
        }

        /// <summary>
        /// Inputs are a Boolean RL-sweep flag followed by any number of product names. Validation
        /// runs in two passes: every name must resolve through Product.ByName, then every resolved
        /// product must appear in the product list for the transceiver's RTF model. The
        /// configuration is sent only when both passes succeed.
        /// </summary>
        private Response SetRTFMeasurements(Command command)        
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));
            if (command.Session.Instrument.InstrumentType == InstrumentType.Trace)
                return new Response(command.Action, "", new Status(true, 0, "RTF Mode is not supported by BPIM instruments"));

            // With zero inputs there is no RL flag to cast, so the call is answered with an error
            // instead.
            if (command.Inputs.Length < 1)
                return new Response(command.Action,
                                    "",
                                    new Status(true,
                                               0,
                                                "At least one parameter is required for this command"));

            bool rlSweep = (bool)command.Inputs[0];

            // The allowed products come from the transceiver's RTF configuration for its model;
            // both error messages quote this list.
            var validProducts =
                command.Session.Instrument.BPIM.Transceiver.Configuration.RTF[command.Session.Instrument.BPIM.Transceiver.RangerModel].Products;

            List<Product> rtfIMProducts = new List<Product>();

            try
            {
                // Starts at 1 because input 0 is the RL flag. With only that input, the product
                // list stays empty and the RL sweep can run alone.
                for (int i = 1; i < command.Inputs.Length; i++)
                {
                    Product product = Product.ByName((string)command.Inputs[i]);
                    if (product != null)
                        rtfIMProducts.Add(product);
                    else
                        return new Response(command.Action,
                                    "",
                                    new Status(true,
                                                0,
                                                string.Format("{0} is not a valid IM product. Valid products are {1}", ((string)command.Inputs[i]), string.Join(",", validProducts))));
                }
            }
            catch (Exception ex)
            {
                // ByName or the String cast may throw; only the exception message, not the stack
                // trace, goes back to the client.
                return new Response(command.Action,
                                    "",
                                    new Status(true,
                                               0,
                                                ex.Message));
            }

            foreach (var rtfIMProduct in rtfIMProducts)
            {
                if (!validProducts.Contains(rtfIMProduct.Name))
                    return new Response(command.Action,
                                    "",
                                    new Status(true,
                                                0,
                                                string.Format("IM Product {0} is not supported in RTF mode. Valid products are {1}", rtfIMProduct.Name, string.Join(",", validProducts))));
            }

            return Configure(command, new ModeConfiguration()
            {
                RTFPerformRLSweep = rlSweep,
                RTFIMProducts = rtfIMProducts
            });
        }

        /// <summary>
        /// The fixed tone is given in MHz and stored in kHz.
        /// </summary>
        private Response SetRTFFixedToneFreq(Command command)        
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));
            if (command.Session.Instrument.InstrumentType == InstrumentType.Trace)
                return new Response(command.Action, "", new Status(true, 0, "RTF Mode is not supported by BPIM instruments"));
            return Configure(command, new ModeConfiguration
            {
                RTFFixedToneFrequency_kHz = (double)command.Inputs[0] * 1000.0
            });
        }

        private Response GetRTFFixedToneFreq(Command command)        
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            if (command.Session.Instrument.InstrumentType == InstrumentType.Trace)
                return new Response(command.Action, "", new Status(true, 0, "RTF Mode is not supported by BPIM instruments"));
            return new Response(command.Action,
                                "MHz",
                                command.Session.Instrument.ProductionState.RTF.RTFFixedToneFrequency_kHz / 1000.0);
        }

        /// <summary>
        /// Start and end of the swept tone range are given in MHz and stored in kHz.
        /// </summary>
        private Response SetRTFSweptFrequencyRange(Command command)        
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));
            if (command.Session.Instrument.InstrumentType == InstrumentType.Trace)
                return new Response(command.Action, "", new Status(true, 0, "RTF Mode is not supported by BPIM instruments"));
            return Configure(command, new ModeConfiguration
            {                
                RTFSweptFrequencyRange_kHz = new Range((double)command.Inputs[0] * 1000.0, (double)command.Inputs[1] * 1000.0),
            });
        }

        private Response GetRTFSweptFrequencyRange(Command command)        
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            if (command.Session.Instrument.InstrumentType == InstrumentType.Trace)
                return new Response(command.Action, "", new Status(true, 0, "RTF Mode is not supported by BPIM instruments"));            

            return new Response(command.Action,
                                "MHz",
                                command.Session.Instrument.ProductionState.RTF.RTFSweptFrequencyRange_kHz.Start / 1000.0,
                                command.Session.Instrument.ProductionState.RTF.RTFSweptFrequencyRange_kHz.End / 1000.0);
        }

        /// <summary>
        /// The maximum distance stays in metres. The DTP and RL sample and peak getters exclude
        /// points at or beyond it.
        /// </summary>
        private Response SetRTFMaxDistance(Command command)        
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));
            if (command.Session.Instrument.InstrumentType == InstrumentType.Trace)
                return new Response(command.Action, "", new Status(true, 0, "RTF Mode is not supported by BPIM instruments"));
            return Configure(command, new ModeConfiguration
            {                
                RTFMaxDistance_m = (double)command.Inputs[0]
            });
        }

        private Response GetRTFMaxDistance(Command command)        
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            if (command.Session.Instrument.InstrumentType == InstrumentType.Trace)
                return new Response(command.Action, "", new Status(true, 0, "RTF Mode is not supported by BPIM instruments"));
            return new Response(command.Action,
                                "m",
                                command.Session.Instrument.ProductionState.RTF.RTFMaxDistance_m);
        }

        /// <summary>
        /// Requires a Double above 0 and at most 1. The unboxing cast has its own try so that a
        /// wrong type gets the same range message: Integer 1 is rejected, Double 1.0 is accepted,
        /// and 0.0 or 1.2 fail the range test.
        /// </summary>
        private Response SetRTFVelocityFactor(Command command)        
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            if (command.Session.Instrument.InstrumentType == InstrumentType.Trace)
                return new Response(command.Action, "", new Status(true, 0, "RTF Mode is not supported by BPIM instruments"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));
            if (command.Inputs.Length < 1)
                return new Response(command.Action,
                                    "",
                                    new Status(true,
                                               0,
                                                "This command needs 1 parameter (Double) for Velocity Factor"));
            double vf = 0;
            try
            {
                vf = (double)command.Inputs[0];
            }
            catch
            {
                return new Response(command.Action,
                                    "",
                                    new Status(true,
                                               0,
                                                "Invalid Velocity Factor value. Valid input range for velocity factor is: 0 < VF <= 1.0"));
            }

            if ((vf <= 0) || (vf > 1.0))
                return new Response(command.Action,
                                    "",
                                    new Status(true,
                                               0,
                                                "Invalid Velocity Factor value. Valid input range for velocity factor is: 0 < VF <= 1.0"));


            return Configure(command, new ModeConfiguration
            {                
                RTFVelocityFactor = vf
            });            
        }

        private Response GetRTFVelocityFactor(Command command)        
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            if (command.Session.Instrument.InstrumentType == InstrumentType.Trace)
                return new Response(command.Action, "", new Status(true, 0, "RTF Mode is not supported by BPIM instruments"));
            return new Response(command.Action,
                                    "",                                        
                                    command.Session.Instrument.ProductionState.RTF.RTFVelocityFactor);            
        }

        /// <summary>
        /// Starts DTP calibration and blocks the request until it finishes. DtpCalDone is reset
        /// first so a signal left from an earlier run is not taken as completion. The loop then
        /// waits once per selected IM product, resetting after each signal so the next wait blocks
        /// again. A non-empty DtpCalibrationMessage after any signal, or an exception, ends the
        /// call with that message as an error Status.
        /// </summary>
        private Response RTFCalibrateDTP(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            if (command.Session.Instrument.InstrumentType == InstrumentType.Trace)
                return new Response(command.Action, "", new Status(true, 0, "RTF Mode is not supported by BPIM instruments"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));
            command.Session.DtpCalDone.Reset();

            try
            {
                if (!m_bpimServer.CalibrateDTP(command.Session.Token))
                {
                    return new Response(command.Action,
                                    "",
                                    new Status(true,
                                               0,
                                                "DTP Calibration not started successfully, Please check settings"));
                }
                else
                {
                    // waits for calibration for each IM order                    
                    for (int i = 0; i < command.Session.Instrument.ProductionState.RTF.RTFIMProducts.Count; i++)
                    {
                        // WaitOne has no timeout, so the request thread stays here until the event
                        // is signalled. With two RTF IM products the loop waits twice.
                        command.Session.DtpCalDone.WaitOne();

                        if (!string.IsNullOrEmpty(command.Session.DtpCalibrationMessage))
                            return new Response(command.Action, "", new Status(true, 0, command.Session.DtpCalibrationMessage));

                        // write progress
                        Console.WriteLine("[APIServer] DTP Calibration {0} of {1}",
                            (i+1), command.Session.Instrument.ProductionState.RTF.RTFIMProducts.Count);

                        command.Session.DtpCalDone.Reset();
                    }
                }
            }
            catch (Exception ex)
            {
                // Stored in the session field so the check below reports it the same way as a
                // message set during calibration.
                command.Session.DtpCalibrationMessage = ex.Message;
            }

            if (!string.IsNullOrEmpty(command.Session.DtpCalibrationMessage))
                return new Response(command.Action, "", new Status(true, 0, command.Session.DtpCalibrationMessage));

            return new Response(command.Action,
                                "");
        }

        /// <summary>
        /// Polls the server for this session and returns only the RTF calibrated flag.
        /// </summary>
        private Response RTFGetCalibrated(Command command)
        {
            PollData poll = m_bpimServer.Poll(command.Session.Token);            

            return new Response(command.Action,
                                "",
                                new object[]
                                {
                                    poll.Rtf.Calibrated
                                });
        }

        /// <summary>
        /// Returns the stored DTP samples closer than the maximum distance, renumbered 1..n. A null
        /// RTFSamples, meaning no RTF trigger since the last mode change, gives an empty response.
        /// </summary>
        private Response GetRTFDTPSamples(Command command)        
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            if (command.Session.Instrument.InstrumentType == InstrumentType.Trace)
                return new Response(command.Action, "", new Status(true, 0, "RTF Mode is not supported by BPIM instruments"));
            if (command.Session.RTFSamples == null)
                return new Response(command.Action, "");

            // Used only as an ordered list. A BlockingCollection's default queue keeps samples in
            // insertion order.
            BlockingCollection<RTFSample> sampleArray = new BlockingCollection<RTFSample>();

            // filter values for max distance
            foreach (var sample in command.Session.RTFSamples)
            {
                if (sample.Type == MeasurementType.DTP)
                {
                    // The comparison is strict: with a 100 m limit, samples at 10 m and 50 m are
                    // kept and one at exactly 100 m is dropped.
                    if (sample.Distance_m < command.Session.Instrument.ProductionState.RTF.RTFMaxDistance_m)
                        sampleArray.Add(sample);
                }
            }

            // construct the total and count
            int count = 1;
            // Count and Total are written on the shared sample objects, so this renumbering
            // replaces the totals SetTrigger set and stays on the stored samples. Two kept samples
            // become 1 of 2 and 2 of 2.
            foreach(var item in sampleArray)
            {
                item.Count = count;
                item.Total = sampleArray.Count;

                count++;
            }

            return new Response(command.Action,
                                "",
                                sampleArray);
        }

        /// <summary>
        /// Finds the strongest DTP point within the maximum distance across every non-RL series of
        /// the latest RTF measurement. Outputs, in order: distance, power in dBm, power in dBc,
        /// product name. With no qualifying point the defaults 0, -200, -200 and 'IM3L' are
        /// returned.
        /// </summary>
        private Response GetRTFDTPPeak(Command command)        
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            if (command.Session.Instrument.InstrumentType == InstrumentType.Trace)
                return new Response(command.Action, "", new Status(true, 0, "RTF Mode is not supported by BPIM instruments"));

            MeasurementData measurements = m_bpimServer.GetMeasurements(command.Session.Token)[ModeID.RTF];
            // -200 acts as the floor, so only points above -200 dBm can become the peak.
            double max = -200;
            double maxPimPower_dBc = -200;
            double maxRangePos = 0;
            string product_Name = "IM3L";
            if (measurements != null && measurements.Points.Count > 0)
            {
                foreach (var metaData in measurements.Metadata)
                {
                    // eliminate RL sweep sample
                    if (metaData.Value.Type != MeasurementType.RL)
                    {
                        // calculate peak point for DTP data                        
                        foreach (var point in measurements.Points[metaData.Key].Items)
                        {
                            // Strict > keeps the first of several equal peaks. The dBc value uses
                            // the Tx1 and Tx2 powers recorded with that same point, not the
                            // current settings.
                            if ((point.Y > max) && (point.X < command.Session.Instrument.ProductionState.RTF.RTFMaxDistance_m))
                            {
                                max = point.Y;
                                maxPimPower_dBc = PIMUnitConverter.ToDBc(point.Y,
                                                                         point.Tx[TransmitterID.Tx1].Power_dBm,
                                                                         point.Tx[TransmitterID.Tx2].Power_dBm);
                                maxRangePos = point.X;
                                // The name comes from the series the point belongs to, so the
                                // output identifies which IM product peaked.
                                product_Name = measurements.Metadata[metaData.Key].Product.Name;
                            }
                        }
                    }
                }
            }
            return new Response(command.Action,
                               "",
                                maxRangePos,
                                max,
                                maxPimPower_dBc,
                                product_Name);
            
        }

        /// <summary>
        /// RL counterpart of GetRTFDTPSamples, with the same strict distance filter and the same
        /// renumbering of the stored samples.
        /// </summary>
        private Response GetRTFRLSamples(Command command)        
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            if (command.Session.Instrument.InstrumentType == InstrumentType.Trace)
                return new Response(command.Action, "", new Status(true, 0, "RTF Mode is not supported by BPIM instruments"));
            if (command.Session.RTFSamples == null)
                return new Response(command.Action, "");

            BlockingCollection<RTFSample> sampleArray = new BlockingCollection<RTFSample>();

            // filter values for max distance
            foreach (var sample in command.Session.RTFSamples)
            {
                if (sample.Type == MeasurementType.RL)
                {
                    if(sample.Distance_m < command.Session.Instrument.ProductionState.RTF.RTFMaxDistance_m)
                        sampleArray.Add(sample);
                }
            }

            // construct the total and count
            int count = 1;
            foreach (var item in sampleArray)
            {
                item.Count = count;
                item.Total = sampleArray.Count;

                count++;
            }

            return new Response(command.Action,
                                "",
                                sampleArray);
        }

        /// <summary>
        /// Searches every series not marked DTP and returns distance, then value, of the highest
        /// point below the distance limit. With no such point it returns 0 and -200.
        /// </summary>
        private Response GetRTFRLPeak(Command command)        
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            if (command.Session.Instrument.InstrumentType == InstrumentType.Trace)
                return new Response(command.Action, "", new Status(true, 0, "RTF Mode is not supported by BPIM instruments"));

            MeasurementData measurements = m_bpimServer.GetMeasurements(command.Session.Token)[ModeID.RTF];
            double max = -200;
            double maxRangePos = 0;
            // find max point

            if (measurements != null && measurements.Points.Count > 0)
            {
                foreach (var metaData in measurements.Metadata)
                {
                    // calculate peak point for RL data
                    if (metaData.Value.Type != MeasurementType.DTP)
                    {
                        foreach (var point in measurements.Points[metaData.Key].Items)
                        {
                            if ((point.Y > max) && (point.X < command.Session.Instrument.ProductionState.RTF.RTFMaxDistance_m))
                            {
                                max = point.Y;
                                maxRangePos = point.X;
                            }
                        }
                    }
                }
            }
            return new Response(command.Action,
                               "",
                                maxRangePos,
                               max);
        }

        /// <summary>
        /// Reports the server's application data path with backslashes turned into forward slashes,
        /// so a Windows-style path like a\b\c is returned as a/b/c. No instrument is required.
        /// </summary>
        private Response GetAppDataFolder (Command command)
        {
            string appDataFolder = m_bpimServer.AppDataPath;
            appDataFolder = appDataFolder.Replace ("\\", "/");

            return new Response (command.Action,
                                 "",
                                 appDataFolder);
        }

        /// <summary>
        /// Three outputs from the transceiver's calibration record, in order: version, due date,
        /// serial number. Each is rendered by its runtime type.
        /// </summary>
        private Response GetCalInfo(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));

            return new Response(command.Action,
                                "",
                                new object[]
                                {
                                    command.Session.Instrument.BPIM.Transceiver.Calibration.Version,
                                    command.Session.Instrument.BPIM.Transceiver.Calibration.DueDate,
                                    command.Session.Instrument.BPIM.Transceiver.Calibration.SerialNumber
                                });
        }

        /// <summary>
        /// Always answers with no outputs; errors are reported per command through Status.
        /// </summary>
        private Response GetError(Command command)
        {
            return new Response(command.Action, "");
        }

        /// <summary>
        /// Returns the order and name of the first active product only. An empty product list
        /// throws on the index, and RunCommand returns the exception as an error.
        /// </summary>
        private Response GetImOrder(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            Product firstProduct = command.Session.Instrument.ProductionState.Products[0];
            return new Response(command.Action,
                                "",
                                firstProduct.Order,
                                firstProduct.Name);
        }

        /// <summary>
        /// For each active product, returns the IM frequency implied by the current Tx1 and Tx2
        /// frequencies, converted from kHz to MHz, in product order.
        /// </summary>
        private Response GetImFreqs(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            double tx1Freq_kHz = command.Session.Instrument.ProductionState.Tx[TransmitterID.Tx1].Frequency_kHz;
            double tx2Freq_kHz = command.Session.Instrument.ProductionState.Tx[TransmitterID.Tx2].Frequency_kHz;
            return new Response(command.Action,
                                "MHz",
                                command.Session.Instrument.ProductionState.Products.Select(product => product.GetRxFrequency_kHz(tx1Freq_kHz,
                                                                                                                                 tx2Freq_kHz) / 1000.0));
        }

        /// <summary>
        /// Returns one dBm value per active product from the current mode's measurement. For each
        /// product it finds the series whose metadata names that product and reads the point at
        /// that series' Head index. Any failure for a product, such as no matching series, puts
        /// -200 in that position, so the list always has one value per product.
        /// </summary>
        private Response GetImPower(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            List<double> values = new List<double>();
            var mode = m_bpimServer.GetMode(command.Session.Token);
            var measurements = m_bpimServer.GetMeasurements(command.Session.Token)[mode];
            foreach (Product product in command.Session.Instrument.ProductionState.Products)
            {
                try
                {
                    // First() throws InvalidOperationException when no series belongs to the
                    // product; the catch turns that into the -200 placeholder.
                    int index = measurements.Metadata.Where(pair => pair.Value.Product == product)
                                                     .Select(pair => pair.Key)
                                                     .First();
                    var points = measurements.Points[index];
                    MeasurementPoint point = points.Items[points.Head];
                    values.Add(point.Y);
                }
                catch
                {
                    values.Add(-200);
                }
            }
            return new Response(command.Action, "dBm", values);
        }

        /// <summary>
        /// Same lookup as GetImPower, but each value is converted to dBc with the Tx powers stored
        /// in the point itself.
        /// </summary>
        private Response GetImPowerDbc(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            List<double> values = new List<double>();
            var mode = m_bpimServer.GetMode(command.Session.Token);
            var measurements = m_bpimServer.GetMeasurements(command.Session.Token)[mode];
            foreach (Product product in command.Session.Instrument.ProductionState.Products)
            {
                try
                {
                    int index = measurements.Metadata.Where(pair => pair.Value.Product == product)
                                                     .Select(pair => pair.Key)
                                                     .First();
                    var points = measurements.Points[index];
                    MeasurementPoint point = points.Items[points.Head];
                    values.Add(PIMUnitConverter.ToDBc(point.Y, point.Tx[TransmitterID.Tx1].Power_dBm, point.Tx[TransmitterID.Tx2].Power_dBm));
                }
                catch
                {
                    values.Add(-200);
                }
            }
            return new Response(command.Action, "dBc", values);
        }

        /// <summary>
        /// Reads each product's peak point instead of the latest one. A missing entry or a null
        /// point gives -200.
        /// </summary>
        private Response GetImPeakPower(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            List<double> values = new List<double>();
            var mode = m_bpimServer.GetMode(command.Session.Token);
            var measurements = m_bpimServer.GetMeasurements(command.Session.Token)[mode];
            foreach (Product product in command.Session.Instrument.ProductionState.Products)
            {
                MeasurementPoint point;

                if (measurements.Peak.TryGetValue(product, out point) && point != null)
                    values.Add(point.Y);
                else
                    values.Add(-200);
            }
            return new Response(command.Action, "dBm", values);
        }

        /// <summary>
        /// Peak values converted to dBc with the Tx powers captured at each peak point.
        /// </summary>
        private Response GetImPeakPowerDbc(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            List<double> values = new List<double>();
            var mode = m_bpimServer.GetMode(command.Session.Token);
            var measurements = m_bpimServer.GetMeasurements(command.Session.Token)[mode];
            foreach (Product product in command.Session.Instrument.ProductionState.Products)
            {
                MeasurementPoint point;

                if (measurements.Peak.TryGetValue(product, out point) && point != null)
                    values.Add(PIMUnitConverter.ToDBc(point.Y, point.Tx[TransmitterID.Tx1].Power_dBm, point.Tx[TransmitterID.Tx2].Power_dBm));
                else
                    values.Add(-200);
            }
            return new Response(command.Action, "dBc", values);
        }

        /// <summary>
        /// Answers with a single false Boolean whenever an instrument is attached.
        /// </summary>
        private Response GetImStatus(Command command)
        {
           if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            return new Response(command.Action, "", new object[]
                                                        {
                                                            false,
                                                        });
        }

        /// <summary>
        /// Starts a measurement when none is pending, then waits for data as the mode requires. A
        /// new sweep starts only if there is no sample collection yet, if it is completed and
        /// drained, or, for a PIM full sweep or RTF, if adding has completed. Otherwise the call
        /// joins the running sweep: in PIM step mode each SetTrigger takes the next sample from the
        /// same collection, so repeated calls step through one sweep.
        /// </summary>
        private Response SetTrigger(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));

            var mode = m_bpimServer.GetMode(command.Session.Token);
            // Poll reports whether the current configuration is valid; no sweep is started on an
            // invalid one.
            if (!m_bpimServer.Poll(command.Session.Token).Configured)
                return new Response(command.Action, "", new Status(true, 0, "The current mode configuration is invalid. Unable to Trigger."));
            // Cleared before the sweep so the check at the end reports only errors raised during
            // this trigger.
            command.Session.MeasurementException = null;

            // Need to fire a new sweep only if one has already completed.
            if (command.Session.Samples == null 
                    || command.Session.Samples.IsCompleted
                    || (mode == ModeID.PIM && command.Session.FullSweep && command.Session.Samples.IsAddingCompleted)
                    || (mode == ModeID.RTF && command.Session.RTFSamples.IsAddingCompleted))
            {
                // Sample numbering restarts at 1 for the new sweep.
                command.Session.SampleCount = 1;
                Console.WriteLine("{0}[SetTrigger] Mode: {1}", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), mode);
                var allMeasurements = m_bpimServer.GetMeasurements(command.Session.Token);
                command.Session.Measurements = allMeasurements[mode];

                // Calculate the expected number of samples.
                switch(mode)
                {
                    case ModeID.Time:
                        // Time mode expects one sample per measurement series.
                        command.Session.SampleTotal = command.Session.Measurements.Metadata.Count;
                        break;
                    case ModeID.PIM:
                        // PIM mode sums the point counts of every series, so two products with 51
                        // points each give 102.
                        command.Session.SampleTotal = 0;
                        foreach(var pair in command.Session.Measurements.Metadata)
                            command.Session.SampleTotal += pair.Value.PointCount;
                        break;
                    default:
                        // RTF and other modes leave the total at 0 here; RTF totals are set after
                        // collection.
                        command.Session.SampleTotal = 0;
                        break;
                }
                
                // F1 and F2 are the outer sweep limits: the start of the Tx1 range and the end of
                // the Tx2 range.
                command.Session.F1_kHz = command.Session.Instrument.ProductionState.Tx[TransmitterID.Tx1].SweepRange_kHz.Start;
                command.Session.F2_kHz = command.Session.Instrument.ProductionState.Tx[TransmitterID.Tx2].SweepRange_kHz.End;
                // This is the same lock SweepStopping takes, so installing the new collection and
                // starting the sweep cannot interleave with another request clearing the session's
                // sweep data.
                lock (command.Session)
                {
                    // RTF results go to RTFSamples and every other mode uses Samples; only the
                    // collection for the current mode is replaced.
                    if (mode == ModeID.RTF)
                        command.Session.RTFSamples = new BlockingCollection<RTFSample>();
                    else
                        command.Session.Samples = new BlockingCollection<Sample>();
                    m_bpimServer.Reset(command.Session.Token);
                    m_bpimServer.Trigger(command.Session.Token);
                }
            }

            try
            {
                Console.WriteLine("{0}[APIServer.SetTrigger] Trying to get sample",DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
                // Three waiting strategies follow. RTF and PIM full sweeps wait until adding
                // completes and keep the whole collection. Time mode waits the same way but keeps
                // only one sample. PIM step mode blocks in Take until the next single sample
                // arrives.
                if (mode == ModeID.RTF)
                {
                    // Wait for all samples to be added.
                    if (command.Session.Instrument.ProductionState.RTF.RTFPerformRLSweep || (command.Session.Instrument.ProductionState.RTF.RTFIMProducts.Count > 0))
                    {
                        // Polls every 10 ms, with no upper limit, until the collection is marked
                        // complete for adding. Each sample's Total is then set to the number
                        // collected, so 40 samples all get Total 40.
                        while (!command.Session.RTFSamples.IsAddingCompleted)
                            Thread.Sleep(10);                                         

                        foreach (var sample in command.Session.RTFSamples)
                        {
                            sample.Total = command.Session.RTFSamples.Count;
                        }
                    }
                    else
                    {
                        // With neither an RL sweep nor any IM product selected, nothing is waited
                        // for: the collection is closed at once and later reads find it empty.
                        command.Session.RTFSamples.CompleteAdding();
                    }
                    Console.WriteLine("{0}[APIServer.SetTrigger] {1} RTF Samples captured.", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), command.Session.RTFSamples.Count);
                }
                else if (mode == ModeID.PIM && command.Session.FullSweep)
                {
                    // Wait for all samples to be added.
                    while (!command.Session.Samples.IsAddingCompleted)
                        Thread.Sleep(10);
                    // Full-sweep mode returns only after the whole sweep is collected; GetSamples
                    // then returns every sample at once.
                    Console.WriteLine("{0}[APIServer.SetTrigger] {1} PIM Sweep Samples captured.", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), command.Session.Samples.Count);
                }
                else
                {
                    // Wait for the sample to be added.
                    if (mode == ModeID.Time)
                    {
                        // Time mode waits for the complete set before taking the first queued
                        // sample.
                        while (!command.Session.Samples.IsAddingCompleted)
                            Thread.Sleep(10);
                    }
                    // Take removes the sample and blocks while the collection is empty. On a
                    // completed, empty collection it throws InvalidOperationException, which is
                    // handled below as a failed sweep.
                    command.Session.Sample = command.Session.Samples.Take();
                    Console.WriteLine("{0}[APIServer.SetTrigger] Sample captured. Finished = {1}", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), command.Session.Sample.Finished);
                }
            }
            catch (InvalidOperationException)
            {
                // Clears the last sample so GetSamples returns no stale data after a failed sweep.
                command.Session.Sample = null;
                return new Response(command.Action, "", new Status(true, 0, "Sweep failed"));               
            }

            // Check for measurement exceptions.
            if (command.Session.MeasurementException != null)
            {
                // A non-null exception stored on the session during the wait ends the call with
                // its message, even though samples may have been collected.
                return new Response(command.Action, "", new Status(true, 0, command.Session.MeasurementException.Message));                
            }

            return new Response(command.Action, "");
        }

        /// <summary>
        /// Drops cached measurement and sample references under the session lock. A null Samples
        /// makes the next SetTrigger start a new sweep instead of continuing an old one. It runs
        /// before every configuration change and on an instrument switch.
        /// </summary>
        private void SweepStopping(APISession session)
        {
            lock (session)
            {
                session.Measurements = null;
                session.Samples = null;                
            }
        }

        /// <summary>
        /// In PIM full-sweep mode returns every collected sample as a separate output. In every
        /// other case it returns only the single sample taken by the last SetTrigger. With nothing
        /// collected, the response has no outputs.
        /// </summary>
        private Response GetSamples(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            if (m_bpimServer.GetMode(command.Session.Token) == ModeID.PIM && command.Session.FullSweep)
            {
                if (command.Session.Samples == null)
                    return new Response(command.Action, "");
                // Enumerating the collection reads its current contents without removing them, so
                // repeated GetSamples calls return the same sweep.
                return new Response(command.Action,
                                    "",
                                    command.Session.Samples);
            }
            else
            {
                if (command.Session.Sample == null)
                    return new Response(command.Action, "");

                return new Response(command.Action,
                                    "",
                                    command.Session.Sample);
            }
        }
        
        /// <summary>
        /// The step is stored in kHz and reported in MHz, so 100 kHz appears as 0.1.
        /// </summary>
        private Response GetSweepStep(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            return new Response(command.Action,
                                "MHz",
                                command.Session.Instrument.ProductionState.SweepStep_kHz / 1000.0);
        }

        /// <summary>
        /// Builds a test-set description for the session's current Tx and Rx bands, combining the
        /// instrument definition with fixed option flags.
        /// </summary>
        private Response GetTestSetDef(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));            
            var name = m_bpimServer.SystemConfiguration.Instruments[command.Session.Instrument.ID].Name;            
            var txRanges = command.Session.Instrument.BPIM.FrontEnd.Configuration.TxBands[command.Session.TxBand].FrequencyRange_kHz;
            var rxRange = command.Session.Instrument.BPIM.FrontEnd.Configuration.RxBands[command.Session.RxBand].FrequencyRange_kHz;
            bool dual = false;
            // Dual-port means a Trace instrument with front-end option D, or an IBA instrument
            // whose transceiver lists more than one port; every other case reports false.
            if (command.Session.Instrument.InstrumentType == InstrumentType.Trace && command.Session.Instrument.BPIM.FrontEnd.OptionD)
                dual = true;
            else if (command.Session.Instrument.InstrumentType == InstrumentType.IBA && command.Session.Instrument.BPIM.Transceiver.Configuration.Ports.Count > 1)
                dual = true;

            // Options E, K, H and W are always false; only F reflects the front end. Receiver and
            // RX_Band carry the same Rx range. Pmax for each transmitter comes from the first
            // configured band's stimulus power range, looked up by the name 'Tx1' or 'Tx2'.
            return new Response(command.Action,
                                "",                                
                                new XElement(NS + "TestSetDef",
                                             new XElement(NS + "General",
                                                          new XElement(NS + "ID", name),
                                                          new XElement(NS + "Model", command.Session.Instrument.BPIM.Model),
                                                          new XElement(NS + "Dual_Port", dual),
                                                          new XElement(NS + "Options_String", command.Session.Instrument.BPIM.Options),
                                                          new XElement(NS + "Options",
                                                                       new XElement(NS + "E", false),
                                                                       new XElement(NS + "K", false),
                                                                       new XElement(NS + "H", false),
                                                                       new XElement(NS + "W", false),
                                                                       new XElement(NS + "F", command.Session.Instrument.BPIM.FrontEnd.OptionF)),
                                                          new XElement(NS + "Cal_File", command.Session.Instrument.BPIM.Transceiver.Calibration.CalFile)),
                                             new XElement(NS + "Receiver",
                                                          new XElement(NS + "Fstart_MHz", rxRange.Start / 1000.0),
                                                          new XElement(NS + "Fstop_MHz", rxRange.End / 1000.0),
                                                          new XElement(NS + "Fstep_MHz", command.Session.Instrument.BPIM.Transceiver.Configuration.TxFreqStep_kHz / 1000.0),
                                                          new XElement(NS + "IF_MHz", 90.0)),
                                             new XElement(NS + "RX_Band",
                                                          new XElement(NS + "Fstart_MHz", rxRange.Start / 1000.0),
                                                          new XElement(NS + "Fstop_MHz", rxRange.End / 1000.0)),
                                             new XElement(NS + "TX_1",
                                                          new XElement(NS + "Fstart_MHz", txRanges[TransmitterID.Tx1].Start / 1000.0),
                                                          new XElement(NS + "Fstop_MHz", txRanges[TransmitterID.Tx1].End / 1000.0),
                                                          new XElement(NS + "Pmax_dBm", command.Session.Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm.End),
                                                          new XElement(NS + "Pstep_dB", command.Session.Instrument.BPIM.Transceiver.Configuration.TxPowerStep_dB)),
                                             new XElement(NS + "TX_2",
                                                          new XElement(NS + "Fstart_MHz", txRanges[TransmitterID.Tx2].Start / 1000.0),
                                                          new XElement(NS + "Fstop_MHz", txRanges[TransmitterID.Tx2].End / 1000.0),
                                                          new XElement(NS + "Pmax_dBm", command.Session.Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx2.ToString()].PowerRange_dBm.End),
                                                          new XElement(NS + "Pstep_dB", command.Session.Instrument.BPIM.Transceiver.Configuration.TxPowerStep_dB)),
                                             new XElement(NS + "Low-side", command.Session.Instrument.BPIM.Transceiver.Configuration.Rx.ProductSide == ProductSide.Low)));
        }

        /// <summary>
        /// Current Tx1 frequency, then Tx2, from the production state, in MHz.
        /// </summary>
        private Response GetTxFreqs(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            return new Response(command.Action,
                                "MHz",                                     
                                command.Session.Instrument.ProductionState.Tx[TransmitterID.Tx1].Frequency_kHz / 1000.0,
                                command.Session.Instrument.ProductionState.Tx[TransmitterID.Tx2].Frequency_kHz / 1000.0);
        }

        /// <summary>
        /// Four values in MHz: Tx1 start, Tx1 end, Tx2 start, Tx2 end, the same order
        /// SetTxSweepRanges takes.
        /// </summary>
        private Response GetTxSweepRanges(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            return new Response(command.Action,
                                "MHz",
                                command.Session.Instrument.ProductionState.Tx[TransmitterID.Tx1].SweepRange_kHz.Start / 1000.0,
                                command.Session.Instrument.ProductionState.Tx[TransmitterID.Tx1].SweepRange_kHz.End / 1000.0,
                                command.Session.Instrument.ProductionState.Tx[TransmitterID.Tx2].SweepRange_kHz.Start / 1000.0,
                                command.Session.Instrument.ProductionState.Tx[TransmitterID.Tx2].SweepRange_kHz.End / 1000.0);
        }

        /// <summary>
        /// Reads the transceiver's live on/off state, Tx1 then Tx2.
        /// </summary>
        private Response GetTxOn(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            return new Response(command.Action,
                                "",                                
                                command.Session.Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].On,
                                command.Session.Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].On);
        }

        /// <summary>
        /// A measured power may be absent; an absent reading is reported as 0.0 dBm, so both
        /// outputs are always Doubles.
        /// </summary>
        private Response GetTxPower(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            double powerDbm1 = (command.Session.Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].Power_dBm.HasValue ? command.Session.Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].Power_dBm.Value : 0.0);
            double powerDbm2 = (command.Session.Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].Power_dBm.HasValue ? command.Session.Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].Power_dBm.Value : 0.0);
            return new Response(command.Action,
                                "dBm",
                                powerDbm1,
                                powerDbm2);
        }

        /// <summary>
        /// Setpoints rather than measured power, Tx1 then Tx2.
        /// </summary>
        private Response GetTxPowerSetpoints(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            return new Response(command.Action,
                                "dBm",
                                command.Session.Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].PowerSetpoint_dBm,
                                command.Session.Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].PowerSetpoint_dBm);
        }

        /// <summary>
        /// Only the loss values are returned, in the dictionary's enumeration order; the port keys
        /// are dropped.
        /// </summary>
        private Response GetTestPortCableLoss(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));

            return new Response(command.Action,
                                "dB",
                                command.Session.Instrument.ProductionState.TestPortCableLosses_dB.Select(portCableLoss => portCableLoss.Value));
        }

        /// <summary>
        /// Six Booleans: three for Tx1, then three for Tx2. Each is false unless that transmitter
        /// is on and has a measured power. The first is true when measured power and setpoint
        /// differ by more than 2 dB, the second when they differ by more than 0.35 dB, and the
        /// third when both are below 20 dBm. Setpoint 43 with a reading of 42.5 gives false, true,
        /// false.
        /// </summary>
        private Response GetTxStatus(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            var tx1 = command.Session.Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1];
            var tx2 = command.Session.Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2];
            bool tx1On = tx1.On;
            bool tx2On = tx2.On;
            var tx1Power_dBm = tx1.Power_dBm;
            var tx2Power_dBm = tx2.Power_dBm;
            double tx1PowerSetpoint_dBm = tx1.PowerSetpoint_dBm;
            double tx2PowerSetpoint_dBm = tx2.PowerSetpoint_dBm;
            return new Response(command.Action,
                                "",
                                new object[]
                                {
                                    tx1On && tx1Power_dBm.HasValue && Math.Abs((double)tx1Power_dBm - tx1PowerSetpoint_dBm) > 2,
                                    tx1On && tx1Power_dBm.HasValue && Math.Abs((double)tx1Power_dBm - tx1PowerSetpoint_dBm) > 0.35,
                                    tx1On && tx1Power_dBm.HasValue && (double)tx1Power_dBm < 20 && tx1PowerSetpoint_dBm < 20,
                                    tx2On && tx2Power_dBm.HasValue && Math.Abs((double)tx2Power_dBm - tx2PowerSetpoint_dBm) > 2,
                                    tx2On && tx2Power_dBm.HasValue && Math.Abs((double)tx2Power_dBm - tx2PowerSetpoint_dBm) > 0.35,
                                    tx2On && tx2Power_dBm.HasValue && (double)tx2Power_dBm < 20 && tx2PowerSetpoint_dBm < 20
                                });
        }

        /// <summary>
        /// Limits of the session's Tx band for both transmitters, in MHz. These are band limits,
        /// not the current sweep ranges.
        /// </summary>
        private Response GetTxRange(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            var txRanges = command.Session.Instrument.BPIM.FrontEnd.Configuration.TxBands[command.Session.TxBand].FrequencyRange_kHz;
            return new Response(command.Action,
                                "MHz",                                     
                                txRanges[TransmitterID.Tx1].Start / 1000.0,
                                txRanges[TransmitterID.Tx1].End / 1000.0,
                                txRanges[TransmitterID.Tx2].Start / 1000.0,
                                txRanges[TransmitterID.Tx2].End / 1000.0);
        }

        /// <summary>
        /// Limits of the session's Rx band in MHz.
        /// </summary>
        private Response GetRxRange(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            var rxRange = command.Session.Instrument.BPIM.FrontEnd.Configuration.RxBands[command.Session.RxBand].FrequencyRange_kHz;
            return new Response(command.Action,
                                "MHz",
                                rxRange.Start / 1000.0,
                                rxRange.End / 1000.0);
        }

        /// <summary>
        /// Integer 0 selects Port1 and any other value Port2, for the session's Tx band only; other
        /// bands keep their current ports.
        /// </summary>
        private Response SetDutPort(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));

            var txPorts = new Dictionary<string, FrontPort>(command.Session.Instrument.ProductionState.TxPorts);
            txPorts[command.Session.TxBand] = ((int)command.Inputs[0] == 0 ? FrontPort.Port1 : FrontPort.Port2);

            return Configure(command, new ModeConfiguration()
                                          {
                                              TxPorts = txPorts,                                            
                                          });
        }

        /// <summary>
        /// Chooses the receive port relative to the transmit port of the session's Tx band: 0 uses
        /// the same port, any other Integer the opposite one. With Tx on Port1, input 1 puts Rx on
        /// Port2.
        /// </summary>
        private Response SetImMode(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));

            bool isLower = ((int)command.Inputs[0] == 0);
            var port = command.Session.Instrument.ProductionState.TxPorts[command.Session.TxBand];
            // The new map holds only the session's Rx band; no other band entries are copied from
            // the current state.
            var rxPorts = new Dictionary<string, FrontPort>();
            rxPorts[command.Session.RxBand] = (isLower ? port : port == FrontPort.Port1 ? FrontPort.Port2 : FrontPort.Port1);

            return Configure(command, new ModeConfiguration()
                                          {
                                              RxPorts = rxPorts,                                            
                                          });
        }

        /// <summary>
        /// Stores the order on the session, then builds the product list on the transceiver's
        /// product side. In single-IM mode it holds the order alone; otherwise it holds four orders
        /// spaced by 2 from there. Order 3 gives 3, 5, 7 and 9.
        /// </summary>
        private Response SetImOrder(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));

            command.Session.ImOrder = (int)command.Inputs[0];
            var products = new List<Product>();
            for (int i = 0, end = (command.Session.SingleIM ? 1 : 4); i < end; i++)
                products.Add(Product.ByOrderAndSide(command.Session.ImOrder + (i * 2), command.Session.Instrument.BPIM.Transceiver.Configuration.Rx.ProductSide));
            return Configure(command, new ModeConfiguration()
                                          {
                                              Products = products,
                                          });
        }

        /// <summary>
        /// A single Integer selects a Tx/Rx port pair: 0 is Port1/Port1, 1 is Port1/Port2, 2 is
        /// Port2/Port1, 3 is Port2/Port2. Any other value is an error naming it.
        /// </summary>
        private Response SetPxx(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));

            FrontPort tx;
            FrontPort rx;
            switch ((int)command.Inputs[0])
            {
                case 0:
                    tx = FrontPort.Port1;
                    rx = FrontPort.Port1;
                    break;
                case 1:
                    tx = FrontPort.Port1;
                    rx = FrontPort.Port2;
                    break;
                case 2:
                    tx = FrontPort.Port2;
                    rx = FrontPort.Port1;
                    break;
                case 3:
                    tx = FrontPort.Port2;
                    rx = FrontPort.Port2;
                    break;
                default:
                    return new Response(command.Action, "", new Status(true, 0, String.Format("Input {0} is not valid", (int)command.Inputs[0])));
            }

            // Applies the chosen ports to every band key currently in the Tx and Rx port maps.
            Dictionary<string, FrontPort> txPorts = new Dictionary<string, FrontPort>();
            foreach (var pair in command.Session.Instrument.ProductionState.TxPorts)
                txPorts[pair.Key] = tx;

            Dictionary<string, FrontPort> rxPorts = new Dictionary<string, FrontPort>();
            foreach (var pair in command.Session.Instrument.ProductionState.RxPorts)
                rxPorts[pair.Key] = rx;

            return Configure(command, new ModeConfiguration()
                                          {
                                              TxPorts = txPorts,
                                              RxPorts = rxPorts
                                          });
        }

        /// <summary>
        /// Stores the single-IM flag and rebuilds the product list by rerunning SetImOrder with the
        /// stored order. The inner command keeps this command's action name, so the reply is
        /// labelled with it, and the inner call writes a second log line.
        /// </summary>
        private Response SetSingleIm(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));
            command.Session.SingleIM = (bool)command.Inputs[0];
            return SetImOrder(new Command(command.Session, command.Action, new object[] { command.Session.ImOrder }));
        }

        /// <summary>
        /// The step is given in MHz and stored in kHz.
        /// </summary>
        private Response SetSweepStep(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));

            return Configure(command, new ModeConfiguration()
                                          {
                                              SweepStep_kHz = (double)command.Inputs[0] * 1000.0,
                                          });
        }

        /// <summary>
        /// Two frequencies in MHz, Tx1 then Tx2; 1850.0 and 1930.0 become 1850000 and 1930000 kHz.
        /// </summary>
        private Response SetTxFreqs(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));
            return Configure(command, new ModeConfiguration
                                          {
                                              Tx1Freq_kHz = (double)command.Inputs[0] * 1000.0,
                                              Tx2Freq_kHz = (double)command.Inputs[1] * 1000.0,
                                          });
        }

        /// <summary>
        /// Four values in MHz, converted to kHz: Tx1 start, Tx1 end, Tx2 start, Tx2 end.
        /// </summary>
        private Response SetTxSweepRanges(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));
            return Configure(command, new ModeConfiguration
                                          {
                                              Tx1SweepRange_kHz = new Range((double)command.Inputs[0] * 1000.0, (double)command.Inputs[1] * 1000.0),
                                              Tx2SweepRange_kHz = new Range((double)command.Inputs[2] * 1000.0, (double)command.Inputs[3] * 1000.0),
                                          });
        }

        /// <summary>
        /// Switches both transmitters directly on the server rather than through Configure. With
        /// fewer than two inputs both flags stay false, so the call turns both transmitters off.
        /// </summary>
        private Response SetTxOn(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));
            bool on1 = false;
            bool on2 = false;
            if (command.Inputs.Length > 1)
            {
                on1 = (bool)command.Inputs[0];
                on2 = (bool)command.Inputs[1];
            }
            // In RTF mode only switching off is allowed; a request to turn either transmitter on
            // is rejected before either one changes.
            if ((on1 || on2) && command.Session.Instrument.GetMode(command.Session.Token) == ModeID.RTF)
                return new Response(command.Action, "", new Status(true, 0, "Unable to switch TX power on while in RTF Mode. Power will be switched on as required"));

            //  This has to be done in two steps.
            //  Configure calls SetOutputPorts which overrides the values set by SetTxOn.
            m_bpimServer.SetTxOn(command.Session.Token, TransmitterID.Tx1, on1);
            m_bpimServer.SetTxOn(command.Session.Token, TransmitterID.Tx2, on2);

            return new Response(command.Action, "");
        }

        /// <summary>
        /// Power setpoints in dBm, Tx1 then Tx2, passed on without unit conversion.
        /// </summary>
        private Response SetTxPower(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));
            return Configure(command, new ModeConfiguration()
                                          {
                                              Tx1Power_dBm = (double)command.Inputs[0],
                                              Tx2Power_dBm = (double)command.Inputs[1],
                                          });
        }

        /// <summary>
        /// One Double sets the same loss on every transceiver port. Two inputs set a named port,
        /// parsed case-sensitively as in 'Port2', to the given loss. Other ports keep their values
        /// because the map is copied first.
        /// </summary>
        private Response SetTestPortCableLoss(Command command)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            command.Session.Instrument.LogToInstrument(string.Format("[API] {0} - {1}", command.Action, string.Join(", ", command.Inputs)));

            FrontPort port;
            var portCableLosses = new Dictionary<FrontPort, double>(command.Session.Instrument.ProductionState.TestPortCableLosses_dB);

            if (command.Inputs.Length == 1)
            {
                var cableLoss = (double)command.Inputs[0];

                foreach (var portName in command.Session.Instrument.BPIM.Transceiver.Configuration.Ports)                    
                    portCableLosses[portName] = cableLoss;
            }
            else
            {
                if (!Enum.TryParse((string)command.Inputs[0], out port))
                    return new Response(command.Action, "", new Status(true, 0, "Invalid Port selection. valid values are Port1 or Port2"));

                var cableLoss = (double)command.Inputs[1];
                portCableLosses[port] = cableLoss;
            }

            return Configure(command, new ModeConfiguration()
                                          {
                                              TestPortCableLosses_dB = portCableLosses                                              
                                          });
        }

        /// <summary>
        /// Builds the analyzer list from the system configuration. An instrument is listed only if
        /// both its front end and its transceiver are known. Its state is chosen in this order:
        /// both Available gives Available, either InUse gives InUse, a transceiver with NoPower
        /// gives NoPower, and anything else stays NotConnected. A NoPower front end with an
        /// Available transceiver therefore reports NotConnected.
        /// </summary>
        private AnalyzerCollection GetAnalyzers()
        {
            var analyzers = new List<Analyzer>();

            foreach (var item in m_bpimServer.SystemConfiguration.Instruments)
            {
                string state = "NotConnected";
                SystemConfiguration.FrontEnd frontEnd;
                SystemConfiguration.Transceiver transceiver;
                if (m_bpimServer.SystemConfiguration.FrontEnds.TryGetValue(item.Value.FrontEndDeviceID, out frontEnd)
                        && m_bpimServer.SystemConfiguration.Transceivers.TryGetValue(item.Value.TransceiverSerialNumber, out transceiver))
                {
                    if (frontEnd.Status == ModuleStatus.Available && transceiver.Status == ModuleStatus.Available)
                        state = "Available";
                    else if (frontEnd.Status == ModuleStatus.InUse || transceiver.Status == ModuleStatus.InUse)
                        state = "InUse";
                    else if (transceiver.Status == ModuleStatus.NoPower)
                        state = "NoPower";

                    // BandIndex receives the configuration key, the id that SetMeasBand needs.
                    analyzers.Add(new Analyzer(item.Value.Name,
                                               item.Value.TransceiverSerialNumber,
                                               state,
                                               item.Key));
                }
            }

            return new AnalyzerCollection(analyzers);
        }

        /// <summary>
        /// Common path for setters: drops cached sweep data, then applies the configuration for
        /// this session. A rejected configuration returns the server's message in a Status whose
        /// Error flag is false.
        /// </summary>
        private Response Configure(Command command, ModeConfiguration configuration)
        {
            if (command.Session.Instrument == null)
                return new Response(command.Action, "", new Status(true, 0, "This session is not connected to an instrument"));
            SweepStopping(command.Session);
            ModeConfigurationResult result = m_bpimServer.Configure(command.Session.Token, configuration);
            if (result.Configured)
                return new Response(command.Action, "");
            else
                return new Response(command.Action, "", new Status(false, 0, result.ConfigurationErrorMessage));
        }

        /// <summary>
        /// Turns one query-string pair into a typed input, using the name as the type tag. Double
        /// and Integer parse with the invariant culture, so '1850.5' is always 1850.5. Boolean is
        /// false only for 'false' in any case or for '0'; 'no' and 'off' give true. Any other name
        /// keeps the value as a string.
        /// </summary>
        private object NameValuePairToInput(string name, string value)
        {
            switch (name)
            {
                case "Double": return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case "Integer": return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                case "Boolean": return (value.ToLower() != "false" && value != "0");
                default: return value;
            }
        }

        #endregion

        /// <summary>
        /// XML Schema instance namespace, declared on every reply root so the schemaLocation
        /// attribute can be written.
        /// </summary>
        private XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
        /// <summary>
        /// Pairs the API namespace with a schema file name, in the two-part form that
        /// schemaLocation uses.
        /// </summary>
        private string xsiLocation = "http://www.pim-api.example PIMXMLSchema.xsd";

        // Document batch generation methods.
        private XDocument Document(XElement child)
        {
            // Every reply shares this envelope: an XML declaration, then a PIM root in the API
            // namespace that declares the xsi prefix and schema location and holds one child.
            return new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                                 new XElement(NS + "PIM",
                                              new XAttribute(XNamespace.Xmlns + "xsi", xsi.NamespaceName),
                                              new XAttribute(xsi + "schemaLocation", xsiLocation),
                                              child));
        }

        /// <summary>
        /// The connect reply holds the Token element followed directly by one Analyzer element per
        /// analyzer, with no wrapping list element.
        /// </summary>
        private XDocument ConnectionToXml(Connection connection)
        {
            return Document(new XElement(NS + "Connection",
                                         new XElement(NS + "Token", connection.Token),
                                         connection.AnalyzerCollection.Analyzers.Select(analyzer => AnalyzerToXml(analyzer))));
        }

        // Node generation methods.
        private XElement AnalyzerToXml(Analyzer analyzer)
        {
            // Analyzer data are written as attributes; Legacy is always false.
            return new XElement(NS + "Analyzer",
                                new XAttribute("Name", analyzer.Name),
                                new XAttribute("SerialNumber", analyzer.SerialNumber),
                                new XAttribute("InstrumentState", analyzer.InstrumentState),
                                new XAttribute("Legacy", false),
                                new XAttribute("BandIndex", analyzer.BandIndex));

        }

        /// <summary>
        /// One Responses element per request, holding one Response per command in execution order.
        /// </summary>
        private XDocument BatchResponseToXml(BatchResponse batchResponse)
        {
            return Document(new XElement(NS + "Responses",
                                         new XAttribute("Legacy", false),
                                         batchResponse.Responses.Select(response => ResponseToXml(response))));
        }

        /// <summary>
        /// Action and Units become attributes even when empty; each output becomes one child
        /// element.
        /// </summary>
        private XElement ResponseToXml(Response response)
        {
            return new XElement(NS + "Response",
                                new XAttribute("Action", response.Action),
                                new XAttribute("Units", response.Units),
                                response.Outputs.Select(output => OutputToXml(output)));
        }

        /// <summary>
        /// Maps an output to an element by runtime type, checked in order: double, int, bool,
        /// Sample, RTFSample, Status, AnalyzerCollection, and finally everything else as String.
        /// LINQ to XML writes numbers and Booleans in XML Schema format, so 0.1 stays '0.1' in any
        /// locale. An XElement, such as the GetInstrumentDef tree, falls into the String case and
        /// becomes a child element inside String rather than text.
        /// </summary>
        private XElement OutputToXml(object output)
        {
            // Doubles.
            if (output is double)
                return new XElement(NS + "Double", output);
            // Integers.
            else if (output is int)
                return new XElement(NS + "Integer", output);
            // Booleans.
            // Avoid this: (bool)output ? "true" : "false", which generates a "False" or "True" string output in XML.
            else if (output is bool)
                return new XElement(NS + "Boolean", output);
            // Samples.
            else if (output is Sample)
                return SampleToXml((Sample)output);
            else if (output is RTFSample)
                return RTFSampleToXml((RTFSample)output);
            // Statuses.
            else if (output is Status)
                return StatusToXml((Status)output);
            // Analyzer Collections
            else if (output is AnalyzerCollection)
                return new XElement(NS + "String", ((AnalyzerCollection)output).Analyzers.Select(analyzer => AnalyzerToXml(analyzer)));
            // Revert back to string.
            else
                return new XElement(NS + "String", output);
        }

        /// <summary>
        /// Error and Code are attributes and the message a child element, so multi-line exception
        /// text keeps its line breaks.
        /// </summary>
        private XElement StatusToXml(Status status)
        {
            return new XElement(NS + "Status",
                                new XAttribute("Error", status.Error),
                                new XAttribute("Code", status.Code),
                                new XElement(NS + "Message", status.Message));
        }

        /// <summary>
        /// Reads the token from the Commands element directly under the root, which must be in the
        /// API namespace. It then collects every element named Command anywhere in the document,
        /// matched by local name, in document order. A missing Commands element or Token attribute
        /// throws, and CommandHandler reports the error.
        /// </summary>
        private BatchCommand XmlToBatchCommand(XDocument document)
        {
            // Look up the session once for all commands in the batch.
            string token = document.Root.Element(NS + "Commands").Attribute("Token").Value;
            var session = GetSession(token);
            return new BatchCommand(document.Descendants()
                                            .Where(command => command.Name.LocalName == "Command")
                                            .Select(command => XmlToCommand(session, command)));
        }

        /// <summary>
        /// The Action attribute gives the action; the inputs come from every descendant element at
        /// any depth, in document order. A Command with Action SetTxFreqs and two Double children
        /// holding 1850 and 1930 yields the inputs 1850.0 and 1930.0.
        /// </summary>
        private Command XmlToCommand(APISession session, XElement command)
        {
            return new Command(session,
                               command.Attribute("Action").Value,
                               command.Descendants().Select(input => XmlToInput(input)));
        }

        /// <summary>
        /// Converts by element local name through LINQ to XML's explicit operators, which follow
        /// XML Schema rules: Boolean accepts 'true', 'false', '1' and '0', and Double reads
        /// invariant numbers. Any other name, such as String, keeps the element's text.
        /// </summary>
        private object XmlToInput(XElement input)
        {
            switch (input.Name.LocalName)
            {
                case "Boolean": return (bool)input;
                case "Double": return (double)input;
                case "Integer": return (int)input;
                default: return (string)input;
            }
        }

        // Output generation methods.
        private XElement SampleToXml(Sample sample)
        {
            // Frequencies are converted from kHz to MHz. The TX1 and TX2 elements come before one
            // IM element per receiver entry.
            return new XElement(NS + "Sample",
                                new XAttribute("Count", sample.Count),
                                new XAttribute("Total", sample.Total),
                                new XAttribute("Finished", sample.Finished),
                                new XAttribute("F1", sample.F1_kHz / 1000.0),
                                new XAttribute("F2", sample.F2_kHz / 1000.0),
                                new XAttribute("FStep", sample.FStep_kHz / 1000.0),
                                new XAttribute("SweepLeg", sample.SweepLeg),
                                SampleTxDataToXml("TX1", sample.Tx[TransmitterID.Tx1]),
                                SampleTxDataToXml("TX2", sample.Tx[TransmitterID.Tx2]),
                                sample.Rx.Select(rx => SampleRxDataToXml(rx)));
        }

        private XElement SampleTxDataToXml(string name, Sample.TxData tx)
        {
            // Power is rounded to 2 decimals in dBm and 4 in watts, so 43.0167 dBm becomes 43.02;
            // temperature is written unrounded.
            return new XElement(NS + name,
                                new XAttribute("Frequency", tx.Frequency_kHz / 1000.0),
                                new XAttribute("Power_dBm", Math.Round(tx.Power_dBm, 2)),
                                new XAttribute("Power_Watts", Math.Round(tx.Power_Watts, 4)),
                                new XAttribute("Squelched", tx.Squelched),
                                new XAttribute("Unleveled", tx.Unleveled),
                                new XAttribute("CheckTx", tx.CheckTx),                              
                                new XAttribute("ToneOn", tx.ToneOn),
                                new XAttribute("TempC", tx.Temperature_degC));
        }

        private XElement SampleRxDataToXml(Sample.RxData rx)
        {
            // All four power values are rounded to 2 decimals, and the frequency is converted from
            // kHz to MHz.
            return new XElement(NS + "IM",
                                new XAttribute("Frequency", rx.Frequency_kHz / 1000.0),
                                new XAttribute("Power_dBm", Math.Round(rx.Power_dBm, 2)),
                                new XAttribute("Power_dBc", Math.Round(rx.Power_dBc, 2)),
                                new XAttribute("PeakPower_dBm", Math.Round(rx.PeakPower_dBm, 2)),
                                new XAttribute("PeakPower_dBc", Math.Round(rx.PeakPower_dBc, 2)),
                                new XAttribute("IM_Order", rx.IMOrder));
        }

        private XElement RTFSampleToXml(RTFSample sample)
        {
            // DTP samples become RTF.DTPSample with the IM power and product. Every other type
            // becomes RTF.RLSample with the return-loss value, so Product is read only for DTP
            // samples.
            if (sample.Type == MeasurementType.DTP)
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
                                   new XAttribute("RL_dB", sample.RL_dB));
            }
        }
    }
}
