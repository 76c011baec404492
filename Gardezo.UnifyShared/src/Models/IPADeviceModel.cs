/*
 * Models one measurement instrument reached through a hub client, and exposes its PIM and RTF
 * measurements as observables. ConnectAsync creates a client, or reuses the simulator, attaches
 * the client's event handlers, reads the configuration and calibration details, mirrors the
 * device's notifications into the app's notification manager and starts a one-second background
 * poll. That poll keeps battery, port configuration and RTF accessory properties current. Each
 * measurement observable starts a task when subscribed, which stops the background poll, requests
 * control, configures a mode and polls every 200 ms to emit results. Its finally block then
 * releases the device and restarts polling. RTF operations and PimPal runs pass their results
 * through event handlers into shared fields, so only one of each can run at a time.
 */
using Gardezo.IpaCommon;
using Gardezo.Maths.SpectralAnalysis;
using Gardezo.PimPalClient;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.Platform.ProtoMan;
using Gardezo.UnifyShared.Capabilities;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Notifications;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Notification = Gardezo.UnifyShared.Notifications.Notification;
using NotificationType = Gardezo.UnifyShared.Notifications.NotificationType;
using Range = Gardezo.Platform.Range;
using Sweep = Gardezo.PimPalClient.Sweep;
using SweepProgressEventArgs = Gardezo.PimPalClient.SweepProgressEventArgs;
using InstrumentType = Gardezo.UnifyShared.Enums.InstrumentType;
using System.Diagnostics;

namespace Gardezo.UnifyShared.Models
{
    public class IPADeviceModel : DeviceModel, IPIM, IRTF
    {
        /// <summary>
        /// Target period of the measurement loops. Each loop subtracts the time already spent since
        /// its last poll, so a poll and its processing that take 50 ms are followed by a 150 ms
        /// delay.
        /// </summary>
        private const int UPDATE_INTERVAL_MS = 200;
        /// <summary>
        /// Copied into the client's Timeout_ms only when ConnectAsync builds a real client; the
        /// simulator passed to the second constructor keeps its own settings.
        /// </summary>
        private const int CONNECTION_TIMEOUT_MS = 30000;
        /// <summary>
        /// How long the RTF sweep and calibration tasks wait for m_rtfSweepResultEvent after
        /// polling reports a finished state. When this runs out, the task fails with
        /// SweepInterruptedException and the message "Sweep timed out".
        /// </summary>
        private const int RTF_SWEEP_RESULT_EVENT_TIMEOUT_MS = 20000;

        /// <summary>
        /// The single channel to the device. The simulator constructor sets it, or ConnectAsync
        /// does for real connections. Most members use it without a null check, so they need a
        /// completed connect, or the simulator, first.
        /// </summary>
        private Wellebex.IpaHub.IClient m_client;
        /// <summary>
        /// Configuration read once in ConnectAsync and never refreshed. Band/port pairs, port
        /// configurations, transceivers and battery thresholds are all looked up in it, so those
        /// members need a connection first.
        /// </summary>
        private Configuration m_configuration;
        /// <summary>
        /// Cancels the background poll loop. StartPolling replaces it with a new source on each
        /// call, and StopPolling cancels the current one.
        /// </summary>
        private CancellationTokenSource m_cts;
        /// <summary>
        /// The running background poll loop. StopPolling blocks on it, so once StopPolling returns
        /// no background poll competes with a measurement loop.
        /// </summary>
        private Task m_pollingTask;
        /// <summary>
        /// Written by OnRlCheckFailed and cleared just before each test or sweep starts. The
        /// measurement tasks throw it when they find it set, so observers get a
        /// RlCheckFailedException instead of a generic interruption.
        /// </summary>
        private RlCheckFailedException m_rlCheckFailedException;

        /// <summary>
        /// Manual-reset signal for the end of an RTF sweep or calibration. It is reset before each
        /// start and set by OnRtfSweepResult or OnRlCheckFailed. A task waits on it after its poll
        /// loop sees a finished state.
        /// </summary>
        private ManualResetEvent m_rtfSweepResultEvent = new ManualResetEvent(false);
        /// <summary>
        /// The last RTF result delivered by the client. It is read only after the event fires and
        /// after the RL-failure check, because an RL failure sets the event without replacing these
        /// arguments.
        /// </summary>
        private RtfSweepResultEventArgs m_rtfSweepResultEventArgs;

        public ResultCollection PimPalResults;

        /// <summary>
        /// Known ways to reach this device, keyed by connection type. ConnectAsync reads the entry
        /// for the current ConnectionType to get its transport, and OnDisconnected checks it for a
        /// Wifi entry.
        /// </summary>
        public SortedList<ConnectionType, ConnectionInfo> ConnectionOptions { get; } = new SortedList<ConnectionType, ConnectionInfo>();

        private int _portConfigurationId;

        /// <summary>
        /// Shared estimator used for the "standard" distance profile. Each distance calculation
        /// sets MeasDataType before use, so the PIM and return-loss paths can reuse this one
        /// instance.
        /// </summary>
        private PeriodogramEstimator PeriodogramEstimator { get; } = new PeriodogramEstimator(DataType.RETURN_LOSS, 0.82);
        /// <summary>
        /// Shared estimator used for the "enhanced" distance profile. As with the periodogram, its
        /// data type is set on each call rather than fixed at construction.
        /// </summary>
        private ModifiedCovarianceEstimator ModifiedCovarianceEstimator { get; } = new ModifiedCovarianceEstimator(DataType.RETURN_LOSS, 0.82);
        /// <summary>
        /// State of the current PimPal run. IPIM.PimPalSweep sets the configuration, the sweep list
        /// and the index, and OnPimPalSweepResult advances the index from the client's result
        /// events. Because these fields hold one run, a new call replaces any run in progress.
        /// </summary>
        private CharacterisationConfiguration m_pimPalConfiguration;
        private List<(SweepType, Sweep)> m_pimPalSweeps;
        private int m_pimPalSweepIndex;
        /// <summary>
        /// Observer of the current PimPal run. The client's progress and result event handlers push
        /// into it.
        /// </summary>
        private IObserver<PIMPimPalResult> m_pimPalSweepObserver;
        /// <summary>
        /// Observer of the current RTF calibration-date update. SetRtfCalibrationDate stores it,
        /// and the client's progress and completion events push into it.
        /// </summary>
        private IObserver<RTFCalibrationUpdateResult> m_rtfCalUpdateObserver;

        /// <summary>
        /// Device notification id mapped to the app notification made from it. TryAdd ignores an id
        /// that is already present and TryRemove ignores an unknown one, so the same notification
        /// arriving twice, or a stray removal, has no effect.
        /// </summary>
        private ConcurrentDictionary<int, Notification> Notifications { get; } = new ConcurrentDictionary<int, Notification>();

        /// <summary>
        /// Builds a model for a device found through connectionInfo. The entry is stored under its
        /// connection type, and that type becomes the current one, so ConnectAsync can find the
        /// transport. The identifier and model here are replaced by the device's own values on
        /// connect.
        /// </summary>
        public IPADeviceModel(ConnectionInfo connectionInfo)
        {
            Identifier                          = connectionInfo.Identifier;
            DeviceType                          = DeviceType.Ipa;
            InstrumentModel                     = connectionInfo.Model;             // Model will be updated when we connect to the device.
            ConnectionOptions[connectionInfo.Type] = connectionInfo;
            ConnectionType                      = connectionInfo.Type;
            PimPalResults                       = null;
        }

        /// <summary>
        /// Builds a model backed by a simulator. The simulator becomes the client straight away,
        /// and the Simulation connection type makes ConnectAsync skip creating a hub client. It
        /// therefore never looks in ConnectionOptions, which stays empty for this constructor.
        /// </summary>
        public IPADeviceModel(string identifier, string model, IPASimulator ipaSimulator)
        {
            Identifier = identifier;
            InstrumentModel = model;    // Model will be updated when we connect to the device.
            m_client = ipaSimulator;
            ConnectionType = ConnectionType.Simulation;
        }

        public override void Dispose()
        {

        }

        public override InstrumentType InstrumentType => InstrumentType.IPA;

        /// <summary>
        /// A new list is built on every read, so callers may change the returned list without
        /// affecting this model.
        /// </summary>
        public override List<MeasurementType> SupportedMeasurementTypes => new List<MeasurementType>
        {
            MeasurementType.PIM,
            MeasurementType.ReturnLoss,
            MeasurementType.DTP,
            MeasurementType.DTF,
            MeasurementType.Spectrum
        };

        public Configuration Configuration => m_configuration;

        /// <summary>
        /// Written only by the background poll loop, through the base class Set helper. The setter
        /// is private, so outside code only reads the port configuration last reported by the
        /// device.
        /// </summary>
        public int PortConfigurationId
        {
            get => _portConfigurationId;
            private set => Set(ref _portConfigurationId, value);
        }

        /// <summary>
        /// Looks up a matching instrument by model plus core and state configuration names. When
        /// either name is blank or whitespace, the build string is used in its place, so an empty
        /// CoreConf sends Build as the second argument. It needs m_configuration, so it must be
        /// called only after ConnectAsync.
        /// </summary>
        public override bool TryGetInstrumentByConfiguration(out Instrument instrument)
        {
            return AppResources.InstrumentManager.TryGetIpaByConfiguration(m_configuration.Model,
                                                                              string.IsNullOrWhiteSpace(m_configuration.CoreConf) ?
                                                                                  m_configuration.Build : m_configuration.CoreConf,
                                                                              string.IsNullOrWhiteSpace(m_configuration.StateConf) ?
                                                                                  m_configuration.Build : m_configuration.StateConf, out instrument);
        }

        public override IEnumerable<NimbusCommon.Models.Feature> Features => Enumerable.Empty<NimbusCommon.Models.Feature>();

