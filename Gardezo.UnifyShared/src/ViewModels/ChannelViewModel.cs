/*
 * Connects one channel model to the bound UI, turning each model trace into a TraceViewModel and
 * keeping a channel-wide plot, marker list, trace selection and configuration-error state in step
 * with it. Model events (trace added or removed, property changes, validator results) flow in
 * through handlers that rebuild the Traces collection, renumber all markers and recreate the
 * PlotViewModel. Selecting a trace, whether by command, by marker click or after a removal, always
 * goes through the SelectedTrace setter, which moves the selection flag, rewires the selected
 * trace's listener and picks axes. Dispose undoes every subscription the constructor made and
 * withdraws any configuration notifications still posted.
 */
using Newtonsoft.Json;
using NodaTime;
using OxyPlot;
using OxyPlot.Axes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Gardezo.CaaCore;
using Gardezo.IpaCommon;
using Gardezo.Platform;
using Gardezo.Platform.Units;
using Gardezo.UnifyApi;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Notifications;
using Gardezo.UnifyShared.Plotting;
using Gardezo.UnifyShared.Validation;
using Notification = Gardezo.UnifyShared.Notifications.Notification;
using Unit = Gardezo.Platform.Units.Unit;
using Axis = OxyPlot.Axes.Axis;
using Gardezo.UnifyShared.Enums;
using NotificationType = Gardezo.UnifyShared.Notifications.NotificationType;

