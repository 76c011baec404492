/*
 * Drives transometer calibration for one port pair. The Cal setter subscribes to the cal's status
 * changes and to each port's device changes. OnDeviceChanged creates the calibrator on first use
 * and gives it the CAA of each port whose device is an Iva. CalibrateCommand optionally prompts,
 * identifies the matching cal collection, then runs CalibrateAsync with a fresh cancellation
 * token. Calibrator events update Progress, Status and IsCalibrating and are re-raised as
 * CalibrationSucceeded, CalibrationFailed or CalibrationCancelled. Command availability is
 * refreshed on the main thread after each change.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Gardezo.Platform;
using Gardezo.Platform.Extensions;
using Gardezo.CaaCore;
using Gardezo.CaaCore.Calibration;
using CalStatus = Gardezo.CaaCommon.CalStatus;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Models.Calibration;
using Gardezo.UnifyShared.Notifications;

namespace Gardezo.UnifyShared.ViewModels.Calibration
{
    [Preserve(AllMembers = true)]
    public class TransometerCalibrationViewModel : ViewModelBase
    {
        public       event         EventHandler                  CalibrationSucceeded;
        public       event         EventHandler<Exception>       CalibrationFailed;
        public       event         EventHandler                  CalibrationCancelled;

        public TransometerCalibrationViewModel( CalibrationViewModel calibrationViewModel )
        {
            m_calibrationViewModel = calibrationViewModel;

            // create command
            CalibrateCommand = new RelayCommand<bool>( async hidePrompt => 
                         {
                             // Passing true skips the confirmation; a declined prompt ends the
                             // command without doing anything.
                             if ( hidePrompt || await AppResources.Popupper.Prompt( "TransmissionCalibration_Title", "TransmissionCalibration_Message", "Continue", "Cancel" ) )
                             {
                                AppResources.Sentry.TrackEvent( "Cal.Transometer" );

                                // identify the cal collection that uses the same ports
                                var calToSet = m_calibrationViewModel.CalCollections.FirstOrDefault( cc => cc.Ports.SequenceEqual( Cal.Ports ) );
                                await calToSet.IdentifyAsync( 0 );

                                // allow for user cancellation
                                m_cts = new CancellationTokenSource();

                                await Calibrator.CalibrateAsync( m_cts.Token );
                            }
                         },
                         hidePrompt => Calibrator?.CanCalibrate == true &&
                                       !IsCalibrating &&
                                       !m_calibrationViewModel.Calibrating );
            CancelCommand = new RelayCommand( () => 
                                  {
                                    AppResources.Sentry.TrackEvent( "Cal.Transometer.Cancel" );
                                     m_cts.Cancel();
                                 },
                                 () => IsCalibrating );

            // The first tick comes after one second and then every 1000 ms; the notification is
            // raised from a thread-pool thread.
            m_timer = new Timer( state => RaisePropertyChanged( "LastCalDateString" ), null, 1000, 1000 ); // update every second
        }

        public static string Instructions => Strings.T( "TransmissionCalibration_Message" );

        public TransometerCal Cal
        {
            get => m_cal;
            set
            {
                if ( m_cal != value )
                {
                    // Unhooking the previous cal stops its status and device events from reaching
                    // this view model.
                    if ( m_cal != null )
                    {
                        m_cal.PropertyChanged -= OnCalPropertyChanged;
                        foreach ( var portModel in m_cal.Ports )
                            portModel.DeviceChanged -= OnDeviceChanged;
                    }

                    m_cal = value;

                    if ( m_cal != null )
                    {
                        m_cal.PropertyChanged += OnCalPropertyChanged;
                        foreach ( var portModel in m_cal.Ports )
                            portModel.DeviceChanged += OnDeviceChanged;

                        // Brings the calibrator's device assignments in line with the new ports
                        // right away, without waiting for a device change.
                        OnDeviceChanged( null, null );
                    }

                    RaisePropertyChanged( "CalStatus" );
                }
            }
        }

        public CalStatus? CalStatus => Cal?.Status;

        public RelayCommand<bool> CalibrateCommand
        {
            get => m_calibrateCommand;
            private set => Set( ref m_calibrateCommand, value );
        }
        public RelayCommand CancelCommand
        {
            get => m_cancelCommand;
            private set => Set( ref m_cancelCommand, value );
        }
        public double Progress
        {
            get => m_progress;
            private set => Set( ref m_progress, value );
        }
        public string Status
        {
            get => m_status;
            private set => Set( ref m_status, value );
        }
        public bool IsCalibrating
        {
            get => m_isCalibrating;
            private set
            {
                // Set returns true only when the value actually changed, so redundant state events
                // do not trigger UI refreshes.
                if ( Set( ref m_isCalibrating, value ) )
                {
					AppResources.MainThreadDispatcher.Invoke( () =>
					{
						CalibrateCommand.RaiseCanExecuteChanged();
						CancelCommand.RaiseCanExecuteChanged();
            		} );
            	  }
            }
        }

        private TransometerCalibrator Calibrator
        {
            get => m_calibrator;
            set
            {
                if ( m_calibrator != null )
                {
                    m_calibrator.Progress -= OnProgress;
                    m_calibrator.StateChanged -= OnStateChanged;
                    m_calibrator.Error -= OnError;
                    m_calibrator.Success -= OnSuccess;
                    m_calibrator.Cancelled -= OnCancelled;
                }

                m_calibrator = value;

                if ( m_calibrator != null )
                {
                    m_calibrator.Progress += OnProgress;
                    m_calibrator.StateChanged += OnStateChanged;
                    m_calibrator.Error += OnError;
                    m_calibrator.Success += OnSuccess;
                    m_calibrator.Cancelled += OnCancelled;
                }

                // A null property name tells listeners that every property may have changed.
                RaisePropertyChanged( null );

				AppResources.MainThreadDispatcher.Invoke(() => 
				{
					CalibrateCommand.RaiseCanExecuteChanged();
					CancelCommand.RaiseCanExecuteChanged();
				} );
			}
        }

		public string LastCalDateString
		{
			get
			{
				// Cal.Date is measured against DateTime.UtcNow to produce the elapsed time shown
				// in the colloquial phrase.
				return ( Cal != null && Cal.Date.HasValue )
					? Strings.T( "LastCalibratedXAgo", ( DateTime.UtcNow - Cal.Date.Value ).GetColloquialPhrase().ToLower() )
					: Strings.T( "NotCalibrated" );
			}
		}

		private void OnCalPropertyChanged( object sender, PropertyChangedEventArgs e )
        {
            // A null or empty property name means all properties changed, and that includes
            // Status.
            if ( string.IsNullOrEmpty( e?.PropertyName ) || e.PropertyName == "Status" )
            {
                RaisePropertyChanged( "CalStatus" );
            }
        }

        private void OnDeviceChanged( object sender, EventArgs e )
        {
            if ( Cal != null )
            {
                if ( Calibrator == null )
                    Calibrator = new TransometerCalibrator();

                // Ports[0] and Ports[1] are indexed directly, so a cal must have at least two
                // ports; a port whose device is not an Iva leaves its slot null.
                if ( Cal.Ports[0].Device is CaaDeviceModel iva0 && iva0.DeviceType == Gardezo.Platform.ProtoMan.DeviceType.Iva )
                    Calibrator.Caa0 = ( Cal.Ports[0].Device as CaaDeviceModel ).Caa;
                else
                    Calibrator.Caa0 = null;

                if ( Cal.Ports[1].Device is CaaDeviceModel iva1 && iva1.DeviceType == Gardezo.Platform.ProtoMan.DeviceType.Iva )
                    Calibrator.Caa1 = ( Cal.Ports[1].Device as CaaDeviceModel )?.Caa;
                else
                    Calibrator.Caa1 = null;
            }

			AppResources.MainThreadDispatcher.Invoke(() => 
			{
				CalibrateCommand.RaiseCanExecuteChanged();
				CancelCommand.RaiseCanExecuteChanged();
			} );
		}

		private void OnProgress( object sender, ProgressEventArgs e )
		{
			// Percentage arrives on a 0–100 scale and is mapped to 0–1; for example, 45 becomes
			// 0.45.
			Progress = e.Percentage / 100d;
			// The progress message is treated as a string key and translated.
			Status = Strings.T( e.Message );
		}

		private void OnStateChanged( object sender, EventArgs<TransometerCalState> e )
		{
			// Only state value 0 counts as idle; every other state counts as calibrating.
			IsCalibrating = e.Value != 0;
		}

		private void OnError( object sender, ExceptionEventArgs e )
		{
			CalibrationFailed?.Invoke( this, e.Exception );
			// The title lists the cal's port names joined by " / ", for example "P1 / P2", after
			// the translated failure text.
			AppResources.NotificationManager.AddNotification(new Notification( NotificationType.CalibrationError, $"{Strings.T( "Error_CaaCalibrationFailed", "iVA" )} ({string.Join( " / ", m_cal.Ports.Select( pm => pm.Name ) )})", e.Exception.Message, e.Exception.StackTrace ) );
		}

		private void OnSuccess( object sender, EventArgs e )
		{
			CalibrationSucceeded?.Invoke( this, EventArgs.Empty );
		}

		private void OnCancelled( object sender, EventArgs e )
		{
			// Subscribers receive null instead of EventArgs.Empty.
			CalibrationCancelled?.Invoke( this, null );
		}

		private readonly CalibrationViewModel  m_calibrationViewModel;
		private          TransometerCal        m_cal;
		private          RelayCommand<bool>    m_calibrateCommand;
		private          RelayCommand          m_cancelCommand;
		private          double                m_progress;
		private          string                m_status;
		private          bool                  m_isCalibrating;

        /// <summary>
        /// Created anew for each calibration run; CancelCommand cancels the most recent one.
        /// </summary>
        private CancellationTokenSource               m_cts;
		private TransometerCalibrator                 m_calibrator;
		private Timer                                 m_timer;

    }
}
