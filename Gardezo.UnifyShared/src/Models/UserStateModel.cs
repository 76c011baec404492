/*
 * Holds one user's working state: numbered ports shared through reference counts, the open modes
 * with their view models, a tag vocabulary applied across ports, modes, channels and traces, and
 * user-defined limits. Ports are handed out by GetPort or GetUnassignedPort and must be handed
 * back with ReleasePort. The list grows so that a spare port follows the last one in use, and
 * shrinks again on release. Removing or renaming a vocabulary tag walks every port, mode, channel
 * and trace so no stale copy is left. Each change is announced through its own event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using GalaSoft.MvvmLight;
using Gardezo.GettextSharp;
using Gardezo.Platform;
using Gardezo.Platform.Plots;
using Gardezo.UnifyApi;
using Gardezo.UnifyShared.Api;
using Gardezo.UnifyShared.Capabilities;
using Gardezo.UnifyShared.Models.Calibration;
using Gardezo.UnifyShared.ViewModels;
using Newtonsoft.Json;
using PmType = Gardezo.Platform.MeasurementType;
using Limit = Gardezo.Platform.Plots.Limit;
using LimitResult = Gardezo.Platform.Plots.LimitResult;

namespace Gardezo.UnifyShared.Models
{
    public class UserStateModel : ObservableObject, IDisposable
    {
        public UserStateModel() : this(ConfigurationManager.NewId(), new List<string>())
        {
        }

        public UserStateModel(string id, List<string> modeIds)
        {
            Id = id;
            ModeIds = modeIds;
            Calibration = new CalibrationModel();
            Tagset = new HashSet<string>();
            Tags = new ObservableCollection<string>();
            // Changes to the user's own tag list go through the same handler as the selected
            // mode's tag changes.
            Tags.CollectionChanged += OnTagsChanged;
        }

        public void Dispose()
        {
            foreach (var (mode, _) in m_modes)
            {
                mode.Dispose();
            }
        }

        #region Basic properties

        public string Id { get; private set; }

        #endregion

        #region Calibration

        public CalibrationModel Calibration { get; protected set; }

        #endregion

        #region Stimulus

        /// <summary>
        /// Stimulus.
        /// </summary>
        public StimulusModel Stimulus { get; set; }

        #endregion

        #region Ports

        public event NotifyCollectionChangedEventHandler PortsChanged;

        /// <summary>
        /// Ports.
        /// </summary>
        public IEnumerable<PortModel> Ports
        {
            get
            {
                // Returns a copy taken under the lock, so callers enumerate a snapshot that later
                // adds and releases do not change.
                lock (m_ports)
                {
                    return m_ports.ToArray();
                }
            }
        }

        public void AddPort(PortModel port)
        {
            // Takes no lock itself; within this class it is called only while m_ports is held.
            m_ports.Add(port);
            PortsChanged?.Invoke(
                this,
                new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, port));
        }

        /// <summary>
        /// Every non-null port returned carries one more reference and must be balanced by
        /// ReleasePort. An unknown name creates the port only when create is true; a null or empty
        /// name gives null.
        /// </summary>
        public PortModel GetPort(string name, bool create = true)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            lock (m_ports)
            {
                // Monitor locks are re-entrant, so reading Ports here takes the same lock again
                // without blocking.
                var port = Ports.FirstOrDefault(p => p.Name == name);
                if (port == null)
                {
                    if (!create)
                    {
                        return null;
                    }

                    port = new PortModel(name, this);
                    AddPort(port);
                }

                return GetPort(port);
            }
        }

        /// <summary>
        /// Reuses the first port with no device, which may be the spare at the end; if every port
        /// has a device, a port with the next free name is created and referenced.
        /// </summary>
        public PortModel GetUnassignedPort()
        {
            lock (m_ports)
            {
                foreach (var port in m_ports)
                {
                    if (port.Device == null)
                    {
                        return GetPort(port);
                    }
                }

                return GetPort(NextPortName(), true);
            }
        }

        /// <summary>
        /// Adds the reference, then keeps a spare at the end: if the last port is now referenced, a
        /// new unreferenced port is appended. For example, with only Port 1 present and
        /// unreferenced, handing it out sets its count to 1 and appends Port 2 with count 0.
        /// </summary>
        private PortModel GetPort(PortModel port)
        {
            ++port.ReferenceCount;
            if (m_ports[m_ports.Count - 1].ReferenceCount > 0)
            {
                AddPort(new PortModel(NextPortName(), this));
            }

            return port;
        }

        public void ReleasePort(PortModel port)
        {
            lock (m_ports)
            {
                // Releasing a port more times than it was acquired throws before the count can go
                // negative.
                if (port.ReferenceCount < 1)
                {
                    throw new InvalidOperationException(string.Format(
                        "Port '{0}' has an invalid reference count ({1}).",
                        port.Name,
                        port.ReferenceCount));
                }

                --port.ReferenceCount;
                if (m_ports.Count > 1)
                {
                    var removed = new List<PortModel>();
                    // Walks back from the end and removes port i while the port before it is
                    // unreferenced, stopping at the first referenced one; indexes 0 and 1 are
                    // never removed. For example, [Port 1 (1), Port 2 (0), Port 3 (0)] loses Port
                    // 3 and keeps Port 2 as the one spare.
                    for (var i = m_ports.Count - 1; i > 1; i--)
                    {
                        var current = m_ports[i - 1];
                        if (current.ReferenceCount != 0)
                        {
                            break;
                        }

                        removed.Add(m_ports[i]);
                        m_ports.RemoveAt(i);
                    }

                    if (removed.Count > 0)
                    {
                        // One Remove notification carries all removed ports, listed from the end
                        // of the list backwards.
                        PortsChanged?.Invoke(
                            this,
                            new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removed));
                    }
                }
            }
        }

        public static string PortNumberToName(int port)
        {
            return String.Format("Port {0}", port);
        }

        /// <summary>
        /// Reads the number after the first space, so "Port 3" gives 3. A null name gives null, and
        /// a name without a space or without a numeric second word throws.
        /// </summary>
        public static int? PortNameToNumber(string portName)
        {
            int? port = null;
            if (portName != null)
            {
                port = Convert.ToInt32(portName.Split(' ')[1]);
            }

            return port;
        }

        private string NextPortName()
        {
            // Starts at one past the count and takes the first unused number. With Port 1 and Port
            // 3 present the count is 2, so Port 3 is tried, found taken, and Port 4 is returned.
            for (var i = m_ports.Count + 1;; ++i)
            {
                var name = PortNumberToName(i);
                if (m_ports.FirstOrDefault(p => p.Name == name) == null)
                {
                    return name;
                }
            }
        }

        #endregion

        #region Modes

        public event EventHandler<EventArgs<(ModeModel, ModeViewModel, bool)>> ModeAdded;
        public event EventHandler<EventArgs<ModeModel>> ModeRemoved;

        /// <summary>
        /// Ids of non-remote modes added outside loading, in the order they were added.
        /// </summary>
        public List<string> ModeIds { get; private set; }

        /// <summary>
        /// The most traces a test holds open.
        /// </summary>
        public const int MaxOpenTraces = 8;

        private string m_modeTitle;
        /// <summary>
        /// The title of the test being worked on.
        /// </summary>
        public string ModeTitle
        {
            get { return m_modeTitle; }
            set { Set(ref m_modeTitle, value); }
        }

        /// <summary>
        /// Adds a new mode with one channel holding one return-loss trace, sweeping by the given
        /// trigger; Manual keeps the new mode's own trigger.
        /// </summary>
        public ModeViewModel AddMode(TriggerMode trigger)
        {
            var mode = new ModeModel(AppResources.ConfigurationManager.AppState, this, null);
            var channel = new ChannelModel(mode, 1);
            ConfigurationManager.CreateReturnLossTrace(channel);
            mode.AddChannel(channel);
            if (trigger != TriggerMode.Manual)
            {
                mode.Trigger = trigger.FromUnifyApi();
            }
            return AddMode(mode);
        }

        public IEnumerable<(ModeModel, ModeViewModel)> Modes
        {
            get { return m_modes.ToArray(); }
        }

        public ModeModel SelectedMode
        {
            get { return m_selectedMode; }
            set
            {
                // Only a real change stops the previous mode and moves this state's TagsChanged
                // subscription to the new mode.
                if (m_selectedMode != value)
                {
                    if (m_selectedMode != null)
                    {
                        m_selectedMode.Stop();
                        m_selectedMode.TagsChanged -= OnTagsChanged;
                    }

                    m_selectedMode = value;

                    if (m_selectedMode != null)
                    {
                        m_selectedMode.TagsChanged += OnTagsChanged;
                    }

                    RaisePropertyChanged("SelectedMode");
                }
            }
        }

        public ModeViewModel AddMode(ModeModel mode, bool loading = false)
        {
            var modeViewModel = new ModeViewModel(mode, AppResources.NavigationViewModel);
            m_modes.Add((mode, modeViewModel));
            // While loading, ModeIds is left as is, and remote modes are never recorded in it.
            if (!loading && !mode.Remote) ModeIds.Add(mode.Id);
            ModeAdded?.Invoke(this, new EventArgs<(ModeModel, ModeViewModel, bool)>((mode, modeViewModel, loading)));
            return modeViewModel;
        }

        public void RemoveMode(ModeModel mode)
        {
            // Unsubscribes before disposing, then drops every entry for the mode and the first
            // matching id before raising ModeRemoved.
            mode.TagsChanged -= OnTagsChanged;
            mode.Dispose();
            m_modes.RemoveAll(m => m.Mode == mode);
            ModeIds.Remove(mode.Id);
            ModeRemoved?.Invoke(this, new EventArgs<ModeModel>(mode));
        }

        public void RemoveAllModes()
        {
            // Each RemoveMode call drops the first entry, so the loop ends once the list is empty.
            while (m_modes.Count > 0)
            {
                RemoveMode(m_modes[0].Mode);
            }
        }

        #endregion

        #region Tags

        public event EventHandler TagsChanged;
        public event EventHandler<TagEventArgs> TagsetTagAdded;
        public event EventHandler<TagEventArgs> TagsetTagRemoved;
        public event EventHandler<TagEventArgs> TagsetCleared;

        /// <summary>
        /// Tagset is the vocabulary of known tags; Tags holds the tags applied to the user state
        /// itself, in order and possibly repeated.
        /// </summary>
        public HashSet<string> Tagset { get; private set; }
        public ObservableCollection<string> Tags { get; private set; }

        public void AddTagsetTag(string tag)
        {
            // A tag already in the vocabulary is ignored and raises no event; TagsetTagAdded
            // reports index -1.
            if (!Tagset.Contains(tag))
            {
                Tagset.Add(tag);
                TagsetTagAdded?.Invoke(this, new TagEventArgs(tag, -1));
            }
        }

        public void RemoveTagsetTag(string tag)
        {
            // An unknown tag does nothing, even if copies of it sit in the tag lists.
            if (!Tagset.Contains(tag))
            {
                return;
            }

            foreach (var port in Ports)
            {
                // Each list may hold a tag more than once, so removal repeats until none is left.
                while (port.Tags.Remove(tag))
                {
                }
            }

            foreach (var modePair in Modes)
            {
                ModeModel mode = modePair.Item1;
                foreach (var channel in mode.Channels)
                {
                    foreach (var trace in channel.Traces)
                    {
                        while (trace.Tags.Remove(tag))
                        {
                        }
                    }

                    while (channel.Tags.Remove(tag))
                    {
                    }
                }

                while (mode.Tags.Remove(tag))
                {
                }
            }

            while (Tags.Remove(tag))
            {
            }

            // The vocabulary entry is removed and announced only after every applied copy is gone.
            Tagset.Remove(tag);
            TagsetTagRemoved?.Invoke(this, new TagEventArgs(tag, -1));
        }

        public void RenameTagsetTag(string original, string tag)
        {
            int index;

            // Renaming to the same name re-announces the tag: a Removed event if it was in the
            // vocabulary, then an Added event.
            if (original == tag)
            {
                if (Tagset.Remove(tag))
                {
                    TagsetTagRemoved?.Invoke(this, new TagEventArgs(tag, -1));
                }

                AddTagsetTag(tag);
                return;
            }

            foreach (var port in Ports)
            {
                // Tag differs from original here, so each Insert removes one occurrence for good.
                while ((index = port.Tags.IndexOf(original)) >= 0)
                {
                    port.Tags.Remove(original);
                    port.Tags.Insert(index, tag);
                }
            }

            foreach (var modePair in Modes)
            {
                ModeModel mode = modePair.Item1;

                foreach (var channel in mode.Channels)
                {
                    foreach (var trace in channel.Traces)
                    {
                        while ((index = trace.Tags.IndexOf(original)) >= 0)
                        {
                            trace.Tags.Remove(original);
                            trace.Tags.Insert(index, tag);
                        }
                    }

                    while ((index = channel.Tags.IndexOf(original)) >= 0)
                    {
                        channel.Tags.Remove(original);
                        channel.Tags.Insert(index, tag);
                    }
                }

                while ((index = mode.Tags.IndexOf(original)) >= 0)
                {
                    mode.Tags.Remove(original);
                    mode.Tags.Insert(index, tag);
                }
            }

            while ((index = Tags.IndexOf(original)) >= 0)
            {
                Tags.Remove(original);
                Tags.Insert(index, tag);
            }

            // No copy of original remains by now, so RemoveTagsetTag only drops it from the
            // vocabulary. If original was never in the vocabulary no Removed event is raised, and
            // if tag already was, no Added event is raised.
            RemoveTagsetTag(original);
            AddTagsetTag(tag);
        }

        public void ClearTagset()
        {
            // Clears every tag on ports, traces, channels, modes and the user state, including
            // tags never added to the vocabulary, before emptying the vocabulary.
            foreach (var port in Ports)
            {
                port.Tags.Clear();
            }

            foreach (var modePair in Modes)
            {
                ModeModel mode = modePair.Item1;

                foreach (var channel in mode.Channels)
                {
                    foreach (var trace in channel.Traces)
                    {
                        trace.Tags.Clear();
                    }

                    channel.Tags.Clear();
                }

                mode.Tags.Clear();
            }

            Tags.Clear();
            Tagset.Clear();
            Tagset.TrimExcess();

            TagsetCleared?.Invoke(this, new TagEventArgs());
        }

        private void OnTagsChanged(object sender, EventArgs e)
        {
            // The user's own Tags collection also raises a Tags property change; every source,
            // including the selected mode, is forwarded with its original sender.
            if (sender == Tags)
            {
                RaisePropertyChanged("Tags");
            }

            TagsChanged?.Invoke(sender, e);
        }

        #endregion

        #region Limits

        public event EventHandler<EventArgs<Limit>> LimitAdded;
        public event EventHandler<EventArgs<Limit>> LimitRemoved;
        public event PropertyChangedEventHandler LimitPropertyChanged;

        /// <summary>
        /// List of user-defined limits.
        /// </summary>
        public IEnumerable<Limit> Limits
        {
            get { return m_limits.ToArray(); }
        }

        /// <summary>
        /// Adds a limit.
        /// </summary>
        /// <param name="limit">Limit to add</param>
        public void AddLimit(Limit limit)
        {
            m_limits.Add(limit);
            // The limit's property changes are forwarded through LimitPropertyChanged, with the
            // limit as sender, until it is removed.
            limit.PropertyChanged += OnLimitPropertyChanged;
            LimitAdded?.Invoke(this, new EventArgs<Limit>(limit));
        }

        /// <summary>
        /// Updates the current limit with the property values of a new limit.
        /// </summary>
        /// <param name="id">ID of the limit to be updated</param>
        /// <param name="newLimit">New limit with property values to replace the original limit</param>
        public void EditLimit(string id, Limit newLimit)
        {
            // An unknown id leaves currentLimit null, so CopyFrom throws NullReferenceException. A
            // found limit is updated in place rather than replaced, so handlers attached to it
            // stay attached.
            var currentLimit = m_limits.FirstOrDefault(l => l.Id == id);

            currentLimit.CopyFrom(newLimit);
        }

        /// <summary>
        /// Removes a limit.
        /// </summary>
        /// <param name="id">ID of the limit to remove.</param>
        public void RemoveLimit(string id)
        {
            if (m_limits.Any(l => l.Id == id))
            {
                RemoveLimit(m_limits.FirstOrDefault(l => l.Id == id));
            }
        }

        /// <summary>
        /// Removes a limit.
        /// </summary>
        /// <param name="limit">Limit to remove.</param>
        public void RemoveLimit(Limit limit)
        {
            limit.PropertyChanged -= OnLimitPropertyChanged;

            foreach (var (mode, _) in m_modes)
            {
                foreach (var channel in mode.Channels)
                {
                    foreach (var trace in channel.Traces)
                    {
                        // Only the first result per trace that points at this limit is dropped,
                        // and the trace is given a new list without it instead of having its list
                        // changed in place.
                        var limitResult = trace.LimitResults.FirstOrDefault(r => r.Definition == limit);
                        if (limitResult != null)
                        {
                            var results = new List<LimitResult>(trace.LimitResults);
                            results.Remove(limitResult);
                            trace.LimitResults = results;
                        }
                    }
                }
            }

            m_limits.Remove(limit);
            LimitRemoved?.Invoke(this, new EventArgs<Limit>(limit));
        }

        /// <summary>
        /// Gets a new unused label for a limit.
        /// </summary>
        /// <returns>New unused label for a limit.</returns>
        public string GenerateLimitLabel(PmType type)
        {
            // The base label is the localized new-limit text with the localized measurement type
            // name filled in.
            var baseLabel = Strings.T("Limits_NewLimitWithType", Strings.T(type.ToString()));
            var label = baseLabel;
            // The condition reads label on each pass, so the suffix counts up until unused: with
            // the base label and its " (1)" form taken, the result ends in " (2)".
            for (int i = 1; m_limits.Any(l => l.Label == label); ++i)
            {
                label = baseLabel + " (" + i + ")";
            }

            return label;
        }

        private void OnLimitPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            LimitPropertyChanged?.Invoke(sender, e);
        }

        #endregion

        #region Fields

        private ModeModel m_selectedMode;
        /// <summary>
        /// m_ports is both the port list and the lock object for port access.
        /// </summary>
        private List<PortModel> m_ports = new List<PortModel>();
        private List<(ModeModel Mode, ModeViewModel ViewModel)> m_modes = new List<(ModeModel, ModeViewModel)>();
        private List<Limit> m_limits = new List<Limit>();

        #endregion
    }
}
