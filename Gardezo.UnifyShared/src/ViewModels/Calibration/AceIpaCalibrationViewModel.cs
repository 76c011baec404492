/*
 * Runs a step-by-step calibration of the device on port 0 of an AceIpaCal through an
 * AceIpaCalibrator, and exposes commands, per-step progress and names, and status text for
 * binding. A quote is fetched first. Each step is then swept through a cancellable observable
 * whose results refresh that step's progress. Once every step is complete, ApplyCommand sends the
 * results and handles success, a first failure, a repeated failure and verification exceptions.
 * The calibrator is rebuilt, or taken from a one-slot cache, whenever the cal or its port-0 device
 * changes. Calibrator events become property notifications plus a re-check of command availability
 * on the main thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;
using Gardezo.Platform;
using Gardezo.PimPalClient;
using Gardezo.UnifyShared.Ace;
using Gardezo.UnifyShared.Capabilities;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Models.Calibration;
using Gardezo.UnifyShared.Notifications;

namespace Gardezo.UnifyShared.ViewModels.Calibration
{
    [Preserve(AllMembers = true)]
    public class AceIpaCalibrationViewModel : AceCalibrationViewModel
    {
        // The iPA calibration has no connection diagram dialog (only the RTF one has).
        public override InfoDialogViewModel ConnectionDiagramViewModel => null;

        /// <summary>
        /// Holds the step being swept, or null when idle; Calibrate sets it before starting a sweep
        /// and clears it in its finally block.
        /// </summary>
        AceIpaCalStep? m_currentlySweepingStep;
        public AceIpaCalStep? CurrentlySweepingStep { 
            get => m_currentlySweepingStep;
            private set 
            {
                // Set returns true only on a real change, so the command refresh and dependent
                // notifications fire once per transition rather than on every assignment.
                if (Set(ref m_currentlySweepingStep, value))
                {
                    UpdateCommandsCanExecute();
                    RaisePropertyChanged(nameof(IsCalibrating));
                    RaisePropertyChanged(nameof(QuoteReceived));
                }
            }
        }
        /// <summary>
        /// True for the whole span of a sweep, including the awaited dialogs and the observable,
        /// because it follows CurrentlySweepingStep.
        /// </summary>
        public bool IsCalibrating => CurrentlySweepingStep != null;
        /// <summary>
        /// Null-safe: with no calibrator (no iPA on port 0) this is false.
        /// </summary>
        public bool ApplyFailed => Calibrator?.State == AceIpaCalibratorState.ApplyFailed;

        AceIpaCal m_cal;
        public AceIpaCal Cal 
        { 
            get => m_cal; 
            set
            {
                // Reassigning the same instance is a no-op, so handlers are never attached twice
                // to one cal.
                if (m_cal != value)
                {
                    if (m_cal != null)
                    {
                        m_cal.PropertyChanged -= OnCalPropertyChanged;
                        m_cal.Ports[0].DeviceChanged -= OnDeviceChanged;
                        // Because Calibrator is cleared here, the OnDeviceChanged call below finds
                        // no current calibrator and does not move this one into the one-slot
                        // cache.
                        Calibrator = null;
                    }

                    m_cal = value;

                    if (m_cal != null)
                    {
                        m_cal.PropertyChanged += OnCalPropertyChanged;
                        m_cal.Ports[0].DeviceChanged += OnDeviceChanged;
                        // Builds or restores the calibrator for whatever device is already on port
                        // 0 of the new cal, as if the device had just changed.
                        OnDeviceChanged(null, null);
                    }

                    RaisePropertyChanged(nameof(CalStatus));
                }
            }
        }
        /// <summary>
        /// Hands the typed cal to the base class, which works only with the base Cal type.
        /// </summary>
        protected override Cal BaseCal => Cal;

        public AceIpaCalibrationViewModel(CalibrationViewModel calibrationViewModel) : base(calibrationViewModel)
        {
            // The calibrator's state is reloaded from the AceCal; the step names and progress bars
            // are refreshed only when LoadAceCal reports that it loaded something.
            LoadCommand = new RelayCommand(() => 
            {
                try
                {
                    if (Calibrator.LoadAceCal())
                    {
                        UpdateStepNames();
                        UpdateProgressBars();
                    }
                }
                catch (Exception ex)
                {
                    RaiseErrorNotification(ex);
                }
                finally
                {
                    // Runs whether or not loading threw, so dates, command states and cost text
                    // always reflect whatever state the calibrator ended in.
                    Cal?.RefreshCalibrationDates();
                    UpdateCommandsCanExecute();
                    RaisePropertyChanged(nameof(CalCostString));
                    RaisePropertyChanged(nameof(QuoteReceived));
                }
            }, 
            () => Calibrator != null && Calibrator.State == AceIpaCalibratorState.Idle && SignedIn && Authorised && ExtensionPossible
                    && ModelSupported && QuoteReceived);

            QuoteCommand = new RelayCommand(async () =>
            {
                AppResources.Sentry.TrackEvent("Cal.PimPal.Quote");
                try
                {
                    // Clearing the flag first means that, while the request is in flight, this
                    // command is available only if no steps have been completed.
                    m_verifyNotSuccessful = false;
                    RaisePropertyChanged(nameof(CalStatusString1));
                    UpdateCommandsCanExecute();
                    await Calibrator.GetPimPalVerification();
                    // A Success result at quote time means the server already holds a completed
                    // calibration, so the local steps, retry count and verification are reset
                    // instead of starting a new collection.
                    if (Calibrator.Verification.ResultCode == VerificationResultCode.Success)
                    {
                        await AppResources.Popupper.Alert("PimPalCalibrationSuccessful", Strings.T("PimPalPreviousCalibrationSuccessfulMessage", Calibrator.Verification.NewCalDate.ToLocalTime() , Calibrator.Verification.NewCalDueDate.ToLocalTime()), "Ok");
                        Calibrator.CalibrationRetryCount = 0;
                        Calibrator.Reset();
                        Calibrator.ClearVerification();
                        UpdateStepNames();
                        UpdateProgressBars();
                    }
                }
                catch (Exception ex)
                {
                    RaiseErrorNotification(ex);
                }
                finally
                {
                    Cal?.RefreshCalibrationDates();
                    UpdateCommandsCanExecute();
                    RaisePropertyChanged(nameof(CalCostString));
                    RaisePropertyChanged(nameof(QuoteReceived));
                }
            },
                () => Calibrator != null && Calibrator.State == AceIpaCalibratorState.Idle && SignedIn && Authorised && ExtensionPossible
                && ModelSupported && (m_verifyNotSuccessful || !Calibrator.AnyStepsCompleted));

            // The sweep's task is stored rather than awaited so that Cancel can await its
            // completion.
            CalibrateCommand = new RelayCommand<AceIpaCalStep>((step) =>
                {
                    AppResources.Sentry.TrackEvent($"Cal.PimPal.{step}");
                    m_currentTask = Calibrate(step);
                },
                (step) => Calibrator != null && Calibrator.State == AceIpaCalibratorState.Idle && QuoteReceived 
                        && !m_calibrationViewModel.Calibrating && Calibrator.Steps.TryGetValue(step, out var stepInfo) && stepInfo.Enabled
                        && Calibrator.KitState == AceKitState.Ready);

            ApplyCommand = new RelayCommand(async () =>
                {
                    AppResources.Sentry.TrackEvent("Cal.PimPal.Apply");
                    // Every step's standard must match before anything is sent; on a mismatch the
                    // user is told and apply stops with no payment prompt.
                    if (!Calibrator.AllStandardsMatch())
                    {
                       await AppResources.Popupper.Alert("PimPalMatchingStandardsTitle", "PimPalMatchingStandardsMessage", "Ok");
                       return;
                    }

                    // The prompt wording depends on the quoted cost: above zero it shows the
                    // formatted Cost, otherwise the free-of-charge message.
                    var ok = await AppResources.Popupper.Prompt("PimPalPaymentWarningTitle", Calibrator.Verification.Cost > 0 ? Strings.T("PimPalPaymentWarningMessage", Cost) : "PimPalPaymentWarningFree", "Ok", "Cancel");
                    if (!ok) return;

                    try
                    {
                        var result = await Calibrator.SendResults();
                        // A null result means no verification code came back; this is reported as
                        // an unexpected error without resetting the collected steps.
                        if (result != null)
                        {
                            if (result.Value == VerificationResultCode.Success)
                            {
                                await AppResources.Popupper.Alert("PimPalCalibrationSuccessful", Calibrator.Verification.Cost > 0 ? Strings.T("PimPalCalibrationSuccessfulMessage", Cost) : "PimPalCalibrationSuccessfulFreeMessage", "Ok");
                                Calibrator.CalibrationRetryCount = 0;
                                Calibrator.Reset();
                                Calibrator.ClearVerification();
                                UpdateStepNames();
                                UpdateProgressBars();
                            }
                            else
                            {
	                            // Storing the failing code makes
	                            // VerificationErrorInstructionString non-empty, so the
	                            // instructions stay visible after the dialog closes.
	                            Calibrator.LastVerificationResultCode = result.Value;
                                // The retry count alternates between first and repeated failures.
                                // It goes from 0 to 1 on the first failure and back to 0 on the
                                // second, so a third failure is again handled as a first one.
                                if (Calibrator.CalibrationRetryCount == 0)
                                {
                                    Calibrator.CalibrationRetryCount++;
                                    // Marks the verification as unsuccessful so QuoteCommand
                                    // becomes available again even though steps were completed.
                                    m_verifyNotSuccessful = true;
                                    // The message joins the failure reasons from GetReasons with
                                    // the numbered remedial steps from GetInstructions for the
                                    // same result code.
                                    await AppResources.Popupper.Alert(
                                        "PimPalCalibrationUnsuccessful",
                                        $"{Strings.T("PimPalFirstCalibrationUnsuccessfulReasonsMessage")}{Environment.NewLine}{GetReasons(result.Value)}{Environment.NewLine}{Environment.NewLine}{Strings.T("PimPalUnsuccessfulInstructionMessage")}{Environment.NewLine}{GetInstructions(Verification.GetInstructionSteps(result.Value))}", "Ok");
                                    RaisePropertyChanged(nameof(VerificationErrorInstructionString));
                                }
                                else
                                {
                                    Calibrator.CalibrationRetryCount = 0;
                                    m_verifyNotSuccessful = true;
                                    // A true answer selects the request-support button; false,
                                    // meaning try again, only refreshes the instruction text.
                                    if (await AppResources.Popupper.Prompt("PimPalCalibrationUnsuccessful",
                                            "PimPalCalibrationUnsuccessfulMessage", "PimPalRequestSupport",
                                            "PimPalTryAgain"))
                                    {
                                        try
                                        {
                                            await Calibrator.RequestSupport();
                                            await AppResources.Popupper.Alert("PimPalRequestSupportPrompt",
                                                "PimPalRequestSupportMessage", "Ok");
                                        }
                                        catch (Exception ex)
                                        {
                                            await AppResources.Popupper.Alert("PimPalCalibrationUnexpectedError",
                                                "PimPalCalibrationUnexpectedErrorMessage", "Ok");
                                            // The support request failure is logged in the
                                            // background after the user has already seen a generic
                                            // dialog.
                                            RaiseBackgroundErrorNotification(ex);
                                        }
                                    }
                                    else
                                    {
                                        RaisePropertyChanged(nameof(VerificationErrorInstructionString));
                                    }
                                }

                                // After either kind of failure, the collected steps and
                                // verification are discarded, the calibrator leaves the
                                // apply-failed state, and a fresh quote is requested for the next
                                // attempt.
                                Calibrator.Reset();
                                Calibrator.ClearVerification();
                                Calibrator.RetryAfterApplyFailed();
                                // Execute on this async lambda returns at the lambda's first
                                // await, so the steps below run while the quote request is still
                                // in progress.
                                QuoteCommand.Execute(null!);
                                UpdateStepNames();
                                UpdateProgressBars();
                                RaisePropertyChanged(nameof(VerificationErrorInstructionString));
                            }
                        }
                        else
                        {
                            await AppResources.Popupper.Alert("PimPalCalibrationUnexpectedError", "PimPalCalibrationUnexpectedErrorMessage", "Ok");
                        }
                    }
                    catch (VerificationException vex)
                    {
                        // Known server reasons map to specific dialogs, and any other reason falls
                        // through to the generic error; all of them are logged and the calibrator
                        // leaves the apply-failed state.
                        switch (vex.Reason)
                        {
                            case "NoPaymentMethod":
                                await AppResources.Popupper.Alert("PimPalCalibrationNoPaymentMethod", "PimPalCalibrationNoPaymentMethodMessage", "Ok");
                                break;
                            case "NoCreditCard":
                                await AppResources.Popupper.Alert("PimPalCalibrationNoPaymentMethod", "PimPalCalibrationNoCreditCardMessage", "Ok");
                                break;
                            case "PaymentFailed":
                                await AppResources.Popupper.Alert("PimPalCalibrationPaymentFailed", "PimPalCalibrationPaymentFailedMessage", "Ok");
                                break;
                            case "MissingFactoryResult":
                                await AppResources.Popupper.Alert("PimPalCalibrationMissingFactoryResult", "PimPalCalibrationMissingFactoryResultMessage", "Ok");
                                break;
                            case "BadCreditAccount":
                                await AppResources.Popupper.Alert("PimPalCalibrationBadCreditAccount", "PimPalCalibrationBadCreditAccountMessage", "Ok");
                                break;
                            default:
                                await AppResources.Popupper.Alert("PimPalCalibrationUnexpectedError", "PimPalCalibrationUnexpectedErrorMessage", "Ok");
                                break;
                        }

                        RaiseBackgroundErrorNotification(vex);
                        // Unlike a rejected verification, these paths keep the collected steps, so
                        // apply can be retried without repeating the sweeps.
                        Calibrator.RetryAfterApplyFailed();
                    }
                    catch (Exception ex)
                    {
                        await AppResources.Popupper.Alert("PimPalCalibrationUnexpectedError", "PimPalCalibrationUnexpectedErrorMessage", "Ok");
                        RaiseBackgroundErrorNotification(ex);
                        Calibrator.RetryAfterApplyFailed();
                    }
                    finally
                    {
                        // Runs after every apply outcome, including an early return from the
                        // payment prompt, so commands and status text are re-evaluated.
                        Cal?.RefreshCalibrationDates();
                        UpdateCommandsCanExecute();
                        RaisePropertyChanged(nameof(CalStatusString1));
                        RaisePropertyChanged(nameof(CalCostString));
                        RaisePropertyChanged(nameof(QuoteReceived));
                    }
                }, 
                () => Calibrator != null && Calibrator.State == AceIpaCalibratorState.Idle && QuoteReceived && Calibrator.AllStepsCompleted);

            // Cancel waits for the sweep to finish its cleanup before QuoteReceived is re-raised.
            CancelCommand = new RelayCommand(async () => 
                { 
                    AppResources.Sentry.TrackEvent("Cal.PimPal.Cancel");
                    await Cancel();
                    RaisePropertyChanged(nameof(QuoteReceived));
                },
                () => Calibrator != null && Calibrator.State == AceIpaCalibratorState.Calibrating);

            // Opens a PDF stored under the Assets folder of the application's base directory; a
            // failure to open it becomes an error notification instead of an exception.
            InfoCommand = new RelayCommand(() => 
            {
                try
                {
                    var fileName = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        "Assets", "R99-0212 - QUICK START GUIDE_ACE-1000A.PDF");
                    AppResources.FileViewer.View("pdf", fileName);
                }
                catch (Exception ex)
                {
                    AppResources.NotificationManager.AddNotification(new Notification(NotificationType.Error,"Error", "Could not open quickstart guide", ex.ToString()));
                }
            }, 
            () => true);

            // Force an initial update
            RaisePropertyChanged(nameof(IsCalibrating));
            // DualPort is raised so the step rows bound to ports 5 to 8 take their initial
            // visibility.
            RaisePropertyChanged(nameof(DualPort));
        }

        /// <summary>
        /// Signing out drops all progress, the retry count and any quote, because those belong to
        /// the signed-in account.
        /// </summary>
        protected override void OnSignedOut()
        {
            if (Calibrator != null)
            {
                Calibrator.CalibrationRetryCount = 0;
                Calibrator.Reset();
                Calibrator.ClearVerification();
                UpdateStepNames();
                UpdateProgressBars();
            }
        }
        public async Task Cancel() 
        { 
            // Signals the token passed to PerformStep, then awaits the sweep so its finally block
            // has cleared CurrentlySweepingStep before every property is refreshed.
            m_cts.Cancel();
            await m_currentTask; 
            RaisePropertyChanged(null);
            UpdateCommandsCanExecute();
        }

        /// <summary>
        /// The matching calibration collection is identified before anything else. Then the battery
        /// is checked, the standard is confirmed and the step is swept, with one progress
        /// notification raised per emitted result.
        /// </summary>
        async Task Calibrate(AceIpaCalStep step)
        {
            // The collection is chosen by comparing its port sequence with this cal's ports,
            // element by element.
            await m_calibrationViewModel.CalCollections
                .FirstOrDefault(cc => cc.Ports.SequenceEqual(Cal.Ports))
                .IdentifyAsync(0);

            // A battery below MIN_BATTERY_PERCENTAGE stops the step with an alert; nothing is
            // swept and CurrentlySweepingStep is never set.
            if (m_ipa.BatteryPercentage < MIN_BATTERY_PERCENTAGE)
            {
                await AppResources.Popupper.Alert("PimPalBatteryLow", Strings.T("PimPalBatteryLowMessage", MIN_BATTERY_PERCENTAGE), "Ok");
            }
            else if (Calibrator.StandardsMatch(step, Calibrator.StandardModel) 
                     || await AppResources.Popupper.Prompt("PimPalMatchingStandardsTitle", "PimPalMatchingStandardsMessage", "Continue", "Abort"))
            {
                CurrentlySweepingStep = step;
                // A new token source is created for each sweep so that a previous cancellation
                // does not affect this one.
                m_cts = new CancellationTokenSource();
                try
                {
                    // The step name is refreshed only on the first result, since the standard
                    // shown in the name does not change during a sweep, while progress is raised
                    // on every result.
                    var updateName = true;
                    var obs = await Calibrator.PerformStep(m_cts.Token, step);
                    await obs.Do(result =>
                    {
                        switch (step)
                        {
                            case AceIpaCalStep.Step1: RaisePropertyChanged(nameof(Step1Progress));break;
                            case AceIpaCalStep.Step2: RaisePropertyChanged(nameof(Step2Progress));break;
                            case AceIpaCalStep.Step3: RaisePropertyChanged(nameof(Step3Progress));break;
                            case AceIpaCalStep.Step4: RaisePropertyChanged(nameof(Step4Progress));break;
                            case AceIpaCalStep.Step5: RaisePropertyChanged(nameof(Step5Progress));break;
                            case AceIpaCalStep.Step6: RaisePropertyChanged(nameof(Step6Progress));break;
                            case AceIpaCalStep.Step7: RaisePropertyChanged(nameof(Step7Progress));break;
                            case AceIpaCalStep.Step8: RaisePropertyChanged(nameof(Step8Progress));break;
                        }

                        if (updateName)
                        {
                            switch (step)
                            {
                                case AceIpaCalStep.Step1: RaisePropertyChanged(nameof(Step1Name)); break;
                                case AceIpaCalStep.Step2: RaisePropertyChanged(nameof(Step2Name)); break;
                                case AceIpaCalStep.Step3: RaisePropertyChanged(nameof(Step3Name)); break;
                                case AceIpaCalStep.Step4: RaisePropertyChanged(nameof(Step4Name)); break;
                                case AceIpaCalStep.Step5: RaisePropertyChanged(nameof(Step5Name)); break;
                                case AceIpaCalStep.Step6: RaisePropertyChanged(nameof(Step6Name)); break;
                                case AceIpaCalStep.Step7: RaisePropertyChanged(nameof(Step7Name)); break;
                                case AceIpaCalStep.Step8: RaisePropertyChanged(nameof(Step8Name)); break;
                            }
                            updateName = false;
                        }
                    }).DefaultIfEmpty();
                }
                catch (MissingCharacterizationException mex)
                {
                    await AppResources.Popupper.Alert("PimPalMissingCharacterizationTitle", 
                        Strings.T("PimPalMissingCharacterizationMessage", 
                            Calibrator.StandardSerialNumber,
                            Calibrator.StandardModel,
                            m_ipa.InstrumentModel), "Ok");
                }
                catch (Exception ex)
                {
                    // Progress is refreshed on failure so a partly advanced bar shows the
                    // calibrator's current value rather than a stale one.
                    UpdateProgressBars();
                    RaiseErrorNotification(ex);
                }
                finally
                {
                    // Cleared in finally so commands become available again after success, failure
                    // or cancellation.
                    CurrentlySweepingStep = null;
                }
            }
        }

        /// <summary>
        /// Re-evaluates every command guarded by calibrator state; callers on other threads route
        /// this through the main-thread dispatcher.
        /// </summary>
        protected override void UpdateCommandsCanExecute()
        {
            CalibrateCommand.RaiseCanExecuteChanged();
            ApplyCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
            QuoteCommand.RaiseCanExecuteChanged();
            LoadCommand.RaiseCanExecuteChanged();
        }
        void UpdateStepNames()
        {
            RaisePropertyChanged(nameof(Step1Name));
            RaisePropertyChanged(nameof(Step2Name));
            RaisePropertyChanged(nameof(Step3Name));
            RaisePropertyChanged(nameof(Step4Name));
            // Steps 5 to 8 exist only for dual-port calibrators, so their notifications are
            // skipped otherwise.
            if (DualPort)
            {
                RaisePropertyChanged(nameof(Step5Name));
                RaisePropertyChanged(nameof(Step6Name));
                RaisePropertyChanged(nameof(Step7Name));
                RaisePropertyChanged(nameof(Step8Name));
            }
        }
        void UpdateProgressBars()
        {
            RaisePropertyChanged(nameof(Step1Progress));
            RaisePropertyChanged(nameof(Step2Progress));
            RaisePropertyChanged(nameof(Step3Progress));
            RaisePropertyChanged(nameof(Step4Progress));
            if (DualPort)
            {
                RaisePropertyChanged(nameof(Step5Progress));
                RaisePropertyChanged(nameof(Step6Progress));
                RaisePropertyChanged(nameof(Step7Progress));
                RaisePropertyChanged(nameof(Step8Progress));
            }
        }

        AceIpaCalibrator m_calibrator;
        /// <summary>
        /// Any change raises PropertyChanged with null, which tells bindings that every property
        /// may have changed, since nearly all of them read the calibrator.
        /// </summary>
        AceIpaCalibrator Calibrator {
            get => m_calibrator;
            set
            {
                if (m_calibrator != value)
                {
                    m_calibrator = value;
                    RaisePropertyChanged(null);
                    AppResources.MainThreadDispatcher.Invoke(() => { UpdateCommandsCanExecute(); });
                }  
            }
        }

        /// <summary>
        /// Exposes the typed calibrator to the base class.
        /// </summary>
        protected override AceCalibrator BaseCalibrator => Calibrator;

        public RelayCommand LoadCommand { get; private set; }
        public RelayCommand QuoteCommand { get; private set; }
        public RelayCommand<AceIpaCalStep> CalibrateCommand { get; private set; }
        public RelayCommand CancelCommand { get; private set; }
        public RelayCommand ApplyCommand { get; private set; }
        public RelayCommand InfoCommand { get; private set; }

        public double Step1Progress => GetProgress(AceIpaCalStep.Step1);
        public double Step2Progress => GetProgress(AceIpaCalStep.Step2);
        public double Step3Progress => GetProgress(AceIpaCalStep.Step3);
        public double Step4Progress => GetProgress(AceIpaCalStep.Step4);
        public double Step5Progress => GetProgress(AceIpaCalStep.Step5);
        public double Step6Progress => GetProgress(AceIpaCalStep.Step6);
        public double Step7Progress => GetProgress(AceIpaCalStep.Step7);
        public double Step8Progress => GetProgress(AceIpaCalStep.Step8);
        /// <summary>
        /// Returns 0.0 when there is no calibrator or the step is not in its Steps map; for
        /// example, Step5 on a single-port calibrator shows an empty bar.
        /// </summary>
        double GetProgress(AceIpaCalStep step)
        {
            if (Calibrator?.Steps.TryGetValue(step, out var stepInfo) ?? false)
            {
                return stepInfo.Progress;
            }
            return 0.0;
        }

        public string Step1Name => GetName(AceIpaCalStep.Step1);
        public string Step2Name => GetName(AceIpaCalStep.Step2);
        public string Step3Name => GetName(AceIpaCalStep.Step3);
        public string Step4Name => GetName(AceIpaCalStep.Step4);
        public string Step5Name => GetName(AceIpaCalStep.Step5);
        public string Step6Name => GetName(AceIpaCalStep.Step6);
        public string Step7Name => GetName(AceIpaCalStep.Step7);
        public string Step8Name => GetName(AceIpaCalStep.Step8);
        /// <summary>
        /// An empty name is returned when the step is unknown or its kit slot holds nothing.
        /// Otherwise an assigned standard shows as model and serial in brackets, and an unassigned
        /// one as its prefix. In dual-port mode both forms start with the translated port name and
        /// a colon.
        /// </summary>
        string GetName(AceIpaCalStep step)
        {
            if (!(Calibrator?.Steps.TryGetValue(step, out var stepInfo) ?? false)) return "";
            var standard = Calibrator?.Kit.Items[stepInfo.Slot];
            if (standard == null) return "";
            var prefix = DualPort ? Strings.T(stepInfo.Port.ToString()) + ": " : "";
            return standard.Assigned ? $"{prefix}{standard.Model} ({standard.SerialNumber})" : prefix + standard.Prefix;
        }

        /// <summary>
        /// Only the quoting, applying and apply-failed states produce text; Calibrating and any
        /// other state give an empty string.
        /// </summary>
        protected override string CalibratorStateStatus
        {
            get
            {
                switch (Calibrator.State)
                {
                    case AceIpaCalibratorState.Quoting: return Strings.T("PimPalStatusGettingQuote");
                    case AceIpaCalibratorState.Calibrating: break;
                    case AceIpaCalibratorState.Applying: return Strings.T("PimPalStatusAnalysing");
                    case AceIpaCalibratorState.ApplyFailed: return Strings.T("PimPalStatusApplyFailed");
                    default: break;
                }
                return "";
            }
        }
        protected override string CalibratorKitStateStatus
        {
            get
            {
                switch (Calibrator.KitState)
                {
                    // While waiting for a standard, the prompt names the kit prefix of the slot of
                    // the first step, in Steps enumeration order, that is not yet completed.
                    case AceKitState.ConnectStandard:
                        if (Calibrator.AllStepsCompleted)
                        {
                            return Strings.T("PimPalStatusFinishedDataCollection");
                        }
                        else
                        {
                            var slot = Calibrator.Steps.Values.First(x => !x.Completed).Slot;
                            return Strings.T("PimPalStatusConnectUsb", Calibrator.Kit.Items[slot].Prefix);
                        }
                    case AceKitState.Ready:
                        if (Calibrator.AllStepsCompleted)
                        {
                            return Strings.T("PimPalStatusFinishedDataCollection");
                        }
                        else if (Calibrator.AllStepsCompletedForConnectedStandard)
                        {
                            return Strings.T("PimPalStatusDisconnect",
                                Calibrator.StandardModel,
                                Calibrator.StandardSerialNumber);
                        }
                        else
                        {
                            // Finds the kit item whose prefix begins the connected standard's
                            // model and uses that prefix in the RF connection prompt.
                            var rfPrefix = Calibrator.Kit.Items.Where(item =>
                                    Calibrator.StandardModel.StartsWith(item.Value.Prefix))
                                .Select(item => item.Value).First();
                            return Strings.T("PimPalStatusConnectRf",
                                Calibrator.StandardModel,
                                Calibrator.StandardSerialNumber,
                                rfPrefix.Prefix);
                        }
                    case AceKitState.Calibrating:
                        return Strings.T("PimPalStatusCalibrating",
                            Calibrator.StandardModel,
                            Calibrator.StandardSerialNumber);
                }
                return "";
            }
        }

        /// <summary>
        /// Non-empty only after a recorded verification result that is not Success; it then lists
        /// the remedial steps for that code.
        /// </summary>
        public string VerificationErrorInstructionString => m_calibrator?.LastVerificationResultCode != null && m_calibrator?.LastVerificationResultCode != VerificationResultCode.Success ?
            $"{Strings.T("PimPalLastCalibrationUnsuccessfulMessage")}{Environment.NewLine}{GetInstructions(Verification.GetInstructionSteps(m_calibrator!.LastVerificationResultCode.Value))}" 
            : "";

        public bool DualPort => Calibrator?.DualPort ?? false;

        (string? identifier, AceIpaCalibrator? calibrator)? m_cachedCalibrator;
        /// <summary>
        /// Set after a failed apply so that QuoteCommand is enabled again despite completed steps;
        /// cleared when a quote is requested.
        /// </summary>
        bool m_verifyNotSuccessful;

        void OnDeviceChanged(object? sender, ChangeEventArgs<DeviceModel?>? e)
        {
            if (Calibrator != null)
            {
                // Handlers are detached before the current calibrator is parked, so a cached
                // calibrator never updates this view model.
                Calibrator.KitStateChanged -= OnCalibratorKitStateChanged;
                Calibrator.StateChanged -= OnCalibratorStateChanged;
                Calibrator.EnabledStepsChanged -= OnEnabledStepsChanged;
                // This must happen before m_ipa is overwritten below, because the key is the
                // outgoing device's identifier. For example, switching from device A to B caches
                // A; switching back to A first caches B, so A's calibrator is replaced and a new
                // one is created.
                m_cachedCalibrator = (m_ipa.Identifier, m_calibrator);
            }

            m_ipa = Cal.Ports[0].Device as IPADeviceModel;
            if (m_ipa != null)
            {
                // The cache is used only for the same identifier; it is then emptied and given the
                // new device object, because the same instrument may reappear as a different model
                // instance.
                if (m_cachedCalibrator?.identifier == m_ipa.Identifier)
                {
                    Calibrator = m_cachedCalibrator.Value.calibrator!;
                    Calibrator!.Ipa = m_ipa;
                    m_cachedCalibrator = null;
                }
                else
                {
                    Calibrator = new AceIpaCalibrator(m_ipa);
                }
                Calibrator.KitStateChanged += OnCalibratorKitStateChanged;
                Calibrator.StateChanged += OnCalibratorStateChanged;
                Calibrator.EnabledStepsChanged += OnEnabledStepsChanged;
            }
            else
            {
                // A non-iPA or empty port leaves no calibrator, so guards on the commands that
                // test Calibrator disable them.
                Calibrator = null;
            }

            RaisePropertyChanged(nameof(CalStatusString1));
            RaisePropertyChanged(nameof(DeviceInfoString));
            RaisePropertyChanged(nameof(DualPort));
            UpdateStepNames();
            UpdateProgressBars();
            // The command refresh is dispatched to the main thread because this handler can run
            // from a device-change event.
            AppResources.MainThreadDispatcher.Invoke(() => { UpdateCommandsCanExecute(); });
        }

        void OnCalibratorStateChanged(object? sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(CalStatusString1));
            // DualPort is re-raised on state changes, which can update the calibrator's port mode.
            RaisePropertyChanged(nameof(DualPort));
            RaisePropertyChanged(nameof(ApplyFailed));
            UpdateStepNames();
            AppResources.MainThreadDispatcher.Invoke(() => { UpdateCommandsCanExecute(); });
        }
        void OnCalibratorKitStateChanged(object? sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(CalStatusString1));
            AppResources.MainThreadDispatcher.Invoke(() => { UpdateCommandsCanExecute(); });
        }
        void OnEnabledStepsChanged(object? sender, EventArgs e)
        {
            AppResources.MainThreadDispatcher.Invoke(() => { UpdateCommandsCanExecute(); });
        }

        /// <summary>
        /// A null or empty property name means all properties changed, so CalStatus is refreshed
        /// then as well as when Status itself changes.
        /// </summary>
        void OnCalPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == nameof(AceIpaCal.Status))
            {
                RaisePropertyChanged(nameof(CalStatus));
            }
        }

        /// <summary>
        /// Returns null for None. Otherwise it numbers each requested remedy in a fixed order and
        /// always ends with the retest line; for example, PowerCycle with RunSpectrumMonitor gives
        /// three lines numbered 1 to 3.
        /// </summary>
        string? GetInstructions(InstructionSteps steps)
        {
            if(steps == InstructionSteps.None) return null;
            var lines = new List<string>();
            int i = 1;
            if (steps.HasFlag(InstructionSteps.PowerCycle))
            {
                lines.Add($"{i++}. {Strings.T("PimPalInstructionPowerCycle")}");
            }
            if (steps.HasFlag(InstructionSteps.CleanConnectors))
            {
                lines.Add($"{i++}. {Strings.T("PimPalInstructionCleanConnectors")}");
            }
            if (steps.HasFlag(InstructionSteps.RunSpectrumMonitor))
            {
                lines.Add($"{i++}. {Strings.T("PimPalInstructionRunSpectrum")}");
            }
            lines.Add($"{i++}. {Strings.T("PimPalInstructionRetest")}");

            return string.Join('\n', lines);
        }

        /// <summary>
        /// Builds one dash-prefixed line per error flag set in the result, joined by newlines; a
        /// code with none of these flags yields an empty string.
        /// </summary>
        public string GetReasons(VerificationResultCode result)
        {
            var reasons = new List<string>();
            if(result.HasFlag(VerificationResultCode.AccuracyError)) reasons.Add("- " + Strings.T("PimPalAccuracyErrorReason"));
            if (result.HasFlag(VerificationResultCode.NoiseFloorError)) reasons.Add("- " + Strings.T("PimPalNoiseFloorErrorReason"));
            if (result.HasFlag(VerificationResultCode.ResidualError)) reasons.Add("- " + Strings.T("PimPalResidualErrorReason"));
            if (result.HasFlag(VerificationResultCode.BandpassError)) reasons.Add("- " + Strings.T("PimPalBandpassErrorReason"));
            return string.Join('\n', reasons);
        }
    }
}
