/*
 * Runs a bandwidth calibration for the device on the first port of the assigned calibration and
 * exposes its state for binding. Assigning Cal subscribes to the calibration's property changes
 * and to its first port's device changes, and each device change rebuilds the calibrator that
 * gates both commands. CalibrateCommand optionally confirms with the user, then CalibrateAsync
 * calls IdentifyAsync on the collection with matching ports, runs the measurement while reporting
 * progress, reads back bandwidth values and raises exactly one of the succeeded, cancelled or
 * failed events. CancelCommand cancels the token source of the current run, and a one-second timer
 * keeps the last-calibration text current.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Gardezo.CaaCommon;
using Gardezo.Platform;
using Gardezo.Platform.Extensions;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Models.Calibration;

namespace Gardezo.UnifyShared.ViewModels.Calibration
{
    [Preserve(AllMembers = true)]
    public class BandwidthCalibrationViewModel : ViewModelBase
    {
        /// <summary>
        /// Replaced at the start of every CalibrateAsync run; CancelCommand can only execute while
        /// IsCalibrating is true, by which point this has been set.
        /// </summary>
        private CancellationTokenSource m_cts;

        // Timer for updating the Last Cal Date display
        private Timer m_timer;
        private CalibrationViewModel m_calibrationViewModel;
        /// <summary>
        /// Set by OnDeviceChanged; it is null when the first port's device is not a CaaDeviceModel,
        /// and in that case the calibrator is null too.
        /// </summary>
        private CaaDeviceModel m_caa;
        private BandwidthCal m_cal;
        private CaaCore.BandwidthCalibrator m_calibrator;
        private RelayCommand<bool> m_calibrateCommand;
        private RelayCommand m_cancelCommand;
        private bool m_isCalibrating;

        public event EventHandler CalibrationSucceeded;

        public event EventHandler<Exception> CalibrationFailed;

        public event EventHandler CalibrationCancelled;

        #region Constructors / Destructors

        public BandwidthCalibrationViewModel(CalibrationViewModel calibrationViewModel)
        {
            m_calibrationViewModel = calibrationViewModel;
            // Passing true skips the confirmation prompt; a declined prompt does nothing.
            CalibrateCommand = new RelayCommand<bool>(
                async (hidePrompt) =>
                {
                    if (hidePrompt || await AppResources.Popupper.Prompt("ChannelPowerCalibration_Title", "ChannelPowerCalibration_Message", "Continue", "Cancel"))
                    {
                        AppResources.Sentry.TrackEvent("Cal.Bandwidth");
                        await CalibrateAsync();
                    }
                },
                (hidePrompt) => Calibrator != null && !IsCalibrating && !m_calibrationViewModel.Calibrating && !IsLocked);
            CancelCommand = new RelayCommand(
                () =>
                {
                    AppResources.Sentry.TrackEvent("Cal.Bandwidth.Cancel");
                    m_cts.Cancel();
                    // A null property name tells bindings that every property may have changed.
                    RaisePropertyChanged(null);
                    CancelCommand.RaiseCanExecuteChanged();
                }, () => Calibrator != null && IsCalibrating);

            // First fires after one second, then every second, so the elapsed-time phrase keeps
            // advancing without any other change.
            m_timer = new Timer((state) => RaisePropertyChanged(nameof(LastCalDateString)), null, 1000, 1000);

            CalibrateCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
        }
        #endregion

        #region Properties

        /// <summary>
        /// Instructions displayed to the user when init calibration states.
        /// </summary>
        public static string Instructions => Strings.T("ChannelPowerCalibration_Message");

        private async Task CalibrateAsync()
        {
            m_cts = new CancellationTokenSource();

            try
            {
                // Going through the setter re-evaluates both commands, which disables
                // CalibrateCommand for the duration of the run.
                IsCalibrating = true;
                CancelCommand.RaiseCanExecuteChanged();

                try
                {
                    // The identify step runs inside the try, so a failure here is reported as a
                    // calibration error.
                    await m_calibrationViewModel.CalCollections.FirstOrDefault(cc => cc.Ports.SequenceEqual(Cal.Ports)).IdentifyAsync(0);
                    // Do raises Progress for each measurement update; DefaultIfEmpty keeps the
                    // await from throwing when the sequence ends with no elements.
                    await Calibrator.Measure(null, m_cts.Token).Do(_ => RaisePropertyChanged(nameof(Progress))).DefaultIfEmpty();
                    // When a device model is present, its IF and half-power bandwidth values are
                    // refreshed from the receiver after the measurement.
                    if (m_caa != null)
                    {
                        m_caa.IFBandwidth_kHz = await m_caa.Caa.Receiver.GetIFBandwidthAsync_kHz();
                        m_caa.HalfPowerBandwidth_kHz = await m_caa.Caa.Receiver.GetHalfPowerBandwidthAsync_kHz();
                    }
                    
                    // If the token was cancelled but no exception was thrown, this routes the run
                    // to the cancelled branch instead of reporting success.
                    if (m_cts.IsCancellationRequested)
                        throw new TaskCanceledException();

                    CalibrationSucceeded?.Invoke(this, EventArgs.Empty);
                }
                catch (TaskCanceledException)
                {
                    CalibrationCancelled?.Invoke(this, null);
                }
                catch (Exception ex)
                {
                    CalibrationFailed?.Invoke(this, ex);
                    RaiseErrorNotification(ex);
                }
            }
            finally
            {
                // Runs on success, cancellation and failure alike, so the view model always leaves
                // the calibrating state and re-enables CalibrateCommand.
                IsCalibrating = false;
                RaisePropertyChanged(null);
                CancelCommand.RaiseCanExecuteChanged();
            }
        }
        
        /// <summary>
        /// The notification title includes the name of the calibration's first port, and its
        /// details carry the exception message and stack trace.
        /// </summary>
        private void RaiseErrorNotification(Exception ex)
        {
            AppResources.NotificationManager.AddNotification(
                new Notifications.Notification(
                    Notifications.NotificationType.CalibrationError,
                    $"{Strings.T("Error_CaaCalibrationFailed", "iVA")} ({m_cal.Ports[0].Name})",
                    ex.Message,
                    ex.StackTrace));
        }

        public BandwidthCal Cal
        {
            get => m_cal;
            set
            {
                // Unhooks the previous calibration before hooking the new one so events from a
                // replaced calibration no longer reach this view model.
                if (value != m_cal)
                {
                    if (m_cal != null)
                    {
                        m_cal.PropertyChanged -= OnCalPropertyChanged;
                        m_cal.Ports[0].DeviceChanged -= OnDeviceChanged;
                        // The calibrator is cleared with the old calibration; if the new value is
                        // null, it stays cleared and the commands stay disabled.
                        Calibrator = null;
                    }
                    m_cal = value;
                    if (m_cal != null)
                    {
                        m_cal.PropertyChanged += OnCalPropertyChanged;
                        m_cal.Ports[0].DeviceChanged += OnDeviceChanged;
                        // Builds the calibrator for the new port's current device immediately
                        // rather than waiting for a device change.
                        OnDeviceChanged(null, null);
                    }
                    // An event with a null property name runs both branches of
                    // OnCalPropertyChanged, refreshing CalStatus, IsLocked and CalibrateCommand.
                    OnCalPropertyChanged(null, new PropertyChangedEventArgs(null));
                }
            }
        }

        public CalStatus? CalStatus => Cal?.Status;

        /// <summary>
        /// With no calibration this is true, which keeps CalibrateCommand disabled.
        /// </summary>
        public bool IsLocked => Cal?.IsLocked ?? true;

        private CaaCore.BandwidthCalibrator Calibrator
        {
            get => m_calibrator;
            set
            {
                if (value != m_calibrator)
                {
                    m_calibrator = value;
                    RaisePropertyChanged(null);
                    // Command re-evaluation is sent through the main-thread dispatcher, since this
                    // setter runs from device change handling as well as from the Cal setter.
                    AppResources.MainThreadDispatcher.Invoke(() =>
                    {
                        CalibrateCommand.RaiseCanExecuteChanged();
                        CancelCommand.RaiseCanExecuteChanged();
                    });
                }
            }
        }

        /// <summary>
        /// Title = "Calibration (serial number)"
        /// </summary>
        public string Title => $"{Strings.T("OSLCalibration")} ({Calibrator?.IVAIdentifier})";

        /// <summary>
        /// Command executed when clicking the "Calibrate" button
        /// </summary>
        public RelayCommand<bool> CalibrateCommand
        {
            get => m_calibrateCommand;
            private set => Set(ref m_calibrateCommand, value);
        }

        /// <summary>
        /// Command executed when clicking the "Cancel" button
        /// </summary>
        public RelayCommand CancelCommand
        {
            get => m_cancelCommand;
            private set => Set(ref m_cancelCommand, value);
        }

        public bool IsCalibrating
        {
            get => m_isCalibrating;
            private set
            {
                if (Set(ref m_isCalibrating, value))
                {
                    CalibrateCommand.RaiseCanExecuteChanged();
                    CancelCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Reads 0 when there is no calibrator.
        /// </summary>
        public double Progress => Calibrator?.Progress ?? 0;

        public string LastCalDateString
        {
            get
            {
                string lastCalString;
                if (Cal != null && Cal.Date != null)
                {
                    // The difference is taken against UtcNow, so Cal.Date is treated as a UTC
                    // time; for example, a date 90 minutes earlier gives a 90-minute span to
                    // phrase.
                    string ago = (DateTime.UtcNow - Cal.Date.Value).GetColloquialPhrase().ToLower();
                    lastCalString = Strings.T("LastCalibratedXAgo", ago);
                }
                else
                {
                    lastCalString = Strings.T("NotCalibrated");
                }
                return lastCalString;
            }
        }
        #endregion

        #region CalModel Event Handlers

        // Forwards the observed property change(s) of Cal to View's Bindings.
        private void OnCalPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null or empty property name stands for all properties, so both checks match in
            // that case.
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == nameof(Cal.Status))
            {
                RaisePropertyChanged(nameof(CalStatus));
            }

            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == nameof(Cal.IsLocked))
            {
                RaisePropertyChanged(nameof(IsLocked));
                AppResources.MainThreadDispatcher.Invoke(() =>
                {
                    CalibrateCommand.RaiseCanExecuteChanged();
                });
            }
        }
        #endregion

        private void OnDeviceChanged(object sender, EventArgs e)
        {
            // The as cast yields null for any other device type or when there is no calibration,
            // which then clears the calibrator.
            m_caa = (m_cal?.Ports[0].Device as CaaDeviceModel);
            Calibrator = (m_caa != null ? new CaaCore.BandwidthCalibrator(m_caa.Caa) : null);
        }
    }
}