namespace Gardezo.UnifyShared.ViewModels
{
    /// <summary>
    /// The ChannelViewModel class acts as the interface between the ChannelModel and the front end. It handles
    /// Commands by making the appropriate calls to the ChannelModel to update the model, and containes all the
    /// necessary functionality to provide properties to the frontend bound properties.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class ChannelViewModel : ViewModelBase, IDisposable
    {
        #region Members
        ChannelModel m_channelModel;
        MarkerNavigationAnnotation m_markerNavigation;
        RelayCommand m_traceAddCommand;
        RelayCommand m_traceRemoveCommand;
        RelayCommand m_traceSelectNextCommand;
        TraceViewModel m_selectedTrace;
        Boolean m_isSelected;
        Boolean m_isLimitTesting;
        /// <summary>
        /// Starts true so that a channel is treated as live until the constructor or a caller sets
        /// otherwise.
        /// </summary>
        Boolean m_liveSource = true;

        Boolean m_disposed = false;

        /// <summary>
        /// Holds the notifications currently posted to the notification manager for this channel,
        /// so they can be withdrawn when replaced or on Dispose.
        /// </summary>
        IEnumerable<Notification> m_configurationErrors = new List<Notification>();

        private bool m_showCalStatus = true;
        private bool m_showPortNames = true;

        /// <summary>
        /// Column count and widths for the trace selector grid; 500 / 250 gives the starting value
        /// of 2 columns.
        /// </summary>
        int m_traceSelectorGridColumns = 2;
        double m_traceSelectorTotalWidth = 500;
        double m_traceSelectorDefaultColumnWidth = 250;

        [Preserve(AllMembers = true)]
        public enum ValidationError
        {
            StartAndStopFrequencyOverlapping,
            StartFrequencyOutOfRange,
            StopFrequencyOutOfRange,
            NumPointsOutOfRange
        }
        #endregion

        #region Constructors
        /// <summary>
        /// The model must already hold at least one trace, because Traces[0] is read once existing
        /// traces have been wrapped.
        /// </summary>
        public ChannelViewModel(ChannelModel model, bool liveSource = true)
        {
            Model = model;
            LiveSource = liveSource;
            Model.LiveSource = liveSource;

            // Marker navigation is created only when the model already has a plot, so it stays
            // null otherwise and OnMarkerSelected and Dispose then skip it.
            if (m_channelModel?.Plot != null)
            {
                m_markerNavigation = new MarkerNavigationAnnotation(m_channelModel.Plot);
            }

            Markers = new List<MarkerViewModel>();
            Traces = new ObservableCollection<TraceViewModel>();
            foreach (TraceModel component in Model.Traces)
            {
                // Existing traces are wrapped through the same handler used for later additions,
                // so each gets its select action, marker and property subscriptions, and its
                // markers numbered.
                OnTraceAdded(null, new Gardezo.Platform.EventArgs<TraceModel>(component));
            }
            // Subscribed only after the initial loop, so traces already present are not wrapped
            // twice.
            Model.TraceAdded += OnTraceAdded;
            Model.TraceRemoved += OnTraceRemoved;

            // Assigning through the setter marks the trace selected, hooks its model's property
            // changes and selects its axes.
            SelectedTrace = Traces[0];

            // Links each marker view model to the view model of the marker its model refers to,
            // matching by model reference; markers without a reference, or whose reference has no
            // view model here, keep no Reference.
            var markerList = Markers;
            foreach (MarkerViewModel marker in markerList)
            {
                if (marker.Model != null && marker.Model.Reference != null)
                {
                    foreach (MarkerViewModel m in markerList)
                    {
                        if (marker.Model.Reference == m.Model)
                        {
                            marker.Reference = m;
                        }
                    }
                }
            }

            m_channelModel.Mode.AppState.PropertyChanged += OnAppStatePropertyChanged;
            m_channelModel.PropertyChanged += OnChannelModelPropertyChanged;

            // Each validator is subscribed before Validate runs, so its first result already
            // reaches OnConfigurationValidated and posts notifications.
            foreach (IValidator validator in this.GetValidators())
            {
                validator.Validated += OnConfigurationValidated;
                validator.Validate();
            }

            // Builds the plot once more after all traces and subscriptions are in place.
            OnPlotChanged();
        }

        public Boolean LiveSource
        {
            get => m_liveSource;
            set
            {
                // The model is only updated when the value actually changes.
                if (Set(ref m_liveSource, value))
                {
                    Model.LiveSource = m_liveSource;
                }
            }
        }

        /// <summary>
        /// A second call returns at once; the first disposes the plot, every trace and the marker
        /// navigation, then detaches all handlers added in the constructor and the selection.
        /// </summary>
        public void Dispose()
        {
            if (m_disposed) return;
            m_disposed = true;

            Plot.Dispose();

            foreach (TraceViewModel t in Traces)
            {
                t.Dispose();
            }

            m_markerNavigation?.Dispose();

            m_channelModel.Mode.AppState.PropertyChanged -= OnAppStatePropertyChanged;
            m_channelModel.PropertyChanged -= OnChannelModelPropertyChanged;
            m_channelModel.TraceAdded -= OnTraceAdded;
            m_channelModel.TraceRemoved -= OnTraceRemoved;

            foreach (IValidator validator in this.GetValidators())
            {
                validator.Validated -= OnConfigurationValidated;
            }

            if (m_selectedTrace != null)
            {
                m_selectedTrace.Model.PropertyChanged -= OnSelectedTracePropertyChanged;
            }

            foreach (Notification notification in ConfigurationErrors)
            {
                AppResources.NotificationManager.RemoveNotification(notification);
            }
        }
        #endregion

        #region Plot
        /// <summary>
        /// Replaces the plot view model instead of updating it, disposing the previous one first;
        /// on the first call Plot is still null.
        /// </summary>
        private void OnPlotChanged()
        {
            if (Plot != null)
            {
                Plot.Dispose();
            }

            Plot = new PlotViewModel(this);
            RaisePropertyChanged(nameof(Plot));
        }
        #endregion

        #region Traces
        /// <summary>
        /// The sender is ignored, so the constructor can call this with null.
        /// </summary>
        private void OnTraceAdded(object sender, Gardezo.Platform.EventArgs<TraceModel> e)
        {
            TraceViewModel tr = new TraceViewModel(e.Value, this);
            Traces.Add(tr);
            tr.SelectCommandAction = () => { SelectedTrace = tr; };

            tr.MarkersChanged += OnMarkersChanged;
            tr.MarkerSelected += OnMarkerSelected;

            // Renumbers all markers so the new trace's markers get channel positions and a colour.
            OnMarkersChanged(null, null);

            tr.PropertyChanged += OnTraceViewModelPropertyChanged;

            RaisePropertyChanged(nameof(Traces));
            OnPlotChanged();
        }
        private void OnTraceRemoved(object sender, Gardezo.Platform.EventArgs<TraceModel> e)
        {
            // Looks the view model up by the model's index, which relies on Traces being kept in
            // the same order as the model's traces.
            TraceViewModel tr = Traces[e.Value.Index];

            tr.PropertyChanged -= OnTraceViewModelPropertyChanged;

            tr.MarkerSelected -= OnMarkerSelected;
            tr.MarkersChanged -= OnMarkersChanged;

            Traces.RemoveAt(e.Value.Index);
            // Handlers are removed before disposal so the disposed trace raises nothing back into
            // this channel.
            tr.Dispose();

            // Selection always falls back to the first trace after a removal.
            SelectedTrace = Traces[0];

            OnMarkersChanged(null, null);
            RaisePropertyChanged(nameof(Traces));
            OnPlotChanged();
        }
        #endregion

        #region AppState
        public Unit FrequencyUnit
        {
            get
            {
                return m_channelModel.Mode.AppState.FrequencyUnit;
            }
        }
        #endregion

        #region Selected Trace
        public event EventHandler<EventArgs> SelectedTraceChanged;
        #endregion

        #region Commands
        public RelayCommand TraceAddCommand
        {
            get
            {
                // Created lazily on first access; enabled while the channel has fewer than 8
                // traces.
                return m_traceAddCommand ??
                       (m_traceAddCommand = new RelayCommand(() =>
                       {
                           AppResources.Sentry.TrackEvent("Trace.Add");
                           AddTrace();
                       },
                                                        () => m_channelModel.Traces.Count < 8));
            }
        }
        public RelayCommand TraceRemoveCommand
        {
            get
            {
                // Enabled only while more than one trace remains, so the channel is never left
                // empty.
                return m_traceRemoveCommand ??
                       (m_traceRemoveCommand = new RelayCommand(() =>
                       {
                           AppResources.Sentry.TrackEvent("Trace.Remove");
                           RemoveTrace();
                       },
                                                        () => m_channelModel.Traces.Count > 1));
            }
        }
        public RelayCommand TraceSelectNextCommand
        {
            get
            {
                // Wraps round the model's trace order: with 3 traces and index 2 selected, (2 + 1)
                // % 3 = 0 selects the first trace.
                return m_traceSelectNextCommand ??
                       (m_traceSelectNextCommand = new RelayCommand(() => SelectedTrace = Traces[(SelectedTrace.Model.Index + 1) % m_channelModel.Traces.Count],
                       () => m_channelModel.Traces.Count > 1));
            }
        }
        #endregion

        public TraceViewModel SelectedTrace
        {
            get
            {
                return m_selectedTrace;
            }
            set
            {
                // Null and re-selecting the current trace are ignored, which also stops the
                // OnMarkerSelected call below from recursing back in here.
                if (value != null && (m_selectedTrace != value))
                {
                    if (m_selectedTrace != null)
                    {
                        m_selectedTrace.IsSelected = false;
                        m_selectedTrace.Model.PropertyChanged -= OnSelectedTracePropertyChanged;
                    }

                    m_selectedTrace = value;

                    m_selectedTrace.IsSelected = true;
                    m_selectedTrace.Model.PropertyChanged += OnSelectedTracePropertyChanged;

                    // A null property name counts as every property changed, so the model always
                    // selects this trace's axes.
                    OnSelectedTracePropertyChanged(this, new PropertyChangedEventArgs(null));
                    // Syncs marker selection and the navigation annotation with the new trace's
                    // selected marker.
                    OnMarkerSelected(SelectedTrace, new Gardezo.Platform.EventArgs<MarkerViewModel>(SelectedTrace.SelectedMarker));

                    TraceAddCommand.RaiseCanExecuteChanged();
                    TraceRemoveCommand.RaiseCanExecuteChanged();
                    TraceSelectNextCommand.RaiseCanExecuteChanged();
                    RaisePropertyChanged("SelectedTrace");
                    SelectedTraceChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        private void OnSelectedTracePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Axes are reselected only for properties that change which axes the trace uses, or
            // when all properties are reported changed.
            if (string.IsNullOrEmpty(e?.PropertyName) ||
                e.PropertyName == "Type" ||
                e.PropertyName == "TimeMode" ||
                e.PropertyName == "XAxisUnit" ||
                e.PropertyName == "Format" ||
                e.PropertyName == "Index")
            {
                Model.SelectTraceAxes(m_selectedTrace.Model);
            }
        }

        public ObservableCollection<TraceViewModel> Traces { get; private set; }
        public PlotViewModel Plot { get; private set; }
        /// <summary>
        /// With allTraces every axis of the model's plot is scaled; otherwise only the selected
        /// trace's X axis, found by the string form of its XAxis value, and its Y axis, each
        /// skipped if the plot has no such key.
        /// </summary>
        public void ScalePlot(Boolean fitToData, Boolean allTraces)
        {
            if (allTraces)
            {
                AppResources.Sentry.TrackEvent(fitToData ? "ScalePlot.Auto.All" : "ScalePlot.Reset.All");
                foreach (Axis axis in Model.Plot.Axes)
                {
                    ScaleAxis(axis, fitToData);
                }
            }
            else
            {
                AppResources.Sentry.TrackEvent(fitToData ? "ScalePlot.Auto.Selected" : "ScalePlot.Reset.Selected");
                TraceModel tr = this.SelectedTrace.Model;
                Axis xa = tr.Plot.GetAxisOrDefault(tr.XAxis.ToString(), null);
                if (xa != null)
                {
                    ScaleAxis(xa, fitToData);
                }

                Axis ya = tr.Plot.GetAxisOrDefault(tr.YAxisKey, null);
                if (ya != null)
                {
                    ScaleAxis(ya, fitToData);
                }
            }
            // If the plot's view has already been disposed, the plot is detached from it instead
            // of failing.
            try
            {
                Model.Plot?.InvalidatePlot(updateData: false);
            }
            catch (ObjectDisposedException)
            {
                ((IPlotModel)Model.Plot)?.AttachPlotView(null);
            }
        }
        /// <summary>
        /// fitToData zooms to the data range; otherwise the axis returns to its configured Minimum
        /// and Maximum.
        /// </summary>
        private void ScaleAxis(Axis axis, Boolean fitToData)
        {
            if (fitToData)
            {
                axis.Zoom(axis.DataMinimum, axis.DataMaximum);

                if (axis.Position == AxisPosition.Top)
                {
                    // In OxyPlot a factor below 1 zooms out, so top-positioned axes show about
                    // 1.25 times the data range about its centre.
                    axis.ZoomAtCenter(0.8);
                }
            }
            else
            {
                // A time axis whose data has run past its configured Maximum keeps the newest data
                // in view: Maximum 10 and data up to 25 give a window of 15 to 25.
                if (axis.Key == XAxisType.Time.ToString() && axis.DataMaximum > axis.Maximum)
                {
                    axis.Zoom(axis.DataMaximum - axis.Maximum, axis.DataMaximum);
                }
                else
                {
                    axis.Zoom(axis.Minimum, axis.Maximum);
                }
            }
        }

        public ChannelModel Model
        {
            get
            {
                return m_channelModel;
            }
            private set
            {
                Set(ref m_channelModel, value);
            }
        }

        public Boolean IsSelected
        {
            get { return m_isSelected; }
            set
            {
                Set(ref m_isSelected, value);
                // Command availability is refreshed only when the channel becomes selected.
                if (m_isSelected)
                {
                    TraceRemoveCommand.RaiseCanExecuteChanged();
                    TraceAddCommand.RaiseCanExecuteChanged();
                    TraceSelectNextCommand.RaiseCanExecuteChanged();
                }
            }
        }
        public Boolean IsLimitTesting
        {
            get => m_isLimitTesting;
            set => Set(ref m_isLimitTesting, value);
        }

        public IEnumerable<Notification> ConfigurationErrors
        {
            get { return m_configurationErrors; }
            protected set
            {
                // Kept before Set replaces the field, so the old notifications can still be
                // withdrawn.
                IEnumerable<Notification> lastErrors = m_configurationErrors;

                if (Set(ref m_configurationErrors, value))
                {
                    foreach (Notification error in lastErrors)
                    {
                        AppResources.NotificationManager.RemoveNotification(error);
                    }

                    foreach (Notification error in m_configurationErrors)
                    {
                        AppResources.NotificationManager.AddBackgroundNotification(error);
                    }

                    RaisePropertyChanged(nameof(ConfigurationState));
                }
            }
        }
        public ConfigurationState ConfigurationState
        {
            get
            {
                // Priority is Error, then FeatureLockError, then Warning, then Good; channel-level
                // errors always count as Error regardless of trace states.
                if (ConfigurationErrors.Count() > 0 || Traces.Any(t => t.ConfigurationState == ConfigurationState.Error))
                {
                    return ConfigurationState.Error;
                }
                else if (Traces.Any(t => t.ConfigurationState == ConfigurationState.FeatureLockError))
                {
                    return ConfigurationState.FeatureLockError;
                }
                else if (Traces.Any(t => t.ConfigurationState == ConfigurationState.Warning))
                {
                    return ConfigurationState.Warning;
                }
                else
                {
                    return ConfigurationState.Good;
                }
            }
        }

        private void OnConfigurationValidated(object sender, EventArgs e)
        {
            // Called whenever any validator finishes; gathers error messages from all validators,
            // not just the sender, into fresh non-clearable notifications titled with the
            // channel's full name, replacing the previous set through ConfigurationErrors.
            ConfigurationErrors = this.GetValidators()
                                     .SelectMany(v => v.ErrorMessages)
                                     .Select(msg => new Notification(NotificationType.ConfigurationError, Strings.T("Notification_TargetedConfigurationError", Model.FullName), msg) { IsClearable = false })
                                     .ToList();
        }

        public bool ShowCalStatus
        {
            get
            {
                return m_showCalStatus;
            }
            set
            {
                Set(ref m_showCalStatus, value);
            }
        }
        public bool ShowPortNames
        {
            get
            {
                return m_showPortNames;
            }
            set
            {
                Set(ref m_showPortNames, value);
            }
        }
        #region Trace Selector View Sources
        public string Id
        {
            get { return m_channelModel.Id; }
        }
        public int TraceSelectorGridColumns
        {
            get => m_traceSelectorGridColumns;
            set => Set(ref m_traceSelectorGridColumns, value);
        }
        public double TraceSelectorTotalWidth
        {
            get => m_traceSelectorTotalWidth;
            set
            {
                if (Set(ref m_traceSelectorTotalWidth, value))
                {
                    UpdateTraceSelectorGridColumns();
                }
            }
        }
        public double TraceSelectorDefaultColumnWidth
        {
            get => m_traceSelectorDefaultColumnWidth;
            set => Set(ref m_traceSelectorDefaultColumnWidth, value);
        }
        /// <summary>
        /// Widens the per-column width by fixed amounts for each extra feature any trace shows,
        /// then fits as many columns as the total width allows, at least 1: 500 wide with 250 + 25
        /// + 35 = 310 needed gives floor(1.61) = 1 column.
        /// </summary>
        private void UpdateTraceSelectorGridColumns()
        {
            double requiredWidth = TraceSelectorDefaultColumnWidth;

            if (Traces.Any(t => t.ConfigurationState != ConfigurationState.Good))
            {
                requiredWidth += 25;
            }
            if (Traces.Any(t => t.ShowCalStatus))
            {
                requiredWidth += 20;
            }
            if (Traces.Any(t => t.IsTypeTwoPort))
            {
                requiredWidth += 35;
            }
            if (Traces.Any(t => t.IsLimitsPassingNotNull))
            {
                requiredWidth += 15;
            }

            int columns = (int)Math.Max(Math.Floor(TraceSelectorTotalWidth / requiredWidth), 1);

            TraceSelectorGridColumns = columns;
        }
        #endregion
        #region Traces
        public void AddTrace()
        {
            // Expects creation to raise the model's TraceAdded, so the new view model already sits
            // at tr.Index when it is selected.
            TraceModel tr = ConfigurationManager.CreateReturnLossTrace(m_channelModel);
            SelectedTrace = Traces[tr.Index];
            TraceRemoveCommand.RaiseCanExecuteChanged();
            TraceAddCommand.RaiseCanExecuteChanged();
        }
        public void RemoveTrace()
        {
            // Traces and selection are updated by OnTraceRemoved when the model raises
            // TraceRemoved.
            m_channelModel.RemoveTrace(SelectedTrace.Index);
            TraceRemoveCommand.RaiseCanExecuteChanged();
            TraceAddCommand.RaiseCanExecuteChanged();
        }
        #endregion

        #region Markers
        public List<MarkerViewModel> Markers { get; private set; }

        /// <summary>
        /// Rebuilds the whole marker list after ORIGIN: ChPos counts across the channel from 1,
        /// TrPos restarts at 1 per trace, and Color is the trace's position; two markers on the
        /// first trace and one on the second give ChPos 1,2,3, TrPos 1,2,1 and Color 0,0,1.
        /// </summary>
        private void OnMarkersChanged(object sender, EventArgs e)
        {
            List<MarkerViewModel> markers = new List<MarkerViewModel>();
            markers.Add(MarkerViewModel.ORIGIN);
            int chPos = 1;
            int color = 0;
            foreach (TraceViewModel t in Traces)
            {
                int trPos = 1;
                foreach (MarkerViewModel marker in t.Markers)
                {
                    marker.ChPos = chPos;
                    marker.TrPos = trPos;
                    marker.Color = color;
                    chPos++;
                    trPos++;
                    markers.Add(marker);
                }
                color++;
            }
            // The redraw is dispatched to the main thread, and a disposed plot view is detached
            // rather than allowed to throw.
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                try
                {
                    Model.Plot?.InvalidatePlot(updateData: false);
                }
                catch (ObjectDisposedException)
                {
                    ((IPlotModel)Model.Plot)?.AttachPlotView(null);
                }
            });

            // A new list is assigned instead of changing the old one, so bindings see a fresh
            // reference with the change notice.
            Markers = markers;
            RaisePropertyChanged(nameof(Markers));
        }
        /// <summary>
        /// Exactly the given marker is flagged selected across every trace; a null marker clears
        /// them all.
        /// </summary>
        private void OnMarkerSelected(object sender, Gardezo.Platform.EventArgs<MarkerViewModel> e)
        {
            if (m_markerNavigation != null) m_markerNavigation.Marker = e.Value;

            foreach (TraceViewModel t in Traces)
            {
                foreach (MarkerViewModel m in t.Markers)
                {
                    m.IsSelected = (m == e.Value);
                }
            }

            // Select the trace for this marker.
            SelectedTrace = (TraceViewModel)sender;

            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                try
                {
                    Model.Plot?.InvalidatePlot(updateData: false);
                }
                catch (ObjectDisposedException)
                {
                    ((IPlotModel)Model.Plot)?.AttachPlotView(null);
                }
            });
        }
        #endregion
        #region Change Notifications
        private void OnAppStatePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null or empty property name is read as all properties changed, as in the other
            // handlers below.
            if (string.IsNullOrEmpty(e?.PropertyName) ||
                e.PropertyName == "FrequencyUnit")
            {
                RaisePropertyChanged("FrequencyUnit");
            }
        }
        /// <summary>
        /// A change of subplots needs a new plot view model.
        /// </summary>
        private void OnChannelModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e?.PropertyName) ||
                e.PropertyName == "Subplots")
            {
                OnPlotChanged();
            }
        }
        private void OnTraceViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Each group is checked separately so one change can trigger several updates, and a
            // null name triggers all three.
            if (string.IsNullOrEmpty(e?.PropertyName) ||
                e.PropertyName == "ConfigurationState")
            {
                RaisePropertyChanged(nameof(ConfigurationState));
            }
            if (string.IsNullOrEmpty(e?.PropertyName) ||
                e.PropertyName == "DistanceUnit" || e.PropertyName == "FrequencyUnit" || e.PropertyName == "XAxisUnit" || e.PropertyName == "Format")
            {
                OnPlotChanged();
            }
            if (string.IsNullOrEmpty(e?.PropertyName) ||
                e.PropertyName == "ShowCalStatus" || e.PropertyName == "IsTypeTwoPort" || e.PropertyName == "IsLimitsPassingNotNull" || e.PropertyName == "ConfigurationState")
            {
                UpdateTraceSelectorGridColumns();
            }
        }
        #endregion
    }
}
