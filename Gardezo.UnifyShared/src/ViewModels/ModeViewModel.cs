/*
 * Wraps one ModeModel for the UI. It builds a ChannelViewModel for each model channel, tracks the
 * selected channel and that channel's selected trace, and turns model, trace, navigation and
 * feature-manager changes into PropertyChanged notices and CanExecute refreshes. Events are
 * chained: the SelectedChannel setter subscribes to the channel, OnSelectedTraceChanged subscribes
 * to the trace model and pushes it into Model.SelectedTrace, and the trace handler re-raises the
 * icon, text and state properties that depend on it. Commands are created on first read and
 * cached. Many are allowed only while the navigation pane is pinned or hidden. Configure commands
 * raise events that other code handles. Dispose removes the subscriptions made in the constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Gardezo.Platform;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Units;
using Newtonsoft.Json;
using OxyPlot;
using DateTime = System.DateTime;
using InvalidOperationException = System.InvalidOperationException;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Collections.ObjectModel;
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Enums;
using GalaSoft.MvvmLight.Messaging;
using Gardezo.NimbusCommon.Models;

namespace Gardezo.UnifyShared.ViewModels
{
    /// <summary>
    /// The constructor selects Channels[0], so the ModeModel passed in must have at least one
    /// channel; an empty channel list throws during construction.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class ModeViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Each command field stays null until its property is first read; the property then
        /// creates the RelayCommand and keeps it, so every later read returns the same instance and
        /// RaiseCanExecuteChanged reaches the object the view is bound to.
        /// </summary>
        private RelayCommand m_autoScaleCommand;
        private RelayCommand m_autoCurrentScaleCommand;
        private RelayCommand m_resetScaleCommand;
        private RelayCommand m_resetCurrentScaleCommand;
        private RelayCommand m_recordCommand;
        private RelayCommand m_recordMenuCommand;
        private RelayCommand m_modeRenameCommand;
        private RelayCommand m_nextMarkerCommand;
        private RelayCommand m_nextLimitCommand;
        private RelayCommand m_toggleMemoryEnabledCommand;
        private RelayCommand m_viewWarningsCommand;
        private RelayCommand m_channelsConfigureCommand;
        /// <summary>
        /// Backing field for SelectedChannel; the setter moves the event subscriptions from the old
        /// channel to the new one before replacing it.
        /// </summary>
        private ChannelViewModel m_selectedChannel;
        private RelayCommand m_toggleTraceHoldEnabledCommand;
        private RelayCommand m_tracesConfigureCommand;
        private RelayCommand m_traceHoldConfigurationCommand;
        private RelayCommand m_traceSaveLoadDialogCommand;
        /// <summary>
        /// Model of the trace whose PropertyChanged is subscribed, kept so the handler can be
        /// detached from exactly that object when the selection moves.
        /// </summary>
        private TraceModel m_selectedTrace;
        private RelayCommand m_markersConfigureCommand;
        private RelayCommand<double> m_wheelCommand;
        private RelayCommand m_limitsConfigureCommand;
        private RelayCommand m_toggleTriggerStateCommand;
        private RelayCommand m_cycleTriggerModeCommand;
        /// <summary>
        /// Created lazily by the TagsViewModel getter; the first selection in the constructor
        /// already causes its creation through OnSelectedTraceChanged.
        /// </summary>
        private TagsViewModel m_tagsViewModel;
        private RelayCommand m_experimentalSettingsCommand;

        /// <summary>
        /// Assigned once in the constructor and read by most members, so it is never null after
        /// construction.
        /// </summary>
        public ModeModel Model { get; private set; }

        /// <summary>
        /// The four scale commands differ only in how they call ScalePlot: this one passes (true,
        /// true) to every channel, AutoCurrentScale passes (true, false) to the selected channel,
        /// ResetScale passes (false, true) to every channel, and ResetCurrentScale passes (false,
        /// false) to the selected channel.
        /// </summary>
        public RelayCommand AutoScaleCommand
        {
            get
            {
                return m_autoScaleCommand ?? (m_autoScaleCommand = new RelayCommand(() =>
                {
                    foreach (ChannelViewModel channelVm in Channels)
                    {
                        channelVm.ScalePlot(true, true);
                    }
                }));
            }
        }

        public RelayCommand AutoCurrentScaleCommand
        {
            get
            {
                return m_autoCurrentScaleCommand ?? (m_autoCurrentScaleCommand = new RelayCommand(() =>
                {
                    // Uses SelectedChannel without a null check, so it relies on the selection the
                    // constructor makes.
                    SelectedChannel.ScalePlot(true, false);
                }));
            }
        }

        public RelayCommand ResetScaleCommand
        {
            get
            {
                return m_resetScaleCommand ?? (m_resetScaleCommand = new RelayCommand(() =>
                {
                    foreach (ChannelViewModel channelVm in Channels)
                    {
                        channelVm.ScalePlot(false, true);
                    }
                }));
            }
        }

        public RelayCommand ResetCurrentScaleCommand
        {
            get
            {
                return m_resetCurrentScaleCommand ?? (m_resetCurrentScaleCommand = new RelayCommand(() =>
                {
                    SelectedChannel.ScalePlot(false, false);
                }));
            }
        }

        /// <summary>
        /// With OxyPlot, InvalidatePlot(false) asks the attached view to redraw without updating
        /// the series data.
        /// </summary>
        public void RefreshAxes()
        {
            foreach (ChannelViewModel channelVm in Channels)
            {
                // Force Refresh
                try
                {
                    // If the plot's view is already disposed, the exception is caught and the plot
                    // model is detached from that view, so the loop goes on to the remaining
                    // channels instead of stopping.
                    channelVm.Model.Plot.InvalidatePlot(false);
                }
                catch (ObjectDisposedException)
                {
                    ((IPlotModel)channelVm.Model.Plot).AttachPlotView(null);
                }
            }
        }

        /// <summary>
        /// Cleared while a record round runs and for two seconds after it, and read by
        /// RecordCommand's CanExecute to block a second round.
        /// </summary>
        private bool m_recordEnabled = true;
        /// <summary>
        /// Records every trace of the selected channel with the device location, if there is one.
        /// The button is disabled for the whole run and for two seconds after it.
        /// </summary>
        public RelayCommand RecordCommand
        {
            get
            {
                return m_recordCommand ?? (m_recordCommand = new RelayCommand(async () =>
                {
                    AppResources.Sentry.TrackEvent("Report.Record.Trace.All");

                    // The flag is cleared and CanExecute raised before the first await, so the
                    // button is already disabled while the location lookup is pending.
                    m_recordEnabled = false;
                    m_recordCommand.RaiseCanExecuteChanged();
                    // Shows the status text for 2000 ms; SetMessage's timer clears it afterwards.
                    SetMessage(Strings.T("Recording"), 2000);

                    try
                    {
                    // Get Location before recording since it may take a moment
                    Location location = null;
                    // With no locator the location stays null and the traces are recorded without
                    // one; otherwise the lookup is given a 10 second timeout.
                    if (AppResources.Locator != null)
                    {
                        location = await AppResources.Locator.GetLocation(TimeSpan.FromSeconds(10.0));
                    }

                    // Record Traces
                    foreach (TraceViewModel trace in SelectedChannel.Traces)
                    {
                        // Each trace goes through RecordTrace, which skips traces with no device
                        // or no points, so a channel with empty traces records nothing without an
                        // error.
                        RecordTrace(trace, null, location);
                    }
                    }
                    catch (Exception ex)
                    {
                        // A failure in the location lookup or in recording becomes a system
                        // notification; the catch does not rethrow, so the re-enable steps below
                        // still run.
                        AppResources.NotificationManager.AddSystemExceptonNotification(ex, false, false, "Error_SystemException_Title");
                    }

                    // Wait Before Re-enabling
                    await System.Threading.Tasks.Task.Delay(2000);
                    m_recordEnabled = true;
                    m_recordCommand.RaiseCanExecuteChanged();
                },
                () =>
                {
                    // Allowed only while the navigation pane is pinned or hidden and no record
                    // round is in progress.
                    return (AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible) && m_recordEnabled;
                }));
            }
        }

        /// <summary>
        /// Records one trace result when the trace model exists, Port1 has a device and there is at
        /// least one point; in any other case the call returns without doing anything. Tags are
        /// collected in this order: user state, mode, channel, trace, Port1, Port2. Duplicates are
        /// kept, so mode tags [A] and channel tags [A, B] yield [A, A, B].
        /// </summary>
        public void RecordTrace(TraceViewModel trace, string comment, Location location)
        {
            TraceModel traceModel = trace.Model;

            // Check Trace Model
            if (traceModel?.Port1.Device != null && traceModel.Points != null && traceModel.Points.Count > 0)
            {
                List<string> tags = new List<string>();

                // Add Tags
                tags.AddRange(traceModel.Channel.Mode.UserState.Tags);
                tags.AddRange(traceModel.Channel.Mode.Tags);
                tags.AddRange(traceModel.Channel.Tags);
                tags.AddRange(traceModel.Tags);
                // Port tag lists may be null, and Port2 itself may be null, so each list is added
                // only when present.
                var tagsVM1 = traceModel.Port1?.Tags;
                if (tagsVM1 != null)
                {
                    tags.AddRange(tagsVM1);
                }
                var tagsVM2 = traceModel.Port2?.Tags;
                if (tagsVM2 != null)
                {
                    tags.AddRange(tagsVM2);
                }

                // Record Result
                AppResources.ReportModel.RecordResult(traceModel, tags, comment, location);
            }
        }

        /// <summary>
        /// Shows an action sheet and records either a picked photo or the selected trace, with the
        /// device location attached when a locator exists.
        /// </summary>
        public RelayCommand RecordMenuCommand
        {
            get
            {
                return m_recordMenuCommand ?? (m_recordMenuCommand = new RelayCommand(async () =>
                {
                    string[] buttons = new string[] { Strings.T("ChoosePhoto"), Strings.T("RecordSelectedTrace") };
                    // Returns the text of the chosen button. The branches below compare it with
                    // the same Strings.T lookups, and any other result, such as cancelling,
                    // matches no branch and records nothing.
                    string action = await AppResources.Popupper.Action(Strings.T("Record"), Strings.T("Cancel"), null, buttons);

                    try
                    {
                        // Get Location before recording since it may take a moment
                        Location location = null;
                        // The location is fetched after the choice has been made, whatever the
                        // choice was, so cancelling can still wait for the lookup (up to 10
                        // seconds).
                        if (AppResources.Locator != null)
                        {
                            Location loc = await AppResources.Locator.GetLocation(TimeSpan.FromSeconds(10.0));
                            location = loc;
                        }

                        if (action == Strings.T("TakePhoto"))
                        {
                            AppResources.Sentry.TrackEvent("Report.Record.Photo.Take");
                            // The continuation runs once the camera task ends, whatever the
                            // outcome. t.Result is read only after the canceled and faulted
                            // checks, and a blank path is skipped, so only a real image path is
                            // recorded, together with the current tag texts.
                            await AppResources.Camera.TakePhoto().ContinueWith((t) =>
                            {
                                if (t.IsCanceled || t.IsFaulted || string.IsNullOrWhiteSpace(t.Result))
                                {
                                    // Canceled or Faulted, Do nothing
                                }
                                else
                                {
                                    // Record Photo
                                    AppResources.ReportModel.RecordImage(t.Result, null, TagsViewModel.Tags.Select(tvm => tvm.Tag).ToList(), location);
                                }
                            });
                        }
                        else if (action == Strings.T("ChoosePhoto"))
                        {
                            AppResources.Sentry.TrackEvent("Report.Record.Photo.Choose");
                            await AppResources.Camera.ChoosePhoto().ContinueWith((t) =>
                            {
                                if (t.IsCanceled || t.IsFaulted || string.IsNullOrWhiteSpace(t.Result))
                                {
                                    // Canceled or Faulted, Do nothing
                                }
                                else
                                {
                                    // Record Photo
                                    AppResources.ReportModel.RecordImage(t.Result, null, TagsViewModel.Tags.Select(tvm => tvm.Tag).ToList(), location);
                                }
                            });
                        }
                        else if (action == Strings.T("RecordSelectedTrace"))
                        {
                            // Records only SelectedChannel.SelectedTrace, through the same checks
                            // in RecordTrace as RecordCommand uses.
                            AppResources.Sentry.TrackEvent("Report.Record.Trace.Selected");
                            // Record Selected Trace
                            RecordTrace(SelectedChannel.SelectedTrace, null, location);
                        }
                    }
                    catch (Exception ex)
                    {
                        AppResources.NotificationManager.AddSystemExceptonNotification(ex, false, false, "Error_SystemException_Title");
                    }
                },
                () =>
                {
                    // Same navigation condition as the other menu commands, without the two-second
                    // record lock.
                    return AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible;
                }));
            }
        }

        /// <summary>
        /// Set by the first Dispose call so that later calls return at once.
        /// </summary>
        private bool m_disposed = false;

        /// <summary>
        /// Status text for the view, null when nothing is shown; it changes only through
        /// SetMessage, which raises the notice.
        /// </summary>
        public string Message { get; private set; } = null;
        /// <summary>
        /// Created on the first SetMessage call; when it fires, its callback clears the message.
        /// </summary>
        private Timer m_messageTimer = null;
        /// <summary>
        /// Sum of limit wheel steps that have not yet moved the limit by one rounded increment; it
        /// is reset to zero as soon as a move takes effect.
        /// </summary>
        private double m_wheelCachedChange = 0.0;
        /// <summary>
        /// Kept only so that Dispose can unsubscribe from the same instance the constructor
        /// subscribed to.
        /// </summary>
        private NavigationViewModel m_navigationViewModel;

        /// <summary>
        /// Subscribes to the mode model, builds one channel view model per model channel in model
        /// order, and selects the first channel. Selecting it runs the setter, which subscribes to
        /// that channel, syncs the selected trace and creates TagsViewModel.
        /// </summary>
        public ModeViewModel(ModeModel modeModel, NavigationViewModel navigationViewModel)
        {
            this.Model = modeModel;
            this.Model.PropertyChanged += this.OnModeModelPropertyChanged;
            this.Channels = new ObservableCollection<ChannelViewModel>();
            foreach (ChannelModel model in this.Model.Channels)
            {
                this.Channels.Add(new ChannelViewModel(model, true));
            }
            this.SelectedChannel = this.Channels[0];
            this.m_navigationViewModel = navigationViewModel;
            // The handler given here only refreshes ToggleTriggerStateCommand; the navigation
            // checks in the CanExecute predicates read AppResources.NavigationViewModel instead.
            navigationViewModel.PropertyChanged += this.OnNavigationViewModelPropertyChanged;
            AppResources.FeatureManager.PropertyChanged += this.OnFeatureManagerPropertyChanged;
        }

        public string Id => this.Model.Id;



        /// <summary>
        /// Repeated calls do nothing. This releases the channel view models, the tags view
        /// model, the message timer and the event subscriptions made in the constructor.
        /// </summary>
        public void Dispose()
        {
            if (this.m_disposed)
                return;
            this.m_disposed = true;
            this.Model.PropertyChanged -= this.OnModeModelPropertyChanged;
            this.m_navigationViewModel.PropertyChanged -= this.OnNavigationViewModelPropertyChanged;
            AppResources.FeatureManager.PropertyChanged -= this.OnFeatureManagerPropertyChanged;
            // The timer is read into a local and the field cleared before disposal, so the field
            // never holds a disposed timer.
            Timer timer = this.m_messageTimer;
            this.m_messageTimer = null;
            timer?.Dispose();
            foreach (ChannelViewModel channel in this.Channels)
                channel.Dispose();
            // If no TagsViewModel exists yet, the getter creates one first, and then it is
            // disposed.
            this.TagsViewModel.Dispose();
        }

        private void OnNavigationViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null or empty property name means that all properties changed, so it passes the
            // filter just like NavPinned and NavVisible.
            if (!string.IsNullOrEmpty(e?.PropertyName) && !(e.PropertyName == "NavPinned") && !(e.PropertyName == "NavVisible"))
                return;
            this.ToggleTriggerStateCommand.RaiseCanExecuteChanged();
        }

        public RelayCommand ModeRenameCommand
        {
            // Opens a text prompt filled in with the current name. A null result, as from cancel,
            // leaves the name as it is; any other text, even an empty string, is assigned through
            // the Name setter.
            get => this.m_modeRenameCommand = this.m_modeRenameCommand ?? new RelayCommand((Action)(async () =>
            {
                AppResources.Sentry.TrackEvent("Mode.Rename");
                string text = await AppResources.Popupper.PromptSingleLineTextInput(Strings.T("RenameMode"), (string)null, Strings.T("FileOperation_Rename"), Strings.T("Cancel"), null, this.Name);
                if (text == null)
                    return;
                this.Name = text;
            }), (Func<bool>)(() => AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible));
        }

        /// <summary>
        /// Selects the marker after the selected one, wrapping to the first. With no markers it
        /// first runs the trace's AddMarkerCommand; with exactly one marker it selects that one.
        /// </summary>
        public RelayCommand NextMarkerCommand
        {
            get
            {
                return this.m_nextMarkerCommand = this.m_nextMarkerCommand ?? new RelayCommand((Action)(() =>
                {
                    ObservableCollection<MarkerViewModel> markers = this.SelectedChannel.SelectedTrace.Markers;
                    if (markers.Count == 0)
                    {
                        this.SelectedChannel.SelectedTrace.AddMarkerCommand.Execute((object)null);
                    }
                    else
                    {
                        if (markers.Count < 2)
                        {
                            markers[0].FireSelected();
                            return;
                        }
                    }
                    // The index is the position of the first selected marker, or Count if none is
                    // selected. With three markers and the middle one selected, the next index is
                    // (1 + 1) % 3 = 2; with the last one selected it is (2 + 1) % 3 = 0; with none
                    // selected it is (3 + 1) % 3 = 1.
                    int selectedIndex = 0;
                    foreach (MarkerViewModel markerViewModel in markers)
                    {
                        if (markerViewModel.IsSelected)
                            break;
                        ++selectedIndex;
                    }
                    int nextIndex = (selectedIndex + 1) % markers.Count;
                    markers[nextIndex].FireSelected();
                }));
            }
        }

        /// <summary>
        /// Moves the selection through only those limits of the selected trace that have an entry
        /// in the trace model's LimitResults, matched by definition Id.
        /// </summary>
        public RelayCommand NextLimitCommand
        {
            get
            {
                return this.m_nextLimitCommand = this.m_nextLimitCommand ?? new RelayCommand((Action)(() =>
                {
                    Limit selectedLimit = this.SelectedChannel.SelectedTrace.Model.SelectedLimit;
                    List<LimitViewModel> list = this.SelectedChannel.SelectedTrace.Limits.Where<LimitViewModel>((Func<LimitViewModel, bool>)(l => this.SelectedChannel.SelectedTrace.Model.LimitResults.Any<LimitResult>((Func<LimitResult, bool>)(lr => lr.Definition.Id == l.Model.Id)))).ToList<LimitViewModel>();
                    if (list.Count == 0)
                    {
                        return;
                    }
                    else
                    {
                        // The first evaluated limit is chosen if it is the only one, if the model
                        // has no selected limit, or if the selected limit is not in the list.
                        if (list.Count == 1 || selectedLimit == null || !list.Any<LimitViewModel>((Func<LimitViewModel, bool>)(l => l.Model == selectedLimit)))
                        {
                            list[0].FireSelected();
                            return;
                        }
                        // Finds the position of the trace view model's selected limit and moves
                        // one place further, wrapping around: with four evaluated limits and the
                        // selected one at index 3, the next index is (3 + 1) % 4 = 0.
                        int selectedIndex = 0;
                        foreach (LimitViewModel limitViewModel in list)
                        {
                            if (limitViewModel == this.SelectedChannel.SelectedTrace.SelectedLimit)
                                break;
                            ++selectedIndex;
                        }
                        int nextIndex = (selectedIndex + 1) % list.Count;
                        list[nextIndex].FireSelected();
                    }
                }));
            }
        }

        /// <summary>
        /// Yields iconMemoryTraceOn or iconMemoryTraceOff. It reads the selected trace without a
        /// null check, so a trace must be selected.
        /// </summary>
        public string MemoryTraceIconResourceId
        {
            get
            {
                string tag = this.SelectedChannel.SelectedTrace.Model.MemoryEnabled ? "On" : "Off";
                return string.Format("iconMemoryTrace{0}", (object)tag);
            }
        }

        public RelayCommand ToggleMemoryEnabledCommand
        {
            get
            {
                return this.m_toggleMemoryEnabledCommand = this.m_toggleMemoryEnabledCommand ?? new RelayCommand((Action)(() =>
                {
                    // The action re-checks the predicate below before flipping MemoryEnabled, so
                    // the toggle needs a selected channel, a selected trace and the navigation
                    // condition.
                    if (!this.ToggleMemoryEnabledCommand.CanExecute((object)null))
                        return;
                    this.SelectedChannel.SelectedTrace.Model.MemoryEnabled = !this.SelectedChannel.SelectedTrace.Model.MemoryEnabled;
                }), (Func<bool>)(() => (AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible) && this.SelectedChannel != null && this.SelectedChannel.SelectedTrace != null));
            }
        }

        public RelayCommand ViewWarningsCommand
        {
            get
            {
                return this.m_viewWarningsCommand = this.m_viewWarningsCommand ?? new RelayCommand((Action)(() =>
                {
                    // Sends the first page shortcut named "Notifications" through the default
                    // MvvmLight Messenger to whoever registered for PageShortcut messages; if no
                    // such shortcut exists, nothing is sent.
                    foreach (NavigationViewModel.PageShortcut pageShortcut in AppResources.NavigationViewModel.PageShortcuts)
                    {
                        if (pageShortcut.Name == "Notifications")
                        {
                            Messenger.Default.Send<NavigationViewModel.PageShortcut>(pageShortcut);
                            break;
                        }
                    }
                }));
            }
        }

        public string Name
        {
            get => this.Model.Name;
            // The setter writes the model and raises Name. If the model raises its own Name change
            // as well, OnModeModelPropertyChanged raises Name a second time.
            set
            {
                this.Model.Name = value;
                this.RaisePropertyChanged("Name");
            }
        }

        /// <summary>
        /// Has no setter here; the view still gets a notice when it changes, because
        /// OnModeModelPropertyChanged re-raises Prefix changes from the model.
        /// </summary>
        public string Prefix => this.Model.Prefix;

        /// <summary>
        /// The number of subplots of the first channel.
        /// </summary>
        public int Subplots
        {
            // Reads and writes the first model channel, not the view model; the getter throws on a
            // mode model with no channels.
            get => this.Model.Channels[0].Subplots;
            set
            {
                this.Model.Channels[0].Subplots = value;
                this.RaisePropertyChanged(nameof(Subplots));
            }
        }

        /// <summary>
        /// Adds a trace to the first channel.
        /// </summary>
        public void AddTrace()
        {
            this.Channels[0].AddTrace();
        }

        /// <summary>
        /// Shows a status message and manages when it is cleared. The timer is built with an
        /// infinite due time, so it fires only after Change. Passing the value already shown
        /// returns early and does not restart the timer. A non-null value with a time in ms
        /// schedules one clear; -1 keeps the message until it is replaced; null stops the timer.
        /// </summary>
        private void SetMessage(string value, int time_ms)
        {
            if (this.m_messageTimer == null)
            {
                // The callback of System.Threading.Timer runs on a thread-pool thread, so the
                // clearing call and its Message notice happen off the UI thread.
                this.m_messageTimer = new Timer((TimerCallback)(s => this.SetMessage((string)null, -1)));
            }
            if (!(this.Message != value))
                return;
            this.Message = value;
            // A period of -1 makes this a one-shot: SetMessage("Recording", 2000) shows the text,
            // and two seconds later the callback calls SetMessage(null, -1), which clears it and
            // stops the timer.
            this.m_messageTimer.Change(value != null ? time_ms : -1, -1);
            this.RaisePropertyChanged("Message");
        }


        public event EventHandler<EventArgs> SelectedChannelChanged;
        public event EventHandler ChannelsConfigurationRequest;

        public RelayCommand ChannelsConfigureCommand
        {
            get
            {
                // The handler is copied into a local before the null check, so an unsubscribe
                // between the check and the call cannot make the call use null; with no
                // subscribers the command does nothing. The other configure commands and the
                // experimental settings command follow the same pattern.
                return this.m_channelsConfigureCommand = this.m_channelsConfigureCommand ?? new RelayCommand((Action)(() =>
                {
                    EventHandler configurationRequest = this.ChannelsConfigurationRequest;
                    if (configurationRequest == null)
                        return;
                    configurationRequest((object)this, EventArgs.Empty);
                }));
            }
        }

        /// <summary>
        /// Filled once in the constructor in the order of Model.Channels, and disposed channel by
        /// channel in Dispose.
        /// </summary>
        public ObservableCollection<ChannelViewModel> Channels { get; private set; }

        /// <summary>
        /// Assigning the channel already selected does nothing. Otherwise, subscriptions move from
        /// the old channel to the new one, the selected trace is synced at once, and then
        /// PropertyChanged and SelectedChannelChanged are raised. Assigning null unsubscribes and
        /// skips the trace sync, but both notices are still raised.
        /// </summary>
        public ChannelViewModel SelectedChannel
        {
            get => this.m_selectedChannel;
            set
            {
                if (this.m_selectedChannel == value)
                    return;
                if (this.m_selectedChannel != null)
                {

                    this.m_selectedChannel.SelectedTraceChanged -= new EventHandler<EventArgs>(this.OnSelectedTraceChanged);
                    this.m_selectedChannel.PropertyChanged -= new PropertyChangedEventHandler(this.OnSelectedChannelPropertyChanged);
                }
                this.m_selectedChannel = value;
                if (this.m_selectedChannel != null)
                {
                    this.m_selectedChannel.PropertyChanged += new PropertyChangedEventHandler(this.OnSelectedChannelPropertyChanged);
                    this.m_selectedChannel.SelectedTraceChanged += new EventHandler<EventArgs>(this.OnSelectedTraceChanged);
                    // The handler ignores its arguments and reads SelectedChannel itself, so null
                    // is passed for both.
                    this.OnSelectedTraceChanged((object)null, (EventArgs)null);
                }
                this.RaisePropertyChanged("SelectedChannel");
                EventHandler<EventArgs> channelChanged = this.SelectedChannelChanged;
                if (channelChanged == null)
                    return;
                channelChanged((object)this, EventArgs.Empty);
            }
        }

        public RelayCommand ToggleTraceHoldEnabledCommand
        {
            get
            {
                return this.m_toggleTraceHoldEnabledCommand = this.m_toggleTraceHoldEnabledCommand ?? new RelayCommand((Action)(() =>
                {
                    // The predicate is re-checked before HoldEnabled is flipped, so the toggle
                    // needs a selected channel and trace and the navigation condition.
                    if (!this.m_toggleTraceHoldEnabledCommand.CanExecute((object)null))
                        return;
                    this.SelectedChannel.SelectedTrace.Model.HoldEnabled = !this.SelectedChannel.SelectedTrace.Model.HoldEnabled;
                }), (Func<bool>)(() => (AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible) && this.SelectedChannel != null && this.SelectedChannel.SelectedTrace != null));
            }
        }

        /// <summary>
        /// Builds the hold icon name from the selected trace's hold function and state, for example
        /// Max with hold enabled gives "iconMaxHoldOn". With no channel or no trace selected it
        /// falls back to Max and off.
        /// </summary>
        public string TraceHoldIconResourceId
        {
            get
            {
                TraceHoldFunction traceHoldFunction = TraceHoldFunction.Max;
                bool holdEnabled = false;
                if (this.SelectedChannel != null && this.SelectedChannel.SelectedTrace != null)
                {
                    traceHoldFunction = this.SelectedChannel.SelectedTrace.Model.HoldFunction;
                    holdEnabled = this.SelectedChannel.SelectedTrace.Model.HoldEnabled;
                }
                string holdFunctionName = traceHoldFunction.ToString();
                string holdState = holdEnabled ? "On" : "Off";
                return string.Format("icon{0}Hold{1}", (object)holdFunctionName, (object)holdState);
            }
        }

        /// <summary>
        /// Gives a string such as "Plots_MaxHold". It falls back to Max only when no channel is
        /// selected, and reads the channel's SelectedTrace directly.
        /// </summary>
        public string TraceHoldText
        {
            get
            {
                TraceHoldFunction traceHoldFunction = TraceHoldFunction.Max;
                if (this.SelectedChannel != null)
                    traceHoldFunction = this.SelectedChannel.SelectedTrace.Model.HoldFunction;
                return string.Format("Plots_{0}Hold", (object)traceHoldFunction.ToString());
            }
        }

        public event EventHandler TracesConfigurationRequest;

        public RelayCommand TracesConfigureCommand
        {
            get
            {
                return this.m_tracesConfigureCommand = this.m_tracesConfigureCommand ?? new RelayCommand((Action)(() =>
               {
                   EventHandler configurationRequest = this.TracesConfigurationRequest;
                   if (configurationRequest == null)
                       return;
                   configurationRequest((object)this, EventArgs.Empty);
               }));
            }
        }

        public event EventHandler TraceHoldConfigurationRequest;

        public RelayCommand TraceHoldConfigurationCommand
        {
            get
            {
                return this.m_traceHoldConfigurationCommand = this.m_traceHoldConfigurationCommand ?? new RelayCommand((Action)(() =>
               {
                   EventHandler configurationRequest = this.TraceHoldConfigurationRequest;
                   if (configurationRequest == null)
                       return;
                   configurationRequest((object)this, EventArgs.Empty);
               }));
            }
        }

        public RelayCommand TraceSaveLoadDialogCommand
        {
            // Lists only those save and load actions whose command can run for the selected trace
            // at this moment, then runs the one that was picked. The labels are read into locals
            // before the await, so the returned text is compared with exactly the strings that
            // were shown. If no action can run, the sheet offers only cancel.
            get => this.m_traceSaveLoadDialogCommand = this.m_traceSaveLoadDialogCommand ?? new RelayCommand((Action)(async () =>
              {
                  string saveTrace = Strings.T("TraceSaveLoadDialog_SaveTrace");
                  string saveRef = Strings.T("TraceSaveLoadDialog_SaveMemory");
                  string loadTrace = Strings.T("TraceSaveLoadDialog_LoadTrace");
                  string loadRef = Strings.T("TraceSaveLoadDialog_LoadMemory");
                  TraceViewModel trace = this.SelectedChannel.SelectedTrace;
                  List<string> buttons = new List<string>();
                  if (trace.TraceSaveCommand.CanExecute((object)null))
                      buttons.Add(saveTrace);
                  if (trace.MemorySaveCommand.CanExecute((object)null))
                      buttons.Add(saveRef);
                  if (trace.TraceLoadCommand.CanExecute((object)null))
                      buttons.Add(loadTrace);
                  if (trace.MemoryLoadCommand.CanExecute((object)null))
                      buttons.Add(loadRef);

                  string text = await AppResources.Popupper.Action(Strings.T("TraceSaveLoadDialog_Title"), Strings.T("Cancel"), (string)null, buttons.ToArray());
                  if (text == saveTrace)
                      trace.TraceSaveCommand.Execute((object)null);
                  else if (text == saveRef)
                      trace.MemorySaveCommand.Execute((object)null);
                  else if (text == loadTrace)
                      trace.TraceLoadCommand.Execute((object)null);
                  else if (text == loadRef)
                      trace.MemoryLoadCommand.Execute((object)null);
              }));
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the previous trace model to the selected
        /// trace's model, stores that model in Model.SelectedTrace, and refreshes everything that
        /// depends on the trace. It expects SelectedChannel and its SelectedTrace to be set. The
        /// detach step comes first, so switching traces never leaves two models subscribed.
        /// </summary>
        private void OnSelectedTraceChanged(object sender, EventArgs e)
        {
            if (this.m_selectedTrace != null)
                this.m_selectedTrace.PropertyChanged -= new PropertyChangedEventHandler(this.OnSelectedTracePropertyChanged);
            this.m_selectedTrace = this.SelectedChannel.SelectedTrace.Model;
            this.Model.SelectedTrace = this.m_selectedTrace;
            if (this.m_selectedTrace != null)
                this.m_selectedTrace.PropertyChanged += new PropertyChangedEventHandler(this.OnSelectedTracePropertyChanged);
            // Accessing TagsViewModel here creates it on the first call, which happens during
            // construction.
            this.TagsViewModel.UpdateTags();
            this.TagsViewModel.UpdateScopes();
            this.RaisePropertyChanged("TraceHoldIconResourceId");
            this.RaisePropertyChanged("TraceHoldText");
            this.RaisePropertyChanged("MemoryTraceIconResourceId");
            this.ToggleTraceHoldEnabledCommand.RaiseCanExecuteChanged();
            this.ToggleMemoryEnabledCommand.RaiseCanExecuteChanged();
            this.RaisePropertyChanged("ConfigurationState");
        }

        private void OnSelectedTracePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null or empty property name is treated as "everything changed" in each of the
            // checks below, so every dependent property is refreshed.
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "Type" || e.PropertyName == "Port1" || e.PropertyName == "Port2")
                this.TagsViewModel.UpdateScopes();
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "HoldEnabled" || e.PropertyName == "HoldFunction")
            {
                this.RaisePropertyChanged("TraceHoldIconResourceId");
                this.RaisePropertyChanged("TraceHoldText");
            }
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "MemoryEnabled")
                this.RaisePropertyChanged("MemoryTraceIconResourceId");
            // Warning changes can alter ConfigurationState, which the trigger command's CanExecute
            // reads; the CanExecute refresh is sent to the main-thread dispatcher.
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "LimitWarnings" || e.PropertyName == "TraceMathWarnings")
            {
                this.RaisePropertyChanged("ConfigurationState");
                AppResources.MainThreadDispatcher.Invoke(new Action(this.ToggleTriggerStateCommand.RaiseCanExecuteChanged));
            }
        }

        public event EventHandler MarkersConfigurationRequest;

        public RelayCommand MarkersConfigureCommand
        {
            get
            {
                return this.m_markersConfigureCommand = this.m_markersConfigureCommand ?? new RelayCommand((Action)(() =>
               {
                   EventHandler configurationRequest = this.MarkersConfigurationRequest;
                   if (configurationRequest == null)
                       return;
                   configurationRequest((object)this, EventArgs.Empty);
               }));
            }
        }

        /// <summary>
        /// The parameter is the wheel delta. In marker mode it adjusts the selected marker. In
        /// limit mode it moves the selected limit's Y1, or its Ripple for ripple limits, in rounded
        /// steps. In any other case, or when no trace, marker or limit is selected, it does
        /// nothing.
        /// </summary>
        public RelayCommand<double> WheelCommand
        {
            get
            {
                return this.m_wheelCommand = this.m_wheelCommand ?? new RelayCommand<double>((Action<double>)(value =>
                {
                    TraceViewModel selectedTrace = this.SelectedChannel.SelectedTrace;
                    if (selectedTrace == null)
                    {
                        return;
                    }
                    else
                    {
                        MarkerViewModel selectedMarker = selectedTrace.SelectedMarker;
                        LimitViewModel selectedLimit = selectedTrace.SelectedLimit;
                        if (selectedTrace.CurrentWheelFuntion == TraceViewModel.WheelFuntion.Markers && selectedMarker != null)
                        {
                            selectedMarker.Model.Adjust(selectedTrace.Model, value);
                            return;
                        }
                        else
                        {
                            if (selectedTrace.CurrentWheelFuntion != TraceViewModel.WheelFuntion.Limits || selectedLimit == null || selectedLimit.Model == null)
                                return;
                            // The step is one fiftieth of the visible span of the axis for the
                            // trace's subplot and format, but only when both ends of its range are
                            // set; with a NaN end the step is 1. An axis showing -100 to 0 gives a
                            // step of 2.
                            double step = 1.0;
                            if (!double.IsNaN(this.SelectedChannel.Model.YAxes[selectedTrace.Model.Subplot][selectedTrace.Format].Range.Start) && !double.IsNaN(this.SelectedChannel.Model.YAxes[selectedTrace.Model.Subplot][selectedTrace.Format].Range.End))
                                step = (this.SelectedChannel.Model.YAxes[selectedTrace.Model.Subplot][selectedTrace.Format].Axis.ActualMaximum - this.SelectedChannel.Model.YAxes[selectedTrace.Model.Subplot][selectedTrace.Format].Axis.ActualMinimum) / 50.0;
                            double change = value * step;
                            // Deltas add up across calls, so small wheel movements that would each
                            // round away still move the limit once their sum is large enough.
                            this.m_wheelCachedChange += change;
                            double currentValue = selectedLimit.Type == LimitType.Ripple ? selectedLimit.Model.Ripple : selectedLimit.Model.Y1;
                            // Sets the rounding grid: tenths when the step is below 0.5, halves
                            // when it is below 1, whole units otherwise; a step of 0.4 snaps
                            // values to 0.1.
                            double divisor = step < 0.5 ? 10.0 : (step < 1.0 ? 2.0 : 1.0);
                            // Math.Round here rounds midpoints to even. Worked with step 2 and Y1
                            // = -20: a delta of 0.2 caches 0.4, and -19.6 rounds to -20, a
                            // distance of 0, so nothing changes. A second 0.2 caches 0.8, and
                            // -19.2 rounds to -19, so the limit moves and the cache is reset.
                            double newValue = Math.Round((currentValue + this.m_wheelCachedChange) * divisor, 0) / divisor;
                            double snappedDistance = Math.Round((currentValue - newValue) * divisor, 0) / divisor;
                            if (snappedDistance == 0.0)
                                return;
                            this.m_wheelCachedChange = 0.0;
                            if (selectedLimit.Type == LimitType.Ripple)
                            {
                                selectedLimit.Model.Ripple = newValue;
                            }
                            else
                            {
                                // For limits in the Mag unit the new value is held at 1 or above;
                                // other units are not bounded here.
                                if (selectedLimit.Model.YUnit == Unit.Mag)
                                    newValue = Math.Max(newValue, 1.0);
                                selectedLimit.Model.Y = newValue;
                            }
                            // Shows the limit's new value as text for 1.5 seconds.
                            this.SetMessage(this.SelectedLimitValue, 1500);
                        }
                    }
                }));
            }
        }

        /// <summary>
        /// Formats the selected limit's value with one decimal, or returns null when no limit model
        /// is found. Relative values use dBr when the limit's unit is dB or dBm, and dB otherwise.
        /// A tolerance limit at -20 dBm with a tolerance of 3 shows "-20.0 dBm +/-3.0 dBr".
        /// </summary>
        private string SelectedLimitValue
        {
            get
            {
                Limit limit = this.SelectedChannel?.SelectedTrace?.SelectedLimit.Model;
                if (limit == null)
                    return (string)null;
                string relativeUnit = limit.YUnit == Unit.dB || limit.YUnit == Unit.dBm ? Unit.dBr.ToString() : Unit.dB.ToString();
                switch (limit.Type)
                {
                    case LimitType.Maximum:
                    case LimitType.Minimum:
                        return string.Format("{0:0.0} {1}", (object)limit.Y1, (object)limit.YUnit);
                    case LimitType.Tolerance:
                        return string.Format("{0:0.0} {1} +/-{2:0.0} {3}", (object)limit.Y1, (object)limit.YUnit, (object)limit.Tolerance, (object)relativeUnit);
                    case LimitType.Ripple:
                        return string.Format("{0:0.0} {1}", (object)limit.Ripple, (object)relativeUnit);
                    default:
                        // Other limit types take Y and YUnit from the limit view model rather than
                        // from the limit model.
                        return string.Format("{0:0.0} {1}", (object)this.SelectedChannel.SelectedTrace.SelectedLimit.Y, (object)this.SelectedChannel.SelectedTrace.SelectedLimit.YUnit);
                }
            }
        }

        public event EventHandler LimitsConfigurationRequest;

        public RelayCommand LimitsConfigureCommand
        {
            get
            {
                return this.m_limitsConfigureCommand = this.m_limitsConfigureCommand ?? new RelayCommand((Action)(() =>
               {
                   EventHandler configurationRequest = this.LimitsConfigurationRequest;
                   if (configurationRequest == null)
                       return;
                   configurationRequest((object)this, EventArgs.Empty);
               }));
            }
        }

        /// <summary>
        /// Stops the mode if it is running, and otherwise starts it with true. The tracked event
        /// name includes the current trigger mode.
        /// </summary>
        public RelayCommand ToggleTriggerStateCommand
        {
            get
            {
                return this.m_toggleTriggerStateCommand = this.m_toggleTriggerStateCommand ?? new RelayCommand((Action)(() =>
                {
                    if (this.TriggerStateIsRunning)
                    {
                        AppResources.Sentry.TrackEvent("Mode.Stop");
                        this.Model.Stop();
                    }
                    else
                    {
                        AppResources.Sentry.TrackEvent("Mode.Start." + this.Model.Trigger.ToString());
                        this.Model.Start(true);
                    }
                }), (Func<bool>)(() =>
                {
                    ConfigurationState configurationState = this.ConfigurationState;
                    // Stopping is allowed whenever the mode runs. Starting needs CanStart and a
                    // Good or Warning state, so Error and FeatureLockError block only starting.
                    // Both also need the navigation condition.
                    return (this.Model.Running || this.Model.CanStart && (configurationState == ConfigurationState.Good || configurationState == ConfigurationState.Warning)) && (AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible);
                }));
            }
        }

        public RelayCommand CycleTriggerModeCommand
        {
            get
            {
                return this.m_cycleTriggerModeCommand = this.m_cycleTriggerModeCommand ?? new RelayCommand((Action)(() =>
               {
                   // Steps the trigger's underlying integer by one, modulo the number of declared
                   // Trigger values. It visits every mode in turn only if the values run from zero
                   // without gaps; from the last value it wraps to 0.
                   this.TriggerMode = (Trigger)(((int)this.TriggerMode + 1) % Enum.GetValues(typeof(Trigger)).Length);
               }), (Func<bool>)(() => AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible));
            }
        }

        public TagsViewModel TagsViewModel
        {
            get
            {
                // Passes this mode view model to TagsViewModel, which is created once and reused
                // until Dispose.
                if (this.m_tagsViewModel == null)
                    this.m_tagsViewModel = new TagsViewModel(this);
                return this.m_tagsViewModel;
            }
        }

        public bool TriggerStateIsRunning => this.Model.Running;

        public string TriggerStateLabel => this.Model.Running ? "Stop" : "Start";

        public string TriggerStateIconResourceId => this.Model.Running ? "iconRedSquareStop" : "iconGreenTrianglePlay";

        public Trigger TriggerMode
        {
            get => this.Model.Trigger;
            set => this.Model.Trigger = value;
        }

        public string TriggerModeLabel => this.Model.Trigger.ToString();

        /// <summary>
        /// Maps each of the four trigger modes to its icon name. Any other value throws
        /// ArgumentException, and a view bound to this property would see that exception.
        /// </summary>
        public string TriggerModeIconResourceId
        {
            get
            {
                switch (this.Model.Trigger)
                {
                    case Trigger.AllContinuous:
                        return "iconTriggerAllContinuous";
                    case Trigger.AllSingle:
                        return "iconTriggerAllSingle";
                    case Trigger.SelectedContinuous:
                        return "iconTriggerContinuous";
                    case Trigger.SelectedSingle:
                        return "iconTriggerSingle";
                    default:
                        throw new ArgumentException("Unknown Trigger: " + this.Model.Trigger.ToString());
                }
            }
        }

        /// <summary>
        /// Refreshed by OnFeatureManagerPropertyChanged whenever the feature manager reports
        /// AvailableFeatures, or reports a change with no property name.
        /// </summary>
        public bool ShowExperimentalSettings => AppResources.FeatureManager.AvailableFeatures.Contains(Feature.Experimental);

        private void OnFeatureManagerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e != null && e.PropertyName != null && !(e.PropertyName == "AvailableFeatures"))
                return;
            this.RaisePropertyChanged("ShowExperimentalSettings");
        }

        public event EventHandler ExperimentalSettingsRequest;

        public RelayCommand ExperimentalSettingsCommand
        {
            get
            {
                return this.m_experimentalSettingsCommand = this.m_experimentalSettingsCommand ?? new RelayCommand((Action)(() =>
                {
                    EventHandler settingsRequest = this.ExperimentalSettingsRequest;
                    if (settingsRequest == null)
                        return;
                    settingsRequest((object)this, EventArgs.Empty);
                }));
            }
        }

        /// <summary>
        /// Priority: any channel in Error gives Error, then any channel in FeatureLockError gives
        /// FeatureLockError, then a Warning on the selected trace gives Warning, and otherwise
        /// Good. With one channel in Error and another in FeatureLockError the result is Error.
        /// Warnings on traces that are not selected do not count.
        /// </summary>
        public ConfigurationState ConfigurationState
        {
            get
            {
                if (this.Channels.Any<ChannelViewModel>((Func<ChannelViewModel, bool>)(c => c.ConfigurationState == ConfigurationState.Error)))
                    return ConfigurationState.Error;
                if (this.Channels.Any<ChannelViewModel>((Func<ChannelViewModel, bool>)(c => c.ConfigurationState == ConfigurationState.FeatureLockError)))
                    return ConfigurationState.FeatureLockError;
                return this.SelectedChannel.SelectedTrace.ConfigurationState == ConfigurationState.Warning ? ConfigurationState.Warning : ConfigurationState.Good;
            }
        }

        private void OnModeModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Unlike the other handlers, this one ignores null or empty property names, so a model
            // change reported with no property name refreshes nothing.
            if (string.IsNullOrEmpty(e?.PropertyName))
                return;
            string message;
            switch (e.PropertyName)
            {
                case "CanStart":
                    // The CanExecute refresh is sent through the main-thread dispatcher.
                    AppResources.MainThreadDispatcher.Invoke(new Action(() => this.ToggleTriggerStateCommand.RaiseCanExecuteChanged()));
                    break;
                case "Name":
                    this.RaisePropertyChanged("Name");
                    break;
                case "Prefix":
                    this.RaisePropertyChanged("Prefix");
                    break;
                // A change of the running state updates the three trigger-state properties and the
                // command's CanExecute, and stops dynamic audio if it is playing.
                case "Running":
                    this.RaisePropertyChanged("TriggerStateIsRunning");
                    this.RaisePropertyChanged("TriggerStateLabel");
                    this.RaisePropertyChanged("TriggerStateIconResourceId");
                    AppResources.MainThreadDispatcher.Invoke(new Action(this.ToggleTriggerStateCommand.RaiseCanExecuteChanged));
                    if (DynamicAudio.Playing)
                    {
                        System.Console.WriteLine("[ModeViewModel] On Running Changed: Stopping Dynamic Audio");
                        DynamicAudio.Stop();
                        break;
                    }
                    break;
                case "Trigger":
                    this.RaisePropertyChanged("TriggerMode");
                    this.RaisePropertyChanged("TriggerModeLabel");
                    this.RaisePropertyChanged("TriggerModeIconResourceId");
                    break;
                case "Syncing":
                    // Shows "Syncing" with no timeout while the model syncs; when syncing ends,
                    // the null message clears it and stops the timer.
                    message = this.Model.Syncing ? Strings.T("Syncing") : null;
                    this.SetMessage(message, -1);
                    break;
            }
        }
        private void OnSelectedChannelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null event argument yields a null name, which fails this check, so only an
            // explicit ConfigurationState change goes through.
            if (e?.PropertyName != "ConfigurationState")
                return;
            // A channel's configuration state feeds the mode's ConfigurationState and thus whether
            // starting is allowed, so both are refreshed, and the CanExecute refresh goes through
            // the main-thread dispatcher.
            this.RaisePropertyChanged("ConfigurationState");
            AppResources.MainThreadDispatcher.Invoke(new Action(() => this.ToggleTriggerStateCommand.RaiseCanExecuteChanged()));
        }
    }
}