        /// <summary>
        /// Runs the whole connect sequence on a thread-pool task. The order matters: create the
        /// client, attach handlers, open, read configuration and calibration, import notifications,
        /// start polling, then mark the device connected. Any exception faults the returned task
        /// before State becomes Connected.
        /// </summary>
        public override Task ConnectAsync()
        {
            return Task.Run(() =>
            {
                if (ConnectionType != ConnectionType.Simulation)
                {
                    m_client = new Wellebex.IpaHub.Client(ConnectionOptions[ConnectionType].Transport)
                    {
                        Timeout_ms = CONNECTION_TIMEOUT_MS
                    };
                }

                // The handlers are attached before Open, so events raised as soon as the
                // connection is open reach this model.
                m_client.Disconnected                += OnDisconnected;
                m_client.NotificationAdded           += OnNotificationAdded;
                m_client.NotificationRemoved         += OnNotificationRemoved;
                m_client.NotificationsCleared        += OnNotificationsCleared;
                m_client.SettingsChanged             += OnSettingsChanged;
                m_client.RlCheckFailed               += OnRlCheckFailed;
                m_client.PimPalConnected             += OnPimPalConnected;
                m_client.PimPalDisconnected          += OnPimPalDisconnected;
                m_client.PimPalSweepProgress         += OnPimPalSweepProgress;
                m_client.PimPalSweepResult           += OnPimPalSweepResult;
                m_client.RtfSweepResult              += OnRtfSweepResult;
                m_client.RtfCalibrationUpdated       += OnRtfCalibrationUpdated;
                m_client.RtfCalUpdateProgress        += OnRtfCalUpdateProgress;

                m_client.Open();

                m_configuration                     = m_client.GetConfiguration();
                InstrumentModel                     = m_configuration.Model;
                Identifier                          = m_configuration.SerialNumber;
                // Keeps the second '/'-separated part of the software version, so "a/b/c" yields
                // "b". A version string without '/' throws here and fails the connect.
                FirmwareVersion                     = m_client.SoftwareVersion.Split('/')[1];
                CalibrationDate                     = m_client.GetCalDate();
                CalibrationDueDate                  = m_client.GetCalDueDate();
                CalibrationSignature                = m_client.GetCalSignature();
                CalibrationSignatureIsValid         = m_client.GetCalSignatureIsValid();
                // These calibration reads repeat the ones in RefreshCalibrationDates, so both
                // places must stay in step.
                CalibrationEventId                  = m_client.GetCalEventId();      // Cal event ID may be null if not set
                IsSoundOn                           = m_client.GetSettings().BeeperEnable;

                //
                // Gather all the current notifications from the iPA via Unify's own Notifications mechanism.
                // These notifications will get updated in real-time since if subscribes to iPA's notification events.
                //
                foreach (Gardezo.IpaCommon.Notification n in m_client.GetAllNotifications())
                {
                    // Notifications already present at connect are marked as not needing a dialog,
                    // so OnNotificationAdded routes them to AddBackgroundNotification. Using the
                    // same handler as the live event means TryAdd drops any that the event also
                    // delivers.
                    n.DisplayDialog = false;
                    OnNotificationAdded(n);
                }
                // An app-wide clear is forwarded to the device through OnAppNotificationsCleared.
                // OnDisconnected detaches this handler again.
                AppResources.NotificationManager.NotificationsCleared += OnAppNotificationsCleared;

                // Polling starts before State becomes Connected. Measurement tasks restart polling
                // in their finally blocks only while State is Connected.
                StartPolling();

                State = DeviceState.Connected;
                OnIpaConnect();
            });
        }

        /// <summary>
        /// Only closes the client. The teardown of handlers, notifications and polling happens in
        /// OnDisconnected, when the client raises its Disconnected event. With no client yet, the
        /// task just completes.
        /// </summary>
        public override Task DisconnectAsync(bool turnOff)
        {
            return Task.Run(() =>
            {
                m_client?.Close();
            });
        }

        /// <summary>
        /// Tears down a connection when the client reports it closed. The steps run in order:
        /// report Disconnecting, raise IpaDisconnected, detach the client handlers, remove the
        /// mirrored notifications, stop the background poll, then report Disconnected.
        /// </summary>
        private void OnDisconnected(object sender, EventArgs e)
        {
            State = DeviceState.Disconnecting;
            OnIpaDisconnect();

            // ConnectAsync attaches thirteen handlers and only these ten are detached here. The
            // three RTF handlers stay attached to this client.
            m_client.Disconnected                -= OnDisconnected;
            m_client.NotificationAdded           -= OnNotificationAdded;
            m_client.NotificationRemoved         -= OnNotificationRemoved;
            m_client.NotificationsCleared        -= OnNotificationsCleared;
            m_client.SettingsChanged             -= OnSettingsChanged;
            m_client.RlCheckFailed               -= OnRlCheckFailed;
            m_client.PimPalConnected             -= OnPimPalConnected;
            m_client.PimPalDisconnected          -= OnPimPalDisconnected;
            m_client.PimPalSweepProgress         -= OnPimPalSweepProgress;
            m_client.PimPalSweepResult           -= OnPimPalSweepResult;

            // Removes this device's mirrored notifications from the app manager before the
            // app-level clear handler is detached, so no stale entries stay visible after
            // disconnect.
            OnNotificationsCleared();
            AppResources.NotificationManager.NotificationsCleared -= OnAppNotificationsCleared;

            // Blocks until the background poll loop has ended, so no poll touches the closed
            // client after State becomes Disconnected.
            StopPolling();

            State = DeviceState.Disconnected;

            if (ConnectionOptions.ContainsKey(ConnectionType.Wifi))  // If there what been an attempt to find AOP
                ConnectionType = ConnectionType.Wifi;                // we will report that there is no connection to AOP.
        }

        /// <summary>
        /// Re-reads the same five calibration values that ConnectAsync reads, so calibration
        /// information written to the device later, for example through IPIM.SetCalInfo, shows up
        /// in these properties. It needs an open client.
        /// </summary>
        public void RefreshCalibrationDates()
        {
            CalibrationDate = m_client.GetCalDate();
            CalibrationDueDate = m_client.GetCalDueDate();
            CalibrationSignature = m_client.GetCalSignature();
            CalibrationSignatureIsValid = m_client.GetCalSignatureIsValid();
            CalibrationEventId = m_client.GetCalEventId();      // Cal event ID may be null if not set
        }

        /// <summary>
        /// All three battery thresholds are null until ConnectAsync has read the configuration.
        /// </summary>
        public override double? BatteryWarningPercentage => m_configuration?.Battery.Warning_percent;
        public override double? BatteryRFDisabledPercentage => m_configuration?.Battery.RFDisabled_percent;
        public override double? BatteryShutdownPercentage => m_configuration?.Battery.Shutdown_percent;
        /// <summary>
        /// Asks the device on each read, and only while State is Connected. When not connected, or
        /// when the client throws a remote or transport exception, the result is null rather than
        /// an error.
        /// </summary>
        public override int? UnitOnTime_s
        {
            get
            {
                try
                {
                    if (State == DeviceState.Connected)
                        return m_client.GetTotalUnitOnSeconds();
                }
                catch (Wellebex.IpaHub.RemoteException) { }
                catch (Wellebex.IpaHub.TransportException) { }

                return null;
            }
        }

        /// <summary>
        /// Asks the device to show identification text for timeout_ms. With no client it does
        /// nothing, and remote or transport errors are swallowed, so the task always completes.
        /// </summary>
        public override Task IdentifyAsync(string text, int timeout_ms)
        {
            return Task.Run(() =>
            {
                try
                {
                    m_client?.Identify(text, timeout_ms);
                }
                catch (Wellebex.IpaHub.RemoteException) { }
                catch (Wellebex.IpaHub.TransportException) { }
            });
        }

        /// <summary>
        /// Each simple setting change asks for control first, because the device accepts changes
        /// only from the controlling session. Remote and transport failures are swallowed, so
        /// callers get no sign that a change failed.
        /// </summary>
        public override void SetLocked(bool locked)
        {
            try
            {
                m_client.RequestControl();
                m_client.SetLocked(locked);
            }
            catch (Wellebex.IpaHub.RemoteException) { }
            catch (Wellebex.IpaHub.TransportException) { }
        }

        /// <summary>
        /// The beeper setting is written by name. IsSoundOn is not set here; it changes when the
        /// device echoes the new value through OnSettingsChanged.
        /// </summary>
        public override void SetSoundOn(bool soundOn)
        {
            try
            {
                m_client.RequestControl();
                m_client.SetSetting("BeeperEnable", soundOn);
            }
            catch (Wellebex.IpaHub.RemoteException) { }
            catch (Wellebex.IpaHub.TransportException) { }
        }

        /// <summary>
        /// Asks for control, then asks the device to reset its state. As with the other setters,
        /// failures are ignored.
        /// </summary>
        public override void ResetState()
        {
            try
            {
                m_client.RequestControl();
                m_client.ResetState();
            }
            catch (Wellebex.IpaHub.RemoteException) { }
            catch (Wellebex.IpaHub.TransportException) { }
        }

