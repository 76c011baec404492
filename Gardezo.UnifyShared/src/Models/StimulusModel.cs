/*
 * Drives a transmitter through a looping list of frequency points. Adding or removing points
 * raises PointAdded or PointRemoved plus change notifications, and any port or device change stops
 * a run and refreshes CanStart. StartAsync starts the port's ITransmitter, then cycles through the
 * points, tuning each frequency and holding it while updating that point's Progress, until Stop
 * cancels the token source. The transmitter is then stopped and IsRunning cleared.
 */
using GalaSoft.MvvmLight;
using Gardezo.UnifyShared.Capabilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Gardezo.Platform;

namespace Gardezo.UnifyShared.Models
{
    [Preserve(AllMembers = true)]
    public class StimulusModel : ObservableObject
    {
        private List<Point> m_points = new List<Point>();
        private CancellationTokenSource? m_cancellationTokenSource;
        private PortModel? m_port;
        private bool m_isRunning;

        public StimulusModel(UserStateModel userState)
            : this(ConfigurationManager.NewId(), userState)
        { }

        public StimulusModel(string id, UserStateModel userState)
        {
            Id = id;
            UserState = userState;
            // Claims "Port 1" from the user state; the Port setter also hooks that port's device
            // changes.
            Port = userState.GetPort("Port 1", true);
            // Read-only wrapper over m_points, so later additions and removals show through it.
            Points = new ReadOnlyCollection<Point>(m_points);
        }

        public event EventHandler<Platform.EventArgs<Point>>? PointAdded;
        public event EventHandler<Platform.EventArgs<Point>>? PointRemoved;

        public string Id { get; private set; }
        public UserStateModel UserState { get; private set; }
        public PortModel? Port
        {
            get => m_port;
            set
            {
                // Null is ignored and the current port stays. Otherwise the old port is released
                // and unhooked before the new one is stored, so only one DeviceChanged handler
                // stays attached.
                if (value is null)
                    return;

                if (m_port is not null)
                {
                    UserState.ReleasePort(m_port);
                    m_port.DeviceChanged -= OnDeviceChanged;
                }

                Set(ref m_port, value);
                m_port.DeviceChanged += OnDeviceChanged;

                // Treats the new port as a device change, stopping any running loop and
                // re-evaluating CanStart.
                OnDeviceChanged(null, null);
            }
        }

        private void OnDeviceChanged(object? sender, EventArgs? e)
        {
            Stop();
            RaisePropertyChanged(nameof(CanStart));
        }

        public ReadOnlyCollection<Point> Points { get; private set; }

        public void AddPoint(Point point)
        {
            m_points.Add(point);
            // Lets edits to a point's frequency, time or progress surface as a Points change;
            // RemovePoint detaches this handler.
            point.PropertyChanged += OnPointPropertyChanged;
            PointAdded?.Invoke(this, new Platform.EventArgs<Point>(point));
            RaisePropertyChanged(nameof(Points));
            RaisePropertyChanged(nameof(CanStart));
        }

        private void OnPointPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(Points));
        }

        public bool RemovePoint(Point point)
        {
            // Returns false without raising events when the point is not in the list.
            if (m_points.Remove(point))
            {
                point.PropertyChanged -= OnPointPropertyChanged;
                PointRemoved?.Invoke(this, new Platform.EventArgs<Point>(point));
                RaisePropertyChanged(nameof(Points));
                RaisePropertyChanged(nameof(CanStart));
                return true;
            }

            return false;
        }

        public async Task StartAsync()
        {
            ITransmitter? transmitter = null;

            try
            {
                transmitter = m_port!.Device as ITransmitter;
                // Without an ITransmitter device nothing is sent and IsRunning stays false.
                if (transmitter is null)
                    return;

                await transmitter.StartAsync();

                m_cancellationTokenSource = new CancellationTokenSource();
                int pointIndex = 0;
                IsRunning = true;

                while (!m_cancellationTokenSource.IsCancellationRequested)
                {
                    var point = m_points[pointIndex];

                    await transmitter.SetFrequencyAsync_kHz(point.Frequency_kHz);

                    try
                    {
                        // Each hold is split into four quarters so Progress steps through 0, 25,
                        // 50 and 75; for Time_s 2 that is four 0.5 s delays.
                        double t = point.Time_s / 4.0;
                        for (int i = 0; i < 4; ++i)
                        {
                            point.Progress = 25 * i;
                            await Task.Delay(TimeSpan.FromSeconds(t), m_cancellationTokenSource.Token);
                        }
                    }
                    catch (TaskCanceledException)
                    { }
                    // Reached both after a full hold and after Stop interrupts a delay, so the
                    // point's progress display clears either way.
                    point.Progress = null;

                    // Wraps around so the loop repeats: with three points, index 2 is followed by
                    // 0.
                    pointIndex = (pointIndex + 1) % m_points.Count;
                }
            }
            catch (Exception e)
            {
                AppResources.NotificationManager.AddSystemExceptonNotification(e, false, false, "Error_SystemException_Title");
            }
            finally
            {
                // Stopping is attempted even after an error, and its own failure is swallowed so
                // IsRunning is still reset.
                try
                {
                    await transmitter.StopAsync();
                }
                catch { }
                IsRunning = false;
            }
        }

        public void Stop()
        {
            // Does nothing before the first start; otherwise it cuts short the pending delay and
            // the loop exits at its next check.
            m_cancellationTokenSource?.Cancel();
        }

        public bool IsRunning
        {
            get => m_isRunning;
            set => Set(ref m_isRunning, value);
        }

        public bool CanStart
        {
            get
            {
                // True only when the device is a transmitter reporting TransmitSupported and at
                // least one point exists.
                var transmitter = m_port!.Device as ITransmitter;
                return transmitter is not null
                    ? transmitter.TransmitSupported && m_points.Count > 0
                    : false;
            }
        }

        [Preserve(AllMembers = true)]
        public class Point : ObservableObject
        {
            private double m_frequency_kHz;
            private double m_time_s;
            private double? m_progress;

            public Point(double frequency_kHz, double time_s)
            {
                Frequency_kHz = frequency_kHz;
                Time_s = time_s;
            }

            public double Frequency_kHz
            {
                get => m_frequency_kHz;
                set => Set(ref m_frequency_kHz, value);
            }
            public double Time_s
            {
                get => m_time_s;
                set => Set(ref m_time_s, value);
            }
            /// <summary>
            /// Null while the point is not being held; otherwise 0 to 75 in steps of 25.
            /// </summary>
            public double? Progress
            {
                get => m_progress;
                set => Set(ref m_progress, value);
            }
        }
    }
}
