/*
 * Holds a measurement mode's channels and traces, turns them into measurement sources, runs those
 * sources and reports the outcome. Adding or removing channels, changing the trigger or the
 * selected trace, and changes in a source's readiness all lead to UpdateSources. UpdateSources
 * pauses any run, attaches each relevant trace to an existing or new source, disposes unused
 * sources and restarts the run if the update paused it. Start launches a background loop that runs
 * sources side by side only when they share no group or port, then reports success or failure
 * through events and popups. The run state lives in m_state under m_lock, and Pause and Stop
 * cancel the shared token source and then await the run task.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using GalaSoft.MvvmLight;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.CaaCore;
using Gardezo.UnifyShared.Interfaces;
using Gardezo.UnifyShared.Sources;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Capabilities;
using Gardezo.IpaCommon;

namespace Gardezo.UnifyShared.Models
{
    /// <summary>
    /// Raises property changes for Name, Prefix, Groups, Tags, Running, CanStart, Syncing and
    /// Trigger so bound views follow the mode; Dispose removes the channels and disposes the
    /// sources.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class ModeModel : ObservableObject, IChannelParent, INotifyPropertyChanged, IDisposable
    {
        public event EventHandler<EventArgs<ChannelModel>> ChannelAdded;
        public event EventHandler<EventArgs<ChannelModel>> ChannelRemoved;

        /// <summary>
        /// Each Start creates a new one, and every source started in that run shares it. A faulting
        /// source, a failed sync, Pause or Stop cancels it, which ends the whole run.
        /// </summary>
        private CancellationTokenSource m_cts;
        /// <summary>
        /// Sources built by the last UpdateSources pass. Start picks the ones whose CanStart is
        /// true. Each update replaces the list object rather than editing it.
        /// </summary>
        private List<Source> m_sources = new();

        /// <summary>
        /// Together with m_updatePending and guarded by m_lock, this makes source updates run one
        /// at a time. m_updatingSources is true while a pass runs, and m_updatePending records that
        /// another request arrived meanwhile.
        /// </summary>
        private bool m_updatingSources = false;
        private bool m_updatePending = false;

        /// <summary>
        /// Guards m_state, the update flags and the start and stop decisions. m_channels and
        /// m_groups use their own list objects as locks instead.
        /// </summary>
        private readonly object m_lock = new object();

        /// <summary>
        /// Creates a mode with a freshly generated id from ConfigurationManager.NewId.
        /// </summary>
        public ModeModel(AppStateModel appState, UserStateModel userState, string name, bool remote = false)
            : this(appState, userState, ConfigurationManager.NewId(), name, remote)
        { }

        public ModeModel(AppStateModel appState, UserStateModel userState, string id, string name, bool remote)
        {
            AppState = appState;
            UserState = userState;
            Id = id;
            Name = name;
            Remote = remote;
            Tags = new ObservableCollection<string>();
            // The mode's own tag changes go through OnTagsChanged, which also raises a Tags
            // property change because the sender is this collection.
            Tags.CollectionChanged += OnTagsChanged;
            // m_channels is declared further down, but field initializers run before the
            // constructor body, so the list already exists here. Channels is a live read-only view
            // over it.
            Channels = new ReadOnlyCollection<ChannelModel>(m_channels);
        }

        public void Dispose()
        {
            // Channels are removed from the highest index down, so each removal takes the last
            // entry and leaves no later channels to renumber. Each removal also requests a source
            // update.
            foreach (var channel in Channels.OrderByDescending(c => c.Index))
            {
                RemoveChannel(channel.Index);
            }

            // Disposes whatever m_sources holds at this point.
            foreach (var source in m_sources)
            {
                source.Dispose();
            }
        }

        public string Id { get; private set; }
        public bool Remote { get; private set; }

        /// <summary>
        /// Verbose logging is on by default and can only be changed inside the class; LogVerbose
        /// writes straight to the console.
        /// </summary>
        private bool Verbose { get; set; } = true;
        private void LogVerbose(string entry)
        {
            if (Verbose)
            {
                System.Console.WriteLine(entry);
            }
        }

        public event EventHandler TagsChanged;
        public ObservableCollection<String> Tags { get; private set; }
        public ReadOnlyCollection<ChannelModel> Channels { get; private set; }

        private List<ChannelModel> m_channels = new List<ChannelModel>();

        public void AddChannel(ChannelModel channel)
        {
            // The index equals the channel's list position, and RemoveChannel relies on this.
            // RemoveChannel renumbers the later channels after a removal.
            lock (m_channels)
            {
                channel.Index = m_channels.Count;
                m_channels.Add(channel);
            }

            // These subscriptions let channel tag changes, source update requests and trace
            // additions or removals reach the mode. RemoveChannel undoes each of them.
            channel.TagsChanged += OnTagsChanged;
            channel.UpdateSources += OnUpdateSources;
            channel.TraceAdded += OnTraceAdded;
            channel.TraceRemoved += OnTraceRemoved;
            // Traces already in the channel are hooked here; traces added later are hooked by
            // OnTraceAdded.
            foreach (var trace in channel.Traces)
            {
                trace.PropertyChanged += OnTracePropertyChanged;
            }

            // Prefix depends on the first channel, so it is re-raised. A source update is then
            // requested for the new channel's traces before listeners hear of the channel.
            RaisePrefixChanged("[ModeModel] AddChannel");
            OnUpdateSources(this, EventArgs.Empty);
            ChannelAdded?.Invoke(this, new EventArgs<ChannelModel>(channel));
        }
        /// <summary>
        /// Hooks each new trace so that changes to its Type or TimeMode can refresh Prefix.
        /// </summary>
        private void OnTraceAdded(Object s, EventArgs<TraceModel> e)
        {
            TraceModel trace = e.Value;
            trace.PropertyChanged += OnTracePropertyChanged;
            RaisePrefixChanged("[ModeModel] OnTraceAdded");
        }
        private void OnTraceRemoved(Object s, EventArgs<TraceModel> e)
        {
            TraceModel trace = e.Value;
            trace.PropertyChanged -= OnTracePropertyChanged;
            RaisePrefixChanged("[ModeModel] OnTraceRemoved");
        }
        /// <summary>
        /// Only Type and TimeMode feed Prefix through MeasurementTypeToPrefix, so other trace
        /// property changes are ignored. Null event args match neither name.
        /// </summary>
        private void OnTracePropertyChanged(Object s, PropertyChangedEventArgs e)
        {
            if ((e?.PropertyName == nameof(TraceModel.Type)) ||
                (e?.PropertyName == nameof(TraceModel.TimeMode)))
            {
                RaisePrefixChanged("[ModeModel] OnTracePropertyChanged");
            }
        }
        /// <summary>
        /// index must be a current position in the list. Removing shifts later channels down by
        /// one, and the loop rewrites their Index to match. For example, removing index 1 of four
        /// channels renumbers the old 2 and 3 as 1 and 2.
        /// </summary>
        public void RemoveChannel(int index)
        {
            var channel = m_channels[index];
            lock (m_channels)
            {
                m_channels.RemoveAt(index);
                for (int i = index; i < m_channels.Count; i++)
                {
                    m_channels[i].Index = i;
                }
            }

            // Unhooks everything AddChannel hooked before the channel is disposed, so a disposed
            // channel no longer drives the mode.
            channel.TagsChanged -= OnTagsChanged;
            channel.UpdateSources -= OnUpdateSources;
            channel.TraceAdded -= OnTraceAdded;
            channel.TraceRemoved -= OnTraceRemoved;
            foreach (var trace in channel.Traces)
            {
                trace.PropertyChanged -= OnTracePropertyChanged;
            }

            RaisePrefixChanged("[ModeModel] RemoveChannel");
            channel.Dispose();
            // The channel is already out of m_channels, so the requested source update no longer
            // collects its traces.
            OnUpdateSources(this, EventArgs.Empty);
            ChannelRemoved?.Invoke(this, new EventArgs<ChannelModel>(channel));
        }
        /// <summary>
        /// Logs the caller's tag with the current prefix, then tells binders that Prefix changed.
        /// </summary>
        private void RaisePrefixChanged(string msg)
        {
            LogVerbose(msg + " " + Prefix);
            RaisePropertyChanged(nameof(Prefix));
        }

        /// <summary>
        /// Holds, for each group index, how many users hold that group. GetGroup keeps one empty
        /// group at the end, so a free group is always on offer.
        /// </summary>
        private List<int> m_groups = new List<int>();
        /// <summary>
        /// Names the groups from 1, one per entry, including the trailing empty one. For example,
        /// counts [1,0] give "Group 1" and "Group 2".
        /// </summary>
        public List<string> Groups
        {
            get
            {
                lock (m_groups)
                {
                    return Enumerable.Range(1, m_groups.Count).Select(i => "Group " + i).ToList();
                }
            }
        }
        /// <summary>
        /// Grows the list with zeros until group is a valid index, counts one more user, and
        /// appends a zero if the last entry became used. From an empty list, GetGroup(0) goes [0],
        /// then [1], then [1,0]. GetGroup(1) then gives [1,1] and [1,1,0]. Groups is re-raised only
        /// when the length changed.
        /// </summary>
        public void GetGroup(int group)
        {
            lock (m_groups)
            {
                bool changed = false;
                while (m_groups.Count <= group)
                {
                    m_groups.Add(0);
                    changed = true;
                }
                m_groups[group]++;
                if (m_groups[m_groups.Count - 1] > 0)
                {
                    m_groups.Add(0);
                    changed = true;
                }
                if (changed)
                {
                    RaisePropertyChanged(nameof(Groups));
                }
            }
        }
        /// <summary>
        /// group must already be an index in the list. After the count drops, trailing entries are
        /// removed while the entry before them is zero, but never below two entries. For example,
        /// ReleaseGroup(1) on [1,1,0] gives [1,0,0]; the last entry then goes because entry 1 is
        /// zero, leaving [1,0].
        /// </summary>
        public void ReleaseGroup(int group)
        {
            lock (m_groups)
            {
                m_groups[group]--;
                if (m_groups.Count > 1)
                {
                    bool changed = false;
                    for (int i = m_groups.Count - 1; i > 1 && m_groups[i - 1] == 0; i--)
                    {
                        m_groups.RemoveAt(i);
                        changed = true;
                    }
                    if (changed)
                    {
                        RaisePropertyChanged(nameof(Groups));
                    }
                }
            }
        }

        public AppStateModel AppState { get; private set; }
        public UserStateModel UserState { get; private set; }

        /// <summary>
        /// The limits the mode's traces can use: the user state's.
        /// </summary>
        public IEnumerable<Gardezo.Platform.Plots.Limit> Limits => UserState.Limits;

        /// <summary>
        /// Adds a return-loss trace to the first channel and returns it; a channel that already
        /// holds UserStateModel.MaxOpenTraces traces gets no new one, and its last trace is returned.
        /// </summary>
        public TraceModel AddTrace()
        {
            // Requires at least one channel; indexing Channels[0] throws otherwise.
            var channel = Channels[0];
            if (channel.Traces.Count < UserStateModel.MaxOpenTraces)
            {
                return ConfigurationManager.CreateReturnLossTrace(channel);
            }
            return channel.Traces.Last();
        }

        private string m_name;
        public string Name { get => m_name; set => Set(ref m_name, value); }
        /// <summary>
        /// Built from the first trace of the first channel. " +..." is appended when there is a
        /// second channel or a second trace on the first channel. The result is empty when the
        /// first channel is missing or has no traces.
        /// </summary>
        public string Prefix
        {
            get
            {
                var ret = "";
                if (Channels.Count > 0 && Channels.First().Traces.Count > 0)
                {
                    var trace = Channels.First().Traces.First();
                    ret = ConfigurationManager.MeasurementTypeToPrefix(trace.Type, trace.TimeMode);
                    if (Channels.Count > 1 || Channels.First().Traces.Count > 1)
                    {
                        ret += " +...";
                    }
                }
                return ret;
            }
        }

        private bool m_running = false;
        /// <summary>
        /// Running stays true while the mode is Paused. It becomes false only when a run ends as
        /// Stopped or Stop clears a pause.
        /// </summary>
        public bool Running
        {
            get => m_running;
            private set => Set(ref m_running, value);
        }

        private Trigger m_trigger = Trigger.AllSingle;
        public Trigger Trigger
        {
            get => m_trigger;
            set
            {
                // Set reports whether the value actually changed, so sources are rebuilt only on a
                // real trigger change. The trigger decides which traces UpdateSources attaches.
                if (Set(ref m_trigger, value))
                {
                    UpdateSources();
                }
            }
        }
        /// <summary>
        /// Under the continuous triggers, Start requeues each source after it finishes, so the run
        /// loops until it is cancelled.
        /// </summary>
        public bool IsContinuous
        {
            get => Trigger == Trigger.AllContinuous || Trigger == Trigger.SelectedContinuous;
        }

        private TraceModel m_selectedTrace;
        public TraceModel SelectedTrace
        {
            get => m_selectedTrace;
            // The new value is stored without a property change notification. Sources are rebuilt
            // only under the Selected triggers, where this trace alone gets a source.
            set
            {
                m_selectedTrace = value;
                if ((Trigger == Trigger.SelectedContinuous ||
                    Trigger == Trigger.SelectedSingle))
                {
                    UpdateSources();
                }
            }
        }

        /// <summary>
        /// Stopped and Paused have no run in flight, while Running, Pausing and Stopping do. When
        /// the run task ends, it moves Pausing to Paused and every other state to Stopped.
        /// </summary>
        enum ModeState { Stopped, Running, Pausing, Paused, Stopping }
        private ModeState m_state = ModeState.Stopped;

        private bool m_canStart = false;
        /// <summary>
        /// True when at least one current source can start. UpdateCanStart keeps it in step and
        /// stops the mode when it turns false.
        /// </summary>
        public bool CanStart
        {
            get => m_canStart;
            private set => Set(ref m_canStart, value);
        }

        private bool m_syncing = false;
        /// <summary>
        /// True only while the run task awaits the IVAS sync.
        /// </summary>
        public bool Syncing
        {
            get => m_syncing;
            private set => Set(ref m_syncing, value);
        }

        public event EventHandler MeasurementSucceeded;
        public event EventHandler<Exception> MeasurementFailed;

        /// <summary>
        /// Task of the latest run; Pause and Stop await it to wait for the run to wind down.
        /// </summary>
        private Task m_startTask = new Task(() => { });

        /// <summary>
        /// checkRl is passed to each source's StartAsync; the retry offered after a failed RL check
        /// calls Start(false).
        /// </summary>
        public void Start(bool checkRl)
        {
            // The startable sources are picked before the lock, and this list becomes the run's
            // work queue. Sources leave it when started and, in continuous mode, rejoin it after
            // finishing.
            var queuedSources = m_sources.Where(s => s.CanStart).ToList();
            lock (m_lock)
            {
                // Starting while already running or pausing is a no-op. Paused, Stopped and
                // Stopping fall through and begin a new run with a fresh token source.
                if (m_state == ModeState.Running || m_state == ModeState.Pausing)
                {
                    return;
                }
                m_state = ModeState.Running;
                Running = true;
                foreach (var source in queuedSources)
                {
                    source.Clear();
                }
                m_cts = new CancellationTokenSource();
            }
            m_startTask = Task.Run(async () =>
            {
                // groupCount and portCount count how many queued sources use each group and each
                // port. The continuous flag passed to StartAsync is true only for a source that is
                // alone in its group and on every one of its ports. For example, two sources that
                // are both in group 1 each get false. In continuous mode they instead take turns
                // through the outer loop and are requeued.
                var groupCount = queuedSources.Select(s => s.Group).GroupBy(g => g).ToDictionary(g => g.Key, g => g.Count());
                var portCount = queuedSources.SelectMany(s => s.Ports).GroupBy(p => p).ToDictionary(g => g.Key, g => g.Count());

                // The trigger is read once, so a trigger change does not alter this run; such a
                // change pauses and restarts the run through UpdateSources instead.
                var isContinuous = IsContinuous;
                var isUniqueGroupAndPorts = queuedSources.ToDictionary(s => s, s => groupCount[s.Group] == 1 && s.Ports.All(p => portCount[p] == 1));

                // Sync IVAS system if TxRelays need to be swapped (if necessary).
                Exception exception = null;
                // Only the first transometer source found with an out-of-sync device triggers a
                // sync, and the break limits it to one sync per run. A failed sync cancels the run
                // and is kept as the run's exception.
                if (queuedSources.Any(s => s is TransometerSource))
                {
                    foreach (var source in queuedSources)
                    {
                        if (source is TransometerSource && source.Ports.Any(p => p.Device.InSync == false))
                        {
                            Syncing = true;
                            try
                            {
                                await AppResources.DeviceManager.SyncIvasAsync(m_cts.Token);
                            }
                            catch (Exception ex)
                            {
                                m_cts.Cancel();
                                exception = ex;
                                AppResources.NotificationManager.AddSystemExceptonNotification(exception, false, false, "Error_SystemException_Title");
                            }
                            finally
                            {
                                Syncing = false;
                            }
                            break;
                        }
                    }
                    // While this run lasts, each sync reported by Syncer restarts the mode through
                    // OnSynced. The handler is removed once the loop ends.
                    Syncer.Synced += OnSynced;
                }

                var taskPerSource = new Dictionary<Source, Task>();

                do
                {
                    // Only start sources if there is/are no other source(s) with overlapping frontports or groups.
                    var inUseGroups = new HashSet<int>(taskPerSource.Select(p => p.Key.Group));
                    // Groups and ports held by running sources seed these sets. The ports of every
                    // queued source are then added even when that source is skipped, so it also
                    // blocks later queued sources on the same ports in this round.
                    var inUsePorts = new HashSet<PortModel>(taskPerSource.SelectMany(p => p.Key.Ports));

                    var newSources = new List<Source>();

                    foreach (var source in queuedSources)
                    {
                        // inUseGroups.Add both tests and claims the group, so a source rejected
                        // for a port overlap still blocks its group. For example, with nothing
                        // running and a queue of A (group 1, P1), B (group 2, P1) and C (group 3,
                        // P2): A starts, B is skipped for P1, C starts, and B waits for a later
                        // round.
                        if (inUseGroups.Add(source.Group) && !inUsePorts.Overlaps(source.Ports))
                        {
                            newSources.Add(source);
                        }
                        inUsePorts.UnionWith(source.Ports);
                    }

                    // Force load startup even if only transometer source(s) attached.
                    if (!newSources.Any(s => s is PimometerSource))
                    {
                        // Only start ports that are not opened by a newly started (or already running) source.
                        var loadPorts = UserState.Ports.Except(
                            taskPerSource.Keys.Concat(newSources).SelectMany(s => s.Ports));

                        // Loads start only in rounds that start no PIM source, and only on
                        // user-state ports that no running or new source uses.
                        await StartLoadsAsync(loadPorts);
                    }

                    foreach (var source in newSources)
                    {
                        queuedSources.Remove(source);
                        // The continuation runs only when the source task faults, because both
                        // successful completion and cancellation are excluded. It cancels the
                        // shared token so all other sources stop, keeps the exception for the
                        // final report, and adds a notification only for types other than the four
                        // that the end of the run reports itself. Each faulting source overwrites
                        // exception, so the last one handled is reported. When the source succeeds
                        // or is cancelled, the continuation ends as cancelled, which still counts
                        // as completed below.
                        taskPerSource[source] = source.StartAsync(checkRl, isContinuous && isUniqueGroupAndPorts[source], m_cts.Token).ContinueWith(t =>
                        {
                            m_cts.Cancel();
                            t.Exception.Handle(ex =>
                            {
                                exception = ex;
                                if (!(ex is SweepInterruptedException ||
                                      ex is RlCheckFailedException ||
                                      ex is DeviceLockedException ||
                                      ex is ConnectionException))
                                {
                                    AppResources.NotificationManager.AddSystemExceptonNotification(ex, false, false, "Error_SystemException_Title");
                                }
                                return true;
                            });
                        }, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
                    }

                    try
                    {
                        // Waits for any running source to finish, so the groups and ports it freed
                        // can go to queued sources in the next round.
                        await Task.WhenAny(taskPerSource.Values);
                    }
                    catch
                    { }

                    var finishedSources = taskPerSource.Where(p => p.Value.IsCompleted).Select(p => p.Key).ToList();
                    foreach (var source in finishedSources)
                    {
                        taskPerSource.Remove(source);
                        // In single mode, finished sources leave the run for good; in continuous
                        // mode, they rejoin the end of the queue.
                        if (isContinuous)
                        {
                            queuedSources.Add(source);
                        }
                    }
                }
                while (queuedSources.Count > 0 && !m_cts.IsCancellationRequested);

                Syncer.Synced -= OnSynced;

                try
                {
                    // Sources still running after the loop, as happens in single mode once the
                    // queue has emptied, are awaited. Their faults are already handled by the
                    // continuations.
                    await Task.WhenAll(taskPerSource.Values);
                }
                catch
                {
                }

                // Make sure remote stops all loads, never just stop the ones attached to the mode.
                await StopLoadsAsync(UserState.Ports);

                lock (m_lock)
                {
                    // A pause keeps Running true and records a user interruption, so a paused run
                    // never raises MeasurementSucceeded. Stopping or a normal end goes to Stopped.
                    if (m_state == ModeState.Pausing)
                    {
                        exception = new SweepInterruptedException(Interruption.User);
                        m_state = ModeState.Paused;
                    }
                    else
                    {
                        m_state = ModeState.Stopped;
                        Running = false;
                    }
                }
                // A cancellation with no recorded exception, as from Stop, is a user interruption.
                // No exception, or an interruption marked Success, is a success. Anything else is
                // reported as a failure and may raise a popup when a popupper is set.
                if (exception == null && m_cts.IsCancellationRequested)
                {
                    MeasurementFailed?.Invoke(this, new SweepInterruptedException(Interruption.User));
                }
                else if (exception == null || (exception as SweepInterruptedException)?.Interruption == Interruption.Success)
                {
                    MeasurementSucceeded?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    MeasurementFailed?.Invoke(this, exception);
                    if (exception is RlCheckFailedException rce && AppResources.Popupper != null)
                    {
                        // Port1 and Port2 together give "Port 1 & 2", Port1 alone gives "Port 1",
                        // and any other set gives "Port 2".
                        var portString =
                            (rce.Ports.Contains(FrontPort.Port1) && rce.Ports.Contains(FrontPort.Port2)) ? "Port 1 & 2" :
                            (rce.Ports.Contains(FrontPort.Port1)) ? "Port 1" : "Port 2";

                        var sourceString = (rce.Source == RlFailureSource.Rtf) ? Strings.T("Notification_RLTestFail_Summary") : Strings.T("Notification_SweptRLTestFail_Summary");
                        var response = await AppResources.Popupper.Prompt(rce.Identifier + " " + Strings.T("Notification_RLTestFail_Title", new object[] { portString }), sourceString, Strings.T("Continue"), Strings.T("Abort"));
                        // Choosing Continue starts a new run that skips the RL check.
                        if (response)
                        {
                            Start(false);
                        }
                    }
                    else if (exception is DeviceLockedException && AppResources.Popupper != null)
                    {
                        var identifier = (exception as DeviceLockedException).Identifier;
                        // Takes the first user-state port whose device matches the locked device's
                        // identifier; First throws if none matches.
                        var port = AppResources.ConfigurationManager.UserState.Ports.First(p => p.Device.Identifier == identifier);
                        await AppResources.Popupper.Alert(port.Name + " " + Strings.T("Error_DeviceLocked"), Strings.T("Error_DeviceLockedMessage"), Strings.T("Ok"));
                    }
                    else if (exception is ConnectionException && AppResources.Popupper != null)
                    {
                        await AppResources.Popupper.Alert(Strings.T("Error_SweepFailure"), Strings.T("Error_ConnectionLostMessage"), Strings.T("Ok"));
                    }
                    else if ((exception as SweepInterruptedException)?.Interruption == Interruption.Error && AppResources.Popupper != null)
                    {
                        await AppResources.Popupper.Alert(Strings.T("Error_SweepFailure"), exception.Message, Strings.T("Ok"));
                    }
                }
            });
        }

        /// <summary>
        /// Starts every load device among the ports' devices in parallel. A failure is shown as a
        /// notification and neither stops the other loads nor fails the returned task.
        /// </summary>
        private Task StartLoadsAsync(IEnumerable<PortModel> ports)
        {
            return Task.WhenAll(
                ports
                .Select(port => port.Device)
                .OfType<ILoad>()
                .Select(async (load) =>
                {
                    try
                    {
                        await load.StartAsync();
                    }
                    catch (Exception ex)
                    {
                        AppResources.NotificationManager.AddSystemExceptonNotification(ex, false, false, "Error_SystemException_Title");
                    }
                }));
        }
        /// <summary>
        /// Stops load devices the same way StartLoadsAsync starts them, with each failure shown as
        /// a notification.
        /// </summary>
        private Task StopLoadsAsync(IEnumerable<PortModel> ports)
        {
            return Task.WhenAll(
                ports
                .Select(port => port.Device)
                .OfType<ILoad>()
                .Select(async (load) =>
                {
                    try
                    {
                        await load.StopAsync();
                    }
                    catch (Exception ex)
                    {
                        AppResources.NotificationManager.AddSystemExceptonNotification(ex, false, false, "Error_SystemException_Title");
                    }
                }));
        }

        /// <summary>
        /// Only a Running mode is cancelled and moved to Pausing. Pausing and Stopping pass through
        /// the switch unchanged and just await the run that is already ending, while Stopped and
        /// Paused return at once.
        /// </summary>
        private async Task Pause()
        {
            lock (m_lock)
            {
                switch (m_state)
                {
                    case ModeState.Stopped:
                    case ModeState.Paused:
                        return;
                    case ModeState.Running:
                        m_state = ModeState.Pausing;
                        m_cts.Cancel();
                        break;
                }
            }
            await m_startTask;
        }

        /// <summary>
        /// Paused has no run in flight, so it goes straight to Stopped. Pausing has already
        /// cancelled the token, so it only becomes Stopping, which makes the run end as Stopped
        /// rather than Paused. Stopping falls through and just awaits the run.
        /// </summary>
        public async Task Stop()
        {
            lock (m_lock)
            {
                switch (m_state)
                {
                    case ModeState.Stopped:
                        return;
                    case ModeState.Paused:
                        m_state = ModeState.Stopped;
                        Running = false;
                        return;
                    case ModeState.Running:
                        m_state = ModeState.Stopping;
                        m_cts.Cancel();
                        break;
                    case ModeState.Pausing:
                        m_state = ModeState.Stopping;
                        break;
                }
            }
            await m_startTask;
        }
        /// <summary>
        /// Each sync reported during a run passes to Restart, which acts only on a running mode.
        /// </summary>
        private void OnSynced(object sender, EventArgs e)
        {
            Restart();
        }

        /// <summary>
        /// Restarts only a running mode. It pauses, and if the pause settled in Paused, starts
        /// again with the RL check; a Stop in the meantime leaves the mode Stopped.
        /// </summary>
        private async Task Restart()
        {
            lock (m_lock)
            {
                if (m_state != ModeState.Running)
                {
                    return;
                }
            }
            await Pause();
            lock (m_lock)
            {
                if (m_state == ModeState.Paused)
                {
                    Start(true);
                }
            }
        }

        /// <summary>
        /// CanStart is true when any current source can start. When none can, Stop is called
        /// without waiting for the run to end.
        /// </summary>
        private void UpdateCanStart()
        {
            bool canStart = false;
            foreach (var source in m_sources)
            {
                if (source.CanStart)
                {
                    canStart = true;
                    break;
                }
            }
            CanStart = canStart;
            if (!canStart)
            {
                Stop();
            }
        }

        private void OnUpdateSources(object sender, EventArgs e)
        {
            UpdateSources();
        }

        /// <summary>
        /// Rebuilds m_sources from the current traces: pauses any run, offers each trace to the
        /// existing sources, creates a source where none accepts it, disposes sources no trace
        /// uses, and restarts the run if this update paused it.
        /// </summary>
        private void UpdateSources()
        {
            string msg = "[" + GetType().Name + "] Trying to update sources...";
            lock (m_lock)
            {
                // Overlapping requests are queued, and one further update runs once the current
                // update ends, so changes made meanwhile are always covered.
                if (m_updatingSources)
                {
                    m_updatePending = true;
                    msg += "queued. Source update already in progress.";
                    LogVerbose(msg);
                    return;
                }
                m_updatingSources = true;

                // The rebuild runs after any current run has paused. A mode that was Stopped stays
                // Stopped, so only an update that paused a run restarts it at the end.
                Pause().ContinueWith((t) =>
                {
                    try
                    {
                    msg += "mode is paused. Continuing with source update.";
                    LogVerbose(msg);

                    // Working copy of the sources; sources created in this pass are added to it so
                    // that later traces can attach to them too.
                    var oldSources = new List<Source>(m_sources);

                    var newSources = new List<Source>();

                    msg = "[" + GetType().Name + "] Signalling sources to begin update...";
                    LogVerbose(msg);
                    // BeginUpdate is called on every existing source before any trace tries to
                    // attach. EndUpdate is called below on the same sources plus the new ones.
                    foreach (var source in oldSources)
                    {
                        source.BeginUpdate();
                        msg = $"[{GetType().Name}] " +
                            $"       {source.ToString()} RxPorts DETACHED.";
                        LogVerbose(msg);

                    }

                    var traces = new List<TraceModel>();
                    // Under the Selected triggers, only the selected trace gets a source.
                    // Otherwise every trace of every channel does, collected under the channel
                    // lock.
                    if (SelectedTrace != null && (Trigger == Trigger.SelectedContinuous || Trigger == Trigger.SelectedSingle))
                    {
                        traces.Add(SelectedTrace);
                    }
                    else
                    {
                        lock (m_channels)
                        foreach (var channel in m_channels)
                        {
                            foreach (var trace in channel.Traces)
                            {
                                traces.Add(trace);
                            }
                        }
                    }

                    msg = "[" + GetType().Name + "] Processing sources for all traces...";
                    LogVerbose(msg);
                    foreach (var trace in traces)
                    {
                        Source suitableSource = null;

                        msg = $"[{GetType().Name}] " +
                            $"       {trace.Name}:";
                        // The first source in list order that accepts the trace wins, so existing
                        // sources are tried before any new one is created.
                        foreach (var source in oldSources)
                        {
                            msg += $" [{source.ToString()} ";
                            if (source.TryAttach(trace))
                            {
                                msg += "ATTACHED ]";
                                suitableSource = source;
                                break;
                            }
                            msg += "NOT ATTACHED ]";
                        }

                        if (suitableSource == null)
                        {
                            msg = $"[{GetType().Name}] " +
                                $"       {trace.Name} could attach no sources. Attempting to create new source...";
                            LogVerbose(msg);
                            // CreateSource returns null for a transmission trace whose two ports
                            // are the same.
                            suitableSource = CreateSource(trace);
                            if (suitableSource != null)
                            {
                                msg = $"[{GetType().Name}] " +
                                    $"       {trace.Name} created and attached new source, {suitableSource.ToString()}.";
                                LogVerbose(msg);
                                suitableSource.CanStartChanged += OnSourceCanStartChanged;
                                oldSources.Add(suitableSource);
                            }
                        }
                        if (suitableSource == null)
                        {
                            msg = $"[{GetType().Name}] " +
                                $"       {trace.Name} Source NOT created. Detaching all sources.";
                            LogVerbose(msg);
                            // A trace left without a source is detached and gets no source in this
                            // pass.
                            trace.Detach();
                        }
                        else if (!newSources.Contains(suitableSource))
                        {
                            msg = $"[{GetType().Name}] " +
                                $"       {trace.Name} New source added to source list.";
                            LogVerbose(msg);
                            // newSources holds each used source once, in the order it was first
                            // used.
                            newSources.Add(suitableSource);
                        }
                    }

                    msg = "[" + GetType().Name + "] Signalling all sources to end update...";
                    LogVerbose(msg);
                    foreach (var oldSource in oldSources)
                    {
                        msg = $"[{GetType().Name}] " +
                              $"       {oldSource.ToString()} ";
                        oldSource.EndUpdate();
                        // Sources that no trace attached to in this pass are disposed after their
                        // EndUpdate.
                        if (!newSources.Contains(oldSource))
                        {
                            msg += " DISPOSED";
                            oldSource.Dispose();
                        }
                        else
                        {
                            msg += " UPDATED";
                        }
                        LogVerbose(msg);

                    }

                    m_sources = newSources;
                    UpdateCanStart();
                    // Only a run that this update paused is restarted, with the RL check.
                    if (m_state == ModeState.Paused)
                    {
                        Start(true);
                    }
                    }
                    catch (Exception ex)
                    {
                        AppResources.NotificationManager.AddSystemExceptonNotification(ex, false, false, "Error_SystemException_Title");
                    }
                    finally
                    {
                        // Clearing the flag and taking the pending request happen together under
                        // the lock, so any number of requests that arrive during a pass lead to
                        // exactly one rerun.
                        bool rerun;
                        lock (m_lock)
                        {
                            m_updatingSources = false;
                            rerun = m_updatePending;
                            m_updatePending = false;
                        }
                        if (rerun)
                        {
                            UpdateSources();
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Maps a trace's measurement type to a new source of the matching kind, bound to that
        /// trace; several types share one kind. A transmission trace needs two distinct ports and
        /// gets null otherwise.
        /// </summary>
        private Source CreateSource(TraceModel trace)
        {
            switch (trace.Type)
            {
                case MeasurementType.ReturnLoss:
                case MeasurementType.CableLoss:
                case MeasurementType.DTF:
                    return new ReflectometerSource(trace);
                case MeasurementType.Spectrum:
                    return new SpectrometerSource(trace);
                case MeasurementType.Transmission:
                    if (trace.Port1 == trace.Port2)
                    {
                        return null;
                    }
                    return new TransometerSource(trace);
                case MeasurementType.PIM:
                case MeasurementType.DTP:
                    return new PimometerSource(trace);
                case MeasurementType.PIMFinder:
                    return new PimFinderSource(trace);
                default:
                    // An unknown measurement type throws inside the update continuation, where it
                    // is reported as a notification.
                    throw new Exception($"Unsupported measurement type: {trace.Type}");
            }
        }

        /// <summary>
        /// Recomputes CanStart from all sources only when the sender's new value differs from the
        /// current aggregate.
        /// </summary>
        private void OnSourceCanStartChanged(object sender, EventArgs e)
        {
            lock (m_lock)
            {
                bool canStart = ((Source)sender).CanStart;
                if (canStart != CanStart)
                {
                    UpdateCanStart();
                }
            }
        }

        /// <summary>
        /// Forwards tag changes from the mode and from its channels with the original sender; only
        /// the mode's own Tags also raise a Tags property change.
        /// </summary>
        private void OnTagsChanged(object sender, EventArgs e)
        {
            if (sender == Tags)
            {
                RaisePropertyChanged(nameof(Tags));
            }
            TagsChanged?.Invoke(sender, e);
        }
    }
}