        /// <summary>
        /// Returns an observable that runs a PIM measurement each time it is subscribed. Disposing
        /// the subscription does nothing, because Disposable.Empty is returned, so only
        /// cancellationToken stops the run. A zero rxSweepStep_kHz selects a fixed-frequency Time
        /// test; any other value selects a swept Pim test that reports whole iterations.
        /// </summary>
        IObservable<PIMPimometerResult> IPIM.PimometerSweep(bool continuous, Product product, string bandPortPairName, double rxSweepStep_kHz, Range txRange1_kHz, Range txRange2_kHz, double powerSetpoint1_dBm, double powerSetpoint2_dBm, double? pimThreshold_dBm, bool checkRl, CancellationToken cancellationToken)
        {
            return Observable.Create<PIMPimometerResult>(obs =>
            {
                Task.Run(async () =>
                {
                    // Set only after RequestControl succeeds, so the finally block switches off
                    // testing only on a device this task actually took over.
                    bool controlling = false;

                    try
                    {
                        // An unknown band/port pair name becomes an ArgumentException, which the
                        // catch below passes to OnError before any device state is touched.
                        if (!m_configuration.BandPortPairs.TryGetValue(bandPortPairName, out var bandPortPair))
                            throw new ArgumentException($"Device {Identifier} does not support {bandPortPairName} band.");

                        var portConfiguration = m_configuration.PortConfigurations[bandPortPair.PortConfigurationId];
                        var tr = m_configuration.Transceivers[portConfiguration.Transceiver];

                        // The requested Tx1 range is clipped to the band's range for this
                        // transceiver with Intersect. No overlap means the request cannot be met,
                        // so the sweep fails before the device is touched.
                        var tx1Freq_kHz = tr.Tx[TransmitterID.Tx1].Bands[bandPortPair.BandName].FrequencyBand_kHz.Intersect(txRange1_kHz);
                        if (tx1Freq_kHz.IsEmpty)
                            throw new ArgumentException($"Invalid Tx1 range: {txRange1_kHz} kHz");

                        var tx2Freq_kHz = tr.Tx[TransmitterID.Tx2].Bands[bandPortPair.BandName].FrequencyBand_kHz.Intersect(txRange2_kHz);
                        if (tx2Freq_kHz.IsEmpty)
                            throw new ArgumentException($"Invalid Tx2 range: {txRange2_kHz} kHz");

                        // A step of exactly 0.0 is the only value that selects Time mode; any
                        // non-zero step, even a tiny one, starts a swept Pim measurement.
                        var mode = (rxSweepStep_kHz == 0.0) ? ModeId.Time : ModeId.Pim;

                        var config = new ModeConfiguration()
                        {
                            Mode = mode,
                            Product = product.Order,
                            BandName = bandPortPair.BandName,
                            PortConfigurationId = portConfiguration.Id,
                            TxEnabled = new Dictionary<TransmitterID, bool>
                            {
                                { TransmitterID.Tx1, true },
                                { TransmitterID.Tx2, true }
                            }
                        };

                        // In Time mode each transmitter is fixed at the start of its clipped
                        // range. In Pim mode the device gets the rx step and the full clipped
                        // ranges to sweep.
                        if (mode == ModeId.Time)
                        {
                            config.TxFrequency_kHz = new Dictionary<TransmitterID, double>
                            {
                                { TransmitterID.Tx1, tx1Freq_kHz.Start },
                                { TransmitterID.Tx2, tx2Freq_kHz.Start }
                            };
                        }
                        else
                        {
                            config.RxSweepStep_kHz = rxSweepStep_kHz;
                            config.TxSweepRange_kHz = new Dictionary<TransmitterID, Range>
                            {
                                { TransmitterID.Tx1, tx1Freq_kHz },
                                { TransmitterID.Tx2, tx2Freq_kHz }
                            };
                        }

                        // The background poll is stopped before taking control, so this loop is
                        // the only caller of Poll during the test. The finally block restarts it.
                        StopPolling();

                        try
                        {
                            m_client.RequestControl();
                            controlling = true;
                        }
                        catch (Wellebex.IpaHub.RemoteException)
                        {
                            // A remote refusal of control is reported as DeviceLockedException, so
                            // callers can tell a device held by another session from a
                            // configuration error.
                            throw new DeviceLockedException(Identifier);
                        }

                        // Max hold is switched off, then the mode and both power setpoints are
                        // set, before ConfigureMode validates the full configuration. Any result
                        // other than Succeeded fails the run with the result type in the message.
                        m_client.SetMaxHoldEnabled(false);
                        m_client.SetMode(mode);
                        m_client.SetTxPowerSetpoint(TransmitterID.Tx1, powerSetpoint1_dBm);
                        m_client.SetTxPowerSetpoint(TransmitterID.Tx2, powerSetpoint2_dBm);

                        var result = m_client.ConfigureMode(config);
                        if (result.Type != ModeConfigurationResultType.Succeeded)
                            throw new Exception($"iPA Mode Configuration Error: {result.Type}");

                        // Sets a 300000 ms test duration on the device.
                        m_client.SetSetting("TestDuration_ms", 300000); // 5 mins

                        // A threshold is written only when one is given; with null, whatever value
                        // the device already has is left in place.
                        if (pimThreshold_dBm != null)
                            m_client.SetSetting("PimThreshold_dBm", (double)pimThreshold_dBm);

                        // Clears any RL failure from an earlier test, so only a failure raised
                        // during this test is thrown by the loop.
                        m_rlCheckFailedException = null;

                        // SetTesting returns whether testing actually started. If it returns
                        // false, the loop never runs and the code after it throws
                        // SweepInterruptedException(Interruption.User), unless the device reported
                        // an interruption.
                        bool testing = m_client.SetTesting(true, true, checkRl);

                        // The loop keeps this state: the device's last reported range, a count of
                        // completed iterations, and an rx step inferred from the first two sample
                        // frequencies. lastFreq_kHz holds the first frequency until the step is
                        // known.
                        Interruption? interruption = null;
                        bool finished = false;
                        Range sweepRange_kHz = null;
                        uint sweepIteration = 0;
                        int step_kHz = 0;
                        int lastFreq_kHz = 0;

                        // The stopwatch is not started before the first pass, so
                        // ElapsedMilliseconds is 0 and the first poll waits the full 200 ms after
                        // testing starts.
                        var sw = new Stopwatch();

                        // The loop ends when the device stops testing, when a single sweep has
                        // completed, or when cancellation is requested. Cancellation during the
                        // delay instead throws TaskCanceledException, which is caught below and
                        // ends the run normally.
                        while (testing && !finished && !cancellationToken.IsCancellationRequested)
                        {
                            // Task.Delay takes the token, so cancelling during the wait throws
                            // TaskCanceledException and skips the rest of the loop body.
                            var sleepTime_ms = UPDATE_INTERVAL_MS - sw.ElapsedMilliseconds;
                            if (sleepTime_ms > 0)
                                await Task.Delay((int)sleepTime_ms, cancellationToken);

                            sw.Restart();

                            // Poll iPA for updated data 
                            IpaMeasurementData pollData = m_client.Poll();

                            // Each poll replaces the testing flag and the interruption. The
                            // interruption from the last poll decides the exception thrown after
                            // the loop.
                            testing = pollData.Data.Testing;
                            interruption = pollData.Data.Interruption;

                            // Did we track a valid measurement type?
                            if (pollData.Measurements.TryGetValue(mode, out var measurement))
                            {
                                // Get any new X Values that have occurred since the last time this function was called
                                if (measurement.XRange != null)
                                    sweepRange_kHz = measurement.XRange;

                                // Every point series of the measurement is processed in turn. Step
                                // inference and iteration counting are shared across series.
                                foreach (var inputPoints in measurement.Points.Values)
                                {
                                    //
                                    // For PIM measurements, the data is indexed by rx frequency.
                                    // For a fixed frequency measurment, we should get a single sample on each poll.
                                    // For a sweep, we should get one or more samples, e.g. for every rx step.
                                    //
                                    // We want to detect the completion of sweep iterations and continous tests for PIM measurements.
                                    // 1. For a fixed frequency, the rx spacing is unknown, but should remain constant between calls to this function.
                                    //      i.e     1.0                 --> This is the first sample
                                    //              1.0, 2.0            --> Step is 1.0.  Last sample is below the test frequency, i.e we haven't yet finished the sweep
                                    //              1.0, 2.0, ... 10.0  --> Step is 1.0.  We have hit the limit of range of the test.  Is this iteration over?
                                    //
                                    //              Until we get a result that is completed in the first poll, we just join all the points of the sweep together.
                                    //              Note that we might get a funky glitch result or two at the start of fixed frequency retunes, so we need to
                                    //              build/display what we get, rather than wait until it is explicitly complete.
                                    //
                                    // 2. For sweep test, we know how step size, so we can guess what the rx frequecnies will be.
                                    //      i.e if (step_kHz == 0) then:
                                    //              1.0                 --> This is the first sample - we can't do anything
                                    //              1.0, 2.0            --> Step is 1.0, we are in the middle of a sweep
                                    //              11.0, 12.0, ... 1.0 --> This is a pathological case.  We are in the middle of a sweep
                                    //
                                    //              Once we can calculate the step size, i.e step_kHz != 0, then:
                                    //                  - if currentRxFreq + step_kHz > end_kHz then we can complete that segment of the sweep.
                                    //

                                    if (mode == ModeId.Time)
                                    {
                                        // Fixed frequency measurement - one point per poll and we assume that this is the start.
                                        foreach (var p in inputPoints)
                                        {
                                            // In Time mode each sample is emitted on its own as an
                                            // incomplete result with a null range and iteration 0.
                                            // The power goes into the real part of a
                                            // ComplexNumber, so p.Y becomes (p.Y, 0).
                                            obs.OnNext(new PIMPimometerResult(
                                                      sweepRange_kHz:    null,
                                                      complete:    false,              // We don't know that it is complete until we restart the sweep.
                                                      sweepIteration:    0,                  // So we should get an iteration of 0 after the completed event
                                                      points: new SortedList<double, ComplexNumber>
                                                        {
                                                            { p.X, new ComplexNumber(p.Y, 0) }
                                                        }));
                                        }
                                    }
                                    else
                                    {
                                        // If we can't track a sweep, don't try to track it, just clear it out each time and we'll
                                        // be getting the complete sweep all the time.
                                        SortedList<double, ComplexNumber> outputPoints = null;

                                        // Samples are collected into a buffer keyed by rx
                                        // frequency, so a frequency repeated within one poll keeps
                                        // only its last value.
                                        foreach (var p in inputPoints)
                                        {
                                            if (outputPoints == null)
                                                outputPoints = new SortedList<double, ComplexNumber>();

                                            outputPoints[p.X] = new ComplexNumber(p.Y, 0);

                                            // Calculate the step size if we haven't calculated it yet using the first two X values we see
                                            if (step_kHz == 0)
                                            {
                                                // The first sample's rounded frequency is
                                                // remembered, and the second sample sets the step.
                                                // For example, 1000.4 then 1100.2 give lastFreq_kHz
                                                // 1000 and step_kHz 100. If the second rounds to the
                                                // same value, the step stays 0 and later samples are
                                                // tried against the first. A first frequency that
                                                // rounds to 0 leaves lastFreq_kHz at 0, so the next
                                                // sample is taken as the first again.
                                                if (lastFreq_kHz == 0)
                                                    lastFreq_kHz = (int)Math.Round(p.X, 0);
                                                else
                                                    step_kHz = (int)(Math.Round(p.X, 0) - lastFreq_kHz);
                                            }

                                            //
                                            // Has the sweep iteration finished?
                                            //
                                            if (step_kHz > 0 && sweepRange_kHz != null && (p.X + step_kHz) > sweepRange_kHz.End)
                                            {
                                                // An iteration ends when one more step would pass
                                                // the sweep end. With end 2000 and step 100, the
                                                // sample at 1950 qualifies because 2050 > 2000,
                                                // while 1900 gives 2000 and does not. The buffer is
                                                // emitted as complete and the iteration count goes
                                                // up. A negative or zero step never satisfies this
                                                // test.
                                                obs.OnNext(new PIMPimometerResult(sweepRange_kHz,
                                                                                  complete: true,
                                                                                  sweepIteration,
                                                                                  outputPoints));

                                                sweepIteration++;
                                                outputPoints = null;

                                                // For a single sweep, finished ends the outer while
                                                // loop at its next check. The break leaves only the
                                                // loop over this series' points.
                                                if (!continuous)
                                                {
                                                    finished = true;
                                                    break;
                                                }
                                            }
                                        }

                                        // Samples received after the last completed iteration in
                                        // this poll are emitted as a partial result for the
                                        // current iteration, so displays update before the
                                        // iteration finishes.
                                        if (sweepRange_kHz != null && outputPoints != null)
                                        {
                                            //
                                            // Send the complete measurement when available
                                            //
                                            obs.OnNext(new PIMPimometerResult(sweepRange_kHz,
                                                                              complete: false,
                                                                              sweepIteration: sweepIteration,
                                                                              outputPoints));
                                            outputPoints = null;
                                        }
                                        outputPoints = null;
                                    }
                                }
                            }

                            // If testing has stopped, then it could be because RL check failed.  If that is the case throw a rl check failed exception
                            // from this thread.  Otherwise check if the sweep was finished by not automatically repeating, if sweepRange_kHz has been set
                            // we know we've sent an final complete signal.
                            if (!testing && m_rlCheckFailedException != null)
                                throw m_rlCheckFailedException;
                        }

                        // An interruption reported by the device takes precedence. Otherwise a
                        // device that stopped testing without reporting one is treated as stopped
                        // by the user. A run that ended because a single sweep finished, or
                        // because of cancellation while still testing, reaches OnCompleted.
                        if (interruption != null)
                            throw new SweepInterruptedException((Interruption)interruption);

                        if (!testing)
                            throw new SweepInterruptedException(Interruption.User);
                    }
                    catch (TaskCanceledException) { }
                    catch (Wellebex.IpaHub.TransportException)
                    {
                        // A lost transport is turned into
                        // SweepInterruptedException(Interruption.Error). The return skips
                        // OnCompleted, but the finally block below still runs first.
                        obs.OnError(new SweepInterruptedException(Interruption.Error, $"Connection to iPA ({Identifier}) has been lost"));
                        return;
                    }
                    catch (Exception ex)
                    {
                        obs.OnError(ex);
                        return;
                    }
                    finally
                    {
                        // Testing is switched off only if this task took control. Errors from a
                        // device that is already gone are swallowed, so polling can still be
                        // restarted.
                        if (controlling)
                        {
                            try
                            {
                                m_client.SetTesting(false, false, false);
                            }
                            catch { }
                        }

                        // Polling is restarted only while still Connected. After a disconnect,
                        // OnDisconnected has already stopped it and it must stay off.
                        if (State == DeviceState.Connected)
                            StartPolling();
                    }

                    obs.OnCompleted();
                });
                // The work has already been handed to a task, so nothing is returned that could
                // stop it on unsubscribe.
                return Disposable.Empty;
            });
        }

