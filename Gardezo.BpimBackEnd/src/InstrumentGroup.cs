/*
 * Coordinates a set of instruments that act as one group. It keeps them in a concurrent dictionary
 * keyed by instrument id and sends start, pause, stop, client, master, lock and use commands to
 * each of them through Task.WhenAll. It also merges their runner events into group-wide testing
 * status and progress events. Client control rests on one master connection id: mutating methods
 * check it through HasControl, and a null connection id also passes that check. Many public
 * methods first move onto a dedicated AsyncContextThread, so mode, production-test and
 * notification state is handled on that thread. MultiBand groups are built with exactly two
 * instruments, cannot gain or lose one, and switch between their own group-level modes, while
 * production tests go through a group Runner whose data folder is named from the group id and
 * name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Gardezo.BpimCommon;
using Gardezo.BpimCommon.Production;
using Gardezo.BpimBackEnd.MeasurementModes;
using Gardezo.Platform;
using Nito.AsyncEx;
using NLog;

namespace Gardezo.BpimBackEnd;

/// <summary>
/// Disposable because it owns the AsyncContextThread; both Dispose and the finalizer dispose that
/// thread.
/// </summary>
public class InstrumentGroup : IDisposable
{
    #region Fields
    /// <summary>
    /// Message of the exception thrown by control-checked methods when HasControl fails for the
    /// caller.
    /// </summary>
    private const string CONTROL_ERROR = "Non-controlling client cannot perform this operation";
    private readonly int m_id;
    /// <summary>
    /// Thread with its own async context; InvokeRequired and RunOnInstrumentGroupThread use it so
    /// group work runs on that one thread.
    /// </summary>
    private readonly AsyncContextThread m_thread;
    private readonly ILevelledLogger m_serverLogger;
    /// <summary>
    /// Group log written under Logs/Groups/{id}-{name}; it is built once in the constructor, so a
    /// later rename does not change its folder.
    /// </summary>
    private readonly LevelledLogger m_logger;
    private readonly NotificationManager m_notificationManager;
    private readonly BpimServer m_bpimServer;
    private readonly string m_softwareVersion;
    private readonly Production.Runner m_runner;
    private readonly string m_appDataPath;
    /// <summary>
    /// Not readonly because RenameInstrumentGroup rebuilds it from the new name.
    /// </summary>
    private string m_productionDataPath;
    private InstrumentGroupState m_state;
    /// <summary>
    /// Latest progress value reported by each instrument's runner, keyed by instrument id;
    /// GroupTestProgress publishes a copy of it.
    /// </summary>
    private readonly ConcurrentDictionary<int, int> m_testProgress = new ConcurrentDictionary<int, int>();
    /// <summary>
    /// Running flag per instrument id, set true on a step start and false on test completion; it
    /// decides when GroupTestingStatusChanged fires.
    /// </summary>
    private readonly ConcurrentDictionary<int, bool> m_testRunning = new ConcurrentDictionary<int, bool>();
    /// <summary>
    /// Result maps keyed by a string; OnRunnerResultChanged writes each incoming result into every
    /// map present here.
    /// </summary>
    private readonly ConcurrentDictionary<string, Dictionary<int, StepResult>> m_testResults;
    /// <summary>
    /// Connection ids in the order they joined; AddClient makes the client that leaves this list
    /// with one entry the master.
    /// </summary>
    private readonly List<string> m_clients = new List<string>();
    private readonly ConcurrentDictionary<int, Instrument> m_instruments = new ConcurrentDictionary<int, Instrument>();
    private readonly InstrumentGroupMode m_groupMode;
    private InstrumentGroupConfiguration m_instrumentGroupConfiguration;

    public InstrumentGroupConfiguration InstrumentGroupConfiguration => m_instrumentGroupConfiguration;

    /// <summary>
    /// Group-level modes, created only for MultiBand groups, so this stays null for other groups.
    /// </summary>
    private readonly Dictionary<ModeId, MultiBandMode> m_modes;
    /// <summary>
    /// Currently active group mode; SetMode deactivates the old entry in m_modes before activating
    /// the new one.
    /// </summary>
    private ModeId m_mode;

    private string m_name;
    /// <summary>
    /// Starts as Engineering; SetUse changes it, and SetMode forces Production when switching to
    /// the PIM mode.
    /// </summary>
    private Use m_use = Use.Engineering;

    /// <summary>
    /// Connection id of the controlling client, or null when there is none; HasControl compares
    /// callers against it.
    /// </summary>
    private string m_masterConnectionId;
    /// <summary>
    /// Set when a client becomes master in a non-MultiBand group, and cleared when that master is
    /// released or UnlockMaster runs; while it is true no other client can become master.
    /// </summary>
    private bool m_locked;
    #endregion

    #region Events
    /// <summary>
    /// Raised with true whenever an instrument starts a step, and with false once every tracked
    /// instrument has completed.
    /// </summary>
    public event EventHandler<EventArgs<bool>> GroupTestingStatusChanged;
    /// <summary>
    /// Carries a snapshot of the progress map on every progress report from any instrument.
    /// </summary>
    public event EventHandler<EventArgs<Dictionary<int, int>>> GroupTestProgress;
    #endregion

    #region Properties
    public InstrumentGroupMode GroupMode => m_groupMode;
    public int Id => m_id;
    public string Name => m_name;
    public IEnumerable<string> Clients => m_clients;
    public int ClientsCount => m_clients.Count;
    public Use Use => m_use;
    public Production.Runner Runner => m_runner;
    public NotificationManager NotificationManager => m_notificationManager;
    public ConcurrentDictionary<int, Instrument> Instruments => m_instruments;

    /// <summary>
    /// With per-instrument folders enabled, reports go into a subfolder named {id}-{name} of the
    /// configured folder, for example group 3 named Tower gives ReportsFolder/3-Tower; otherwise
    /// the configured folder itself is returned.
    /// </summary>
    public string ReportsPath
    {
        get
        {
            if (m_bpimServer.SystemConfigurationManager.ReportsUseInstrumentFolders)
            {
                return Path.Combine(m_bpimServer.SystemConfigurationManager.ReportsFolder, $"{m_id}-{Name}");
            }
            else
            {
                return Path.Combine(m_bpimServer.SystemConfigurationManager.ReportsFolder);
            }
        }
    }

    /// <summary>
    /// Returns null for an unknown id rather than throwing.
    /// </summary>
    public Instrument GetInstrumentById(int id)
    {
        if (m_instruments.TryGetValue(id, out var instrument))
        {
            return instrument;
        }
        return null;
    }

    /// <summary>
    /// Linear search over the current instruments; the first match in enumeration order wins, and
    /// null is returned when none match.
    /// </summary>
    public Instrument GetInstrumentBySerialNumber(string serialNumber)
    {
        return m_instruments.Values.FirstOrDefault(i => i.SerialNumber == serialNumber);
    }

    /// <summary>
    /// True only when every instrument reports support; an empty group gives true because All over
    /// an empty sequence is true.
    /// </summary>
    public bool IsMultiIbaProductionModeSupported()
    {
        return m_instruments.Values.All(i => i.IsMultiIbaProductionModeSupported());
    }
    #endregion

    #region Constructor/Destructor

    /// <summary>
    /// Order matters here. Paths and loggers are built from id and name first, then the group mode
    /// is checked and MultiBand modes are registered. Persisted state is opened next, and only then
    /// are instruments added through AddInstrument, so its type, duplicate and count checks apply
    /// to them. Failures to create the production folder or to open the state file are logged, not
    /// thrown.
    /// </summary>
    public InstrumentGroup(int id, string name, InstrumentGroupMode groupMode, List<Instrument> instruments, BpimServer bpimServer, ILevelledLogger serverLogger, LogLevel logLevel)
    {
        m_id = id;
        m_name = name;
        m_groupMode = groupMode;
        m_bpimServer = bpimServer;
        m_appDataPath = bpimServer.AppDataPath;
        m_softwareVersion = bpimServer.SoftwareVersion;
        // For example, id 3 and name Tower give folder 3-Tower and log file 3-Tower_Core.txt.
        var logFolder = $"{m_id}-{m_name}";
        var logPath = Path.Combine(m_appDataPath, "Logs", "Groups", logFolder, $"{logFolder}_Core.txt");
        m_logger = new LevelledLogger(logFolder, logPath, logLevel, saveHistoryFile: true);
        m_serverLogger = serverLogger;
        m_notificationManager = new NotificationManager(m_serverLogger);
        m_productionDataPath = Path.Combine(m_appDataPath, "Production", "GroupTests", $"{m_id}-{m_name}");
        try
        {
            Directory.CreateDirectory(m_productionDataPath);
        }
        catch (Exception ex)
        {
            m_serverLogger.LogError("[InstrumentGroup] Failed to create production data directory", ex);
        }
        m_thread = new AsyncContextThread();

        if (groupMode == InstrumentGroupMode.None)
        {
            // Checked before any instrument is added, so a None group never reaches AddInstrument.
            throw new ArgumentException("Instrument group mode cannot be None", nameof(groupMode));
        }

        if (groupMode == InstrumentGroupMode.MultiBand)
        {
            // The count is checked up front; AddInstrument would also reject a third instrument
            // through its own capacity check.
            if (instruments.Count != 2) {
                throw new ArgumentException("MultiBand instrument groups must have 2 instruments", nameof(instruments));
            }

            // Register modes
            m_modes = new Dictionary<ModeId, MultiBandMode>{
                { ModeId.MultiBandTime, new MultiBandTimeMode(this)},
                { ModeId.MultiBandPim, new MultiBandPimMode(this)},
            };
        }
        // State is read from State/{id}.xml under the app data path; the State folder is created
        // first because the file lives in it.
        m_state = new InstrumentGroupState(null);
        try
        {
            Directory.CreateDirectory(Path.Combine(m_appDataPath, "State"));
            m_state.Open(Path.Combine(m_appDataPath, "State", $"{m_id}.xml"));
        }
        catch (Exception ex)
        {
            m_logger?.LogError("Failed to open state.", ex);
        }
        // Each instrument goes through AddInstrument so its runner events are subscribed; an
        // invalid or duplicate instrument throws out of the constructor.
        instruments.ForEach(i => AddInstrument(i));
        // Snapshot of the instrument configurations keyed by id; duplicate ids never reach
        // ToDictionary because AddInstrument has already thrown for them.
        m_instrumentGroupConfiguration = new InstrumentGroupConfiguration
        {
            Name = name,
            GroupMode = groupMode,
            Instruments = instruments.ToDictionary(i => i.Id, i => i.InstrumentConfiguration)
        };
        // The runner is created after the instruments are in place, with its data stored in the
        // group's production folder.
        m_runner = new Production.Runner(this, m_productionDataPath);
        m_testResults = new ConcurrentDictionary<string, Dictionary<int, StepResult>>();
    }

    public void Dispose()
    {
        m_thread?.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Covers the case where Dispose was never called; Dispose suppresses this finalizer once it
    /// has run.
    /// </summary>
    ~InstrumentGroup()
    {
        m_thread?.Dispose();
    }

    #endregion

    #region Thread

    /// <summary>
    /// True when the caller is not already inside this group's thread context. Wrappers re-enter
    /// only in that case, because blocking on the group thread from the group thread itself would
    /// wait on work that can never start.
    /// </summary>
    public bool InvokeRequired => AsyncContext.Current != m_thread.Context;

    /// <summary>
    /// Queues the action on the group thread and blocks the caller until it finishes; GetResult
    /// rethrows any exception from the action here.
    /// </summary>
    public void RunOnInstrumentGroupThread(Action action)
    {
        m_thread.Factory.StartNew(action).GetAwaiter().GetResult();
    }

    /// <summary>
    /// When the function returns a Task, as in the async wrappers, T is that Task: this call only
    /// waits until the function has started and returned its task, and the caller then awaits that
    /// task itself.
    /// </summary>
    public T RunOnInstrumentGroupThread<T>(Func<T> function)
    {
        return m_thread.Factory.StartNew(function).GetAwaiter().GetResult();
    }

    #endregion

    #region Settings

    /// <summary>
    /// Updates the name, the configuration and the production path, and creates the new folder.
    /// ReportsPath follows the new name because it reads Name, while the logger keeps its original
    /// folder and nothing is moved from the old production folder.
    /// </summary>
    public void RenameInstrumentGroup(string newName)
    {
        m_name = newName;
        m_instrumentGroupConfiguration.Name = newName;
        m_productionDataPath = Path.Combine(m_appDataPath, "Production", "GroupTests", $"{m_id}-{m_name}");
        try
        {
            Directory.CreateDirectory(m_productionDataPath);
        }
        catch (Exception ex)
        {
            m_serverLogger.LogError("[InstrumentGroup] Failed to create production data directory", ex);
        }
    }
    #endregion

    #region Instruments

    /// <summary>
    /// Checks run in this order: null, duplicate id, the MultiBand capacity of two, then instrument
    /// type; only Iba and Simulated types are accepted.
    /// </summary>
    public void AddInstrument(Instrument instrument)
    {
        if (instrument == null) throw new ArgumentNullException(nameof(instrument));

        if (m_instruments.ContainsKey(instrument.Id))
        {
            throw new ArgumentException("An instrument with the same ID already exists in this group.", nameof(instrument));
        }
        if (m_groupMode == InstrumentGroupMode.MultiBand && m_instruments.Count == 2)
        {
            throw new InvalidOperationException("Cannot add more than 2 instruments to a MultiBand group");
        }

        if (instrument.InstrumentType == InstrumentType.Iba || instrument.InstrumentType == InstrumentType.Simulated)
        {
            // Events are subscribed only when TryAdd succeeds, so a concurrent add of the same id
            // cannot subscribe the handlers twice.
            if (m_instruments.TryAdd(instrument.Id, instrument))
            {
                instrument.Runner.TestStepStarted += OnTestStepStarted;
                instrument.Runner.TestComplete += OnTestComplete;
                instrument.Runner.TestProgress += OnTestProgress;
            }
        }
        else
        {
            throw new ArgumentException("Only iBA's are supported in an instrument group.", nameof(instrument));
        }
    }

    public void RemoveInstrument(int instrumentId)
    {
        // MultiBand groups keep their two instruments for their whole lifetime.
        if (m_groupMode == InstrumentGroupMode.MultiBand)
        {
            throw new InvalidOperationException("Cannot remove an instrument from a MultiBand group");
        }
        if (!m_instruments.ContainsKey(instrumentId))
        {
            throw new ArgumentException($"Instrument with Id {instrumentId} is not in this group", nameof(instrumentId));
        }
        // Unsubscribing stops the removed runner from raising group testing and progress events.
        if (m_instruments.TryRemove(instrumentId, out var instrument))
        {
            instrument.Runner.TestStepStarted -= OnTestStepStarted;
            instrument.Runner.TestComplete -= OnTestComplete;
            instrument.Runner.TestProgress -= OnTestProgress;
        }
    }

    /// <summary>
    /// The sender must be a Production.Runner; its InstrumentId keys the flag. Because a true value
    /// has just been stored, Any is always true here, so every step start raises the event with
    /// true.
    /// </summary>
    private void OnTestStepStarted(object sender, EventArgs<int> e)
    {
        m_testRunning.AddOrUpdate((sender as Production.Runner).InstrumentId, true, (k, v) => true);
        if (m_testRunning.Values.Any(r => r))
        {
            GroupTestingStatusChanged?.Invoke(this, new EventArgs<bool>(true));
        }
    }

    private void OnTestProgress(object sender, EventArgs<int> e)
    {
        // For example, after instrument 1 reports 40 and instrument 2 reports 70, each event
        // carries {1:40, 2:70}; a fresh copy is sent so handlers do not see later updates.
        m_testProgress.AddOrUpdate((sender as Production.Runner).InstrumentId, e.Value, (k, v) => e.Value);
        GroupTestProgress?.Invoke(this, new EventArgs<Dictionary<int, int>>(m_testProgress.ToDictionary(kvp => kvp.Key, kvp => kvp.Value)));
    }

    private void OnTestComplete(object sender, EventArgs<TestResult> e)
    {
        // False is raised only once every instrument that has reported a step start is marked
        // finished; instruments that never started have no entry and do not hold it back.
        m_testRunning.AddOrUpdate((sender as Production.Runner).InstrumentId, false, (k, v) => false);
        if (m_testRunning.Values.All(r => !r))
        {
            GroupTestingStatusChanged?.Invoke(this, new EventArgs<bool>(false));
        }
    }

    /// <summary>
    /// Error outranks Warming, which outranks everything else; with no error or warming instrument,
    /// including in an empty group, the group reports Measuring.
    /// </summary>
    public InstrumentStatus Status
    {
        get
        {
            if (m_instruments.Values.Any(i => i.Status == InstrumentStatus.Error))
            {
                return InstrumentStatus.Error;
            }
            if (m_instruments.Values.Any(i => i.Status == InstrumentStatus.Warming))
            {
                return InstrumentStatus.Warming;
            }
            return InstrumentStatus.Measuring;
        }
    }

    #endregion

    #region Start/Pause/Stop Measurement

    /// <summary>
    /// Starts every instrument concurrently; the first flag is true only for Combined groups. The
    /// result is true only if all instruments return true, and an empty group gives true.
    /// </summary>
    public async Task<bool> Start()
    {
        return (await Task.WhenAll((m_instruments.Values.Select(instrument => instrument.Start(m_groupMode == InstrumentGroupMode.Combined, false))).ToList())).All(r => r);
    }

    /// <summary>
    /// Pause and Stop both send the command to all instruments and wait for every one of them; a
    /// failing instrument task faults the combined task.
    /// </summary>
    public async Task Pause()
    {
        await Task.WhenAll((m_instruments.Values.Select(instrument => instrument.Pause())).ToList());
    }

    public async Task Stop()
    {
        await Task.WhenAll((m_instruments.Values.Select(instrument => instrument.Stop())).ToList());
    }
    #endregion

    #region Clients

    /// <summary>
    /// The client is recorded before the instruments are asked, so RemoveClient can undo it if any
    /// instrument refuses. The first client to join becomes master, and that SetMaster result is
    /// returned.
    /// </summary>
    public async Task<bool> AddClient(string connectionId)
    {
        m_clients.Add(connectionId);
        var ok = (await Task.WhenAll((m_instruments.Values.Select(instrument => instrument.AddClient(connectionId)))
            .ToList())).All(r => r);
        if (!ok)
        {
            await RemoveClient(connectionId);
            return false;
        }
        // Count is 1 only when this connection is the sole client, for example the first one after
        // the group was empty.
        if (m_clients.Count == 1)
        {
            return await SetMaster(connectionId, true);
        }
        return true;
    }

    /// <summary>
    /// When the departing client is master, production testing is stopped, the selected test is
    /// cleared and mastership is released, in that order. This runs while the id still equals
    /// m_masterConnectionId, so HasControl passes inside SetTesting.
    /// </summary>
    public async Task<bool> RemoveClient(string connectionId)
    {
        m_clients.Remove(connectionId);
        if (connectionId == m_masterConnectionId)
        {
            await SetTesting(connectionId, false, false);
            await m_runner.SelectTest(null, false);
            await SetMaster(connectionId, false);
        }
        // True only if every instrument removes the client.
        return (await Task.WhenAll((m_instruments.Values.Select(instrument => instrument.RemoveClient(connectionId))).ToList())).All(r => r);
    }

    /// <summary>
    /// MultiBand groups send the request to every instrument and keep the master id only when
    /// master is requested and all instruments accept; any other outcome, including a release,
    /// clears it. Other groups use the lock-based path below.
    /// </summary>
    public async Task<bool> SetMaster(string connectionId, bool master)
    {
        if (GroupMode == InstrumentGroupMode.MultiBand)
        {
            var results = await Task.WhenAll((m_instruments.Values.Select(instrument => instrument.SetMaster(connectionId, master)).ToList()));
            if (master && results.All(r => r))
            {
                m_masterConnectionId = connectionId;
            }
            else
            {
                m_masterConnectionId = null;
            }
            return results.All(r => r);

        }
        else
        {
            if (master)
            {
                // Asking again for the current master is a no-op success.
                if (connectionId == m_masterConnectionId)
                {
                    return true;
                }
                // A locked group refuses a new master until the current master releases or
                // UnlockMaster runs.
                if (!m_locked)
                {
                    // Set master of instruments
                    m_masterConnectionId = connectionId;
                    // The id is stored before the instruments are asked and reset to null if any
                    // instrument refuses.
                    if ((await Task.WhenAll((m_instruments.Values.Select(
                             instrument => instrument.SetMaster(connectionId, master)).ToList()))).Any(r => !r))
                    {
                        m_masterConnectionId = null;
                        return false;
                    }
                    // SetGroupMode results are discarded; ToList forces the lazy Select so each
                    // instrument is actually called.
                    _ = m_instruments.Values.Select(instrument => instrument.SetGroupMode(connectionId, m_groupMode)).ToList();
                    // The new master locks the group; SetLocked passes HasControl because
                    // m_masterConnectionId already holds this id.
                    SetLocked(connectionId, true);
                    return true;
                }
                return false;
            }
            else
            {
                // Only the current master can release; the id and the lock are cleared before the
                // instruments are told. This branch returns false whether or not a release
                // happened.
                if (m_masterConnectionId == connectionId)
                {
                    m_masterConnectionId = null;
                    m_locked = false;
                    var results = await Task.WhenAll((m_instruments.Values.Select(
                        instrument => instrument.SetMaster(connectionId, master)).ToList()));
                }
                return false;
            }
        }
    }

    public string MasterConnectionId => m_masterConnectionId;

    /// <summary>
    /// In MultiBand groups every instrument must also report this connection as master before the
    /// group id is compared.
    /// </summary>
    public bool IsMaster(string connectionId)
    {
        if (GroupMode == InstrumentGroupMode.MultiBand)
        {
            foreach (var instrument in m_instruments.Values)
            {
                if (!instrument.IsMaster(connectionId))
                {
                    return false;
                }
            }
        }
        return connectionId == m_masterConnectionId;
    }

    /// <summary>
    /// A null connection id always passes, as does the current master's id.
    /// </summary>
    private bool HasControl(string connectionId)
    {
        return connectionId == null || connectionId == m_masterConnectionId;
    }

    /// <summary>
    /// Control is checked against the master, then the lock is sent to each instrument before the
    /// group flag is updated.
    /// </summary>
    public void SetLocked(string connectionId, bool locked)
    {
        if (!HasControl(connectionId))
        {
            throw new Exception(CONTROL_ERROR);
        }
        m_instruments.Values.ToList().ForEach(i => i.SetLocked(connectionId, locked));
        m_locked = locked;
    }

    /// <summary>
    /// Clears the lock with no control check and leaves the master id unchanged.
    /// </summary>
    public void UnlockMaster()
    {
        m_locked = false;
        m_instruments.Values.ToList().ForEach(i=>i.UnlockMaster());
    }

    /// <summary>
    /// All instrument calls are started before m_use is set and then awaited, so m_use changes even
    /// if some instrument returns false.
    /// </summary>
    public async Task<bool> SetUse(string connectionId, Use use)
    {
        if (!HasControl(connectionId))
        {
            throw new Exception(CONTROL_ERROR);
        }
        var results = m_instruments.Values.Select(instrument => instrument.SetUse(connectionId, use)).ToList();
        m_use = use;
        return (await Task.WhenAll(results)).All(r => r);
    }

    /// <summary>
    /// Group fields are read first. Each instrument is then polled on the thread pool in parallel,
    /// and every result is keyed by the InstrumentId it reports.
    /// </summary>
    public async Task<GroupPollData> Poll(string connectionId)
    {
        var pollData = new GroupPollData();
        pollData.Master = m_masterConnectionId;
        pollData.Locked = m_locked;
        pollData.Testing = m_runner.Testing;
        pollData.TestStepIndex = m_runner.TestStepIndex;

        var instrumentTasks = m_instruments.Values.Select(instrument => Task.Run(() => instrument.Poll(connectionId))).ToList();
        var instrumentPollData = await Task.WhenAll(instrumentTasks);

        foreach (var pd in instrumentPollData)
        {
            pollData.InstrumentPollData.Add(pd.InstrumentId, pd);
        }
        return pollData;
    }

    /// <summary>
    /// An unknown id gives an empty dictionary rather than null.
    /// </summary>
    public Dictionary<ModeId, MeasurementData> GetMeasurements(int instrumentId)
    {
        if (m_instruments.TryGetValue(instrumentId, out var instrument))
        {
            return instrument.GetMeasurements();
        }

        return new Dictionary<ModeId, MeasurementData>();
    }

    /// <summary>
    /// This method sets the measurement mode for a MultiBand Group. Changing modes only applies to the group- the instruments modes do not change.
    /// </summary>
    /// <param name="connectionId"></param>
    /// <param name="mode"></param>
    /// <returns></returns>
    public async Task SetMode(string connectionId, ModeId mode)
    {
        // Re-enters on the group thread; the returned inner task is awaited so its exceptions
        // reach the caller.
        if (InvokeRequired)
        {
            await RunOnInstrumentGroupThread(() => SetMode(connectionId, mode));
            return;
        }

        if (!HasControl(connectionId))
        {
            throw new Exception(CONTROL_ERROR);
        }

        if (m_groupMode != InstrumentGroupMode.MultiBand)
        {
            throw new InvalidOperationException($"Can only set mode for a MultiBand group. For Combined mode groups, set the mode for each instrument");
        }

        m_logger?.LogInfo($"[Instrument] Set Mode: {m_mode} -> {mode}");

        // When switching from mode A to mode B, A is deactivated, Production use is forced if B is
        // the PIM mode, B is stored as current and then activated. Asking for the mode already
        // active only logs.
        if (m_mode != mode)
        {
            await m_modes[m_mode].Deactivate();

            if (mode == ModeId.MultiBandPim)
            {
                // override use to on
                await SetUse(connectionId, Use.Production);
            }

            m_mode = mode;
            await m_modes[m_mode].Activate();
        }

    }

    public ModeId GetMode()
    {
        if (InvokeRequired)
        {
            return RunOnInstrumentGroupThread(() => GetMode());
        }

        if (m_groupMode != InstrumentGroupMode.MultiBand)
        {
            throw new InvalidOperationException($"Can only get mode for a MultiBand group. For Combined mode groups, get the mode for each instrument");
        }
        return m_mode;
    }

    /// <summary>
    /// True only when every instrument's calibration is valid; an empty group gives true.
    /// </summary>
    public bool CalibrationIsValid => m_instruments.Values.All(i => i.CalibrationIsValid);

    public async Task<ModeConfigurationResult> Configure(string connectionId, ModeConfiguration configuration)
    {
        if (InvokeRequired)
        {
            return await RunOnInstrumentGroupThread(() => Configure(connectionId, configuration));
        }

        m_logger?.LogInfo($"[InstrumentGroup] Configure Mode - {configuration}");

        if (!HasControl(connectionId))
        {
            throw new Exception(CONTROL_ERROR);
        }

        // if an empty configuration is given, then it is applied to the current measurement mode.
        // this can happen when a client connects
        var result = await m_modes[m_mode].Configure(configuration);
        // A failed configuration raises a notification and a warning only in Engineering use; in
        // Production use the result is just returned to the caller.
        if (this.Use == Use.Engineering)
        {
            if (!result.Configured)
            {
                Notification notification = new Notification(NotificationType.Error, "Invalid Configuration", "Unable to perform measurement", result.ConfigurationErrorMessage);
                this.NotificationManager.AddNotification(notification);
                m_logger?.LogWarning("[Instrument] Invalid Configuration - " + result.ConfigurationErrorMessage);
            }
        }
        return result;
    }

    #endregion



    #region Production Test

    /// <summary>
    /// Results are copied into a new dictionary, so the returned state does not share the runner's
    /// collection.
    /// </summary>
    public ProductionState GetProductionState()
    {
        if (InvokeRequired)
        {
            return RunOnInstrumentGroupThread(() => GetProductionState());
        }

        return new ProductionState()
        {
            Name = m_runner.Name,
            Test = m_runner.Test,
            Results = m_runner.Results.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
        };
    }

    /// <summary>
    /// The production-test methods below follow this pattern: move to the group thread if needed,
    /// check control, then delegate to the runner.
    /// </summary>
    public void NewTest(string connectionId, string name)
    {
        if (InvokeRequired)
        {
            RunOnInstrumentGroupThread(() => NewTest(connectionId, name));
            return;
        }

        if (!HasControl(connectionId))
        {
            throw new Exception(CONTROL_ERROR);
        }

        m_runner.NewTest(name);
    }

    public async Task DeleteTest(string connectionId, string name)
    {
        if (InvokeRequired)
        {
            await RunOnInstrumentGroupThread(() => DeleteTest(connectionId, name));
            return;
        }

        if (!HasControl(connectionId))
        {
            throw new Exception(CONTROL_ERROR);
        }

        await m_runner.DeleteTest(name);
    }

    public async Task SelectTest(string connectionId, string name)
    {
        if (InvokeRequired)
        {
            await RunOnInstrumentGroupThread(() => SelectTest(connectionId, name));
            return;
        }

        if (!HasControl(connectionId))
        {
            throw new Exception(CONTROL_ERROR);
        }

        // The runner selects first; the name is saved to persisted state only when it is
        // non-empty, so clearing the selection keeps the last saved name.
        await m_runner.SelectTest(name, true);
        if (!string.IsNullOrEmpty(name))
        {
            m_state.ProductionTestName = name;
        }
    }

    public void SetTestMetadata(string connectionId, Metadata metadata, bool triggerEvent)
    {
        if (InvokeRequired)
        {
            RunOnInstrumentGroupThread(() => SetTestMetadata(connectionId, metadata, triggerEvent));
            return;
        }

        if (!HasControl(connectionId))
        {
            throw new Exception(CONTROL_ERROR);
        }

        m_runner.SetTestMetadata(metadata, triggerEvent);
    }

    public void SetTestPimUnits(string connectionId, string pimUnits)
    {
        if (InvokeRequired)
        {
            RunOnInstrumentGroupThread(() => SetTestPimUnits(connectionId, pimUnits));
            return;
        }

        if (!HasControl(connectionId))
        {
            throw new Exception(CONTROL_ERROR);
        }

        m_runner.SetTestPimUnits(pimUnits);
    }

    public async Task NewTestStep(string connectionId, int position, StepConfiguration configuration)
    {
        if (InvokeRequired)
        {
            await RunOnInstrumentGroupThread(() => NewTestStep(connectionId, position, configuration));
            return;
        }

        if (!HasControl(connectionId))
        {
            throw new Exception(CONTROL_ERROR);
        }

        await m_runner.NewTestStep(position, configuration);
    }

    public async Task NewStep(string connectionId, int testStepId, int position, StepConfiguration configuration)
    {
        if (InvokeRequired)
        {
            await RunOnInstrumentGroupThread(() => NewStep(connectionId, testStepId, position, configuration));
            return;
        }

        if (!HasControl(connectionId))
        {
            throw new Exception(CONTROL_ERROR);
        }

        await m_runner.NewStep(testStepId, position, configuration);
    }


    public async Task DeleteTestStep(string connectionId, int id)
    {
        if (InvokeRequired)
        {
            await RunOnInstrumentGroupThread(() => DeleteTestStep(connectionId, id));
            return;
        }

        if (!HasControl(connectionId))
        {
            throw new Exception(CONTROL_ERROR);
        }

        await m_runner.DeleteTestStep(id);
    }

    public async Task DeleteStep(string connectionId, int id)
    {
        if (InvokeRequired)
        {
            await RunOnInstrumentGroupThread(() => DeleteStep(connectionId, id));
            return;
        }

        if (!HasControl(connectionId))
        {
            throw new Exception(CONTROL_ERROR);
        }

        await m_runner.DeleteStep(id);
    }

    public async Task MoveTestStep(string connectionId, int id, int position)
    {
        if (InvokeRequired)
        {
            await RunOnInstrumentGroupThread(() => MoveTestStep(connectionId, id, position));
            return;
        }

        if (!HasControl(connectionId))
        {
            throw new Exception(CONTROL_ERROR);
        }

        await m_runner.MoveTestStep(id, position);
    }

    public void ConfigureTestStep(string connectionId, int id, StepConfiguration configuration)
    {
        if (InvokeRequired)
        {
            RunOnInstrumentGroupThread(() => ConfigureTestStep(connectionId, id, configuration));
            return;
        }

        if (!HasControl(connectionId))
        {
            throw new Exception(CONTROL_ERROR);
        }

        m_runner.ConfigureTestStep(id, configuration);
    }

    public void ConfigureStep(string connectionId, int id, StepConfiguration configuration)
    {
        if (InvokeRequired)
        {
            RunOnInstrumentGroupThread(() => ConfigureStep(connectionId, id, configuration));
            return;
        }

        if (!HasControl(connectionId))
        {
            throw new Exception(CONTROL_ERROR);
        }

        m_runner.ConfigureStep(id, configuration);
    }

    /// <summary>
    /// Enabling requires multi-iBA support on every instrument; without it a warning notification
    /// is added and nothing starts. Runner exceptions while starting or stopping become error
    /// notifications and log entries and are not rethrown.
    /// </summary>
    public async Task SetTesting(string connectionId, bool enabled, bool autoConfigureForNextTest)
    {
        if (InvokeRequired)
        {
            await RunOnInstrumentGroupThread(() => SetTesting(connectionId, enabled, autoConfigureForNextTest));
            return;
        }

        if (!HasControl(connectionId))
        {
            throw new Exception(CONTROL_ERROR);
        }

        m_logger?.LogDebug($"[Instrument] Production Mode SetTesting - {enabled}");

        if (enabled)
        {
            if (!IsMultiIbaProductionModeSupported())
            {
                NotificationManager.AddNotification(new Notification(NotificationType.Warning, "Unable to start Production Test", "Multi-iBA Production Testing not supported", "Multi-iBA Production Testing requires that each iBA in the instrument group has a valid feature file. Please contact Gardezo for more information"));
                return;
            }
            try
            {
                await m_runner.StartTesting(autoConfigureForNextTest);
            }
            catch (Exception ex)
            {
                NotificationManager.AddNotification(new Notification(NotificationType.Error, "Could not start Production Test", ex.Message, ""));
                m_logger?.LogError("[Instrument] Could not start Production Test.", ex);
            }
        }
        else
        {
            try
            {
                await m_runner.StopTesting();
            }
            catch (Exception ex)
            {
                NotificationManager.AddNotification(new Notification(NotificationType.Error, "Error while stopping Production Test", ex.Message, ""));
                m_logger?.LogError("[Instrument] Could not stop Production Test.", ex);
            }
        }
    }

    /// <summary>
    /// Unlike most methods here, this and ContinueStepMeasurement call the runner on the caller's
    /// thread without moving to the group thread.
    /// </summary>
    public void NextTestStep(string connectionId)
    {
        if (!HasControl(connectionId))
        {
            throw new Exception(CONTROL_ERROR);
        }

        m_runner.NextStep();
    }

    public void ContinueStepMeasurement(string connectionId)
    {
        if (!HasControl(connectionId))
        {
            throw new Exception(CONTROL_ERROR);
        }

        m_runner.ContinueStepMeasurement();
    }

    /// <summary>
    /// A caller without control is ignored rather than refused with an exception; report placement
    /// follows the per-instrument folder setting.
    /// </summary>
    public void PrintTestReport(string connectionId, string pimUnits, string language, bool detailedFilename, bool generateZipFile)
    {
        if (InvokeRequired)
        {
            RunOnInstrumentGroupThread(() => PrintTestReport(connectionId, pimUnits, language, detailedFilename, generateZipFile));
            return;
        }

        if (!HasControl(connectionId))
        {
            return;
        }
        m_runner.PrintTestReport(pimUnits, language, m_softwareVersion, detailedFilename, generateZipFile, m_bpimServer.SystemConfigurationManager.ReportsUseInstrumentFolders);
    }

    /// <summary>
    /// Stores the result under its id in every map in m_testResults; when there are no maps,
    /// nothing is stored.
    /// </summary>
    private void OnRunnerResultChanged(object sender, ResultEventArgs e)
    {
        if (InvokeRequired)
        {
            RunOnInstrumentGroupThread(() => OnRunnerResultChanged(sender, e));
            return;
        }
        foreach (var clientResults in m_testResults.Values)
        {
            clientResults[e.Id] = e.Result;
        }
    }
    #endregion

    #region Notifications
    public ILevelledLogger ServerLogger => m_serverLogger;
    public ILevelledLogger InstrumentLogger => m_logger;

    public List<Notification> GetNotifications()
    {
        if (InvokeRequired)
        {
            return RunOnInstrumentGroupThread(() => GetNotifications());
        }

        return m_notificationManager.Notifications;
    }

    /// <summary>
    /// Unlike ClearNotifications, a caller without control gets an exception here.
    /// </summary>
    public void AddNotification(string connectionId, Notification notification) 
    {
        if (InvokeRequired)
        {
            RunOnInstrumentGroupThread(() => AddNotification(connectionId, notification));
            return;
        }
        if (!HasControl(connectionId))
        {
            throw new Exception(CONTROL_ERROR);
        }
        m_notificationManager.AddNotification(notification);
    }
    public void RemoveNotification(string connectionId, int id) 
    { if (InvokeRequired)
        {
            RunOnInstrumentGroupThread(() => RemoveNotification(connectionId, id));
            return;
        }
        if (!HasControl(connectionId))
        {
            throw new Exception(CONTROL_ERROR);
        }
        m_notificationManager.RemoveNotification(id);
    }

    /// <summary>
    /// Like PrintTestReport, this returns without effect for a caller without control.
    /// </summary>
    public void ClearNotifications(string connectionId) 
    {
        if (InvokeRequired)
        {
            RunOnInstrumentGroupThread(() => ClearNotifications(connectionId));
            return;
        }
        if (!HasControl(connectionId))
        {
            return;
        }
        m_notificationManager.ClearNotifications();

    }
    #endregion
}
