/*
 * Runs a field calibration flow for a PIM analyser against connected ACE standards. It builds a
 * grid of calibration steps for each front-end port, checks the connected standard before each
 * step, drives the transceiver through residual-PIM, standard-PIM and noise-floor sweeps, and
 * collects the results for upload. StartPimPalStep queues a step's sweeps and calls
 * StartPimPalSweep. Residual-PIM and noise-floor completions arrive through the Sweeper.Result
 * handler, and standard-PIM completions arrive at the end of their own sampling loop; each
 * completion either starts the step's next queued sweep or marks the step complete. m_currentStep
 * is the busy flag shared by these paths, and failures go through OnError, which stops the sweep
 * and returns the state to Ready.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using Gardezo.AceDriver;
using Gardezo.BpimCommon;
using Gardezo.BpimCommon.PimPal;
using StandardType = Gardezo.BpimCommon.PimPal.StandardType;
using Gardezo.BpimCore.FrontEnd;
using Gardezo.BpimCore.Transceiver;
using Gardezo.IqaCore;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.PimPalClient;
using Range = Gardezo.Platform.Range;
using Sweep = Gardezo.PimPalClient.Sweep;
using SweepProgressEventArgs = Gardezo.PimPalClient.SweepProgressEventArgs;

namespace Gardezo.BpimBackEnd.MeasurementModes;

/// <summary>
/// Registered under ModeId.PimPal. Unlike sweep-schedule modes, it starts and chains its own
/// sweeps, so most public entry points first re-dispatch themselves onto the instrument thread
/// before touching shared fields.
/// </summary>
public class PimPalMode : Mode
{
    /// <summary>
    /// Sweep-level events report one PimPal sweep at a time. StandardPim progress is the sample
    /// fraction; ResidualPim progress is averaged over its sub-sweeps. A result or error is also
    /// raised when the sweep finishes.
    /// </summary>
    public event EventHandler<SweepProgressEventArgs> PimPalSweepProgress;
    public event EventHandler<SweepResultEventArgs>   PimPalSweepResult;

    /// <summary>
    /// Raised with the owning step's port and id, and with either the step's overall progress or
    /// Finished set once its last queued sweep is done.
    /// </summary>
    public event EventHandler<StepProgressEventArgs> PimPalStepProgress;

    /// <summary>
    /// Carries the full port-to-step status map each time any single status changes, plus whether
    /// every step in m_steps is completed.
    /// </summary>
    public event EventHandler<StepsUpdatedEventArgs> PimPalStepsUpdated;

    /// <summary>
    /// Moves through Initialising, Ready, Calibrating and ApplyFailed. OnError and StopPimPalSweep
    /// always end in Ready, so a failed step never leaves the UI in Calibrating.
    /// </summary>
    public event EventHandler<EventArgs<CalibrationState>> PimPalCalibrationStateChanged;

    public CharacterisationConfiguration GetConfiguration(string standardModel)
    {
        // Any model string other than the one literal, including null, is mapped to the default
        // configuration name. First throws if no loaded configuration carries that name, and it
        // throws if InitialisePimPalFieldSteps has not yet stored any configurations.
        if (standardModel != "ACE-2000B")
            standardModel = "ACE-2000A";
        return m_configurations.First(c => c.Name == standardModel);
    }
    
    /// <summary>
    /// Sub-sweeps generated for the residual-PIM sweep in progress, normally one with Tx1 swept and
    /// one with Tx2 swept. m_sweepIndex points at the one currently running.
    /// </summary>
    private List<PimSweep>   m_sweeps      = [];
    /// <summary>
    /// The connected ACE standard. Its IsOpen, Model, SerialNumber and temperature are read before
    /// and during every step and stamped into each result.
    /// </summary>
    private readonly   Ace                           m_ace;
    /// <summary>
    /// Latest transceiver measurement, overwritten by the PimUpdated handler registered in the
    /// constructor. Standard-PIM sampling reads its Tx powers and Y value at each sample time.
    /// </summary>
    private            MeasurementPoint              m_measurementPoint;
    private            IEnumerable<CharacterisationConfiguration> m_configurations;
    /// <summary>
    /// Configuration of the sweep in progress. The chaining code reuses it to start a step's next
    /// sweep, so StartPimPalSweep must store it before anything else can fail.
    /// </summary>
    private            Gardezo.PimPalClient.CharacterisationConfiguration m_configuration;
    private Sweep m_sweep;
    /// <summary>
    /// Result object being filled by the active sweep. Its concrete type (noise floor, residual or
    /// standard PIM) is chosen in StartPimPalSweep, and the result handlers cast it back to that
    /// type.
    /// </summary>
    private Result m_result;
    /// <summary>
    /// Replaced for every sweep in StartPimPalSweep and cancelled by StopPimPalSweep. The result
    /// handlers and the standard-PIM loop poll it so that a stopped sweep does not start further
    /// sweeps.
    /// </summary>
    private CancellationTokenSource m_cts;
    private int m_sweepIndex;
    private Gardezo.PimPalClient.Verification m_verification;
    /// <summary>
    /// Step objects for each port and calibration step, rebuilt by InitialisePimPalFieldSteps.
    /// AllStepsCompleted is computed over this map, so an empty map reports every step as
    /// completed.
    /// </summary>
    private Dictionary<FrontPort, Dictionary<CalStepId, PimPalStep>> m_steps = new();
    /// <summary>
    /// Steps that finished all their sweeps, in completion order. GetPimPalFieldResultCollection
    /// merges their results. A completing step first removes any earlier entry on the same port
    /// with the same step id or the same ACE serial.
    /// </summary>
    private List<PimPalStep> m_completedSteps = new();
    /// <summary>
    /// Non-null only while a step is running. StartPimPalStep refuses to start another step while
    /// it is set. Completion, StopPimPalSweep and OnError reset it to null.
    /// </summary>
    private PimPalStep m_currentStep;

    /// <summary>
    /// Status shown to listeners. It is kept separately from m_steps, because StartPimPalStep sets
    /// InProgress before any check passes and sets Waiting again on each rejection.
    /// </summary>
    private Dictionary<FrontPort, Dictionary<CalStepId, PimPalStepStatus>> m_stepsStatus = new();

    private readonly string m_clientName = "PimServer";
    private readonly string m_clientVersion;
    /// <summary>
    /// The server version handed to InitialisePimPalFieldSteps. It is stamped on results and passed
    /// back in when UpdateVerificationResult reinitialises the steps.
    /// </summary>
    private          string m_serverVersion;

    public PimPalMode(Instrument instrument, Ace ace) : base(ModeId.PimPal, instrument)
    {
        // Caches every PIM update, so that standard-PIM sampling can read the latest reading at a
        // chosen moment instead of waiting for an event.
        m_transceiver.PimUpdated += (s, e) =>
        {
            m_measurementPoint = e.MeasurementPoint;
        };
        m_ace = ace;
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        m_clientVersion = $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
    }

    public override async Task Deactivate()
    {
        if (InvokeRequired)
        {
            await RunOnInstrumentThread(Deactivate);
            return;
        }

        Active = false;
        // The handler is removed before the sweep is stopped, so any late transceiver result is
        // not processed by a mode that is no longer active.
        m_transceiver.Sweeper.Result -= OnTransceiverSweepResult;
        
        // Since PimPal does not run on a common sweep mode schedule, we need to handle
        // the possibility that it is in the middle of a sweep when it gets deactivated.
        // In that case we need to stop the pimpal sweep, so it is not running in the background.
        try
        {
            await StopPimPalSweep();
        }
        catch (Exception e)
        {
            // Errors are only logged, so deactivation always completes and the next mode can take
            // over.
            m_instrument.InstrumentLogger?.LogError("[PimPalMode.Deactivate]", e);
        }
    }

    public override async Task Activate()
    {
        if (InvokeRequired)
        {
            await RunOnInstrumentThread(Activate);
            return;
        }

        m_instrument.InstrumentLogger?.LogInfo("Activating PimPal Mode");

        Active = true;
        // Listeners see Initialising while the transmitters and synthesisers are brought up.
        PimPalCalibrationStateChanged?.Invoke(this, new(CalibrationState.Initialising));

        try
        {
            // The transmitters are powered and biased when either one is off. Both must be on,
            // because residual and standard PIM drive Tx1 and Tx2 together.
            if (m_transceiver.Tx[TransmitterID.Tx1].State == TxState.Off ||
                m_transceiver.Tx[TransmitterID.Tx2].State == TxState.Off)

                m_instrument.PowerAndBiasTransmitters();
            m_transceiver.EnableSynths();
            m_transceiver.RxAttennuatorControlEnabled = true;
            // Tones stay off after activation. Only a sweep turns them on, and every sweep path
            // turns them off again when it finishes or is stopped.
            await SetTonesOn(false);

        }
        catch (Exception e)
        {
            m_instrument.InstrumentLogger?.LogError("[PimPalMode.Activate]", e);
        }

        // The subscription is outside the try, so sweep results are handled even when bringing up
        // the hardware failed and was only logged.
        m_transceiver.Sweeper.Result += OnTransceiverSweepResult;
    }

    /// <summary>
    /// Builds the client transceiver description from the current front-end configuration and asks
    /// the client library for the factory sweep list of each port.
    /// </summary>
    public Dictionary<Gardezo.Platform.Pim.FrontPort, List<Sweep>> GetPimPalFactorySweeps(CharacterisationConfiguration configuration)
        => Sweep.GetFactorySweeps(configuration, GetPimPalTransceiver(m_instrument.Bpim.FrontEnd.Configuration));

    /// <summary>
    /// Same as the factory variant, but with the field sweep list. StartPimPalStep indexes the
    /// result by port, and InitialisePimPalFieldSteps treats an empty dictionary as an unsupported
    /// instrument.
    /// </summary>
    public Dictionary<Gardezo.Platform.Pim.FrontPort, List<Sweep>> GetPimPalFieldSweeps(CharacterisationConfiguration configuration)
        => Sweep.GetFieldSweeps(configuration, GetPimPalTransceiver(m_instrument.Bpim.FrontEnd.Configuration));
    
    public bool InitialisePimPalFieldSteps(IEnumerable<CharacterisationConfiguration> configurations, string unifyServerVersion, Verification verification)
    {
        // Off the instrument thread, the call is re-run through RunOnInstrumentThread and that
        // call's boolean result is returned. Everything below therefore runs on the instrument
        // thread.
        if (InvokeRequired) return RunOnInstrumentThread(() => InitialisePimPalFieldSteps(configurations, unifyServerVersion, verification));

        PimPalCalibrationStateChanged?.Invoke(this, new(CalibrationState.Initialising));
        
        m_configurations = configurations;

        m_serverVersion = unifyServerVersion;

        m_verification = verification;

        // Collected results are discarded on every initialisation. After a new calibration is
        // stored or a retry is set up, no earlier measurement can leak into the next upload.
        ClearPimPalFieldResultCollection();
        // A null verification means a fresh session. A verification whose ResultCode is null, or
        // holds anything other than Success, falls through and rebuilds the steps with that
        // verification kept in m_verification.
        if (m_verification != null)
        {
            m_instrument.InstrumentLogger?.LogInfo($"[PimPalMode] Initialising Field Steps: Verification ID - {verification.Id}");

            // If there was a verification passed to the server, that means a previous cal step was just done in the last sweep.
            // In that case, check whether the previous verification was successful, store the new calibration info
            // and then wipe the verification.
            if (m_verification.ResultCode is not null)
            {
                if (m_verification.ResultCode == VerificationResultCode.Success)
                {
                    // The notification quotes the new calibration date and due date taken from the
                    // verification.
                    m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Message,
                                                                                      Strings.T("PimPalCalibrationSuccessful"),
                                                                                      Strings.T("PimPalPreviousCalibrationSuccessfulMessage", m_verification.NewCalDate, m_verification.NewCalDueDate), ""));
                    // The instrument's calibration info is updated from the verification. The
                    // call's boolean result only chooses between an info log and a warning log;
                    // the flow continues either way.
                    if (m_instrument.SetCalibrationInfo(null,
                                                        m_verification.NewCalDate,
                                                        m_verification.NewCalDueDate,
                                                        m_verification.Signature,
                                                        m_verification.CalibrationEventId))
                        m_instrument.InstrumentLogger?.LogInfo($"[PimPalMode] Instrument cal due date updated to {m_verification.NewCalDueDate}: Verification ID - {verification.Id}");
                    else
                        m_instrument.InstrumentLogger?.LogWarning($"[PimPalMode] Unable to update cal file to {m_verification.NewCalDueDate}: Verification ID - {verification.Id}");

                    // The stored verification is consumed. Returning false here leaves m_steps and
                    // m_stepsStatus unchanged and raises no Ready state.
                    m_verification = null;
                    return false;
                }
            }
        }
        else
        {
            m_instrument.InstrumentLogger?.LogInfo("[PimPalMode] Initialising Field Steps: Calibration session reset.");
        }


        var steps    = new Dictionary<FrontPort, Dictionary<CalStepId, PimPalStep>>();
            
        // Only the first configuration is used to probe support. No field sweeps for this front
        // end means the steps are cleared and an error notification is shown. First throws if the
        // collection is empty.
        if (GetPimPalFieldSweeps(configurations.First()).Count == 0)
        {
            m_steps = [];
            m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error,
				                                                              Strings.T("InstrumentNotSupported_Title"),
				                                                              Strings.T("UpgradePimServer_Message"), ""));
            return false;
        }
        // Every port gets the same four steps: two with a load standard and two with a source
        // standard. StartPimPalStep later checks that the connected ACE model matches the standard
        // type of the step.
        foreach (var port in PimPalPorts)
        {
            var portSteps = new Dictionary<CalStepId, PimPalStep>
            {
                {CalStepId.Load1, new(port, CalStepId.Load1, StandardType.Load)},
                {CalStepId.Load2, new(port, CalStepId.Load2, StandardType.Load)},
                {CalStepId.Source1, new(port, CalStepId.Source1, StandardType.Source)},
                {CalStepId.Source2, new(port, CalStepId.Source2, StandardType.Source)}
            };
            steps.Add(port, portSteps);

                
        }

        // The new map replaces the old one, so step objects from a previous session, including
        // their completion state, are dropped.
        m_steps       = new(steps);
        m_stepsStatus = [];
        // Every status starts as Waiting, with one entry per port and step, so status updates in
        // StartPimPalStep can index the map directly.
        foreach (var port in m_steps.Keys)
        {
            m_stepsStatus.Add(port, []);

            foreach (var calStep in m_steps[port])
                m_stepsStatus[port].Add(calStep.Key, PimPalStepStatus.Waiting);
                
        }

        // The first update tells listeners about the fresh grid. Finished is normally false here
        // because no new step has any sweeps yet.
        PimPalStepsUpdated?.Invoke(this, new()
        {
            Steps    = m_stepsStatus,
            Finished = AllStepsCompleted
        });
        
        PimPalCalibrationStateChanged?.Invoke(this, new(CalibrationState.Ready));
        return true;
    }

    /// <summary>
    /// Pairs every Tx band with every Rx band and keeps each Rx-band port that the Tx band also
    /// serves. Ports are then de-duplicated. For example, if Tx band A serves ports 1 and 2 and Rx
    /// band B serves ports 2 and 3, only port 2 comes from that pair.
    /// </summary>
    private IEnumerable<FrontPort> PimPalPorts
        => m_instrument.Bpim.FrontEnd.Configuration.TxBands
                       .SelectMany(txBand => m_instrument.Bpim.FrontEnd.Configuration.RxBands,
                                   (txBand, rxBand) => (txBand, rxBand))
                       .SelectMany(a => a.rxBand.Value.Ports, (a, port) => (a.txBand, a.rxBand, port))
                       .Where(a => a.txBand.Value.Ports.Contains(a.port))
                       .Select(a => a.port)
                       .Distinct();

    /// <summary>
    /// Returns the live map, not a copy, so callers see the steps as they progress.
    /// </summary>
    public Dictionary<FrontPort, Dictionary<CalStepId, PimPalStep>> GetPimPalFieldSteps() => m_steps;

    public bool AllStepsCompleted
    {
        get
        {
            if (InvokeRequired) return RunOnInstrumentThread(() => AllStepsCompleted);

            // True only when every step on every port reports Completed. It is vacuously true when
            // m_steps is empty, for example after an unsupported-instrument initialisation.
            foreach (var port in m_steps.Keys)
            {
                foreach (var step in m_steps[port].Values)
                    if (!step.Completed)
                        return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Bands each ACE standard reports it can support, keyed by ACE serial number.
    /// SetSupportedAceBands fills it, and StartPimPalStep checks source-type standards against it
    /// before sweeping.
    /// </summary>
    private readonly Dictionary<string, List<string>> m_aceStandardSupportedBands = new();

    /// <summary>
    /// Model-name prefixes that tell the two kinds of standard apart. StartPimPalStep matches Model
    /// with StartsWith against them.
    /// </summary>
    private class StandardModelPrefix
    {
        public const string AceSource = "ACE-2000";
        public const string AceLoad = "ACE-3000";
    }

    public bool GetBandsSupported(string aceSerialNumber, IEnumerable<string> bands)
    {
        // An ACE whose bands were never registered is reported as unsupported, not as an error.
        if (!m_aceStandardSupportedBands.TryGetValue(aceSerialNumber, out var supportedBands))
        {
            m_instrument.ServerLogger?.LogWarning($"Bands for ACE {aceSerialNumber} not available");
            return false;
        }

        // All is true for an empty band list, so a port whose sweeps name no bands passes this
        // check.
        return bands.All(band => supportedBands.Contains(band));
    }

    public void SetSupportedAceBands(string aceSerialNumber, List<string> supportedBands)
    {
        // Only the serial number is validated. The band list is stored as given and replaces any
        // earlier list for that serial.
        if (string.IsNullOrEmpty(aceSerialNumber)) throw new ArgumentException("Must provide a serial number to update ACE supported bands", nameof(aceSerialNumber));
        m_aceStandardSupportedBands[aceSerialNumber] = supportedBands;
    }

    /// <summary>
    /// Copies the front-end band table into the client library's transceiver shape. Each Tx band
    /// keeps a separate frequency range for Tx1 and for Tx2, and band keys and port lists are
    /// carried over unchanged.
    /// </summary>
    public static Gardezo.PimPalClient.Transceiver GetPimPalTransceiver(FrontEndConfiguration frontEndConfiguration) =>
        new()
        {
            TxBands = frontEndConfiguration.TxBands.ToDictionary(x => x.Key,
                                                                 x => new Gardezo.PimPalClient.Transceiver.TxBand
                                                                 {
                                                                     FrequencyRange1_kHz = x.Value.FrequencyRange_kHz[TransmitterID.Tx1],
                                                                     FrequencyRange2_kHz = x.Value.FrequencyRange_kHz[TransmitterID.Tx2],
                                                                     Ports = x.Value.Ports
                                                                 }),
            RxBands = frontEndConfiguration.RxBands.ToDictionary(x => x.Key,
                                                                 x => new Gardezo.PimPalClient.Transceiver.RxBand
                                                                 {
                                                                     FrequencyRange_kHz = x.Value.FrequencyRange_kHz,
                                                                     Ports = x.Value.Ports
                                                                 })
        };
    
    public void ClearPimPalFieldResultCollection()
    {
        if (InvokeRequired)
        {
            RunOnInstrumentThread(ClearPimPalFieldResultCollection);
            return;
        }

        // A new list is assigned instead of clearing the old one, so a list handed out earlier is
        // not emptied.
        m_completedSteps = new();
    }

    public string GetInstructions(InstructionSteps steps)
    {
        // None yields an empty string, so the retest line appears only when at least one other
        // instruction applies.
        if (steps == InstructionSteps.None) return "";

        var instructions = new List<string>();
        int index        = 1;

        // Numbering follows only the flags that are set. PowerCycle with RunSpectrumMonitor gives
        // "1." power cycle, "2." run spectrum and "3." retest, one per line.
        if (steps.HasFlag(InstructionSteps.PowerCycle))
            instructions.Add($"{index++}. {Strings.T("PimPalInstructionPowerCycle")}");
        if (steps.HasFlag(InstructionSteps.CleanConnectors))
            instructions.Add($"{index++}. {Strings.T("PimPalInstructionCleanConnectors")}");
        if (steps.HasFlag(InstructionSteps.RunSpectrumMonitor))
            instructions.Add($"{index++}. {Strings.T("PimPalInstructionRunSpectrum")}");
        instructions.Add($"{index++}. {Strings.T("PimPalInstructionRetest")}");

        return string.Join('\n', instructions);
    }

    /// <summary>
    /// Each error flag set in the result code adds a bulleted line. A code with none of these flags
    /// gives an empty string.
    /// </summary>
    public string GetReasons(VerificationResultCode result)
    {
        var reasons = new List<string>();

        if (result.HasFlag(VerificationResultCode.AccuracyError)) reasons.Add($"- {Strings.T("PimPalAccuracyErrorReason")}");
        if (result.HasFlag(VerificationResultCode.NoiseFloorError)) reasons.Add($"- {Strings.T("PimPalNoiseFloorErrorReason")}");
        if (result.HasFlag(VerificationResultCode.ResidualError)) reasons.Add($"- {Strings.T("PimPalResidualErrorReason")}");
        if (result.HasFlag(VerificationResultCode.BandpassError)) reasons.Add($"- {Strings.T("PimPalBandpassErrorReason")}");

        return string.Join('\n', reasons);
    }

    // This function will perform the following tasks depending on the message received from the verification endpoint.
    //     1. Display a notification with the reason of the unsucccessful verification or temperature requirement
    //     2. If verification is successful, clear the PimPal step objects, and re-Initialise them with no verification
    //     3. Run InitialisePimPalFieldSteps once more to check if all the measured results are still believable.
    public bool UpdateVerificationResult(Verification verification)
    {
        // The verification is stored even when it is null, so a null reply also clears any
        // verification kept from an earlier call.
        m_verification = verification;
        // The verification could potentially be null. In the case there is an error
        // from the service providing the remote calibration.
        if (m_verification != null)
        {
            if (m_verification.ResultCode.HasValue)
            {
                if (m_verification.ResultCode.Value == VerificationResultCode.Success)
                {
                    // A non-zero cost is formatted with the custom format "US$0.00", so 12.5
                    // becomes "US$12.50". Otherwise the free-calibration message is used.
                    string informationMessage = m_verification.Cost > 0 ? Strings.T("PimPalCalibrationSuccessfulMessage", m_verification.Cost.ToString("US$0.00")) : Strings.T("PimPalCalibrationSuccessfulFreeMessage");
                    m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Message,
                                                                                      Strings.T("PimPalCalibrationSuccessful"),
                                                                                      informationMessage, ""));
                    
                    // Unlike the path in InitialisePimPalFieldSteps, the boolean result of this
                    // update is not checked here.
                    m_instrument.SetCalibrationInfo(null,
                                                    m_verification.NewCalDate,
                                                    m_verification.NewCalDueDate,
                                                    m_verification.Signature,
                                                    m_verification.CalibrationEventId);
                    ClearPimPalFieldResultCollection();
                    // With a null verification, initialisation takes the session-reset branch and
                    // rebuilds every step as Waiting, ready for the next calibration.
                    InitialisePimPalFieldSteps(m_configurations, m_serverVersion, null);
                    return true;
                }

                // The failure result code decides which recovery instructions are listed.
                // GetReasons turns the same code into the list of failure reasons shown in the
                // notification.
                var steps               = Verification.GetInstructionSteps(m_verification.ResultCode.Value);
                var stepsMessage        = GetInstructions(steps);
                var unsuccessfulMessage = GetReasons(m_verification.ResultCode.Value);

                m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Message,
                                                                                  Strings.T("PimPalCalibrationUnsuccessful"),
                                                                                  Strings.T("PimPalFirstCalibrationUnsuccessfulReasonsMessage"),
                                                                                  $"{unsuccessfulMessage}" + Environment.NewLine + $"{Strings.T("PimPalUnsuccessfulInstructionMessage")}" + Environment.NewLine + $"{stepsMessage}"));

                ClearPimPalFieldResultCollection();
                // Run the calibration steps again after these notifications are sent. so that
                // the calibration won't use the results gathered from this unsuccessful measurement
                InitialisePimPalFieldSteps(m_configurations, m_serverVersion, m_verification);
                PimPalCalibrationStateChanged?.Invoke(this, new(CalibrationState.ApplyFailed));
            }
        }

        // False covers a null verification, a null result code and a failed verification. Only a
        // successful verification returns true.
        return false;
    }
    
    public string GetPimPalFieldResultCollection()
    {
        if (InvokeRequired) return RunOnInstrumentThread(GetPimPalFieldResultCollection);

        var noiseFloorResults  = new List<NoiseFloorResult>();
        var residualResults    = new List<ResidualPimResult>();
        var standardPimResults = new List<StandardPimResult>();

        // Results from every completed step are merged by kind. A step whose list of a kind is
        // null adds nothing for that kind.
        foreach (var step in m_completedSteps)
        {
            if(step.Results.NoiseFloorResults is not null) noiseFloorResults.AddRange(step.Results.NoiseFloorResults);
            if(step.Results.ResidualPimResults is not null) residualResults.AddRange(step.Results.ResidualPimResults);
            if(step.Results.StandardPimResults is not null) standardPimResults.AddRange(step.Results.StandardPimResults);
        }
        
        var resultColection = new ResultCollection
        {
            NoiseFloorResults  = noiseFloorResults,
            ResidualPimResults = residualResults,
            StandardPimResults = standardPimResults
        };

        using var stream = new MemoryStream();
        resultColection.Save(stream);
        stream.Seek(0, SeekOrigin.Begin);
        // The saved collection is read back from the stream start and all CR and LF characters are
        // stripped, giving a single-line string.
        return new StreamReader(stream).ReadToEnd().Replace("\r", "").Replace("\n", "");
    }

    public async Task StartPimPalStep(FrontPort port, CalStepId calStep)
    {
        if (InvokeRequired)
        {
            await RunOnInstrumentThread(() => StartPimPalStep(port, calStep));
            return;
        }
        
        // Calibrating is raised before any check. Each rejection below goes through OnError, which
        // raises Ready again.
        PimPalCalibrationStateChanged?.Invoke(this, new(CalibrationState.Calibrating));
        
        if (m_configurations is null)
        {
            await OnError(new InvalidOperationException("Unable to start this step. ACE mode has not been initialised"));
            return;
        }

        try
        {
            // The indexers throw for an unknown port or step id. The catch turns that into a "step
            // not found" error and stops here.
            m_stepsStatus[port][calStep] = PimPalStepStatus.InProgress;
            PimPalStepsUpdated?.Invoke(this, new()
            {
                Steps    = m_stepsStatus,
                Finished = AllStepsCompleted
            });
        }
        catch (Exception e)
        {
            await OnError(new InvalidOperationException($"Calibration step not found ({port}, {calStep})"));
            m_instrument.InstrumentLogger?.LogError("[PimPalMode] Failed to start step.", e);
            return;
        }

        // Only one step may run at a time. The status set just above is put back to Waiting before
        // the error is reported.
        if (m_currentStep is not null)
        {
            m_stepsStatus[port][calStep] = PimPalStepStatus.Waiting;
            PimPalStepsUpdated?.Invoke(this, new()
            {
                Steps    = m_stepsStatus,
                Finished = AllStepsCompleted
            });
            await OnError(new InvalidOperationException("Unable to start this step. Another step is still busy"));
            return;
        }

        if (!m_ace.IsOpen)
        {
            m_stepsStatus[port][calStep] = PimPalStepStatus.Waiting;
            PimPalStepsUpdated?.Invoke(this, new()
            {
                Steps    = m_stepsStatus,
                Finished = AllStepsCompleted
            });
            await OnError(new InvalidOperationException("Unable to start this step. ACE is not connected"));
            return;
        }

        // The configuration follows the connected ACE model. Its field sweeps for this port are
        // the ones the step will run, and an unknown port throws from the indexer.
        var configuration = GetConfiguration(m_ace?.Model);
        var sweeps        = GetPimPalFieldSweeps(configuration)[port];

        // Source-type standards must list every PimPal band used by this port's sweeps. Load-type
        // standards skip this check.
        if (m_ace.Model?.StartsWith(StandardModelPrefix.AceSource) ?? false)
        {
            var aceBands = sweeps.Select(s => s.PimPalBand).Distinct();
            if (!GetBandsSupported(m_ace.SerialNumber, aceBands))
            {
                m_stepsStatus[port][calStep] = PimPalStepStatus.Waiting;
                    PimPalStepsUpdated?.Invoke(this, new()
                    {
                        Steps    = m_stepsStatus,
                        Finished = AllStepsCompleted
                    });
                    await OnError(new InvalidOperationException("Unable to start this step. " +
                                                                $"The connected ACE standard ({m_ace.SerialNumber}) " +
                                                                $"does not support the required bands"));
                    return;
            }
        }
        
        double aceTemperature_degC = 0;
        try
        {
            // A null temperature reading is treated as 0 °C and rounded to one decimal place. For
            // example, 23.46 becomes 23.5, which is then checked against the configuration's
            // inclusive operating range.
            aceTemperature_degC = Math.Round(m_ace.ReadTemperature_C() ?? 0, 1);
        }
        catch (Exception e)
        {
            m_stepsStatus[port][calStep] = PimPalStepStatus.Waiting;
            PimPalStepsUpdated?.Invoke(this, new()
            {
                Steps    = m_stepsStatus,
                Finished = AllStepsCompleted
            });
            await OnError(new InvalidOperationException("ACE temperature can't be read", e));
            return;
        }
        if (aceTemperature_degC < configuration.OperatingTemperatureStart_degC ||
            aceTemperature_degC > configuration.OperatingTemperatureEnd_degC)
        {
            m_stepsStatus[port][calStep] = PimPalStepStatus.Waiting;
            PimPalStepsUpdated?.Invoke(this, new()
            {
                Steps = m_stepsStatus,
                Finished = AllStepsCompleted
            });
            await OnError(new InvalidOperationException($"ACE temperature ({aceTemperature_degC} °C) is outside operating range " +
                                                        $"({configuration.OperatingTemperatureStart_degC} - {configuration.OperatingTemperatureEnd_degC} °C)."));
            return;
        }

        // Check the ACE type according to the intended step
        if (calStep == CalStepId.Load1 || calStep == CalStepId.Load2)
        {
            if (!(m_ace.Model?.StartsWith(StandardModelPrefix.AceLoad) ?? false))
            {
                m_stepsStatus[port][calStep] = PimPalStepStatus.Waiting;
                PimPalStepsUpdated?.Invoke(this, new()
                {
                    Steps    = m_stepsStatus,
                    Finished = AllStepsCompleted
                });
                await OnError(new InvalidOperationException($"{StandardModelPrefix.AceLoad} is required for this step, but {m_ace.Model} is connected."));
                return;
            }
        }

        if (calStep == CalStepId.Source1 || calStep == CalStepId.Source2)
        {
            if (!(m_ace.Model?.StartsWith(StandardModelPrefix.AceSource) ?? false))
            {
                m_stepsStatus[port][calStep] = PimPalStepStatus.Waiting;
                PimPalStepsUpdated?.Invoke(this, new()
                {
                    Steps    = m_stepsStatus,
                    Finished = AllStepsCompleted
                });
                await OnError(new InvalidOperationException($"{StandardModelPrefix.AceSource} is required for this step, but {m_ace.Model} is connected."));
                return;
            }
        }

        if (m_steps.TryGetValue(port, out var steps))
        {
            if (steps.TryGetValue(calStep, out var usedCalStep))
            {
                // Check if a different step using the same ACE standard has already been used
                foreach (var step in steps)
                {
                    // If the serial number of the connected ACE was used in a previous step, stop the
                    // current step with an error
                    if (step.Value.Completed && step.Key != calStep && step.Value.AceSerialNumber == m_ace.SerialNumber)
                    {
                        m_stepsStatus[port][calStep] = PimPalStepStatus.Waiting;
                        PimPalStepsUpdated?.Invoke(this, new()
                        {
                            Steps    = m_stepsStatus,
                            Finished = AllStepsCompleted
                        });
                        await OnError(new InvalidOperationException($"This {m_ace.Model} ({m_ace.SerialNumber}) has already been used. " +
                                                                   $"Please connect a different {m_ace.Model} to {port} and try again"));
                        return;
                    }
                }

                m_currentStep = usedCalStep;
                // The step's earlier sweeps and results are cleared before it is filled again, so
                // a re-run starts from an empty state.
                m_currentStep.Clear();

                m_currentStep.AceSerialNumber = m_ace.SerialNumber;
                m_currentStep.AceModel        = m_ace.Model;
                
                // Load steps queue one residual-PIM sweep for each field sweep. Source steps queue
                // a standard-PIM sweep followed by a noise-floor sweep for each one, so two field
                // sweeps give four queued sweeps.
                if (m_currentStep.CalStepId == CalStepId.Load1 || m_currentStep.CalStepId == CalStepId.Load2)
                {
                    foreach (var pimSweep in sweeps)
                        m_currentStep.Sweeps.Add((SweepType.ResidualPim, pimSweep));
                }
                else
                {
                    foreach (var pimSweep in sweeps)
                    {
                        m_currentStep.Sweeps.Add((SweepType.StandardPim, pimSweep));
                        m_currentStep.Sweeps.Add((SweepType.NoiseFloor,  pimSweep));
                    }
                }

                m_stepsStatus[port][calStep] = PimPalStepStatus.InProgress;
                PimPalStepsUpdated?.Invoke(this, new()
                {
                    Steps    = m_stepsStatus,
                    Finished = AllStepsCompleted
                });

                // The ports are switched using the Rx band of the first queued sweep. An Rx band
                // missing from the front end stops the step before any sweep starts.
                if (!m_instrument.Bpim.FrontEnd.Configuration.RxBands.TryGetValue(m_currentStep.Current.Sweep.RxBand, out var rxBand))
                {
                    await OnError(new ArgumentException($"RxBand '{m_currentStep.Current.Sweep.RxBand} not supported by this instrument."));
                    return;
                }
                m_instrument.Bpim.SetPorts(port, port, rxBand.Switch);

                // The temperature check is disabled here because it was just done. Later sweeps of
                // the step are also started with the check disabled.
                await StartPimPalSweep(GetConfiguration(m_ace?.Model), m_currentStep.Current.Sweep, m_currentStep.Current.Type, false);
            }
            else
            {
                m_currentStep = null;
                await OnError(new InvalidOperationException($"Calibration step not found ({port}, {calStep})"));
            }
        }
    }

    public async Task StartPimPalSweep(CharacterisationConfiguration configuration, 
                                       Sweep                         sweep, 
                                       SweepType                     type,
                                       bool                          checkAceTemperature)
    {
        // This function is already invoked via StartPimPalStep, which has already
        // switched to the instrument thread.
        
        if (InvokeRequired)
        {
            await RunOnInstrumentThread(() => StartPimPalSweep(configuration, sweep, type, checkAceTemperature));
            return;
        }

        // Stored before validation so that chained sweeps can reuse the configuration. m_sweep
        // supplies the port that the residual and standard PIM starts switch to.
        m_configuration = configuration;
        m_sweep            = sweep;
        // The sweep's PimPal band must exist in the configuration, and its Tx and Rx band names
        // must exist in the front end, or the sweep reports an error of the requested type.
        var band = configuration.Bands.Where(x => x.Name == sweep.PimPalBand).FirstOrDefault();
        if (band is null)
        {
            await OnError(type, new ArgumentException($"Band '{sweep.PimPalBand}' not found in configuration."));
            return;
        }
        
        if (!m_instrument.Bpim.FrontEnd.Configuration.TxBands.TryGetValue(sweep.Tx1Band, out var txBand1))
        {
            await OnError(type, new ArgumentException($"TxBand '{sweep.Tx1Band} not supported by this instrument."));
            return;
        }

        if (!m_instrument.Bpim.FrontEnd.Configuration.TxBands.TryGetValue(sweep.Tx2Band, out var txBand2))
        {
            await OnError(type, new ArgumentException($"TxBand '{sweep.Tx2Band} not supported by this instrument."));
            return;
        }

        if (!m_instrument.Bpim.FrontEnd.Configuration.RxBands.TryGetValue(sweep.RxBand, out var rxBand))
        {
            await OnError(type, new ArgumentException($"RxBand '{sweep.RxBand} not supported by this instrument."));
            return;
        }

        if (!m_ace.IsOpen)
        {
            await OnError(type, new InvalidOperationException("ACE not connected."));
            return;
        }

        if (checkAceTemperature)
        {
            double aceTemperature_degC = 0;
            try
            {
                aceTemperature_degC = Math.Round(m_ace.ReadTemperature_C() ?? 0, 1);
            }
            catch (Exception e)
            {
                await OnError(type, new InvalidOperationException("ACE temperature can't be read", e));
                return;
            }
            if (aceTemperature_degC < configuration.OperatingTemperatureStart_degC ||
                aceTemperature_degC > configuration.OperatingTemperatureEnd_degC)
            {
                // With a step in progress, an out-of-range temperature does not stop the sweep.
                // The error is raised only for a sweep started without a step.
                if (m_currentStep is null)
                {
                    await OnError(type, new InvalidOperationException($"ACE temperature ({aceTemperature_degC} °C) is outside operating range " +
                                                                      $"({configuration.OperatingTemperatureStart_degC} - {configuration.OperatingTemperatureEnd_degC} °C)."));
                    return;
                }
            }
        }

        // The result type is picked by sweep type. Only residual PIM records a Tx power setpoint,
        // because standard PIM stores a setpoint for each power level.
        switch (type)
        {
            case SweepType.NoiseFloor:
                m_result = new NoiseFloorResult
                {
                    Points = new List<NoiseFloorResult.Point>()
                };
                break;
            case SweepType.ResidualPim:
                m_result = new ResidualPimResult
                {
                    TxPowerSetpoint_dBm = configuration.ResidualPimTxPowerSetpoint_dBm,
                    Points              = new List<ResidualPimResult.Point>()
                };
                break;
            case SweepType.StandardPim:
                m_result = new StandardPimResult
                {
                    Points = new List<StandardPimResult.Point>()
                };
                break;
        }

        // Every result is stamped with its creation time in UTC, the client and server software,
        // the ACE identity and the analyser's band and port setup.
        m_result.Created               = DateTime.UtcNow;
        m_result.ClientSoftwareName    = m_clientName;
        m_result.ClientSoftwareVersion = m_clientVersion;
        m_result.ServerSoftwareVersion = m_serverVersion;
        
        m_result.Model        = m_ace.Model;
        m_result.SerialNumber = m_ace.SerialNumber;
        m_result.Band         = band.Name;
        m_result.Analyser     = new()
        {
            Model        = m_instrument.Model,
            SerialNumber = m_transceiver.SerialNumber,
            Port         = sweep.Port.ToString(),
            Tx1Band      = sweep.Tx1Band,
            Tx2Band      = sweep.Tx2Band,
            RxBand       = sweep.RxBand
        };

        // A fresh token source per sweep means a cancel from an earlier stop does not affect this
        // sweep.
        m_cts = new();
        m_transceiver.Tx[TransmitterID.Tx1].SetTargetPower(configuration.ResidualPimTxPowerSetpoint_dBm);
        m_transceiver.Tx[TransmitterID.Tx2].SetTargetPower(configuration.ResidualPimTxPowerSetpoint_dBm);
        switch (type)
        {
            case SweepType.NoiseFloor:
                // Noise floor is measured with the transmit synthesisers off and only the receive
                // synthesisers on. The PIM sweep types enable all synthesisers.
                m_transceiver.EnableSynths(false);
                m_transceiver.EnableRxSynths();
                await StartNoiseFloorSweep(rxBand);
                break;
            case SweepType.ResidualPim:
                m_transceiver.EnableSynths();
                await StartResidualPimSweep(configuration, txBand1, txBand2, rxBand);
                break;
            case SweepType.StandardPim:
                m_transceiver.EnableSynths();
                await StartStandardPimSweep(configuration, band, rxBand.Switch);
                break;
        }
    }

    public async Task StopPimPalSweep()
    {
        m_cts?.Cancel();
        // Stopping cancels the token first, so result handlers that are already running see the
        // cancel, then stops the transceiver sweep and turns the tones off.
        m_transceiver.Sweeper.StopSweep(true);
        await SetTonesOn(false);
        // The interrupted step is cleared and shown as Waiting again, so it must be rerun from its
        // first sweep.
        if (m_currentStep != null)
        {
            m_currentStep.Clear();
            m_stepsStatus[m_currentStep.Port][m_currentStep.CalStepId] = PimPalStepStatus.Waiting;
            PimPalStepsUpdated?.Invoke(this, new()
            {
                Steps    = m_stepsStatus,
                Finished = AllStepsCompleted
            });
        }
        m_currentStep = null;
        PimPalCalibrationStateChanged?.Invoke(this, new(CalibrationState.Ready));
    }

    private async Task StartNoiseFloorSweep(FrontEndConfiguration.RxBand rxBand)
    {
        if (InvokeRequired)
        {
            await RunOnInstrumentThread(() => StartNoiseFloorSweep(rxBand));
            return;
        }

        // The receiver sweeps the whole Rx band range. The second argument is passed as given.
        var sweep = new RxSweep(rxBand.FrequencyRange_kHz, 100);

        try
        {
            m_instrument.InstrumentLogger?.LogInfo($"[PimPalMode.StartNoiseFloorSweep] {sweep}");
            m_transceiver.Sweeper.StartSweep(sweep);
        }
        catch (Exception e)
        {
            await OnError(SweepType.NoiseFloor, e);
        }
    }

    /// <summary>
    /// As an async void event handler it cannot pass exceptions to the Sweeper, so every failure is
    /// caught and logged here.
    /// </summary>
    private async void OnTransceiverSweepResult(object sender, SweepEventArgs e)
    {
        if (InvokeRequired)
        {
            RunOnInstrumentThread(() => OnTransceiverSweepResult(sender, e));
            return;
        }

        try
        {
            // Transceiver PIM sweep results go to the residual-PIM path and receive-only sweep
            // results go to the noise-floor path. Other event types are ignored.
            switch (e)
            {
                case PimSweepEventArgs result:
                    await OnResidualPimSweepResult(result);
                    break;
                case RxSweepEventArgs result:
                    await OnNoiseFloorSweepResult(result);
                    break;
            }
        }
        catch (Exception exception)
        {
            m_instrument.InstrumentLogger?.LogError("[PimPalMode.OnTransceiverResult]", exception);
        }
    }

    private async Task OnNoiseFloorSweepResult(RxSweepEventArgs result)
    {
        if (InvokeRequired)
        {
            await RunOnInstrumentThread(() => OnNoiseFloorSweepResult(result));
            return;
        }

        if (result.Exception != null)
        {
            await OnError(SweepType.NoiseFloor, result.Exception);
            return;
        }

        if (m_instrument.HasRxErrors)
        {
            await OnError(SweepType.NoiseFloor, new Exception(Strings.T("AlarmsEncountered")));
            return;
        }

        // This throw is outside the try below, so a cancelled sweep ends in the caller's log
        // instead of OnError and its notification.
        if (m_cts != null && m_cts.IsCancellationRequested)
            throw new TaskCanceledException();

        try
        {
            PimPalSweepProgress?.Invoke(this, new SweepProgressEventArgs
            {
                Progress = result.Progress
            });

            (m_result as NoiseFloorResult)!.Points.Add(new NoiseFloorResult.Point
                                                       {
                                                           Time           = DateTime.UtcNow,
                                                           Temperature_c  = m_ace.ReadTemperature_C() ?? 0,
                                                           RxFrequency_kHz= result.RxFrequency_kHz,
                                                           RxPower_dBm    = result.RxPower_dBm
                                                       });

            if (result.Finished)
            {
                PimPalSweepResult?.Invoke(this, new()
                {
                    SweepType      = SweepType.NoiseFloor,
                    NoiseFloorResult = m_result as NoiseFloorResult
                });

                PimPalSweepProgress?.Invoke(this, new SweepProgressEventArgs
                {
                    Finished = true
                });
            }

            // The step is only fed when its current queued sweep is a noise floor. A sweep started
            // without a step only raises sweep-level events.
            if (m_currentStep?.Current.Type == SweepType.NoiseFloor)
            {
                m_currentStep.CurrentSweepProgress = result.Progress;
                PimPalStepProgress?.Invoke(this, new StepProgressEventArgs
                {
                    Port = m_currentStep.Port,
                    StepId = m_currentStep.CalStepId,
                    Progress = m_currentStep.Progress
                });

                if (result.Finished)
                {
                    // Once the result is stored and SweepIndex advanced, Completed decides between
                    // finishing the step and starting its next queued sweep.
                    m_currentStep.Results.NoiseFloorResults.Add(m_result as NoiseFloorResult);
                    m_currentStep.SweepIndex++;

                    if (m_currentStep.Completed)
                    {
                        // Any earlier completed entry on this port with the same step id or the
                        // same ACE serial is removed first. Each step id and each standard
                        // therefore appear at most once per port in the upload.
                        m_completedSteps.RemoveAll(s => s.Port == m_currentStep.Port && (s.CalStepId == m_currentStep.CalStepId || s.AceSerialNumber == m_currentStep.AceSerialNumber));
                        
                        m_completedSteps.Add(m_currentStep);
                        PimPalStepProgress?.Invoke(this, new StepProgressEventArgs
                        {
                            Port = m_currentStep.Port,
                            StepId = m_currentStep.CalStepId,
                            Finished = true
                        });

                        m_stepsStatus[m_currentStep.Port][m_currentStep.CalStepId] = PimPalStepStatus.Complete;
                        PimPalStepsUpdated?.Invoke(this, new()
                        {
                            Steps    = m_stepsStatus,
                            Finished = AllStepsCompleted
                        });
                        m_currentStep = null;
                        PimPalCalibrationStateChanged?.Invoke(this, new(CalibrationState.Ready));
                    }
                    else
                    {
                        // Unlike the check above, this throw is inside the try, so a cancel
                        // between two sweeps of a step goes through OnError.
                        if (m_cts != null && m_cts.IsCancellationRequested)
                            throw new TaskCanceledException();

                        // Step progress is reset so that the next queued sweep reports from zero
                        // within the step's overall progress.
                        m_currentStep.CurrentSweepProgress = 0;
                        await StartPimPalSweep(m_configuration, m_currentStep.Current.Sweep, m_currentStep.Current.Type, false);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            await OnError(SweepType.NoiseFloor, ex);
        }
    }

    private async Task OnResidualPimSweepResult(PimSweepEventArgs result)
    {
        if (InvokeRequired)
        {
            await RunOnInstrumentThread(() => OnResidualPimSweepResult(result));
            return;
        }

        // Without generated sub-sweeps there is nothing to index below, so results are logged and
        // dropped.
        if (m_sweeps.Count == 0)
        {
            m_instrument.InstrumentLogger?.LogWarning("[PimPalMode.OnResidualPimSweepResult] No sweeps created. Invalid measurement result");
            return;
        }

        if (result.Exception != null)
        {
            await OnError(SweepType.ResidualPim, result.Exception);
            return;
        }

        // Results tagged with another sweep number than the Sweeper's current one are ignored.
        // These are leftovers from a sweep that was already replaced.
        if (result.SweepNumber != m_transceiver.Sweeper.SweepNumber)
        {
            m_instrument.InstrumentLogger?.LogInfo($"[PimPalMode.OnResidualPimSweepResult] PIM Sweep result {result.SweepNumber} does not match expected sweep number {m_transceiver.Sweeper.SweepNumber}");
            return;
        }

        // An alarm on either transmitter or on the receiver fails the sweep.
        if (m_instrument.HasTxErrors(TransmitterID.Tx1) || m_instrument.HasTxErrors(TransmitterID.Tx2) ||
            m_instrument.HasRxErrors)
        {
            await OnError(SweepType.ResidualPim, new Exception(Strings.T("AlarmsEncountered")));
            return;
        }

        if (m_cts != null && m_cts.IsCancellationRequested)
            throw new TaskCanceledException();

        try
        {
            // Overall progress averages the sub-sweeps. With two sub-sweeps, the second at 50 %
            // gives (1 × 100 + 50) / 2 = 75 %.
            var progress = (m_sweepIndex * 100.0 + result.Progress) / m_sweeps.Count;
            PimPalSweepProgress?.Invoke(this, new SweepProgressEventArgs
            {
                Progress = progress
            });

            // Frequency combinations that the transceiver flags as its own spurs are not recorded.
            // Only a log line marks them.
            if (!m_transceiver.IsSpurGenerated(result.TxFrequency_kHz[TransmitterID.Tx1],
                                               result.TxFrequency_kHz[TransmitterID.Tx2],
                                               result.RxFrequency_kHz))
            {
                (m_result as ResidualPimResult)!.Points.Add(new ResidualPimResult.Point
                {
                    Time = DateTime.UtcNow,
                    Temperature_c = m_ace.ReadTemperature_C() ?? 0,
                    Tx1Frequency_kHz = result.TxFrequency_kHz[TransmitterID.Tx1],
                    Tx2Frequency_kHz = result.TxFrequency_kHz[TransmitterID.Tx2],
                    Product = m_sweeps[m_sweepIndex].Measurement.Product.Name,
                    Tx1Power_dBm = result.TxPower_dBm[TransmitterID.Tx1],
                    Tx2Power_dBm = result.TxPower_dBm[TransmitterID.Tx2],
                    RxPower_dBm = result.RxPower_dBm
                });
            }
            else
            {
                m_instrument.InstrumentLogger?.LogInfo($"[PimPalMode.OnResidualPimSweepResult] Spur Detected. Sweep number {result.SweepNumber}. Progress {result.Progress}");
            }

            // Only the step progress is updated here. The step takes the result once the last
            // sub-sweep finishes.
            if (m_currentStep?.Current.Type == SweepType.ResidualPim)
            {
                m_currentStep.CurrentSweepProgress = progress;
                PimPalStepProgress?.Invoke(this, new StepProgressEventArgs
                {
                    Port = m_currentStep.Port,
                    StepId = m_currentStep.CalStepId,
                    Progress = m_currentStep.Progress
                });
            }

            if (result.Finished)
            {
                // The last sub-sweep ends the residual-PIM sweep. Any earlier sub-sweep instead
                // starts the next one, with the tones left on.
                if (m_sweepIndex == m_sweeps.Count - 1)
                {
                    // Tones are switched off before the result is published and before any next
                    // queued sweep of the step is started.
                    await SetTonesOn(false);
                    PimPalSweepResult?.Invoke(this, new()
                    {
                        SweepType      = SweepType.ResidualPim,
                        ResidualPimResult = m_result as ResidualPimResult
                    });

                    PimPalSweepProgress?.Invoke(this, new SweepProgressEventArgs
                    {
                        Finished = true
                    });

                    if (m_currentStep?.Current.Type == SweepType.ResidualPim)
                    {
                        m_currentStep.Results.ResidualPimResults.Add(m_result as ResidualPimResult);
                        m_currentStep.SweepIndex++;

                        if (m_currentStep.Completed)
                        {
                            m_completedSteps.RemoveAll(s => s.Port == m_currentStep.Port && (s.CalStepId == m_currentStep.CalStepId || s.AceSerialNumber == m_currentStep.AceSerialNumber));
                            m_completedSteps.Add(m_currentStep);
                            PimPalStepProgress?.Invoke(this, new StepProgressEventArgs
                            {
                                Port = m_currentStep.Port,
                                StepId = m_currentStep.CalStepId,
                                Finished = true
                            });

                            m_stepsStatus[m_currentStep.Port][m_currentStep.CalStepId] = PimPalStepStatus.Complete;
                            PimPalStepsUpdated?.Invoke(this, new()
                            {
                                Steps    = m_stepsStatus,
                                Finished = AllStepsCompleted
                            });

                            m_currentStep = null;
                            PimPalCalibrationStateChanged?.Invoke(this, new(CalibrationState.Ready));
                        }
                        else
                        {
                            m_currentStep.CurrentSweepProgress = 0;
                            await StartPimPalSweep(m_configuration, m_currentStep.Current.Sweep, m_currentStep.Current.Type, false);
                        }
                    }
                }
                else
                {
                    if (m_cts != null && m_cts.IsCancellationRequested)
                        throw new TaskCanceledException();

                    // The next sub-sweep starts through the Sweeper. Its later results come back
                    // through this same handler.
                    m_sweepIndex++;
                    try
                    {
                        m_instrument.InstrumentLogger?.LogInfo($"[PimPalMode.StartResidualPimSweep] {m_sweepIndex} - {m_sweeps[m_sweepIndex]}");
                        m_transceiver.Sweeper.StartSweep(m_sweeps[m_sweepIndex]);
                    }
                    catch (Exception e)
                    {
                        await OnError(SweepType.ResidualPim, e);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            await OnError(SweepType.ResidualPim, ex);
        }
    }

    private async Task StartResidualPimSweep(CharacterisationConfiguration configuration, 
                                             FrontEndConfiguration.TxBand tx1Band, 
                                             FrontEndConfiguration.TxBand tx2Band, 
                                             FrontEndConfiguration.RxBand rxBand)
    {
        if (InvokeRequired)
        {
            await RunOnInstrumentThread(() => StartResidualPimSweep(configuration, tx1Band, tx2Band, rxBand));
            return;
        }

        // An Rx band that starts below Tx1's range selects the product on the high side, otherwise
        // the low side. For example, Rx starting at 1 710 000 kHz with Tx1 starting at 1 805 000
        // kHz gives High.
        var rxSide = rxBand.FrequencyRange_kHz.Start < tx1Band.FrequencyRange_kHz[TransmitterID.Tx1].Start ? ProductSide.High : ProductSide.Low;
        var product = m_instrument.Bpim.FrontEnd.Configuration.Products.FirstOrDefault(p => p.Side == rxSide);
        if(product is null)
        {
            await OnError(SweepType.ResidualPim, new InvalidOperationException($"No valid sweeps were generated. " +
                                                                              $"Tx1: {tx1Band.FrequencyRange_kHz}, Tx2: {tx2Band.FrequencyRange_kHz}, Rx: {rxBand.FrequencyRange_kHz}"));
            return;
        }

        // Sub-sweeps from an earlier residual run are dropped before new ones are built.
        m_sweeps.Clear();
        try
        {
            // Tx1 is the swept transmitter over tx1Band's Tx1 range. The other frequency value
            // passed is the end of tx2Band's Tx2 range, and the Rx range is stepped at the
            // configured residual step size.
            var masterSweep = new PimSweep(TransmitterID.Tx1, 
                                           new(product, m_sweep.Port, m_sweep.Port, rxBand.Switch),
                                           m_transceiver.Configuration.Synth.FrequencyResolution_kHz,
                                           tx2Band.FrequencyRange_kHz[TransmitterID.Tx2].End,
                                           tx1Band.FrequencyRange_kHz[TransmitterID.Tx1], 
                                           configuration.ResidualPimRxStepSize_kHz,
                                           rxBand.FrequencyRange_kHz);
            // Skips Tx points that come within the guard band (200 kHz) of the other tone.
            masterSweep.AvoidTxCollisions(TX_GUARD_BAND_KHZ);
            // A sub-sweep that throws while being built or while avoiding collisions is left out.
            // If both are left out, the check below reports that no sweeps were generated.
            m_sweeps.Add(masterSweep);
        }
        catch (Exception)
        {
        }
        
        try
        {
            // The mirror sub-sweep: Tx2 sweeps its own range, and the start of tx1Band's Tx1 range
            // is passed as the other frequency.
            var slaveSweep = new PimSweep(TransmitterID.Tx2, 
                                          new(product,m_sweep.Port, m_sweep.Port, rxBand.Switch), 
                                          m_transceiver.Configuration.Synth.FrequencyResolution_kHz,
                                          tx1Band.FrequencyRange_kHz[TransmitterID.Tx1].Start,
                                          tx2Band.FrequencyRange_kHz[TransmitterID.Tx2],
                                          configuration.ResidualPimRxStepSize_kHz, 
                                          rxBand.FrequencyRange_kHz);
            slaveSweep.AvoidTxCollisions(TX_GUARD_BAND_KHZ);
            m_sweeps.Add(slaveSweep);
        }
        catch (Exception)
        {
        }

        if (m_sweeps.Count > 0)
        {
            m_sweepIndex = 0;
            try
            {
                m_instrument.InstrumentLogger?.LogInfo($"[PimPalMode.StartSweeping] {m_sweepIndex} - {m_sweeps[m_sweepIndex]}");
                // Ports, power and initial frequencies are set before the tones go on. Tx1 starts
                // at its range start when swept, Tx2 starts at its range end when swept, and the
                // other tone uses the sweep's fixed frequency.
                m_instrument.Bpim.SetPorts(m_sweep.Port, m_sweep.Port, rxBand.Switch);
                m_transceiver.Tx[TransmitterID.Tx1].SetTargetPower(configuration.ResidualPimTxPowerSetpoint_dBm);
                m_transceiver.Tx[TransmitterID.Tx2].SetTargetPower(configuration.ResidualPimTxPowerSetpoint_dBm);
                m_transceiver.Tx[TransmitterID.Tx1].Frequency_kHz = m_sweeps[m_sweepIndex].TxSweepID == TransmitterID.Tx1
                                                                           ? m_sweeps[m_sweepIndex].TxRange_kHz.Start
                                                                           : m_sweeps[m_sweepIndex].TxFixed_kHz;
                m_transceiver.Tx[TransmitterID.Tx2].Frequency_kHz  = m_sweeps[m_sweepIndex].TxSweepID == TransmitterID.Tx2
                                                                           ? m_sweeps[m_sweepIndex].TxRange_kHz.End
                                                           : m_sweeps[m_sweepIndex].TxFixed_kHz;

                // A positive step starts the receiver at the bottom of its Rx range and a
                // non-positive step starts it at the top.
                m_transceiver.ReceiverFrequency_kHz = m_sweeps[m_sweepIndex].Step_kHz > 0
                                                          ? m_sweeps[m_sweepIndex].RxRange_kHz.Start
                                                          : m_sweeps[m_sweepIndex].RxRange_kHz.End;
                await SetTonesOn(true);
                m_transceiver.Sweeper.StartSweep(m_sweeps[m_sweepIndex]);

            }
            catch (Exception e)
            {
                await OnError(SweepType.ResidualPim, e);
            }
        }
        else
        {
            await OnError(SweepType.ResidualPim, new InvalidOperationException($"No valid sweeps were generated. {product.Name}, " +
                                                                              $"Tx1: {tx1Band.FrequencyRange_kHz}, " +
                                                                              $"Tx2: {tx2Band.FrequencyRange_kHz}, " +
                                                                              $"Rx: {rxBand.FrequencyRange_kHz}"));
        }
    }

    private async Task StartStandardPimSweep(CharacterisationConfiguration configuration, CharacterisationConfiguration.Band pimPalBand, RxSwitch rxSwitch)
    {
        if (InvokeRequired)
        {
            await RunOnInstrumentThread(() => StartStandardPimSweep(configuration, pimPalBand, rxSwitch));
            return;
        }

        try
        {
            try
            {
                // Setpoints from start to end in the given steps are reversed in place, so each
                // point is measured in the reverse of that order.
                var powerSetpoints = new Range(configuration.TxPowerSetpointStart_dBm,
                                               configuration.TxPowerSetpointEnd_dBm,
                                               configuration.TxPowerSetpointStep_dBm).GetValues();

                powerSetpoints.Reverse();

                // Points × setpoints × samples per point gives the progress denominator. For
                // example, 3 × 4 × 5 = 60 samples, so each sample adds about 1.67 %. A zero total
                // is rejected before any hardware is touched.
                var totalSamples = pimPalBand.Points.Count * powerSetpoints.Count * configuration.SamplesPerPoint;
                if (totalSamples == 0)
                    throw new InvalidOperationException("Total number of samples must be greater than 0");
                int sampleIndex = 0;
                m_instrument.Bpim.SetPorts(m_sweep.Port, m_sweep.Port, rxSwitch);
                foreach (var point in pimPalBand.Points)
                {
                    m_transceiver.Tx[TransmitterID.Tx1].Frequency_kHz = point.Tx1Frequency_kHz;
                    m_transceiver.Tx[TransmitterID.Tx2].Frequency_kHz  = point.Tx2Frequency_kHz;

                    // The product named by the point sets the receive frequency from the two
                    // transmit frequencies of that point.
                    var product = Product.ByName(point.Product);
                    m_transceiver.ReceiverFrequency_kHz = product.GetRxFrequency_kHz(point.Tx1Frequency_kHz, point.Tx2Frequency_kHz);
                    var pointResult = new StandardPimResult.Point
                                     {
                                         Tx1Frequency_kHz = point.Tx1Frequency_kHz,
                                         Tx2Frequency_kHz = point.Tx2Frequency_kHz,
                                         Product          = point.Product,
                                         PowerLevels      = new()
                                     };

                    (m_result as StandardPimResult)!.Points.Add(pointResult);
                    foreach (var power_dBm in powerSetpoints)
                    {
                        // The cancel check runs before each power level, and the token also cuts
                        // short every delay below. Both surface as TaskCanceledException, which
                        // the inner catch swallows.
                        if (m_cts != null && m_cts.IsCancellationRequested)
                            throw new TaskCanceledException();

                        var powerLevel = new StandardPimResult.PowerLevel
                                         {
                                             TxPowerSetpoint_dBm = power_dBm,
                                             Samples            = new()
                                         };

                        pointResult.PowerLevels.Add(powerLevel);

                        m_transceiver.Tx[TransmitterID.Tx1].SetTargetPower(power_dBm);
                        m_transceiver.Tx[TransmitterID.Tx2].SetTargetPower(power_dBm);
                        await SetTonesOn(true);
                        // After switching the tones on, the loop waits for the instrument to
                        // report power OK before sampling starts.
                        await m_instrument.WaitForPowerOk();

                        for (int i = 0; i < configuration.SamplesPerPoint; i++)
                        {
                            // Only the first sample of a power level waits for both transmitters
                            // to report on and power OK, polling every 100 ms, then settles for
                            // PowerOnDelay_ms. Later samples wait SampleDelay_ms.
                            if (i == 0)
                            {
                                int startTime = Environment.TickCount;
                                while (!(m_transceiver.Tx[TransmitterID.Tx1].OnAndPowerOk &&
                                         m_transceiver.Tx[TransmitterID.Tx2].OnAndPowerOk))
                                {
                                    // TickCount subtraction stays correct across its wrap in
                                    // unchecked arithmetic. With a 2000 ms timeout, about 20 polls
                                    // are allowed before the sweep fails.
                                    if (Environment.TickCount - startTime > configuration.PowerOkTimeout_ms)
                                        throw new Exception("PimPalPowerUnstable");

                                    await Task.Delay(100, m_cts.Token);
                                }

                                await Task.Delay(configuration.PowerOnDelay_ms, m_cts.Token);
                            }
                            else
                            {
                                await Task.Delay(configuration.SampleDelay_ms, m_cts.Token);
                            }
                                
                            // Each sample records the cached measurement point at this moment,
                            // together with the ACE temperature (0 when no reading is returned).
                            powerLevel.Samples.Add(new()
                                                   {
                                                       Time = DateTime.UtcNow,
                                                       Temperature_c  = m_ace.ReadTemperature_C() ?? 0,
                                                       Tx1Power_dBm   = m_measurementPoint.Tx[TransmitterID.Tx1].Power_dBm,
                                                       Tx2Power_dBm   = m_measurementPoint.Tx[TransmitterID.Tx2].Power_dBm,
                                                       RxPower_dBm    = m_measurementPoint.Y
                                                   });

                            sampleIndex++;

                            PimPalSweepProgress?.Invoke(this, new SweepProgressEventArgs
                            {
                                Progress = (double)sampleIndex / (double)totalSamples * 100
                            });

                            if (m_currentStep?.Current.Type == SweepType.StandardPim)
                            {
                                m_currentStep.CurrentSweepProgress = (double)sampleIndex / (double)totalSamples * 100;
                                PimPalStepProgress?.Invoke(this, new StepProgressEventArgs
                                {
                                    Port = m_currentStep.Port,
                                    StepId = m_currentStep.CalStepId,
                                    Progress = m_currentStep.Progress
                                });
                            }

                            m_instrument.InstrumentLogger?.LogDebug($"Sample {sampleIndex} of {totalSamples}: {m_measurementPoint.Y} dBm");
                        }
                        // Tones go off after every power level, then PowerOffDelay_ms passes
                        // before the next level or point.
                        await SetTonesOn(false);
                        await Task.Delay(configuration.PowerOffDelay_ms, m_cts.Token);
                    }
                }
            
                PimPalSweepResult?.Invoke(this, new()
                {
                    SweepType      = SweepType.StandardPim,
                    StandardPimResult = m_result as StandardPimResult
                });

                // As in the other result handlers, the result feeds the step only when the step's
                // current queued sweep is standard PIM.
                if (m_currentStep?.Current.Type == SweepType.StandardPim)
                {
                    m_currentStep.Results.StandardPimResults.Add(m_result as StandardPimResult);
                    m_currentStep.SweepIndex++;

                    if (m_currentStep.Completed)
                    {
                        m_completedSteps.RemoveAll(s => s.Port == m_currentStep.Port && (s.CalStepId == m_currentStep.CalStepId || s.AceSerialNumber == m_currentStep.AceSerialNumber));
                        m_completedSteps.Add(m_currentStep);
                        PimPalStepProgress?.Invoke(this, new StepProgressEventArgs
                        {
                            Port = m_currentStep.Port,
                            StepId = m_currentStep.CalStepId,
                            Finished = true
                        });

                        m_stepsStatus[m_currentStep.Port][m_currentStep.CalStepId] = PimPalStepStatus.Complete;
                        PimPalStepsUpdated?.Invoke(this, new()
                        {
                            Steps    = m_stepsStatus,
                            Finished = AllStepsCompleted
                        });

                        m_currentStep = null;
                        PimPalCalibrationStateChanged?.Invoke(this, new(CalibrationState.Ready));
                    }
                    else
                    {
                        if (m_cts != null && m_cts.IsCancellationRequested)
                            throw new TaskCanceledException();

                        m_currentStep.CurrentSweepProgress = 0;
                        await StartPimPalSweep(m_configuration, m_currentStep.Current.Sweep, m_currentStep.Current.Type, false);
                    }
                }
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception ex)
            {
                await OnError(SweepType.StandardPim, ex);
            }
        }
        finally
        {
            // Update Current Sweep Progress in UI after a cancelation
            await SetTonesOn(false);
            PimPalSweepProgress?.Invoke(this, new SweepProgressEventArgs
            {
                Finished = true
            });
        }
    }

    /// <summary>
    /// OnError first does the general error handling, which stops the sweep and notifies. It then
    /// publishes a sweep result carrying only the error message, so listeners waiting for this
    /// sweep type get a reply.
    /// </summary>
    private async Task OnError(SweepType sweepType, Exception exception)
    {
        await OnError(exception);
        
        PimPalSweepResult?.Invoke(this, new()
        {
            SweepType = sweepType,
            Error     = exception.Message
        });
    }

    private async Task OnError(Exception ex)
    {
        m_instrument.InstrumentLogger?.LogError("[PimPalMode] Sweep failed.", ex);
        // Stopping cancels the sweep, turns tones off and puts any running step back to Waiting.
        // The notification detail is the inner exception's message, or empty when there is none.
        await StopPimPalSweep();

        string errorMessageInformation = ex.InnerException == null ? "" : ex.InnerException.Message;
        m_instrument.NotificationManager.AddNotification(new(NotificationType.Error,
                                                             "ACE Sweep Failed", ex.Message,
                                                             errorMessageInformation));
        PimPalCalibrationStateChanged?.Invoke(this, new(CalibrationState.Ready));
    }

    #region NotImplementedFunctionality

    /// <summary>
    /// The overrides below are empty for this mode. They complete at once, DTP calibration reports
    /// false, and both configuration calls report Configured.
    /// </summary>
    public override Task ExportPlotData(string pimUnits)
    {
        return Task.CompletedTask;
    }

    public override Task PauseMeasurements()
    {
        return Task.CompletedTask;
    }

    public override Task Reset()
    {
        return Task.CompletedTask;
    }

    public override Task ResetPeaks()
    {
        return Task.CompletedTask;
    }

    public override Task ResumeMeasurements()
    {
        return Task.CompletedTask;
    }

    public override Task<bool> StartDtpCalibration()
    {
        return Task.FromResult(false);
    }

    public override Task Trigger()
    {
        return Task.CompletedTask;
    }

    public override Task StopMeasurement()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Any configuration is accepted, because the steps and sweeps do not depend on a mode
    /// configuration.
    /// </summary>
    public override ModeConfigurationResult ValidateConfiguration(ModeConfiguration m)
    {
        return new()
        {
            Configured = true
        };
    }

    /// <summary>
    /// Returns Configured = true whatever the value of startSweep.
    /// </summary>
    protected override Task<ModeConfigurationResult> Configure(bool startSweep)
    {
        return Task.FromResult(new ModeConfigurationResult { Configured = true });
    }

    #endregion NotImplementedFunctionality
}