        /// <summary>
        /// Returns an observable that runs a receive-only Spectrum sweep each time it is
        /// subscribed. Both transmitter dictionaries are empty. The device is kept awake during the
        /// run, and the finally block always turns StayAwake off and restarts polling, whether or
        /// not the device is still connected or was ever controlled.
        /// </summary>
        IObservable<PIMSpectrometerResult> IPIM.SpectrometerSweep(bool continuous, string bandPortPairName, double rxSweepStep_kHz, CancellationToken cancellationToken)
        {
            return Observable.Create<PIMSpectrometerResult>(obs =>
            {
                Task.Run(async () =>
                {
                    try
                    {
                        if (!m_configuration.BandPortPairs.TryGetValue(bandPortPairName, out var bandPortPair))
                            throw new ArgumentException($"Device {Identifier} does not support {bandPortPairName} band.");

                        var portConfiguration = m_configuration.PortConfigurations[bandPortPair.PortConfigurationId];
                        var tr = m_configuration.Transceivers[portConfiguration.Transceiver];

                        StopPolling();

                        // StayAwake is turned on inside the try, so even a DeviceLockedException
                        // from the next step reaches the finally block that turns it off.
                        m_client.StayAwake(true);

                        try
                        {
                            m_client.RequestControl();
                        }
                        catch (Wellebex.IpaHub.RemoteException)
                        {
                            throw new DeviceLockedException(Identifier);
                        }

                        // Here the mode is set before max hold is switched off, and the result of
                        // ConfigureMode is not inspected.
                        m_client.SetMode(ModeId.Spectrum);
                        m_client.SetMaxHoldEnabled(false);

                        var config = new ModeConfiguration()
                        {
                            Mode = ModeId.Spectrum,
                            BandName = bandPortPair.BandName,
                            PortConfigurationId = portConfiguration.Id,
                            RxSweepStep_kHz = rxSweepStep_kHz,
                            TxFrequency_kHz = new Dictionary<TransmitterID, double>
                            {
                            },
                            TxEnabled = new Dictionary<TransmitterID, bool>
                            {
                            }
                        };

                        m_client.ConfigureMode(config);

                        bool running = true;
                        Range sweepRange_kHz = null;
                        uint sweepIteration = 0;

                        var sw = new Stopwatch();

                        // Unlike the PIM test, this loop has no device testing flag. It runs until
                        // a single sweep completes, cancellation is requested, or an exception is
                        // thrown.
                        while (running && !cancellationToken.IsCancellationRequested)
                        {
                            var sleepTime_ms = UPDATE_INTERVAL_MS - sw.ElapsedMilliseconds;
                            if (sleepTime_ms > 0)
                                await Task.Delay((int)sleepTime_ms, cancellationToken);

                            sw.Restart();

                            // Poll iPA for updated data 
                            IpaMeasurementData pollData = m_client.Poll();

                            // Each poll reports the session that controls the device. A value
                            // different from this client's SessionId means another session took
                            // over, which ends the sweep as a user interruption.
                            if (pollData.Data.CCID != m_client.SessionId)
                            {
                                // iPA overrode our session
                                throw new SweepInterruptedException(Interruption.User);
                            }

                            // Did we track a valid measurement type?
                            if (pollData.Measurements.TryGetValue(config.Mode, out var measurement))
                            {
                                // Get any new X Values that have occurred since the last time this function was called
                                if (measurement.XRange != null)
                                    sweepRange_kHz = measurement.XRange;

                                // Only series 0 is read. The Y values stay real, so the result
                                // holds plain doubles rather than complex numbers.
                                if (measurement.Points.TryGetValue(0, out var inputPoints))
                                {
                                    SortedList<double, double> outputPoints = null;

                                    foreach (var p in inputPoints)
                                    {
                                        if (outputPoints == null)
                                            outputPoints = new SortedList<double, double>();

                                        outputPoints[p.X] = p.Y;

                                        if (sweepRange_kHz != null)
                                        {
                                            //
                                            // Has the sweep iteration finished?
                                            //
                                            if (p.X == sweepRange_kHz.End)
                                            {
                                                // An iteration is complete only when a sample
                                                // frequency equals the range end exactly; with end
                                                // 960000, a sample at 960000 completes it. If no
                                                // sample lands exactly on the end, results stay
                                                // partial and the iteration count never rises.
                                                obs.OnNext(new PIMSpectrometerResult(sweepRange_kHz,
                                                                  complete: true,
                                                                  sweepIteration,
                                                                  outputPoints));

                                                sweepIteration++;
                                                outputPoints = null;

                                                if (!continuous)
                                                {
                                                    running = false;
                                                    break;
                                                }
                                            }
                                        }
                                    }

                                    // Leftover samples from this poll go out as a partial result
                                    // for the current iteration. With continuous set, the next
                                    // iteration starts filling a fresh buffer.
                                    if (sweepRange_kHz != null && outputPoints != null)
                                    {
                                        //
                                        // Send the complete measurement when available
                                        //
                                        obs.OnNext(new PIMSpectrometerResult(sweepRange_kHz,
                                                          complete: false,
                                                          sweepIteration: sweepIteration,
                                                          outputPoints));

                                        outputPoints = null;
                                    }
                                }
                            }
                        }
                    }
                    catch (TaskCanceledException) { }
                    catch (Wellebex.IpaHub.TransportException)
                    {
                        obs.OnError(new SweepInterruptedException(Interruption.Error, $"Connection to iPA ({Identifier}) has been lost"));
                        return;
                    }
                    catch (Exception ex)
                    {
                        obs.OnError(ex);
                        return;
                    }
                    finally
                    {
                        // Always runs, even when no control was gained. If the device has gone,
                        // StayAwake throws here and that exception leaves the task after OnError
                        // has already been called.
                        m_client.StayAwake(false);
                        StartPolling();
                    }

                    obs.OnCompleted();
                });
                return Disposable.Empty;
            });
        }

        /// <summary>
        /// The configuration, sweep list and index are stored when this method is called, not when
        /// the observable is subscribed. The subscription then stores the observer, enters PimPal
        /// mode and starts the first sweep. Progress, results, the following sweeps and completion
        /// all come from the client's events through OnPimPalSweepProgress and OnPimPalSweepResult.
        /// </summary>
        IObservable<PIMPimPalResult> IPIM.PimPalSweep(CharacterisationConfiguration config, List<(SweepType, Sweep)> sweeps, CancellationToken cancellationToken)
        {
            m_pimPalConfiguration = config;
            m_pimPalSweeps = sweeps;
            m_pimPalSweepIndex = 0;

            return Observable.Create<PIMPimPalResult>(obs =>
            {
                m_pimPalSweepObserver = obs;

                Task.Run(() =>
                {
                    try
                    {
                        // Currently iPA VNA sweeps only support one sweep at a time !
                        // We don't check the error in the smart enter/exit function.
                        EnterPimPalMode();

                        // Starts the sweep at index 0. An empty sweep list throws here, and the
                        // catch below leaves PimPal mode and reports the error.
                        m_client.StartPimPalSweep(m_pimPalConfiguration, m_pimPalSweeps[m_pimPalSweepIndex].Item2, m_pimPalSweeps[m_pimPalSweepIndex].Item1);

                        // Cancelling leaves PimPal mode and completes the observer. If the token
                        // is already cancelled, Register runs this callback at once on the current
                        // thread.
                        cancellationToken.Register(() =>
                        {
                            ExitPimPalMode();
                            obs.OnCompleted();
                        });
                    }
                    catch (Exception ex)
                    {
                        // Any failure while entering the mode or starting the first sweep tries to
                        // restore the device before passing the error on.
                        ExitPimPalMode();
                        obs.OnError(ex);
                    }
                });
                return Disposable.Empty;
            });
        }

        /// <summary>
        /// Takes control, then switches to PimPal mode and keeps the device awake. A remote refusal
        /// of control becomes DeviceLockedException, and in that case neither setting is changed.
        /// </summary>
        private void EnterPimPalMode()
        {
            try
            {
                m_client.RequestControl();
            }
            catch (Wellebex.IpaHub.RemoteException)
            {
                throw new DeviceLockedException(Identifier);
            }

            m_client.SetMode(ModeId.PimPal);
            m_client.StayAwake(true);
        }

        /// <summary>
        /// The three calls share one try block, so if StopPimPalSweep throws, the mode and
        /// StayAwake are left as they are. Every error is swallowed.
        /// </summary>
        private void ExitPimPalMode()
        {
            // Exit could be called without a sweep in progress.       
            try
            {
                m_client.StopPimPalSweep();

                m_client.SetMode(ModeId.Manual);
                m_client.StayAwake(false);
            }
            catch { }
        }

        /// <summary>
        /// Converts the progress of one sweep into progress across the whole list. With 4 sweeps,
        /// index 1 and Progress 40, the result is 40/4 + (1/4)*100 = 10 + 25 = 35. Events marked
        /// Finished are ignored; completion is handled by the result handler.
        /// </summary>
        private void OnPimPalSweepProgress(SweepProgressEventArgs e)
        {
            if (!e.Finished)
            {
                // Aggregated Percent Complete of sweeps:
                double percentComplete = ((e.Progress)/ m_pimPalSweeps.Count) + ((((double)m_pimPalSweepIndex) / (double)m_pimPalSweeps.Count) * 100.0);

                // iPA only reports progress for RTF and Analyser Sweeps presently.
                // Give iPA percentage / number of sweeps percentage where we are for that
                // sweep.
                m_pimPalSweepObserver.OnNext(new PIMPimPalResult(percentComplete, null, false));
            }
        }

