/*
 * Runs a DTP zeroing calibration one frequency range at a time against the instrument on the
 * calibration's first port. Setting Cal subscribes to the calibration and to its first port's
 * device changes, which set the private RTF property. Changes to the device, the calibration's
 * Status and FilteredDtpSweepCals refresh CalStatus and the command enablement on the main thread.
 * The two calibrate commands run Calibrate, which reports through the succeeded, failed or
 * cancelled events, and CancelCommand signals the token source Calibrate creates for each run.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Reactive.Linq;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Models.Calibration;
using Gardezo.Platform;
using Gardezo.UnifyShared.Capabilities;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using CalStatus = Gardezo.CaaCommon.CalStatus;

namespace Gardezo.UnifyShared.ViewModels.Calibration
{
    [Preserve(AllMembers = true)]
    public class DTPCalibrationViewModel : ViewModelBase
    {
        #region members
        // Cancellation for asynchronous tasks
        private CancellationTokenSource m_cts;

        /// <summary>
        /// The parent view model, whose CalCollections are searched for the port collection to
        /// identify and whose Calibrating flag blocks starting a run here.
        /// </summary>
        private CalibrationViewModel m_calibrationViewModel;

        private RelayCommand m_calibrateCommand;
        private RelayCommand m_calibrateWithPromptCommand;
        private RelayCommand m_cancelCommand;

        private DtpCal m_cal;
        private IRTF m_rtf;
        private double m_progress;
        private bool m_isCalibrating;
        #endregion members

        #region events
        public event EventHandler CalibrationSucceeded;
        public event EventHandler<Exception> CalibrationFailed;
        public event EventHandler CalibrationCancelled;
        #endregion events

        #region ctor

        /// <summary>
        /// Shared by both calibrate commands: true only with a connected device, at least one
        /// filtered sweep calibration, and no run in progress here or in the parent.
        /// </summary>
        private bool CalibrateCanExecute()
        {
            if (m_rtf == null || !m_rtf.Connected)
                return false;

            if (Cal == null || Cal.FilteredDtpSweepCals.Count <= 0)
                return false;

            if (IsCalibrating || m_calibrationViewModel.Calibrating) // multiple calibration tasks are not allowed
                return false;

            return true;
        }

        /// <summary>
        /// Both calibrate commands start at range zero and differ only in whether the user is asked
        /// to attach the standard before each range.
        /// </summary>
        public DTPCalibrationViewModel(CalibrationViewModel calibrationViewModel)
        {
            m_calibrationViewModel = calibrationViewModel;

            CalibrateCommand = new RelayCommand(async () =>
            {
                await Calibrate(0, false);
            }, () => CalibrateCanExecute());

            CalibrateWithPromptCommand = new RelayCommand(async () =>
            {
                await Calibrate(0, true);
            }, () => CalibrateCanExecute());

            CancelCommand = new RelayCommand(() =>
            {
                // This command can execute only while IsCalibrating, so m_cts was created by the
                // running Calibrate. Cancel only sets the token, which the loop checks before each
                // range and the pimometer call receives.
                m_cts.Cancel();
                RaisePropertyChanged(null);
                CancelCommand.RaiseCanExecuteChanged();
            }, () => (m_rtf?.Connected ?? false) && IsCalibrating);
        }

        #endregion ctor

        #region public properties
        public static string Instructions => Strings.T(@"DTPMode_AttachPIMStandard");
        #endregion public properties

        #region private methods

        /// <summary>
        /// calIndex is the range to start from, so a run can resume mid-list. checkRl set to false
        /// skips the return-loss check, used when the user continues after an RL failure.
        /// </summary>
        private async Task Calibrate(int calIndex, bool prompt, bool checkRl = true)
        {
            // A new source on every run, including the resumed one, so a cancel from an earlier
            // run does not stop this one.
            m_cts = new CancellationTokenSource();

            try
            {
                IsCalibrating = true;
                CancelCommand.RaiseCanExecuteChanged();

                // Finds the collection whose ports match this calibration's ports in the same order;
                // if none matches, iter is null and the next line throws, which is reported as a failure.
                var iter = m_calibrationViewModel.CalCollections.FirstOrDefault(cc => cc.Ports.SequenceEqual(Cal.Ports));
                await iter.IdentifyAsync(0);

                // Calibrate primary PIM repeater (Port 1)
                var device = (IPADeviceModel)Cal.Ports[0].Device;
                device.TryGetInstrumentByConfiguration(out var instrument);
                // Counts distinct port numbers across all receive bands; more than one makes the
                // prompt name which port the standard goes on.
                var portCount = instrument.RxBands.SelectMany(b => b.Value.Ports).Distinct().Count();

                // Calibrate on each calibration frequency range
                var calList = Cal.FilteredDtpSweepCals.GroupBy(cal => string.Join(",", cal.CalibrationKeys)).Select(group => group.First()).ToList();
                var calCount = calList.Count;
                while (calIndex < calCount)
                {
                    // A cancel breaks out before the next range, leaving calIndex below calCount
                    // so no success event follows.
                    if (m_cts.IsCancellationRequested)
                    {
                        CalibrationCancelled?.Invoke(this, null);
                        break;
                    }

                    var dtpCal = calList[calIndex];
                    string message = null;
                    if (prompt)
                    {
                        // A first band port of 0 is shown as port "1", any other value as "2".
                        message = portCount > 1 ?
                            Strings.T(@"DTPMode_AttachPIMStandardToPortX", instrument.RxBands[dtpCal.Props.BandPortPairName].Ports.First() == 0 ? "1": "2") :
                            "DTPMode_AttachPIMStandard";

                        // Continue proceeds with this range; Cancel raises the cancelled event and
                        // ends the loop early.
                        if (await AppResources.Popupper.Prompt("DTPMode_ZeroingDialog_Title", message, "Continue", "Cancel"))
                            message = null;
                        else
                        {
                            CalibrationCancelled?.Invoke(this, null);
                            break;
                        }
                    }

                    // Overall progress is the share of finished ranges plus this range's share:
                    // range 1 of 4 at 50% gives 1/4 + 0.5/4 = 0.375. Negative progress reports are
                    // ignored. DefaultIfEmpty keeps the await from throwing when the observable
                    // completes without a value.
                    await m_rtf.PimometerCalibrate(dtpCal.Props, checkRl, m_cts.Token).Do(result =>
                    {
                        if (result.Progress >= 0.0)
                            Progress = (double)calIndex / calCount + (result.Progress / 100.0) / calCount;
                    }).DefaultIfEmpty();

                    ++calIndex;
                }

                // Reached only after every range ran, not after a break.
                if (calIndex >= calCount)
                    CalibrationSucceeded?.Invoke(this, EventArgs.Empty);
            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
                CalibrationCancelled?.Invoke(this, null);
            }
            catch (SweepInterruptedException)
            {
                CalibrationCancelled?.Invoke(this, null);
            }
            catch (RlCheckFailedException ex)
            {
                // If the swept RL test fails, ask the user whether to continue with zeroing.
                if (AppResources.Popupper != null)
                {
                    // A failure on port index 0 is reported as "Port 1", otherwise "Port 2".
                    var port = ex.Ports.Contains(0) ? "Port 1" : "Port 2";
                    if (await AppResources.Popupper.Prompt($"{ex.Identifier} {Strings.T("Notification_RLTestFail_Title", port)}", Strings.T("Notification_SweptRLTestFail_Summary"),
                                                           Strings.T("Continue"), Strings.T("Abort")))
                    {
                        // Resumes at the range that failed with the RL check turned off. The
                        // nested call raises its own events; this method's finally still runs
                        // afterwards and resets the state again.
                        await Calibrate(calIndex, prompt, false);
                        return;
                    }
                }
                CalibrationCancelled?.Invoke(this, null);
            }
            catch (Exception ex)
            {
                // Any other error raises CalibrationFailed and posts a calibration error
                // notification.
                CalibrationFailed?.Invoke(this, ex);
                RaiseErrorNotification(ex);
            }
            finally
            {
                // Runs for every outcome, including the early return after a resumed run, so the
                // commands are re-enabled and progress goes back to zero.
                IsCalibrating = false;
                Progress = 0.0;
                RaisePropertyChanged(null);
                CancelCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The notification title uses the first port's name of the current calibration, so it
        /// depends on Cal being set.
        /// </summary>
        private void RaiseErrorNotification(Exception ex)
        {
            AppResources.NotificationManager.AddNotification(new Notifications.Notification(
                Notifications.NotificationType.CalibrationError,
                $"{Strings.T("Error_RTFZeroingFailed")} ({m_cal.Ports[0].Name})",
                ex.Message,
                ex.StackTrace));
        }
        #endregion private methods

        #region public commands

        public RelayCommand CalibrateCommand
        {
            get { return m_calibrateCommand; }
            private set { Set(ref m_calibrateCommand, value); }
        }

        public RelayCommand CalibrateWithPromptCommand
        {
            get { return m_calibrateWithPromptCommand; }
            private set { Set(ref m_calibrateWithPromptCommand, value); }
        }

        public RelayCommand CancelCommand
        {
            get { return m_cancelCommand; }
            private set { Set(ref m_cancelCommand, value); }
        }
        #endregion public commands

        #region public properties

        /// <summary>
        /// Moves the handlers from the old calibration and its first port to the new ones, then
        /// calls OnDeviceChanged at once so RTF follows the new device. Setting null removes the
        /// handlers but leaves RTF at its previous device.
        /// </summary>
        public DtpCal Cal
        {
            get { return m_cal; }
            set
            {
                if (m_cal != value)
                {
                    if (m_cal != null)
                    {
                        m_cal.PropertyChanged -= OnCalPropertyChanged;
                        m_cal.Ports[0].DeviceChanged -= OnDeviceChanged;
                    }

                    m_cal = value;

                    if (m_cal != null)
                    {
                        m_cal.PropertyChanged += OnCalPropertyChanged;
                        m_cal.Ports[0].DeviceChanged += OnDeviceChanged;
                        OnDeviceChanged(this, EventArgs.Empty);
                    }

                    RaisePropertyChanged(nameof(CalStatus));
                }
            }
        }

        public CalStatus? CalStatus
        {
            get { return Cal?.Status; }
        }

        /// <summary>
        /// Swaps the property-changed handler, then passes a null property name so every binding
        /// and command state is refreshed, even when the new value is null.
        /// </summary>
        private IRTF RTF
        {
            get { return m_rtf; }
            set
            {
                if (m_rtf != value)
                {
                    if (m_rtf != null)
                    {
                        m_rtf.PropertyChanged -= OnRTFPropertyChanged;
                    }

                    m_rtf = value;

                    if (m_rtf != null)
                    {
                        m_rtf.PropertyChanged += OnRTFPropertyChanged;
                    }

                    OnRTFPropertyChanged(this, new PropertyChangedEventArgs(null));
                }
            }
        }

        public string Model
        {
            // Falls back to the localized "not connected" text when there is no device.
            get { return m_rtf?.Model ?? Strings.T("RTFNotConnected"); }
        }

        public double Progress
        {
            get { return m_progress; }
            set { Set(ref m_progress, value); }
        }

        public bool IsCalibrating
        {
            get { return m_isCalibrating; }
            private set
            {
                // Set returns true only when the value changes, so command states are refreshed
                // once per transition, on the main thread.
                if (Set(ref m_isCalibrating, value))
                {
                    AppResources.MainThreadDispatcher.Invoke(() =>
                    {
                        CalibrateCommand.RaiseCanExecuteChanged();
                        CalibrateWithPromptCommand.RaiseCanExecuteChanged();
                        CancelCommand.RaiseCanExecuteChanged();
                    });
                }
            }
        }
        #endregion public properties

        #region public methods
        private void OnCalPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null or empty property name means all properties changed.
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "Status")
            {
                RaisePropertyChanged(nameof(CalStatus));
            }

            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "FilteredDtpSweepCals")
            {
                AppResources.MainThreadDispatcher.Invoke(() =>
                {
                    CalibrateCommand.RaiseCanExecuteChanged();
                    CalibrateWithPromptCommand.RaiseCanExecuteChanged();
                });
            }
        }

        private void OnDeviceChanged(object sender, EventArgs e)
        {
            // A device that does not implement IRTF sets RTF to null, which disables all three
            // commands.
            RTF = Cal.Ports[0].Device as IRTF;
        }

        private void OnRTFPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "Connected")
            {
                RaisePropertyChanged(null);
                AppResources.MainThreadDispatcher.Invoke(() =>
                {
                    CalibrateCommand.RaiseCanExecuteChanged();
                    CalibrateWithPromptCommand.RaiseCanExecuteChanged();
                    CancelCommand.RaiseCanExecuteChanged();
                });
            }
        }
        #endregion public methods
    }
}
