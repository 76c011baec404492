/*
 * Runs an RTF calibration for an iPA device through an AceRtfCalibrator and exposes commands,
 * per-step progress, step names and status text for binding. Assigning Cal hooks port 0's device
 * events. Each device change builds a calibrator or reuses a cached one, and that calibrator's
 * events raise property notifications and refresh command availability through the main-thread
 * dispatcher. The workflow runs in this order: QuoteCommand gets a PimPal verification,
 * CalibrateCommand sweeps each step through Calibrate, and ApplyCommand sends the results, then
 * runs the Apply step on success. CurrentlySweepingStep, m_cts and m_currentTask are shared by
 * Calibrate and Cancel so that an in-flight sweep can be stopped and awaited.
 */
using GalaSoft.MvvmLight.Command;
using Gardezo.PimPalClient;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.UnifyShared.Ace;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Models.Calibration;
using NodaTime;
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Gardezo.UnifyShared.ViewModels.Calibration {
    /// <summary>
    /// Specialises the base ACE calibration view model for RTF calibration. The base class reaches
    /// this type's calibrator and cal through BaseCalibrator and BaseCal.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class AceRtfCalibrationViewModel : AceCalibrationViewModel {

        /// <summary>
        /// The step being swept right now, or null when idle. It drives IsCalibrating, which gates
        /// CancelCommand, and it gates BackCommand directly.
        /// </summary>
        private AceRtfCalStep? m_currentlySweepingStep = null;
        /// <summary>
        /// Backing field for Calibrator. It is replaced whenever the device on port 0 changes or
        /// Cal is reassigned.
        /// </summary>
        private AceRtfCalibrator m_calibrator = null;
        private Models.Calibration.AceRtfCal m_cal = null;
        /// <summary>
        /// The calibrator detached from the last removed iPA, paired with that iPA's Identifier. It
        /// holds at most one entry, so a later removal overwrites it.
        /// </summary>
        private (string, AceRtfCalibrator)? m_cachedCalibrator = null;

        /// <summary>
        /// OnNextStepChanged casts this to AceForRtfInfoDialogViewModel, so it must keep that
        /// runtime type.
        /// </summary>
        public override InfoDialogViewModel ConnectionDiagramViewModel { get; } = new AceForRtfInfoDialogViewModel();

        /// <summary>
        /// Builds every command here. Their CanExecute predicates read calibrator state, so
        /// UpdateCommandsCanExecute must run after any change that could flip them.
        /// </summary>
        public AceRtfCalibrationViewModel(CalibrationViewModel calibrationViewModel)
            : base(calibrationViewModel) {

            // Loads stored calibration data into the calibrator. Names and progress bars are
            // refreshed only when LoadAceCal reports true. Errors are reported, and the finally
            // block always refreshes cost, quote and command state.
            LoadCommand = new RelayCommand(
                () => {
                    try {
                        if (Calibrator.LoadAceCal()) {
                            UpdateStepNames();
                            UpdateProgressBars();
                        }
                    }
                    catch (Exception e) {
                        RaiseErrorNotification(e);
                    }
                    finally {
                        UpdateCommandsCanExecute();
                        RaisePropertyChanged(nameof(CalCostString));
                        RaisePropertyChanged(nameof(QuoteReceived));
                    }
                },
                () => Calibrator != null && SignedIn && Authorised && ExtensionPossible && ModelSupported && QuoteReceived);

            // Asks PimPal for a verification of the current calibrator. Any result code other than
            // Success changes nothing here beyond the refresh in the finally block.
            QuoteCommand = new RelayCommand(
                async () => {
                    try {
                        await Calibrator.GetPimPalVerification();
                        // A successful verification at quote time shows the new calibration and
                        // due dates in local time, then runs the Apply step directly without any
                        // sweeps. After that it resets the calibrator and clears the verification,
                        // so the workflow starts over.
                        if (Calibrator.Verification.ResultCode == VerificationResultCode.Success) {
                            await AppResources.Popupper.Alert(
                                "PimPalCalibrationSuccessful",
                                Strings.T(
                                    "PimPalPreviousCalibrationSuccessfulMessage",
                                    Calibrator.Verification.NewCalDate.ToLocalTime(),
                                    Calibrator.Verification.NewCalDueDate.ToLocalTime()),
                                "Ok");
                            // Calibrate does its own battery and standards checks and may return
                            // without applying. The reset that follows runs either way.
                            await Calibrate(AceRtfCalStep.Apply);
                            Calibrator.Reset();
                            Calibrator.ClearVerification();
                            UpdateStepNames();
                            UpdateProgressBars();
                        }
                    }
                    catch (Exception ex) {
                        RaiseErrorNotification(ex);
                    }
                    finally {
                        UpdateCommandsCanExecute();
                        RaisePropertyChanged(nameof(CalCostString));
                        RaisePropertyChanged(nameof(QuoteReceived));
                    }
                },
                () =>
                    Calibrator != null
                    && Calibrator.State == AceRtfCalibratorState.ReadyToQuote
                    && SignedIn
                    && Authorised
                    && ExtensionPossible
                    && ModelSupported);

            // Going back is blocked while a step sweeps and in any state that ProgressBarIndex
            // maps to stage 0. With no calibrator, State is null, every inequality holds and the
            // command is enabled, but Back is skipped by the null-conditional call and only the
            // refresh runs.
            BackCommand = new RelayCommand(
                () => {
                    Calibrator?.Back();
                    UpdateStepNames();
                    UpdateProgressBars();
                },
                () =>
                    !CurrentlySweepingStep.HasValue
                    && State != AceRtfCalibratorState.AnalyserCalibrationDue
                    && State != AceRtfCalibratorState.NoRtfAssigned
                    && State != AceRtfCalibratorState.ReadyToQuote
                    && State != AceRtfCalibratorState.Quoting
                    && State != AceRtfCalibratorState.Quoted);

            // Moving on is allowed once a quote exists, when iPA sweeps are not required, or when
            // the calibrator reports all steps done. A null calibrator yields false.
            NextCommand = new RelayCommand(
                () => {
                    Calibrator?.Next();
                    UpdateStepNames();
                    UpdateProgressBars();
                },
                () => State == AceRtfCalibratorState.Quoted || State == AceRtfCalibratorState.IpaSweepsNotRequired || (Calibrator?.AllStepsCompleted ?? false));

            // The sweep task is stored in m_currentTask so that Cancel can await it. The step must
            // be enabled in the current state's step table, the kit must be Ready, and the parent
            // view model must not already be calibrating.
            CalibrateCommand = new RelayCommand<AceRtfCalStep>(
                step => {
                    m_currentTask = Calibrate(step);
                },
                step => 
                    !m_calibrationViewModel.Calibrating
                    && Calibrator != null 
                    && IsStepEnabled(step)
                    && Calibrator.KitState == AceKitState.Ready);

            // Applies the collected data in this order: check that all standards match, confirm
            // the payment, send the results, then branch on the result code. The two early returns
            // sit outside the try, so they skip the refresh in the finally block.
            ApplyCommand = new RelayCommand(
                async () => {
                    // A mismatch here aborts with no option to continue, unlike the per-step check
                    // in Calibrate, which offers Continue or Abort.
                    if (!Calibrator.AllStandardsMatch()) {
                        await AppResources.Popupper.Alert(
                            "PimPalMatchingStandardsTitle", "PimPalMatchingStandardsMessage", "Ok");
                        return;
                    }

                    // A cost above zero is shown formatted into the warning, while zero cost uses
                    // the free message. Declining the prompt leaves the calibrator untouched.
                    if (!await AppResources.Popupper.Prompt(
                            "PimPalAnalysisPaymentAndProgramming",
                            Calibrator.Verification.Cost > 0 ?
                                Strings.T("PimPalRtfPaymentWarningMessage", Cost) :
                                "PimPalRtfPaymentWarningFree",
                            "Ok", "Cancel")) {
                        return;
                    }

                    try {
                        // SendResults yields a nullable result code. A null result falls through
                        // to the generic unexpected-error alert further down.
                        var result = await Calibrator?.SendResults();
                        
                        if (result.HasValue) {
                            if (result.Value == VerificationResultCode.Success) {
                                // On success the Apply step runs before the success alert is
                                // shown, then the calibrator and verification are reset so the
                                // next calibration starts clean.
                                await Calibrate(AceRtfCalStep.Apply);
                                await AppResources.Popupper.Alert(
                                    "PimPalCalibrationSuccessful",
                                    Calibrator.Verification.Cost > 0 ?
                                        Strings.T("PimPalCalibrationSuccessfulMessage", Cost) :
                                        "PimPalCalibrationSuccessfulFreeMessage",
                                    "Ok");
                                Calibrator.Reset();
                                Calibrator.ClearVerification();
                                UpdateStepNames();
                                UpdateProgressBars();
                            }
                            else {
                                // Prompt returns true for its first button, as at the payment
                                // prompt, so true here means the user chose to request support.
                                if (await AppResources.Popupper.Prompt(
                                        "PimPalCalibrationUnsuccessful",
                                        "PimPalCalibrationUnsuccessfulMessage",
                                        "PimPalRequestSupport",
                                        "PimPalTryAgain")) {
                                    // A failed support request is shown to the user and logged in
                                    // the background, but the reset and re-quote below still run.
                                    try {
                                        await Calibrator.RequestSupport();

                                        await AppResources.Popupper.Alert(
                                            "PimPalRequestSupportPrompt",
                                            "PimPalRequestSupportMessage",
                                            "Ok");
                                    }
                                    catch (Exception ex) {
                                        await AppResources.Popupper.Alert(
                                            "PimPalCalibrationUnexpectedError",
                                            "PimPalCalibrationUnexpectedErrorMessage",
                                            "Ok");

                                        RaiseBackgroundErrorNotification(ex);
                                    }
                                }
                                // After either choice, the calibrator and verification are cleared
                                // and a fresh quote is requested at once, so trying again restarts
                                // the workflow from quoting.
                                Calibrator.Reset();
                                Calibrator.ClearVerification();
                                QuoteCommand.Execute(null);
                                UpdateStepNames();
                                UpdateProgressBars();
                            }
                        }
                        else {
                            await AppResources.Popupper.Alert(
                                "PimPalCalibrationUnexpectedError",
                                "PimPalCalibrationUnexpectedErrorMessage",
                                "Ok");
                        }
                    }
                    catch (VerificationException vex) {
                        // Each known Reason gets its own alert. NoPaymentMethod and NoCreditCard
                        // share a title but not a message, and unknown reasons get the generic
                        // error. Every case is also raised as a background notification.
                        switch (vex.Reason) {
                            case "NoPaymentMethod":
                                await AppResources.Popupper.Alert(
                                    "PimPalCalibrationNoPaymentMethod",
                                    "PimPalCalibrationNoPaymentMethodMessage",
                                    "Ok");
                                break;
                            case "NoCreditCard":
                                await AppResources.Popupper.Alert(
                                    "PimPalCalibrationNoPaymentMethod",
                                    "PimPalCalibrationNoCreditCardMessage",
                                    "Ok");
                                break;
                            case "PaymentFailed":
                                await AppResources.Popupper.Alert(
                                    "PimPalCalibrationPaymentFailed",
                                    "PimPalCalibrationPaymentFailedMessage",
                                    "Ok");
                                break;
                            case "MissingFactoryResult":
                                await AppResources.Popupper.Alert(
                                    "PimPalCalibrationMissingFactoryResult",
                                    "PimPalCalibrationMissingFactoryResultMessage",
                                    "Ok");
                                break;
                            case "BadCreditAccount":
                                await AppResources.Popupper.Alert(
                                    "PimPalCalibrationBadCreditAccount",
                                    "PimPalCalibrationBadCreditAccountMessage",
                                    "Ok");
                                break;
                            default:
                                await AppResources.Popupper.Alert(
                                    "PimPalCalibrationUnexpectedError",
                                    "PimPalCalibrationUnexpectedErrorMessage",
                                    "Ok");
                                break;
                        }
                        RaiseBackgroundErrorNotification(vex);
                    }
                    catch (Exception ex) {
                        await AppResources.Popupper.Alert(
                            "PimPalCalibrationUnexpectedError",
                            "PimPalCalibrationUnexpectedErrorMessage",
                            "Ok");

                        RaiseBackgroundErrorNotification(ex);
                    }
                    finally {
                        // Runs after every path through the try, including each exception branch,
                        // so the status line, cost, quote flag and command states match the
                        // calibrator's state after the attempt.
                        UpdateCommandsCanExecute();
                        RaisePropertyChanged(nameof(CalStatusString1));
                        RaisePropertyChanged(nameof(CalCostString));
                        RaisePropertyChanged(nameof(QuoteReceived));
                    }
                },
                () =>
                    (Calibrator?.State == AceRtfCalibratorState.ReadyToApply
                    || Calibrator?.State == AceRtfCalibratorState.ApplyFailed)
                    && Calibrator?.KitState == AceKitState.Ready);

            // Cancelling is offered only while a step sweeps, and never while the calibrator is in
            // the Programming state.
            CancelCommand = new RelayCommand(
                async () => {
                    await Cancel();
                },
                () => IsCalibrating && Calibrator?.State != AceRtfCalibratorState.Programming);

            InfoCommand = new RelayCommand(
                () => {
                    ConnectionDiagramViewModel.Show(true);
                });
        }

        /// <summary>
        /// Signing out discards step progress and the verification. With no calibrator nothing
        /// happens.
        /// </summary>
        protected override void OnSignedOut() {
            if (Calibrator != null) {
                Calibrator.Reset();
                Calibrator.ClearVerification();
                UpdateStepNames();
                UpdateProgressBars();
            }
        }

        /// <summary>
        /// Each command property is assigned once in the constructor. UpdateCommandsCanExecute
        /// dereferences all of them except InfoCommand.
        /// </summary>
        public RelayCommand LoadCommand { get; private set; } = null;

        public RelayCommand QuoteCommand { get; private set; }

        public RelayCommand BackCommand { get; private set; } = null;

        public RelayCommand NextCommand { get; private set; } = null;

        public RelayCommand<AceRtfCalStep> CalibrateCommand { get; private set; } = null;

        public RelayCommand ApplyCommand { get; private set; } = null;

        public RelayCommand CancelCommand { get; private set; } = null;

        public RelayCommand InfoCommand { get; private set; } = null;

        public bool IsCalibrating => CurrentlySweepingStep != null;

        public bool ApplyFailed => Calibrator?.State == AceRtfCalibratorState.ApplyFailed;

        /// <summary>
        /// Maps calibrator states to the five-stage progress indicator, 0 to 4. For example,
        /// IpaSweepsRequired and IpaSweepsNotRequired both map to 3, and a null State falls to the
        /// default of 0.
        /// </summary>
        public int ProgressBarIndex =>
            State switch {
                AceRtfCalibratorState.AnalyserCalibrationDue => 0,
                AceRtfCalibratorState.NoRtfAssigned => 0,
                AceRtfCalibratorState.ReadyToQuote => 0,
                AceRtfCalibratorState.Quoting => 0,
                AceRtfCalibratorState.Quoted => 0,
                AceRtfCalibratorState.RtfOpenCircuit => 1,
                AceRtfCalibratorState.RtfSweeps => 2,
                AceRtfCalibratorState.IpaSweepsRequired => 3,
                AceRtfCalibratorState.IpaSweepsNotRequired => 3,
                AceRtfCalibratorState.ReadyToApply => 4,
                AceRtfCalibratorState.Analysing => 4,
                AceRtfCalibratorState.Programming => 4,
                AceRtfCalibratorState.ApplyFailed => 4,
                _ => 0,
            };

        public AceRtfCalStep? CurrentlySweepingStep {
            get => m_currentlySweepingStep;
            private set {
                // Set returns true only when the value actually changes. Only then are commands
                // and IsCalibrating refreshed, so repeated assignments of the same step raise
                // nothing.
                if (Set(ref m_currentlySweepingStep, value)) {
                    UpdateCommandsCanExecute();
                    RaisePropertyChanged(nameof(IsCalibrating));
                }
            }
        }

        /// <summary>
        /// Status text for the calibrator's stage. ReadyToApply shows its message only when the kit
        /// is Ready. States not listed, such as ReadyToQuote or the sweep states, and a null
        /// calibrator all give an empty string.
        /// </summary>
        protected override string CalibratorStateStatus =>
            Calibrator?.State switch {
                AceRtfCalibratorState.AnalyserCalibrationDue =>
                    Strings.T("PimPalStatusAnalyserCalibrationDue", "iPA"),
                AceRtfCalibratorState.NoRtfAssigned =>
                    Strings.T("PimPalStatusRtfNotConnected"),
                AceRtfCalibratorState.Quoting =>
                    Strings.T("PimPalStatusGettingQuote"),
                AceRtfCalibratorState.Quoted =>
                    Strings.T("PimPalStatusClickNext"),
                AceRtfCalibratorState.IpaSweepsNotRequired =>
                    Strings.T("PimPalStatusSkipThisStep"),
                AceRtfCalibratorState.ReadyToApply =>
                    Calibrator.KitState == AceKitState.Ready
                        ? Strings.T("PimPalStatusFinishedDataCollection") : "",
                AceRtfCalibratorState.Analysing =>
                    Strings.T("PimPalStatusAnalysing"),
                AceRtfCalibratorState.Programming =>
                    Strings.T("PimPalStatusProgramming"),
                AceRtfCalibratorState.ApplyFailed =>
                    Strings.T("PimPalStatusApplyFailed"),
                _ => "",
            };

        /// <summary>
        /// Tells the user what to connect or disconnect, based on the kit state. Where the next
        /// step matters, its slot is looked up in the step table for the current state and named by
        /// the kit item's Prefix. If there is no next step or that step has no slot, the result is
        /// empty.
        /// </summary>
        protected override string CalibratorKitStateStatus =>
            Calibrator?.KitState switch {
                AceKitState.ConnectStandard =>
                    Calibrator.AllStepsCompleted
                    ? Strings.T("PimPalStatusFinishedStep")
                    : Calibrator.NextStep is AceRtfCalStep s &&
                        Calibrator.Steps[Calibrator.State][s].Slot is AceKitSlot i
                        ? Strings.T("PimPalStatusConnectUsb",
                            Calibrator.Kit.Items[i].Prefix)
                        : "",
                AceKitState.DisconnectStandard =>
                    Strings.T("PimPalStatusDisconnect",
                        Calibrator.StandardModel,
                        Calibrator.StandardSerialNumber),
                AceKitState.ConnectRtf =>
                    Strings.T("PimPalStatusConnectRtf"),
                AceKitState.DisconnectRtf =>
                    Calibrator.AllStepsCompleted
                    ? Strings.T("PimPalStatusFinishedStep")
                    : Strings.T("PimPalStatusDisconnect",
                        Calibrator.DutModel,
                        Calibrator.DutSerialNumber),
                AceKitState.WrongRtf =>
                    Strings.T("PimPalStatusWrongRtfConnected"),
                AceKitState.WrongStandard =>
                    Strings.T("PimPalStatusDisconnect",
                        Calibrator.StandardModel,
                        Calibrator.StandardSerialNumber),
                AceKitState.Ready =>
                    Calibrator.AllStepsCompleted
                    ? Strings.T("PimPalStatusFinishedStep")
                    : Calibrator.AllStepsCompletedForConnectedStandard
                        ? Strings.T("PimPalStatusDisconnect",
                            Calibrator.StandardModel,
                            Calibrator.StandardSerialNumber)
                        : Calibrator.NextStep is AceRtfCalStep s2 &&
                                Calibrator.Steps[Calibrator.State][s2].Slot is AceKitSlot i2
                            ? Calibrator.State switch {
                                AceRtfCalibratorState.RtfOpenCircuit =>
                                    Strings.T("PimPalStatusConnectNone"),
                                AceRtfCalibratorState.RtfSweeps =>
                                    Strings.T("PimPalStatusConnectRfToRtf",
                                        Calibrator.StandardModel,
                                        Calibrator.StandardSerialNumber,
                                        Calibrator.Kit.Items[i2].Prefix),
                                AceRtfCalibratorState.IpaSweepsRequired =>
                                    Strings.T("PimPalStatusConnectRf",
                                        Calibrator.StandardModel,
                                        Calibrator.StandardSerialNumber,
                                        Calibrator.Kit.Items[i2].Prefix),
                                _ => "",
                            }
                            : "",
                AceKitState.Calibrating =>
                    Calibrator.State switch {
                        AceRtfCalibratorState.RtfOpenCircuit =>
                            Strings.T("PimPalStatusCalibratingNone"),
                        AceRtfCalibratorState.RtfSweeps or AceRtfCalibratorState.IpaSweepsRequired =>
                            Strings.T("PimPalStatusCalibrating",
                                Calibrator.StandardModel,
                                Calibrator.StandardSerialNumber),
                        _ => ""
                    },
                _ => ""
            };

        /// <summary>
        /// Null whenever no calibrator exists, which the ProgressBarIndex switch maps to stage 0.
        /// </summary>
        public AceRtfCalibratorState? State => Calibrator?.State;

        /// <summary>
        /// Each progress property reads its step from the step table of the calibrator's current
        /// state only.
        /// </summary>
        public double RtfOpenCircuitProgress => GetProgress(AceRtfCalStep.RtfOpenCircuit);

        public double RtfSweep1Progress => GetProgress(AceRtfCalStep.RtfSweep1);

        public double RtfSweep2Progress => GetProgress(AceRtfCalStep.RtfSweep2);

        public double RtfSweep3Progress => GetProgress(AceRtfCalStep.RtfSweep3);

        public double RtfSweep4Progress => GetProgress(AceRtfCalStep.RtfSweep4);

        public double IpaSweep1Progress => GetProgress(AceRtfCalStep.IpaSweep1);

        public double IpaSweep2Progress => GetProgress(AceRtfCalStep.IpaSweep2);

        public double ApplyingProgress => GetProgress(AceRtfCalStep.Apply);

        /// <summary>
        /// Returns 0 when there is no calibrator, when the current state has no step table, or when
        /// that table lacks the step. A step that belongs to another stage therefore reads as 0
        /// until the calibrator is in that stage.
        /// </summary>
        private double GetProgress(AceRtfCalStep step) =>
            (Calibrator?.Steps.TryGetValue(Calibrator.State, out var steps) ?? false) && steps.TryGetValue(step, out var stepState)
                ? stepState.Progress
                : 0;

        /// <summary>
        /// Uses the same lookup as GetProgress. A missing calibrator, table or step gives false,
        /// which disables that step's CalibrateCommand.
        /// </summary>
        private bool IsStepEnabled(AceRtfCalStep step) =>
            (Calibrator?.Steps.TryGetValue(Calibrator.State, out var steps) ?? false) && steps.TryGetValue(step, out var stepState)
                ? stepState.Enabled
                : false;

        public string RtfSweep1Name => GetName(AceRtfCalStep.RtfSweep1);

        public string RtfSweep2Name => GetName(AceRtfCalStep.RtfSweep2);

        public string RtfSweep3Name => GetName(AceRtfCalStep.RtfSweep3);

        public string RtfSweep4Name => GetName(AceRtfCalStep.RtfSweep4);

        public string IpaSweep1Name => GetName(AceRtfCalStep.IpaSweep1);

        public string IpaSweep2Name => GetName(AceRtfCalStep.IpaSweep2);

        /// <summary>
        /// Unlike GetProgress, this searches the step tables of every state and takes the first
        /// match in the order Steps.Values enumerates. The step's slot selects a kit item. An
        /// assigned standard shows as model with serial in brackets, for example "X (123)", and an
        /// unassigned one shows its Prefix.
        /// </summary>
        private string GetName(AceRtfCalStep step) {
            if (Calibrator == null) return "";
            var stepState =
                    Calibrator?.Steps.Values.SelectMany(steps => steps)
                    .Where(pair => pair.Key == step)
                    .Select(pair => pair.Value)
                    .FirstOrDefault();
            if (stepState == null) return "";
            var standard = Calibrator?.Kit.Items[stepState.Slot];
            return standard.Assigned ? $"{standard.Model} ({standard.SerialNumber})" : standard.Prefix;
        }

        private AceRtfCalibrator Calibrator {
            get => m_calibrator;
            // The DutChanged handler is always removed from the old calibrator before the swap and
            // added to the current one after it. Reassigning the same instance therefore still
            // leaves exactly one subscription.
            set {
                if (m_calibrator != null) {
                    m_calibrator.DutChanged -= OnDutChanged;
                }

                if (m_calibrator != value) {
                    m_calibrator = value;
                    // A null name tells bindings that every property changed, since almost all of
                    // them derive from the calibrator.
                    RaisePropertyChanged(null);
                    AppResources.MainThreadDispatcher.Invoke(() => {
                        UpdateCommandsCanExecute();
                    });
                }

                if (m_calibrator != null) {
                    m_calibrator.DutChanged += OnDutChanged;
                }
            }
        }

        /// <summary>
        /// A change of device under test alters the device information and extension strings.
        /// </summary>
        private void OnDutChanged(object sender, EventArgs args) {
            RaisePropertyChanged(nameof(DeviceInfoString));
            RaisePropertyChanged(nameof(CalExtensionString));
        }

        protected override AceCalibrator BaseCalibrator => Calibrator;

        /// <summary>
        /// Hides the base Cal with the RTF-specific type. The base class reaches this value through
        /// BaseCal.
        /// </summary>
        public new AceRtfCal Cal {
            get => m_cal;
            set {
                if (m_cal != value) {
                    // Detaches from the outgoing cal and its port 0 device, and drops the
                    // calibrator built for that cal.
                    if (m_cal != null) {
                        m_cal.PropertyChanged -= OnCalPropertyChanged;
                        m_cal.Ports[0].DeviceChanged -= OnDeviceChanged;

                        Calibrator = null;
                    }

                    m_cal = value;

                    if (m_cal != null) {
                        m_cal.PropertyChanged += OnCalPropertyChanged;
                        m_cal.Ports[0].DeviceChanged += OnDeviceChanged;

                        // Builds a calibrator for whatever device is already on port 0. The
                        // handler ignores its arguments and reads Cal.Ports[0].Device itself, so
                        // nulls are acceptable here.
                        OnDeviceChanged(null, null);
                    }

                    RaisePropertyChanged(nameof(CalStatus));
                    RaisePropertyChanged(nameof(ProgressBarIndex));
                }
            }
        }

        protected override Models.Calibration.Cal BaseCal => Cal;

        private void OnCalPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            // An empty or null property name means that all properties changed, so CalStatus is
            // refreshed in that case too.
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == nameof(Cal.Status)) {
                RaisePropertyChanged(nameof(CalStatus));
            }
        }

        /// <summary>
        /// Rebuilds the calibrator whenever port 0's device changes. It unhooks the current
        /// calibrator's five events and caches that calibrator under the old iPA's Identifier. If
        /// device A leaves, a later return of A resumes its calibrator, while device B gets a new
        /// one and leaves A's entry cached until the next removal overwrites it.
        /// </summary>
        private void OnDeviceChanged(object sender, ChangeEventArgs<DeviceModel> e) {
            if (Calibrator != null) {
                Calibrator.KitStateChanged -= OnCalibratorKitStateChanged;
                Calibrator.StateChanged -= OnCalibratorStateChanged;
                Calibrator.ReturnLossTooLow -= OnCalibratorReturnLossTooLow;
                Calibrator.NextStepChanged -= OnNextStepChanged;
                Calibrator.EnabledStepsChanged -= OnEnabledStepsChanged;

                // Save calibrator so we can re-use in case this device comes back
                m_cachedCalibrator = (m_ipa.Identifier, m_calibrator);
            }

            // A device that is not an IPADeviceModel, or no device at all, leaves m_ipa null, and
            // then the calibrator is cleared.
            m_ipa = Cal?.Ports[0].Device as IPADeviceModel;

            if (m_ipa != null) {
                // See if we can re-use a cached calibrator
                if (m_cachedCalibrator?.Item1 == m_ipa.Identifier) {
                    // Matching is by Identifier alone. The cache entry is consumed, and the new
                    // device model instance is given to the reused calibrator.
                    Calibrator = m_cachedCalibrator.Value.Item2;
                    Calibrator.Ipa = m_ipa;
                    m_cachedCalibrator = null;
                }
                else {
                    Calibrator = new AceRtfCalibrator(m_ipa);
                }
                // These five subscriptions mirror the five removals at the top of this handler,
                // which prevents duplicate handlers when the device changes again.
                Calibrator.KitStateChanged += OnCalibratorKitStateChanged;
                Calibrator.StateChanged += OnCalibratorStateChanged;
                Calibrator.ReturnLossTooLow += OnCalibratorReturnLossTooLow;
                Calibrator.NextStepChanged += OnNextStepChanged;
                Calibrator.EnabledStepsChanged += OnEnabledStepsChanged;
            }
            else {
                Calibrator = null;
            }
            
            // Command availability is refreshed through the main-thread dispatcher, as in every
            // calibrator event handler here.
            AppResources.MainThreadDispatcher.Invoke(() => {
                UpdateCommandsCanExecute();
            });
        }

        /// <summary>
        /// The kit state feeds the status line and the Calibrate and Apply predicates.
        /// </summary>
        private void OnCalibratorKitStateChanged(object sender, EventArgs e) {
            RaisePropertyChanged(nameof(CalStatusString1));
            AppResources.MainThreadDispatcher.Invoke(() => {
                UpdateCommandsCanExecute();
            });
        }

        /// <summary>
        /// A stage change alters the status text, progress stage, State, quote flag and command
        /// predicates together.
        /// </summary>
        private void OnCalibratorStateChanged(object sender, EventArgs e) {
            RaisePropertyChanged(nameof(CalStatusString1));
            RaisePropertyChanged(nameof(ProgressBarIndex));
            RaisePropertyChanged(nameof(State));
            RaisePropertyChanged(nameof(QuoteReceived));
            AppResources.MainThreadDispatcher.Invoke(() => {
                UpdateCommandsCanExecute();
            });
        }

        private void OnNextStepChanged(object sender, EventArgs e) {
            // Passes the next step to the connection diagram and shows the diagram whenever a next
            // step exists. When no next step exists, the dialog's step is cleared without showing
            // it.
            var vm = ConnectionDiagramViewModel as AceForRtfInfoDialogViewModel;
            vm.Step = Calibrator?.NextStep;
            if (vm.Step != null) {
                vm.Show(false);
            }
        }

        /// <summary>
        /// The enabled steps feed CalibrateCommand's predicate through IsStepEnabled.
        /// </summary>
        private void OnEnabledStepsChanged(object sender, EventArgs e) {
            AppResources.MainThreadDispatcher.Invoke(() => {
                UpdateCommandsCanExecute();
            });
        }

        /// <summary>
        /// An async void event handler: the alert is awaited only inside the handler, and whatever
        /// raised the event does not wait for it.
        /// </summary>
        private async void OnCalibratorReturnLossTooLow(object sender, EventArgs e) {
            await AppResources.Popupper.Alert(
                "PimPalReturnLossTooLow", Strings.T("PimPalReturnLossTooLowMessage"), "Ok");
        }

        /// <summary>
        /// InfoCommand has no predicate, so it never needs a refresh.
        /// </summary>
        protected override void UpdateCommandsCanExecute() {
            LoadCommand.RaiseCanExecuteChanged();
            CalibrateCommand.RaiseCanExecuteChanged();
            ApplyCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
            QuoteCommand.RaiseCanExecuteChanged();
            BackCommand.RaiseCanExecuteChanged();
            NextCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Signals the current token source, then waits for the in-flight step to finish its catch
        /// and finally blocks in Calibrate before refreshing every binding. A user interruption is
        /// not reported as an error there.
        /// </summary>
        public async Task Cancel() {
            m_cts.Cancel();
            if (m_currentTask != null) await m_currentTask;
            RaisePropertyChanged(null);
            UpdateCommandsCanExecute();
        }

        /// <summary>
        /// Identifies the matching collection's port 0 first, then checks the battery level and the
        /// connected standard, and only then runs the step. Progress is forwarded to bindings as
        /// the step's observable emits.
        /// </summary>
        private async Task Calibrate(AceRtfCalStep step) {
            // Picks the collection whose ports match this cal's ports in the same order.
            var cc = m_calibrationViewModel.CalCollections.FirstOrDefault(cc => cc.Ports.SequenceEqual(Cal.Ports));
            await cc.IdentifyAsync(0);
            // A battery below MIN_BATTERY_PERCENTAGE stops the step before any sweep state is set,
            // so nothing needs to be undone.
            if (m_ipa.BatteryPercentage < MIN_BATTERY_PERCENTAGE) {
                await AppResources.Popupper.Alert(
                    "PimPalBatteryLow",
                    Strings.T("PimPalBatteryLowMessage", MIN_BATTERY_PERCENTAGE),
                    "Ok");
                return;
            }

            // If the connected standard does not match the step, the user may still choose
            // Continue.
            bool clear = Calibrator.StandardsMatch(step, Calibrator.StandardModel);
            if (!clear) {
                clear = await AppResources.Popupper.Prompt(
                    "PimPalMatchingStandardsTitle", "PimPalMatchingStandardsMessage", "Continue", "Abort");
            }

            if (clear) {
                // Setting this first enables CancelCommand and disables BackCommand for the
                // duration of the sweep.
                CurrentlySweepingStep = step;
                // Each step gets a new token source, so an earlier cancellation cannot abort it,
                // and Cancel signals whichever source is current.
                m_cts = new CancellationTokenSource();
                try {
                    bool updateName = true;
                    // Awaiting an observable yields its last element and throws when the sequence
                    // is empty. DefaultIfEmpty turns a step that emits nothing into a normal
                    // completion.
                    await Calibrator
                        .PerformStep(m_cts.Token, step)
                        .Do(result => {
                            // Each emission raises only the progress property of the step being
                            // run.
                            switch (step) {
                                case AceRtfCalStep.RtfOpenCircuit:
                                    RaisePropertyChanged(nameof(RtfOpenCircuitProgress));
                                    break;
                                case AceRtfCalStep.RtfSweep1:
                                    RaisePropertyChanged(nameof(RtfSweep1Progress));
                                    break;
                                case AceRtfCalStep.RtfSweep2:
                                    RaisePropertyChanged(nameof(RtfSweep2Progress));
                                    break;
                                case AceRtfCalStep.RtfSweep3:
                                    RaisePropertyChanged(nameof(RtfSweep3Progress));
                                    break;
                                case AceRtfCalStep.RtfSweep4:
                                    RaisePropertyChanged(nameof(RtfSweep4Progress));
                                    break;
                                case AceRtfCalStep.IpaSweep1:
                                    RaisePropertyChanged(nameof(IpaSweep1Progress));
                                    break;
                                case AceRtfCalStep.IpaSweep2:
                                    RaisePropertyChanged(nameof(IpaSweep2Progress));
                                    break;
                                case AceRtfCalStep.Apply:
                                    RaisePropertyChanged(nameof(ApplyingProgress));
                                    break;
                            }
                            // Names are refreshed once, on the first emission. RtfSweep3 also
                            // refreshes IpaSweep1Name, and RtfSweep4 also refreshes IpaSweep2Name.
                            if (updateName) {
                                switch (step) {
                                    case AceRtfCalStep.RtfSweep1:
                                        RaisePropertyChanged(nameof(RtfSweep1Name));
                                        break;
                                    case AceRtfCalStep.RtfSweep2:
                                        RaisePropertyChanged(nameof(RtfSweep2Name));
                                        break;
                                    case AceRtfCalStep.RtfSweep3:
                                        RaisePropertyChanged(nameof(RtfSweep3Name));
                                        RaisePropertyChanged(nameof(IpaSweep1Name));
                                        break;
                                    case AceRtfCalStep.RtfSweep4:
                                        RaisePropertyChanged(nameof(RtfSweep4Name));
                                        RaisePropertyChanged(nameof(IpaSweep2Name));
                                        break;
                                }
                                updateName = false;
                            }
                        })
                        .DefaultIfEmpty();
                }
                catch (Exception e) {
                    // After a failure every progress bar is re-read from the calibrator.
                    // Interruptions with Interruption.User are not reported as errors, but every
                    // other exception is.
                    UpdateProgressBars();
                    if (!(e is SweepInterruptedException s && s.Interruption == Interruption.User)) {
                        RaiseErrorNotification(e);
                    }
                }
                finally {
                    // Clearing the step in finally re-enables commands through the property
                    // setter, whether the step succeeded, failed or was cancelled.
                    CurrentlySweepingStep = null;
                }
            }
        }

        /// <summary>
        /// Re-reads every step's progress. Used after loads, resets, back and next moves, and
        /// failures, when more than one bar may have changed.
        /// </summary>
        private void UpdateProgressBars() {
            RaisePropertyChanged(nameof(RtfOpenCircuitProgress));
            RaisePropertyChanged(nameof(RtfSweep1Progress));
            RaisePropertyChanged(nameof(RtfSweep2Progress));
            RaisePropertyChanged(nameof(RtfSweep3Progress));
            RaisePropertyChanged(nameof(RtfSweep4Progress));
            RaisePropertyChanged(nameof(IpaSweep1Progress));
            RaisePropertyChanged(nameof(IpaSweep2Progress));
            RaisePropertyChanged(nameof(ApplyingProgress));
        }

        /// <summary>
        /// Re-reads every sweep's standard name after actions that can change kit assignments or
        /// steps.
        /// </summary>
        private void UpdateStepNames() {
            RaisePropertyChanged(nameof(RtfSweep1Name));
            RaisePropertyChanged(nameof(RtfSweep2Name));
            RaisePropertyChanged(nameof(RtfSweep3Name));
            RaisePropertyChanged(nameof(RtfSweep4Name));
            RaisePropertyChanged(nameof(IpaSweep1Name));
            RaisePropertyChanged(nameof(IpaSweep2Name));
        }
    }
}