        // Return Result of pimpal sweeps to the client.
        // Move onto any other sweeps in the collection.
        private void OnPimPalSweepResult(SweepResultEventArgs e)
        {
            // An error reported by the device ends the run through OnError. The mode is not exited
            // on this path and no further sweep is started.
            if (e.Error != null)
            {
                m_pimPalSweepObserver.OnError(new Exception(e.Error));
            }
            else
            {
                // The run is finished when the result belongs to the last sweep; with three sweeps
                // that is index 2.
                var finished = (m_pimPalSweepIndex == m_pimPalSweeps.Count - 1);
                // Chooses the result property that matches the sweep type. The RxNoise types share
                // NoiseFloorResult with NoiseFloor. An unlisted type throws inside this event
                // handler, before anything is sent to the observer.
                Result result = e.SweepType switch
                {
                    SweepType.NoiseFloor => e.NoiseFloorResult,
                    SweepType.RxNoise or SweepType.RxNoiseOpenCircuit => e.NoiseFloorResult,
                    SweepType.ResidualPim => e.ResidualPimResult,
                    SweepType.StandardPim => e.StandardPimResult,
                    SweepType.AnalyserBandpass => e.AnalyserBandpassResult,
                    SweepType.RtfPimBandpass => e.RtfPimBandpassResult,
                    SweepType.RtfRlBandpass => e.RtfRlBandpassResult,
                    _ => throw new Exception($"Unsupported sweep type: {e.SweepType}"),
                };

                // The result is emitted before the mode changes, so the observer sees the last
                // result with finished true before OnCompleted.
                m_pimPalSweepObserver.OnNext(new PIMPimPalResult(null, result, finished));

                // Currently we iterate over suggested sweeps each time
                // we call pimpalsweep on this device. Switch iPA mode on last sweep.

                if (finished)
                {
                    ExitPimPalMode();
                    m_pimPalSweepObserver.OnCompleted();
                }
                else
                {
                    // The index advances before the next sweep starts, so later progress events
                    // are scaled against the sweep now running.
                    m_pimPalSweepIndex++;
                    try
                    {
                        m_client.StartPimPalSweep(
                            m_pimPalConfiguration,
                            m_pimPalSweeps[m_pimPalSweepIndex].Item2,
                            m_pimPalSweeps[m_pimPalSweepIndex].Item1);
                    }
                    catch (Exception ex)
                    {
                        ExitPimPalMode();
                        m_pimPalSweepObserver.OnError(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Requests control before reading the PimPal temperature. A remote refusal becomes
        /// DeviceLockedException instead of returning a value.
        /// </summary>
        double? IPIM.GetPimPalTemperature()
        {
            try
            {
                m_client.RequestControl();
            }
            catch (Wellebex.IpaHub.RemoteException)
            {
                throw new DeviceLockedException(Identifier);
            }

            return m_client?.GetPimPalTemperature();
        }

        /// <summary>
        /// Takes control and then asks the device to check for a connected PimPal. Any
        /// PimPalConnected or PimPalDisconnected events reach callers through the handlers attached
        /// in ConnectAsync.
        /// </summary>
        void IPIM.CheckConnectedPimPal()
        {
            try
            {
                m_client.RequestControl();
            }
            catch (Wellebex.IpaHub.RemoteException)
            {
                throw new DeviceLockedException(Identifier);
            }

            m_client?.CheckConnectedPimPal();
        }

        /// <summary>
        /// Writes calibration information straight through the client without asking for control
        /// first. RefreshCalibrationDates re-reads the stored values.
        /// </summary>
        void IPIM.SetCalInfo(DateTime calDate, DateTime calDueDate, int? calEventId, string signature)
        {
            m_client.SetCalInfo(calDate, calDueDate, calEventId, signature);
        }

        CalData IPIM.GetCalData()
        {
            return m_client.GetCalData();
        }

        /// <summary>
        /// Raised from the client's PimPal events, with the serial number and model. A disconnect
        /// passes a null model.
        /// </summary>
        public event EventHandler<PimPalEventArgs> PimPalConnected;
        public event EventHandler<PimPalEventArgs> PimPalDisconnected;
        /// <summary>
        /// Raised at the end of ConnectAsync and at the start of OnDisconnected.
        /// </summary>
        public event EventHandler<EventArgs> IpaConnected;
        public event EventHandler<EventArgs> IpaDisconnected;

        /// <summary>
        /// Ready and Disconnected are the RTF states that end a sweep or calibration loop. The null
        /// state held before the first poll counts as not finished, so every RTF loop polls at
        /// least once.
        /// </summary>
        private bool isFinishedState(DtpState? state) => (state == DtpState.Ready || state == DtpState.Disconnected);

        /// <summary>
        /// Forwards calibration-update progress to the observer stored by SetRtfCalibrationDate. It
        /// needs that subscription to exist before the device reports progress.
        /// </summary>
        private void OnRtfCalUpdateProgress(int progress)
        {
            Console.WriteLine($"Updating RTF Calibration. Progress: {progress}");
            m_rtfCalUpdateObserver.OnNext(new RTFCalibrationUpdateResult(progress, false, null));
        }

        /// <summary>
        /// Emits a final result carrying the success flag and then completes the stored observer,
        /// whatever the flag's value.
        /// </summary>
        private void OnRtfCalibrationUpdated(bool success)
        {
            Console.WriteLine($"RTF Calibration Updated. Result: {success}");
            m_rtfCalUpdateObserver.OnNext(new RTFCalibrationUpdateResult(null, true, success));
            m_rtfCalUpdateObserver.OnCompleted();
        }

        /// <summary>
        /// Returns an observable that writes RTF calibration dates for the given accessory serial
        /// number. The subscription stores the observer, takes control and sends the request.
        /// Progress and completion arrive later through OnRtfCalUpdateProgress and
        /// OnRtfCalibrationUpdated; cancellation only completes the observer.
        /// </summary>
        IObservable<RTFCalibrationUpdateResult> IRTF.SetRtfCalibrationDate(DateTime calDate, DateTime calDueDate, int? calEventId, string rtfSerialNumber, CancellationToken cancellationToken)
        {
            return Observable.Create<RTFCalibrationUpdateResult>(obs =>
            {
                m_rtfCalUpdateObserver = obs;
                Task.Run(() =>
                {
                    try
                    {
                        try
                        {
                            m_client.RequestControl();
                        }
                        catch (Wellebex.IpaHub.RemoteException)
                        {
                            throw new DeviceLockedException(Identifier);
                        }

                        m_client.SetRtfCalibrationDate(calDate, calDueDate, calEventId, rtfSerialNumber);

                        cancellationToken.Register(() =>
                        {
                            obs.OnCompleted();
                        });

                    }
                    catch (Exception ex)
                    {
                        obs.OnError(ex);
                    }
                });
                return Disposable.Empty;
            });
        }

        byte[] IRTF.GetRtfCalData(string rtfSerialNumber)
        {
            return m_client.GetRtfCalData(rtfSerialNumber);
        }

        /// <summary>
        /// Returns an observable that runs one RTF distance sweep in Dtp mode and starts it as a
        /// DTF measurement. It uses the full band range of both transmitters, fixed 43 dBm power
        /// and the first product of the first RTF entry. While the sweep runs it emits
        /// progress-only results, then one final result with the raw points and the distance
        /// profiles.
        /// </summary>
        IObservable<RTFReflectometerResult> IRTF.ReflectometerSweep(bool continuous, string bandPortPairName, double range_m, double velocityFactor, bool calculateDistanceOnIpa, bool checkRl, CancellationToken cancellationToken)
        {
            return Observable.Create<RTFReflectometerResult>(obs =>
            {
                Task.Run(async () =>
                {
                    bool controlling = false;

                    try
                    {
                        try
                        {
                            if (!m_configuration.BandPortPairs.TryGetValue(bandPortPairName, out var bandPortPair))
                                throw new ArgumentException($"Device {Identifier} does not support {bandPortPairName} band.");

                            var portConfiguration = m_configuration.PortConfigurations[bandPortPair.PortConfigurationId];
                            var tr = m_configuration.Transceivers[portConfiguration.Transceiver];

                            var tx1Freq_kHz = tr.Tx[TransmitterID.Tx1].Bands[bandPortPair.BandName].FrequencyBand_kHz;
                            var tx2Freq_kHz = tr.Tx[TransmitterID.Tx2].Bands[bandPortPair.BandName].FrequencyBand_kHz;

                            // Both setpoints are fixed at 43 dBm. They are written into the mode
                            // configuration and also sent separately through SetTxPowerSetpoint.
                            double powerSetpoint1_dBm = 43.0;
                            double powerSetpoint2_dBm = 43.0;

                            // Takes the first product of the transceiver's first RTF entry. If
                            // either collection is empty, First throws InvalidOperationException,
                            // which reaches OnError.
                            int product = tr.RTF.First().Value.Products.First();

                            var config = new ModeConfiguration()
                            {
                                Mode = ModeId.Dtp,
                                Product = product,
                                BandName = bandPortPair.BandName,
                                PortConfigurationId = bandPortPair.PortConfigurationId,
                                RtfRange_m = range_m,
                                RtfVelocityFactor = velocityFactor,
                                TxEnabled = new Dictionary<TransmitterID, bool>
                                {
                                    { TransmitterID.Tx1, true },
                                    { TransmitterID.Tx2, true }
                                },
                                TxSweepRange_kHz = new Dictionary<TransmitterID, Range>
                                {
                                    { TransmitterID.Tx1, tx1Freq_kHz },
                                    { TransmitterID.Tx2, tx2Freq_kHz }
                                },
                                TxPowerSetpoint_dBm = new Dictionary<TransmitterID, double>
                                {
                                    { TransmitterID.Tx1, powerSetpoint1_dBm },
                                    { TransmitterID.Tx2, powerSetpoint2_dBm }
                                }
                            };

                            StopPolling();

                            try
                            {
                                m_client.RequestControl();
                                controlling = true;
                            }
                            catch (Wellebex.IpaHub.RemoteException)
                            {
                                throw new DeviceLockedException(Identifier);
                            }

                            m_client.SetMaxHoldEnabled(false);
                            m_client.SetMode(ModeId.Dtp);
                            m_client.SetTxPowerSetpoint(TransmitterID.Tx1, powerSetpoint1_dBm);
                            m_client.SetTxPowerSetpoint(TransmitterID.Tx2, powerSetpoint2_dBm);

                            var result = m_client.ConfigureMode(config);
                            if (result.Type != ModeConfigurationResultType.Succeeded)
                                throw new Exception($"iPA Mode Configuration Error: {result.Type}");

                            m_client.SetSetting("TestDuration_ms", 300000); // 5 mins

                            m_rlCheckFailedException = null;

                            // The event is reset just before starting, so a signal left from an
                            // earlier sweep cannot satisfy this sweep's wait.
                            m_rtfSweepResultEvent.Reset();
                            m_client.StartRtfSweep(MeasurementType.DTF, calculateDistanceOnIpa, checkRl);

                            DtpState? state = null;
                            Interruption? interruption = null;
                            SortedList<double, double> standardPoints = null;
                            SortedList<double, double> enhancedPoints = null;

                            var sw = new Stopwatch();

                            // Loops until the device reports the RTF state as Ready or
                            // Disconnected, or cancellation is requested. A cancellation during
                            // the delay throws TaskCanceledException and ends the run normally.
                            while (!isFinishedState(state) && !cancellationToken.IsCancellationRequested)
                            {
                                var sleepTime_ms = UPDATE_INTERVAL_MS - sw.ElapsedMilliseconds;
                                if (sleepTime_ms > 0)
                                    await Task.Delay((int)sleepTime_ms, cancellationToken);

                                sw.Restart();

                                // Poll iPA for updated data 
                                IpaMeasurementData pollData = m_client.Poll();

                                state = pollData.Data.Rtf.State;

                                // Did we track a valid measurement type?
                                if (pollData.Measurements.TryGetValue(ModeId.Dtp, out var measurement))
                                {
                                    // In this DTF sweep, series 1 holds the standard distance
                                    // profile and series 3 the enhanced one. Each poll replaces
                                    // the lists, so only the last poll's profiles are kept. They
                                    // are used only when the distances are calculated on the
                                    // device.
                                    if (measurement.Points.TryGetValue(1, out var inputPoints))
                                    {
                                        standardPoints = new SortedList<double, double>();
                                        foreach (var p in inputPoints)
                                            standardPoints[p.X] = p.Y;
                                    }

                                    if (measurement.Points.TryGetValue(3, out inputPoints))
                                    {
                                        enhancedPoints = new SortedList<double, double>();
                                        foreach (var p in inputPoints)
                                            enhancedPoints[p.X] = p.Y;
                                    }
                                }

                                interruption = pollData.Data.Interruption;

                                // Only progress is sent while sweeping. All point sets stay null
                                // until the final result.
                                obs.OnNext(new RTFReflectometerResult(
                                    progress: pollData.Data.Rtf.Progress,
                                    rtfSweepPoints: null,
                                    standardPoints: null,
                                    enhancedPoints: null));
                            }

                            // After the loop, checks run in a fixed order: cancellation, a device
                            // interruption, the wait for the result event, an RL failure, then an
                            // error in the result. Each failure is thrown, so the first one found
                            // decides what OnError receives.
                            if (cancellationToken.IsCancellationRequested)
                                throw new SweepInterruptedException(Interruption.User);

                            if (interruption != null)
                                throw new SweepInterruptedException((Interruption)interruption);

                            // Blocks this task for up to RTF_SWEEP_RESULT_EVENT_TIMEOUT_MS. The
                            // result event can arrive shortly after the polled state already shows
                            // the sweep finished.
                            if (!m_rtfSweepResultEvent.WaitOne(RTF_SWEEP_RESULT_EVENT_TIMEOUT_MS))
                                throw new SweepInterruptedException(Interruption.Error, "Sweep timed out");

                            if (m_rlCheckFailedException != null)
                                throw m_rlCheckFailedException;

                            if (m_rtfSweepResultEventArgs.Error != null)
                                throw new Exception(m_rtfSweepResultEventArgs.Error);

                            var rtfSweepPoints = m_rtfSweepResultEventArgs.Points;

                            // When the device did not calculate distances, both profiles are
                            // computed here from the raw points and clipped to range_m. This
                            // replaces anything taken from the last poll.
                            if (!calculateDistanceOnIpa)
                                (standardPoints, enhancedPoints) = CalculateRlDistanceResults(rtfSweepPoints, range_m);

                            // A progress of -1.0 marks the result that carries the data.
                            obs.OnNext(new RTFReflectometerResult(
                                    progress: -1.0,
                                    rtfSweepPoints: rtfSweepPoints,
                                    standardPoints: standardPoints,
                                    enhancedPoints: enhancedPoints));
                        }
                        catch (TaskCanceledException) { }
                        catch (Wellebex.IpaHub.TransportException)
                        {
                            obs.OnError(new SweepInterruptedException(Interruption.Error, $"Connection to iPA ({Identifier}) has been lost"));
                            return;
                        }
                        catch (Exception ex)
                        {
                            obs.OnError(ex);
                            return;
                        }
                    }
                    finally
                    {
                        // When control was taken, the sweep is stopped and the device is polled
                        // every 100 ms until the RTF state is Ready or Disconnected, so the next
                        // operation starts from an idle accessory. Any error in this loop is
                        // swallowed.
                        if (controlling)
                        {
                            try
                            {
                                m_client.StopRtfSweep();

                                // Wait for RTF to stop and return to iPA to idle
                                while (!isFinishedState(m_client.Poll().Data.Rtf.State))
                                    await Task.Delay(100);
                            }
                            catch { }
                        }

                        if (State == DeviceState.Connected)
                            StartPolling();
                    }

                    // Reached after a successful run or a cancellation. The error paths return
                    // inside the catch blocks, so they run the finally block but skip this call.
                    obs.OnCompleted();
                });
                return Disposable.Empty;
            });
        }

        /// <summary>
        /// Builds the Dtp mode configuration shared by calibration keys, calibration and the RTF
        /// PIM sweep. It uses the same band lookup and Tx range clipping as the PIM pimometer and
        /// throws ArgumentException on an unknown pair or an empty overlap. Power setpoints, range,
        /// velocity factor and fast zeroing come straight from props.
        /// </summary>
        private ModeConfiguration GetPimometerConfiguration(RTFPimometerProps props)
        {
            if (!m_configuration.BandPortPairs.TryGetValue(props.BandPortPairName, out var bandPortPair))
                throw new ArgumentException($"Device {Identifier} does not support {props.BandPortPairName} band.");

            var portConfiguration = m_configuration.PortConfigurations[bandPortPair.PortConfigurationId];
            var tr = m_configuration.Transceivers[portConfiguration.Transceiver];

            Range tx1Freq_kHz = tr.Tx[TransmitterID.Tx1].Bands[bandPortPair.BandName].FrequencyBand_kHz.Intersect(props.TxRange1_kHz);
            if (tx1Freq_kHz.IsEmpty)
                throw new ArgumentException($"Invalid Tx1 range: {props.TxRange1_kHz} kHz");

            Range tx2Freq_kHz = tr.Tx[TransmitterID.Tx2].Bands[bandPortPair.BandName].FrequencyBand_kHz.Intersect(props.TxRange2_kHz);
            if (tx2Freq_kHz.IsEmpty)
                throw new ArgumentException($"Invalid Tx2 range: {props.TxRange2_kHz} kHz");

            return new ModeConfiguration()
            {
                Mode = ModeId.Dtp,
                Product = props.Product.Order,
                BandName = bandPortPair.BandName,
                PortConfigurationId = portConfiguration.Id,
                RtfRange_m = props.Range_m,
                RtfVelocityFactor = props.VelocityFactor,
                TxEnabled = new Dictionary<TransmitterID, bool>
                {
                    { TransmitterID.Tx1, true },
                    { TransmitterID.Tx2, true }
                },
                TxSweepRange_kHz = new Dictionary<TransmitterID, Range>
                {
                    { TransmitterID.Tx1, tx1Freq_kHz },
                    { TransmitterID.Tx2, tx2Freq_kHz }
                },
                TxPowerSetpoint_dBm = new Dictionary<TransmitterID, double>
                {
                    { TransmitterID.Tx1, props.PowerSetpoint1_dBm },
                    { TransmitterID.Tx2, props.PowerSetpoint2_dBm }
                },
                UseFastRtfZeroing = props.UseFastRtfZeroing
            };
        }

        /// <summary>
        /// Builds the configuration from props and asks the device for its calibration keys.
        /// Configuration errors are thrown straight to the caller, not through an observable.
        /// </summary>
        List<int> IRTF.GetCalibrationKeys(RTFPimometerProps props)
        {
            return m_client.GetDtpCalKeys(GetPimometerConfiguration(props));
        }

        /// <summary>
        /// Returns an observable that runs a Dtp calibration in the same way as the RTF sweeps:
        /// configure, start, poll progress until a finished state, then wait for the result event.
        /// The final result carries only the raw sweep points. Its cleanup switches testing off
        /// with SetTesting instead of StopRtfSweep before waiting for idle.
        /// </summary>
        IObservable<RTFCalibrationResult> IRTF.PimometerCalibrate(RTFPimometerProps props, bool checkRl, CancellationToken cancellationToken)
        {
            return Observable.Create<RTFCalibrationResult>(obs =>
            {
                Task.Run(async () =>
                {
                    bool controlling = false;

                    try
                    {
                        try
                        {
                            var config = GetPimometerConfiguration(props);

                            StopPolling();

                            try
                            {
                                m_client.RequestControl();
                                controlling = true;
                            }
                            catch (Wellebex.IpaHub.RemoteException)
                            {
                                throw new DeviceLockedException(Identifier);
                            }

                            m_client.SetMaxHoldEnabled(false);
                            m_client.SetMode(ModeId.Dtp);
                            m_client.SetTxPowerSetpoint(TransmitterID.Tx1, props.PowerSetpoint1_dBm);
                            m_client.SetTxPowerSetpoint(TransmitterID.Tx2, props.PowerSetpoint2_dBm);

                            var result = m_client.ConfigureMode(config);
                            if (result.Type != ModeConfigurationResultType.Succeeded)
                                throw new Exception($"iPA Mode Configuration Error: {result.Type}");

                            m_client.SetSetting("TestDuration_ms", 300000); // 5 mins

                            m_rlCheckFailedException = null;

                            m_rtfSweepResultEvent.Reset();
                            // Uses the result event reset just above. The calibration's raw points
                            // arrive through OnRtfSweepResult, like an RTF sweep's.
                            m_client.StartDtpCalibration(checkRl);

                            DtpState? state = null;
                            Interruption? interruption = null;

                            var sw = new Stopwatch();

                            while (!isFinishedState(state) && !cancellationToken.IsCancellationRequested)
                            {
                                var sleepTime_ms = UPDATE_INTERVAL_MS - sw.ElapsedMilliseconds;
                                if (sleepTime_ms > 0)
                                    await Task.Delay((int)sleepTime_ms, cancellationToken);

                                sw.Restart();

                                // Poll iPA for updated data 
                                IpaMeasurementData pollData = m_client.Poll();

                                state = pollData.Data.Rtf.State;

                                interruption = pollData.Data.Interruption;

                                // Progress comes from the RTF section of each poll. No point data
                                // is read during calibration.
                                obs.OnNext(new RTFCalibrationResult(
                                    progress: pollData.Data.Rtf.Progress,
                                    rtfSweepPoints: null));
                            }

                            if (cancellationToken.IsCancellationRequested)
                                throw new SweepInterruptedException(Interruption.User);

                            if (interruption != null)
                                throw new SweepInterruptedException((Interruption)interruption);

                            if (!m_rtfSweepResultEvent.WaitOne(RTF_SWEEP_RESULT_EVENT_TIMEOUT_MS))
                                throw new SweepInterruptedException(Interruption.Error, "Sweep timed out");

                            if (m_rlCheckFailedException != null)
                                throw m_rlCheckFailedException;

                            if (m_rtfSweepResultEventArgs.Error != null)
                                throw new Exception(m_rtfSweepResultEventArgs.Error);

                            // The calibration data is the raw point list from the result event,
                            // marked by progress -1.0.
                            obs.OnNext(new RTFCalibrationResult(
                                    progress: -1.0,
                                    rtfSweepPoints: m_rtfSweepResultEventArgs.Points));
                        }
                        catch (TaskCanceledException) { }
                        catch (Wellebex.IpaHub.TransportException)
                        {
                            obs.OnError(new SweepInterruptedException(Interruption.Error, $"Connection to iPA ({Identifier}) has been lost"));
                            return;
                        }
                        catch (Exception ex)
                        {
                            obs.OnError(ex);
                            return;
                        }
                    }
                    finally
                    {
                        if (controlling)
                        {
                            try
                            {
                                // Calibration cleanup switches testing off with SetTesting instead
                                // of StopRtfSweep, then waits for the RTF state to become
                                // finished.
                                m_client.SetTesting(false, false, false);

                                // Wait for RTF to stop and return to iPA to idle
                                while (!isFinishedState(m_client.Poll().Data.Rtf.State))
                                    await Task.Delay(100);
                            }
                            catch { }
                        }

                        if (State == DeviceState.Connected)
                            StartPolling();
                    }

                    obs.OnCompleted();
                });
                return Disposable.Empty;
            });
        }

        /// <summary>
        /// Returns an observable that runs one RTF PIM distance sweep (DTP) using the configuration
        /// built from props. It follows the reflectometer sequence, but here the device profiles
        /// come from series 0 and 2, and local distances use the PIM calculation with
        /// props.Range_m.
        /// </summary>
        IObservable<RTFPimometerResult> IRTF.PimometerSweep(bool continuous, RTFPimometerProps props, bool calculateDistanceOnIpa, bool checkRl, CancellationToken cancellationToken)
        {
            return Observable.Create<RTFPimometerResult>(obs =>
            {
                Task.Run(async () =>
                {
                    bool controlling = false;

                    try
                    {
                        try
                        {
                            var config = GetPimometerConfiguration(props);

                            StopPolling();

                            try
                            {
                                m_client.RequestControl();
                                controlling = true;
                            }
                            catch (Wellebex.IpaHub.RemoteException)
                            {
                                throw new DeviceLockedException(Identifier);
                            }

                            m_client.SetMaxHoldEnabled(false);
                            m_client.SetMode(ModeId.Dtp);
                            m_client.SetTxPowerSetpoint(TransmitterID.Tx1, props.PowerSetpoint1_dBm);
                            m_client.SetTxPowerSetpoint(TransmitterID.Tx2, props.PowerSetpoint2_dBm);

                            var result = m_client.ConfigureMode(config);
                            if (result.Type != ModeConfigurationResultType.Succeeded)
                                throw new Exception($"iPA Mode Configuration Error: {result.Type}");

                            m_client.SetSetting("TestDuration_ms", 300000); // 5 mins

                            m_rlCheckFailedException = null;

                            m_rtfSweepResultEvent.Reset();
                            m_client.StartRtfSweep(MeasurementType.DTP, calculateDistanceOnIpa, checkRl);

                            DtpState? state = null;
                            Interruption? interruption = null;
                            SortedList<double, double> standardPoints = null;
                            SortedList<double, double> enhancedPoints = null;

                            var sw = new Stopwatch();

                            while (!isFinishedState(state) && !cancellationToken.IsCancellationRequested)
                            {
                                var sleepTime_ms = UPDATE_INTERVAL_MS - sw.ElapsedMilliseconds;
                                if (sleepTime_ms > 0)
                                    await Task.Delay((int)sleepTime_ms, cancellationToken);

                                sw.Restart();

                                // Poll iPA for updated data 
                                IpaMeasurementData pollData = m_client.Poll();

                                state = pollData.Data.Rtf.State;

                                // Did we track a valid measurement type?
                                if (pollData.Measurements.TryGetValue(ModeId.Dtp, out var measurement))
                                {
                                    // In this DTP sweep, series 0 holds the standard profile and
                                    // series 2 the enhanced one. This differs from the DTF series
                                    // numbers used by the reflectometer.
                                    if (measurement.Points.TryGetValue(0, out var inputPoints))
                                    {
                                        standardPoints = new SortedList<double, double>();
                                        foreach (var p in inputPoints)
                                            standardPoints[p.X] = p.Y;
                                    }

                                    if (measurement.Points.TryGetValue(2, out inputPoints))
                                    {
                                        enhancedPoints = new SortedList<double, double>();
                                        foreach (var p in inputPoints)
                                            enhancedPoints[p.X] = p.Y;
                                    }
                                }

                                interruption = pollData.Data.Interruption;

                                obs.OnNext(new RTFPimometerResult(
                                    progress: pollData.Data.Rtf.Progress,
                                    rtfSweepPoints: null,
                                    standardPoints: null,
                                    enhancedPoints: null));
                            }

                            if (cancellationToken.IsCancellationRequested)
                                throw new SweepInterruptedException(Interruption.User);

                            if (interruption != null)
                                throw new SweepInterruptedException((Interruption)interruption);

                            if (!m_rtfSweepResultEvent.WaitOne(RTF_SWEEP_RESULT_EVENT_TIMEOUT_MS))
                                throw new SweepInterruptedException(Interruption.Error, "Sweep timed out");

                            if (m_rlCheckFailedException != null)
                                throw m_rlCheckFailedException;

                            if (m_rtfSweepResultEventArgs.Error != null)
                                throw new Exception(m_rtfSweepResultEventArgs.Error);

                            var rtfSweepPoints = m_rtfSweepResultEventArgs.Points;

                            // Local calculation runs only when the device did not calculate
                            // distances. An exception from the periodogram step fails the whole
                            // sweep through OnError.
                            if (!calculateDistanceOnIpa)
                                (standardPoints, enhancedPoints) = CalculatePimDistanceResults(rtfSweepPoints, props.Range_m);

                            obs.OnNext(new RTFPimometerResult(
                                    progress: -1.0,
                                    rtfSweepPoints: rtfSweepPoints,
                                    standardPoints: standardPoints,
                                    enhancedPoints: enhancedPoints));
                        }
                        catch (TaskCanceledException) { }
                        catch (Wellebex.IpaHub.TransportException)
                        {
                            obs.OnError(new SweepInterruptedException(Interruption.Error, $"Connection to iPA ({Identifier}) has been lost"));
                            return;
                        }
                        catch (Exception ex)
                        {
                            obs.OnError(ex);
                            return;
                        }
                    }
                    finally
                    {
                        if (controlling)
                        {
                            try
                            {
                                m_client.StopRtfSweep();

                                // Wait for RTF to stop and return to iPA to idle
                                while (!isFinishedState(m_client.Poll().Data.Rtf.State))
                                    await Task.Delay(100);
                            }
                            catch { }
                        }

                        if (State == DeviceState.Connected)
                            StartPolling();
                    }

                    obs.OnCompleted();
                });
                return Disposable.Empty;
            });
        }

        /// <summary>
        /// Turns raw RTF PIM sweep points into two distance profiles. Frequency, primary power and
        /// phase go to each estimator as parallel lists, and points beyond range_m are dropped.
        /// With range_m 50, a point at 50.0 is kept and one at 50.1 is not. A modified-covariance
        /// failure is logged and leaves the enhanced profile null; a periodogram failure is logged
        /// and rethrown.
        /// </summary>
        private (SortedList<double, double> standardPoints, SortedList<double, double> enhancedPoints) CalculatePimDistanceResults(List<RtfSweepPoint> rtfSweepPoints, double range_m)
        {
            SortedList<double, double> standardPoints = null;
            SortedList<double, double> enhancedPoints = null;

            List<double> frequencyPoints_kHz = rtfSweepPoints.Select(p => p.Frequency_kHz).ToList();
            List<double> powerPoints_dBm = rtfSweepPoints.Select(p => p.PrimaryPower_dBm).ToList();
            List<double> phasePoints_deg = rtfSweepPoints.Select(p => p.Phase_deg).ToList();

            //
            // Modified Covariance Method
            //
            try
            {
                // The data type and zero-pad factor are set on the shared estimator before each
                // use, because the return-loss path sets it to RETURN_LOSS on the same instance.
                ModifiedCovarianceEstimator.Settings.MeasDataType = DataType.PIM;
                ModifiedCovarianceEstimator.Settings.SetOptimalZeroPadFactor(frequencyPoints_kHz, 0.2);
                var result = ModifiedCovarianceEstimator.GetRangeProfile(frequencyPoints_kHz, powerPoints_dBm, phasePoints_deg);
                enhancedPoints = new SortedList<double, double>(result.Points.Count);
                foreach (KeyValuePair<double, double> point in result.Points)
                {
                    if (point.Key <= range_m)
                        enhancedPoints.Add(point.Key, point.Value);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ModifiedCovariance Exception: {ex}");
            }

            //
            // Periodogram
            //
            try
            {
                PeriodogramEstimator.Settings.MeasDataType = DataType.PIM;
                PeriodogramEstimator.Settings.SetOptimalZeroPadFactor(frequencyPoints_kHz, 0.2);
                // This overload takes a fourth argument, which is passed as null here.
                var result = PeriodogramEstimator.GetRangeProfile(frequencyPoints_kHz, powerPoints_dBm, phasePoints_deg, null);
                standardPoints = new SortedList<double, double>(result.Points.Count);
                foreach (KeyValuePair<double, double> point in result.Points)
                {
                    if (point.Key <= range_m)
                        standardPoints.Add(point.Key, point.Value);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Periodogram Exception: {ex}");
                throw;
            }

            return (standardPoints, enhancedPoints);
        }

        /// <summary>
        /// Turns raw RTF return-loss points into the same two distance profiles. Each point's
        /// magnitude and phase are converted to a complex value with EstimatorUtils.ToComplexRL.
        /// Failures are handled as in the PIM version: the enhanced profile becomes null on error,
        /// and a periodogram error is rethrown.
        /// </summary>
        private (SortedList<double, double> standardPoints, SortedList<double, double> enhancedPoints) CalculateRlDistanceResults(List<RtfSweepPoint> rtfSweepPoints, double range_m)
        {
            (SortedList<double, double> standardPoints, SortedList<double, double> enhancedPoints) results;

            List<double> frequencyPoints_kHz = rtfSweepPoints.Select(p => p.Frequency_kHz).ToList();
            List<ComplexNumber> complexPoints = rtfSweepPoints.Select(p => EstimatorUtils.ToComplexRL(p.RefCoMagnitude_dB, p.RefCoPhase_deg)).ToList();

            //
            // Modified Covariance Method
            //
            try
            {
                ModifiedCovarianceEstimator.Settings.MeasDataType = DataType.RETURN_LOSS;
                ModifiedCovarianceEstimator.Settings.SetOptimalZeroPadFactor(frequencyPoints_kHz, 0.2);
                var result = ModifiedCovarianceEstimator.GetRangeProfile(frequencyPoints_kHz, complexPoints);
                results.enhancedPoints = new SortedList<double, double>(result.Points.Count);
                foreach (KeyValuePair<double, double> point in result.Points)
                {
                    if (point.Key <= range_m)
                        results.enhancedPoints.Add(point.Key, point.Value);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ModifiedCovariance Exception: {ex}");
                // Both tuple fields must be assigned before the return. This path sets
                // enhancedPoints to null, and the periodogram path either assigns standardPoints
                // or throws.
                results.enhancedPoints = null;
            }

            //
            // Periodogram
            //
            try
            {
                PeriodogramEstimator.Settings.MeasDataType = DataType.RETURN_LOSS;
                PeriodogramEstimator.Settings.SetOptimalZeroPadFactor(frequencyPoints_kHz, 0.2);
                var result = PeriodogramEstimator.GetRangeProfile(frequencyPoints_kHz, complexPoints);
                results.standardPoints = new SortedList<double, double>(result.Points.Count);
                foreach (KeyValuePair<double, double> point in result.Points)
                {
                    if (point.Key <= range_m)
                        results.standardPoints.Add(point.Key, point.Value);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Periodogram Exception: {ex}");
                throw;
            }

            return results;
        }

        private const double RTF_MAX_DIST_STEP = 0.2;

        /// <summary>
        /// The IRTF properties read fields that only the background poll loop writes. Their values
        /// therefore lag the device by up to one poll interval, and they keep their last values
        /// while polling is stopped for a measurement.
        /// </summary>
        string IRTF.Model => m_rtfModel;
        string IRTF.SerialNumber => m_rtfSerialNumber;
        string IRTF.FirmwareVersion => m_rtfFirmwareVersion;
        DateTime? IRTF.CalDate => m_rtfCalDate;
        DateTime? IRTF.CalDueDate => m_rtfCalDueDate;
        int? IRTF.CalEventId => m_rtfCalEventId;
        bool IRTF.Connected => m_rtfConnected;
        List<int> IRTF.CalibrationKeys => m_rtfCalibrationKeys;


        string m_rtfModel;
        string m_rtfSerialNumber;
        string m_rtfFirmwareVersion;
        DateTime? m_rtfCalDate;
        DateTime? m_rtfCalDueDate;
        int? m_rtfCalEventId;
        bool m_rtfConnected;
        List<int> m_rtfCalibrationKeys;

        /// <summary>
        /// Starts the one-second background poll that mirrors battery, port configuration and RTF
        /// accessory details into properties. A new cancellation source is made on each call, so
        /// StopPolling must run between calls. A lost transport ends the loop quietly. Any other
        /// exception starts a disconnect and then faults the polling task.
        /// </summary>
        private void StartPolling()
        {
            m_cts = new CancellationTokenSource();
            m_pollingTask = Task.Run(async () =>
            {
                while (!m_cts.IsCancellationRequested)
                {
                    try
                    {
                        IpaMeasurementData pollData = m_client.Poll();

                        Charging = pollData.Data.Battery.Charging;
                        BatteryPercentage = pollData.Data.Battery.Percentage;
                        PortConfigurationId = pollData.Data.PortConfigurationId;

                        // The accessory counts as connected in every RTF state except
                        // Disconnected. While it is disconnected, the calibration date, due date
                        // and event id are published as null.
                        bool rtfConnected = pollData.Data.Rtf.State != DtpState.Disconnected;

                        // Each value goes through the named Set overload, so the change is
                        // reported under the IRTF property name rather than the field name.
                        Set(nameof(IRTF.Model), ref m_rtfModel, pollData.Data.Rtf.Model);
                        Set(nameof(IRTF.SerialNumber), ref m_rtfSerialNumber, pollData.Data.Rtf.SerialNumber);
                        Set(nameof(IRTF.FirmwareVersion), ref m_rtfFirmwareVersion, pollData.Data.Rtf.FwVersion);
                        Set(nameof(IRTF.CalDate), ref m_rtfCalDate, rtfConnected ? pollData.Data.Rtf.CalibrationDate : (DateTime?)null);
                        // A due date of 0 ticks is replaced by the calibration date plus one year.
                        // A connected accessory therefore always shows some due date.
                        Set(nameof(IRTF.CalDueDate), ref m_rtfCalDueDate, rtfConnected ? (pollData.Data.Rtf.CalibrationDueDate.Ticks == 0L ? pollData.Data.Rtf.CalibrationDate.AddYears(1) : pollData.Data.Rtf.CalibrationDueDate) : (DateTime?)null);
                        Set(nameof(IRTF.CalEventId), ref m_rtfCalEventId, rtfConnected ? pollData.Data.Rtf.CalibrationEventId : null);
                        Set(nameof(IRTF.Connected), ref m_rtfConnected, rtfConnected);

                        // Keys are compared element by element, and a change is reported only the
                        // first time or when the sequence differs. The list from the poll is
                        // stored as it is.
                        if (m_rtfCalibrationKeys == null || !pollData.Data.Rtf.CalibrationKeys.SequenceEqual(m_rtfCalibrationKeys))
                        {
                            m_rtfCalibrationKeys = pollData.Data.Rtf.CalibrationKeys;
                            RaisePropertyChanged(nameof(IRTF.CalibrationKeys));
                        }
                    }
                    catch (Wellebex.IpaHub.TransportException)
                    {
                        // If we've lost iPA connection, then stop polling.
                        break;
                    }
                    catch (Exception)
                    {
                        // Any other poll failure starts a disconnect. Only DisconnectAsync's task
                        // is awaited, while the teardown itself waits for the client's
                        // Disconnected event.
                        await DisconnectAsync(false);
                        throw;
                    }

                    try
                    {
                        // The one-second wait is cut short by cancellation. The exception is
                        // swallowed and the while condition then ends the loop.
                        await Task.Delay(1000, m_cts.Token);
                    }
                    catch (TaskCanceledException) { }
                }
            });
        }

        /// <summary>
        /// Cancels the loop and blocks the caller until it ends, so a poll already in progress
        /// finishes first. m_pollingTask is not cleared, so a second call cancels again and waits
        /// on an already finished task. Before StartPolling has ever run, the call does nothing.
        /// </summary>
        private void StopPolling()
        {
            if (m_pollingTask != null)
            {
                m_cts.Cancel();
                m_pollingTask.Wait();
            }
        }

        public override bool ConfigOverride => false;

        /// <summary>
        /// Copies a device notification into the app's format and stores it by device id. The
        /// title, summary and details parameters are turned into strings. Only the first copy of an
        /// id goes to the app manager, as a dialog when DisplayDialog is set and as a background
        /// notification otherwise.
        /// </summary>
        private void OnNotificationAdded(Gardezo.IpaCommon.Notification n)
        {
            //
            // Copy Notification from Wellebex's to Unify's format so we can store it in our own collection accessible from Throwback.
            // This object stays around until the notification is removed.
            //
            var notification = new Gardezo.UnifyShared.Notifications.Notification(ConvertNotificationType(n.Type),
                                                                                 n.Title,
                                                                                 n.Summary,
                                                                                 n.Details)
            {
                TitleParameters = n.TitleParameters?.Select(p => p.ToString()).ToArray(),
                SummaryParameters = n.SummaryParameters?.Select(p => p.ToString()).ToArray(),
                DetailsParameters = n.DetailsParameters?.Select(p => p.ToString()).ToArray()
            };

            if (Notifications.TryAdd(n.Id, notification))
            {
                if (n.DisplayDialog)
                {
                    AppResources.NotificationManager.AddNotification(notification);
                }
                else
                {
                    AppResources.NotificationManager.AddBackgroundNotification(notification);
                }
            }
        }

        /// <summary>
        /// Error and Alarm map to the same app types. Every other device type becomes a Message.
        /// </summary>
        private NotificationType ConvertNotificationType(Gardezo.IpaCommon.NotificationType type)
        {
            switch (type)
            {
                case Gardezo.IpaCommon.NotificationType.Error:
                    return NotificationType.Error;
                case Gardezo.IpaCommon.NotificationType.Alarm:
                    return NotificationType.Alarm;
                default:
                    return NotificationType.Message;
            }
        }

        /// <summary>
        /// Removes the app notification only when the device id is known, so unknown or repeated
        /// removals are ignored.
        /// </summary>
        private void OnNotificationRemoved(int id)
        {
            if (Notifications.TryRemove(id, out var notification))
            {
                AppResources.NotificationManager.RemoveNotification(notification);
            }
        }

        /// <summary>
        /// Removes each mirrored notification from the app manager before clearing the dictionary.
        /// Both the device's clear event and OnDisconnected use this.
        /// </summary>
        private void OnNotificationsCleared()
        {
            foreach (var n in Notifications.Values)
            {
                AppResources.NotificationManager.RemoveNotification(n);
            }
            Notifications.Clear();
        }

        /// <summary>
        /// When the user clears notifications in the app, the device is asked to clear its own.
        /// Lack of control or a lost connection is ignored.
        /// </summary>
        private void OnAppNotificationsCleared(object sender, EventArgs e)
        {
            try
            {
                m_client.RequestControl();
                m_client.ClearNotifications();
            }
            catch { }
        }

        /// <summary>
        /// Only BeeperEnable is mirrored, into IsSoundOn. Other settings are ignored, and a value
        /// that is not a bool makes the cast throw.
        /// </summary>
        private void OnSettingsChanged(string property, object value)
        {
            switch (property)
            {
                case "BeeperEnable":
                    IsSoundOn = (bool)value;
                    break;
            }
        }

        /// <summary>
        /// Stores the failure for the running test and sets the RTF result event. This wakes an RTF
        /// wait at once instead of after the timeout, and the RL check then runs before the result
        /// arguments are read.
        /// </summary>
        private void OnRlCheckFailed(RlFailureSource source, List<FrontPort> ports)
        {
            m_rlCheckFailedException = new RlCheckFailedException(Identifier, source, ports);
            m_rtfSweepResultEvent.Set();
        }

        /// <summary>
        /// The arguments are stored before the event is set, so a task woken by the event reads
        /// this result.
        /// </summary>
        private void OnRtfSweepResult(RtfSweepResultEventArgs e)
        {
            m_rtfSweepResultEventArgs = e;
            m_rtfSweepResultEvent.Set();
        }

        /// <summary>
        /// Forwards the client's PimPal connection to PimPalConnected with the serial number and
        /// model. With no subscribers nothing is raised.
        /// </summary>
        private void OnPimPalConnected(string serialNumber, string model)
        {
            PimPalConnected?.Invoke(this, new PimPalEventArgs(serialNumber, model));
        }

        /// <summary>
        /// PimPal disconnection is forwarded to PimPalDisconnected with a null model.
        /// </summary>
        private void OnPimPalDisconnected(string serialNumber)
        {
            PimPalDisconnected?.Invoke(this, new PimPalEventArgs(serialNumber, null));
        }

        /// <summary>
        /// Raised by OnDisconnected after State becomes Disconnecting, before the client handlers
        /// are detached.
        /// </summary>
        private void OnIpaDisconnect()
        {
            IpaDisconnected?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Raised at the end of ConnectAsync, after State becomes Connected.
        /// </summary>
        private void OnIpaConnect()
        {
            IpaConnected?.Invoke(this, new EventArgs());
        }
    }
}
