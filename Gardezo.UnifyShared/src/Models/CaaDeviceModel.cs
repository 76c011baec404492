/*
 * Wraps one Caa instrument as an app device model. The constructor stores the instrument, whose
 * property setter hooks its status, poll, state and battery alarm events, and also subscribes to
 * identity changes, which Dispose removes. When the instrument turns On, OnStateChanged reads
 * device details, merges the feature list and programs purchased features onto the device, reads
 * bandwidths and the sync GUID for IIva devices, and then marks the model Connected. Battery alarm
 * changes replace a single tracked notification. The ICaa, ILoad and ITransmitter members forward
 * to the instrument, mapping sweep results into the app's result types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gardezo.Platform;
using Gardezo.Platform.ProtoMan;
using Gardezo.CaaCore;
using Gardezo.CaaCommon;
using Gardezo.CaaCore.Calibration;
using Gardezo.CaaCore.Enums;
using Gardezo.NimbusCommon.Models;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Notifications;
using Gardezo.UnifyShared.Capabilities;
using Range = Gardezo.Platform.Range;
using Iva = Gardezo.CaaCore.Iva;
using Notification = Gardezo.UnifyShared.Notifications.Notification;
using PowerMeasurement = Gardezo.Platform.Plots.PowerMeasurement;
using NotificationType = Gardezo.UnifyShared.Notifications.NotificationType;

namespace Gardezo.UnifyShared.Models
{
    public class CaaDeviceModel : DeviceModel, ICaa, ILoad, ITransmitter
    {
        /// <summary>
        /// The battery notification currently posted, kept so the next alarm change can remove it
        /// before posting a replacement; null when no alarm is active.
        /// </summary>
        private Notification m_batteryAlarmNotification;
        /// <summary>
        /// Null until the first feature update, so Features yields an empty sequence until then.
        /// </summary>
        private List<Feature> m_features;

        #region Constructors

        public CaaDeviceModel(Caa caa)
        {
            // Assigning through the property setter attaches the instrument's event handlers, so a
            // null argument throws before anything is subscribed.
            Caa = caa ?? throw new ArgumentNullException(nameof(caa));
            Identifier = caa.Identifier;
            DeviceType = caa.DeviceType;
            DeviceBootVersion = caa.DefaultDeviceBootVersion;
            // The first connection option key becomes the default connection type, and
            // DisconnectAsync restores it the same way; First() throws when there are no options.
            ConnectionType = caa.ConnectionOptions.Keys.First();

            AppResources.ConfigurationManager.AppState.Identity.PropertyChanged += OnIdentityPropertyChanged;
        }

        public override void Dispose()
        {
            AppResources.ConfigurationManager.AppState.Identity.PropertyChanged -= OnIdentityPropertyChanged;
        }

        #endregion Constructors

        #region ICaa

        public override InstrumentType InstrumentType => InstrumentType.IVA;

        /// <summary>
        /// Always reports failure with a null instrument.
        /// </summary>
        public override bool TryGetInstrumentByConfiguration(out Instrument instrument)
        {
            instrument = null;
            return false;
        }

        public override List<MeasurementType> SupportedMeasurementTypes => Caa.SupportedMeasurementTypes;

        public override IEnumerable<Feature> Features => m_features ?? Enumerable.Empty<Feature>();

        /// <summary>
        /// A null or empty property name, which means all properties changed, also triggers the
        /// update. Exceptions from the update are not caught in this async void handler.
        /// </summary>
        private async void OnIdentityPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e?.PropertyName) ||
                e.PropertyName == nameof(AppResources.ConfigurationManager.AppState.Identity.DevicePreviewFeatures) ||
                e.PropertyName == nameof(AppResources.ConfigurationManager.AppState.Identity.DevicePurchasedFeatures))
            {
                await UpdateAndProgramFeaturesAsync();
            }
        }

        /// <summary>
        /// Looks up preview and purchased features by Identifier. When connected, it writes any
        /// purchased features the device lacks back to it together with the ones already there. For
        /// example, with programmed [A], preview [B] and purchased [A, C], the device is set to C|A
        /// and the published list becomes [A, B, C]. The local programmed list is not re-read after
        /// writing, so order follows programmed, then preview, then purchased.
        /// </summary>
        private async Task UpdateAndProgramFeaturesAsync()
        {
            bool hasPreviewFeatures = AppResources.ConfigurationManager.AppState.Identity.DevicePreviewFeatures.TryGetValue(Identifier, out var previewFeatures);
            bool hasPurchasedFeatures = AppResources.ConfigurationManager.AppState.Identity.DevicePurchasedFeatures.TryGetValue(Identifier, out var purchasedFeatures);

            List<Feature> programmedFeatures = null;
            if (hasPurchasedFeatures && State == DeviceState.Connected)
            {
                programmedFeatures = GetProgrammedFeatures();
                var unprogrammedFeatures = purchasedFeatures.Where(f => !programmedFeatures.Contains(f)).ToList();
                if (unprogrammedFeatures.Count > 0)
                {
                    await SetProgrammedFeaturesAsync(unprogrammedFeatures.Concat(programmedFeatures).ToList());
                }
            }

            var features = (programmedFeatures ?? Enumerable.Empty<Feature>())
                .Concat(previewFeatures ?? Enumerable.Empty<Feature>())
                .Concat(purchasedFeatures ?? Enumerable.Empty<Feature>())
                .Distinct()
                .ToList();

            // SequenceEqual compares in order, so the same features in a different order still
            // replace the list and raise PropertyChanged.
            if (!Features.SequenceEqual(features))
            {
                m_features = features;
                RaisePropertyChanged(nameof(Features));
            }
        }

        /// <summary>
        /// Keeps every named Features value whose bits are all set in the device mask, so combined
        /// members match when all their bits are present and a zero-valued member would always
        /// match. Each match is converted by name, so Feature needs a member with the same name or
        /// Enum.Parse throws.
        /// </summary>
        private List<Feature> GetProgrammedFeatures()
        {
            Features features = Caa.GetFeatures();
            return ((Features[])Enum.GetValues(typeof(Features)))
                .Where(x => (x & features) == x)
                .Select(x => (Feature)Enum.Parse(typeof(Feature), x.ToString()))
                .ToList();
        }

        /// <summary>
        /// Converts by name and ORs the values, e.g. [C, A] gives C|A. Aggregate without a seed
        /// throws on an empty list, and the only caller passes a non-empty one.
        /// </summary>
        private async Task SetProgrammedFeaturesAsync(List<Feature> programmedFeatures)
        {
            Features features = programmedFeatures
                .Select(x => (Features)Enum.Parse(typeof(Features), x.ToString()))
                .Aggregate((a, b) => a | b);
            await Caa.SetFeaturesAsync(features);
        }

        public Caa Caa
        {
            get => m_caa;
            // Detaches the handlers from the previous instrument before attaching them to the new
            // one, so each instrument holds at most one set of this model's handlers.
            private set
            {
                if (m_caa != null)
                {
                    m_caa.StatusUpdate -= OnStatusUpdate;
                    m_caa.PollDataReceived -= OnPollDataReceived;
                    m_caa.StateChanged -= OnStateChanged;
                    m_caa.BatteryWarningAlarm.IsAlarmingChanged -= OnBatteryAlarmChanged;
                    m_caa.BatteryShutdownAlarm.IsAlarmingChanged -= OnBatteryAlarmChanged;
                }
                m_caa = value;
                if (m_caa != null)
                {
                    m_caa.StatusUpdate += OnStatusUpdate;
                    m_caa.PollDataReceived += OnPollDataReceived;
                    m_caa.StateChanged += OnStateChanged;
                    m_caa.BatteryWarningAlarm.IsAlarmingChanged += OnBatteryAlarmChanged;
                    m_caa.BatteryShutdownAlarm.IsAlarmingChanged += OnBatteryAlarmChanged;
                }
            }
        }

        /// <summary>
        /// Runs only while an IIva device is On. It compares the device's sync GUID with the
        /// Syncer's and sets InSync to null when the query fails.
        /// </summary>
        private async void OnSynced(object sender, EventArgs e)
        {
            if (State == DeviceState.Connected)
            {
                try
                {
                    var sg = await Caa.GetSyncGuidAsync();
                    InSync = sg == Syncer.SyncGuid;
                }
                catch
                {
                    InSync = null;
                }
            }
        }

        #endregion

        #region CaaModel properties

        public CaaState CaaState => Caa.State;

        public CaaReferencePlaneData ReferencePlane => Caa.ReferencePlane;

        /// <summary>
        /// Handlers are attached directly to the instrument's event, not stored on this model.
        /// </summary>
        public event EventHandler<ChangeEventArgs<CalStatus>> ReferencePlaneStatusChanged
        {
            add { Caa.ReferencePlaneStatusChanged += value; }
            remove { Caa.ReferencePlaneStatusChanged -= value; }
        }

        public TransometerData TransometerCalibration => Caa.TransometerCalibration;

        /// <summary>
        /// Set only for IIva devices when the state turns On; stays null for others.
        /// </summary>
        public double? IFBandwidth_kHz { get; set; }

        public double? HalfPowerBandwidth_kHz { get; set; }

        #endregion

        #region CaaModel methods

        /// <summary>
        /// Builds a new calibrator on every call.
        /// </summary>
        public CaaOslCalibrator GetOslCalibrator()
        {
            return new CaaOslCalibrator(Caa);
        }

        #endregion

        #region Caa event handlers

        private void OnStatusUpdate(Caa sender, string description, int progress)
        {
            // Converts percent to a 0 to 1 fraction, e.g. 45 becomes 0.45.
            LoadingProgress = progress / 100.0;
        }

        /// <summary>
        /// Copies charging state and battery level from the latest poll data.
        /// </summary>
        private void OnPollDataReceived(object sender, EventArgs e)
        {
            Charging = Caa.Info.Charging;
            BatteryPercentage = Caa.Info.BatteryPercentage;
        }

        public string DeviceBootVersion
        {
            get => m_deviceBootVersion;
            set => Set(ref m_deviceBootVersion, value);
        }

        /// <summary>
        /// Reads the device details in sequence. A ConnectionException part way leaves the earlier
        /// properties updated and State unchanged, while other exceptions escape this async void
        /// handler. CaaState change notification is raised for every transition, including after a
        /// caught failure.
        /// </summary>
        private async void OnStateChanged(Caa device, CaaState from, CaaState to)
        {
            if (to == CaaState.On)
            {
                try
                {
                    InstrumentModel = await device.GetModelNumberAsync();
                    DeviceBootVersion = await device.GetDeviceBootVersionAsync();
                    Build = await device.GetBuildStandardAsync();
                    FirmwareVersion = device.FirmwareVersionInfo.SoftwareVersion;
                    CalibrationDate = device.FactoryCalibration.CalDate;
                    CalibrationDueDate = device.FactoryCalibration.DueDate;
                    CalibrationSignature = "";
                    // This runs before State is set to Connected below, so features are programmed
                    // here only if State already reads Connected. Otherwise the merged list is
                    // just published.
                    await UpdateAndProgramFeaturesAsync();
                    if (device is Iva.IIva)
                    {
                        IFBandwidth_kHz = (double)await device.Receiver.GetIFBandwidthAsync_kHz();
                        HalfPowerBandwidth_kHz = (double)await device.Receiver.GetHalfPowerBandwidthAsync_kHz();
                        // The sync handler stays subscribed while the device is On and is removed
                        // on the Off transition.
                        Syncer.Synced += OnSynced;
                        var sg = await device.GetSyncGuidAsync();
                        InSync = sg == Syncer.SyncGuid;
                    }
                    State = DeviceState.Connected;
                }
                catch (ConnectionException) { }
            }
            else if (to == CaaState.Off)
            {
                // After power-off, sync state is unknown.
                Syncer.Synced -= OnSynced;
                InSync = null;
            }
            RaisePropertyChanged(nameof(CaaState));
        }

        /// <summary>
        /// Removes the old notification, then posts one for the highest active alarm, shutdown
        /// before warning. On shutdown, the device is disconnected with turnOff true first, which
        /// marks the still-referenced old notification clearable before the new one replaces it.
        /// </summary>
        private async void OnBatteryAlarmChanged(object sender, EventArgs e)
        {
            var oldNotification = m_batteryAlarmNotification;
            if (oldNotification != null)
            {
                AppResources.NotificationManager.RemoveNotification(oldNotification);
            }

            if (Caa.BatteryShutdownAlarm.IsAlarming)
            {
                await AppResources.DeviceManager.DisconnectAsync(Identifier, true);
                m_batteryAlarmNotification = new Notification(NotificationType.BatteryCritical, Strings.T("BatteryCritical"), Strings.T("BatteryCriticalMessage", Identifier))
                {
                    IsClearable = false,
                };
            }
            else if (Caa.BatteryWarningAlarm.IsAlarming)
            {
                m_batteryAlarmNotification = new Notification(NotificationType.BatteryWarning, Strings.T("BatteryLow"), Strings.T("BatteryLowMessage", Identifier, Caa.Info.BatteryPercentage, Caa.BatteryShutdownAlarm.Range.Start))
                {
                    IsClearable = false,
                };
            }
            else
            {
                m_batteryAlarmNotification = null;
            }

            if (m_batteryAlarmNotification != null)
            {
                AppResources.NotificationManager.AddBackgroundNotification(m_batteryAlarmNotification);
                // Pops an alert when there was no previous notification, when the previous one was
                // clearable, or when a warning escalates to critical. For example, a first warning
                // pops, a repeated warning over a non-clearable warning does not, and a following
                // critical alarm pops again.
                if ((oldNotification?.IsClearable != false) ||
                    ((oldNotification?.Type == NotificationType.BatteryWarning) && (m_batteryAlarmNotification.Type == NotificationType.BatteryCritical)))
                {
                    AppResources.Popupper?.Alert(m_batteryAlarmNotification.Title, m_batteryAlarmNotification.Summary, "Ok");
                }
            }
        }

        #endregion

        #region DeviceModel methods and properties

        /// <summary>
        /// Reports false when there is no instrument.
        /// </summary>
        public override bool ConfigOverride => Caa?.ConfigOverride ?? false;

        public override async Task ConnectAsync()
        {
            // The firmware entry is keyed by device type and the boot version read from the device
            // at connect time, and its second item is passed. The connection option comes from the
            // currently selected ConnectionType.
            await m_caa.ConnectAsync(
                m_caa.ConnectionOptions[ConnectionType],
                AppResources.DeviceManager.Firmware[(m_caa.DeviceType, await m_caa.GetDeviceBootVersionAsync())].Item2,
                true);
        }

        public override async Task DisconnectAsync(bool turnOff)
        {
            await Caa.DisconnectAsync(turnOff);

            //If disconnecting because device turned off, don't mess with connection options
            if (!turnOff)
            {
                var options = m_caa.ConnectionOptions.Keys;
                if (options.Any()) //Just in case connection options are empty
                {
                    ConnectionType = options.First();    //Set default ConnectionType
                }
            }

            //if the device is turned off due to low battery, make the notification clearable again
            if (m_batteryAlarmNotification != null)
            {
                m_batteryAlarmNotification.IsClearable = true;
            }
        }

        /// <summary>
        /// Created lazily by IdentifyAsync as a one-shot timer that clears IsIdentifying.
        /// </summary>
        private Timer m_timer;
        private string m_deviceBootVersion;
        private Caa m_caa;

        public override async Task IdentifyAsync(string text, int timeout_ms)
        {
            if (m_timer == null)
            {
                // Starts disarmed: due time and period are both infinite.
                m_timer = new Timer((state) => { IsIdentifying = false; }, null, Timeout.Infinite, Timeout.Infinite);
            }

            try
            {
                // Failures are swallowed so IsIdentifying still follows timeout_ms. The ushort
                // cast keeps only the low 16 bits in an unchecked context, e.g. 70000 becomes
                // 4464.
                await Caa.IdentifyAsync((ushort)timeout_ms);
            }
            catch
            {
            }

            if (timeout_ms > 0)
            {
                IsIdentifying = true;
                // Fires once after timeout_ms; calling again before then restarts the countdown.
                m_timer.Change(timeout_ms, Timeout.Infinite);
            }
            else
            {
                IsIdentifying = false;
            }
        }

        public override void SetLocked(bool locked)
        {
        }

        public override void SetSoundOn(bool soundOn)
        {
        }

        public override void ResetState()
        {
        }

        #endregion

        #region ICaa

        /// <summary>
        /// FromAsync runs the setup when the observable is subscribed, and SelectMany then streams
        /// that sweep. Calibrated results are used when non-empty, otherwise the raw results are
        /// used.
        /// </summary>
        IObservable<CaaReflectometerResult> ICaa.ReflectometerSweep(bool continuous, List<Range> ranges_kHz, int numPoints, CancellationToken cancellationToken)
        {
            return Observable.FromAsync(() => { return Caa.Reflectometer.SetupMeasurementSweepAsync(continuous, ranges_kHz, numPoints); })
                .SelectMany(_ => Caa.Reflectometer.Sweep(cancellationToken)
                .Select(r => new CaaReflectometerResult(
                    r.SweepRange_kHz,
                    r.Complete,
                    r.SweepIteration,
                    r.CalibratedResults.Count > 0 ? r.CalibratedResults : r.Results)));
        }

        IObservable<CaaSpectrometerResult> ICaa.SpectrometerSweep(bool continuous, Range range_kHz, int numPoints, PreampMode preampMode, List<PowerMeasurement> powerMeasurements, LoInjectionSide? injectionSide, bool simpleData, bool pimFinder, CancellationToken cancellationToken)
        {
            // The support check throws at call time, before any observable is returned.
            if (!Caa.SupportedMeasurementTypes.Contains(MeasurementType.Spectrum))
            {
                throw new System.InvalidOperationException("The selected device does not support spectrum monitor measurements");
            }

            return Observable.FromAsync(() => { return Caa.Spectrometer.SetupMeasurementSweepAsync(continuous, range_kHz, numPoints, -1, preampMode, powerMeasurements, injectionSide, simpleData, pimFinder); })
                .SelectMany(_ => Caa.Spectrometer.Sweep(cancellationToken)
                .Select(r => new CaaSpectrometerResult(
                    r.SweepRange_kHz,
                    r.Complete,
                    r.SweepIteration,
                    r.Results,
                    r.IFBandwidth_kHz,
                    r.HalfPowerBandwidth_kHz)));
        }

        IObservable<CaaTransometerResult> ICaa.TransometerSweep(bool continuous, Range range_kHz, IList<ICaa> rxCaas, int numPoints, CancellationToken cancellationToken)
        {
            if (!Caa.SupportedMeasurementTypes.Contains(MeasurementType.Transmission))
            {
                throw new InvalidOperationException("The selected device does not support transometer measurements");
            }
            // Unlike the other sweeps, setup happens at call time, not on subscription. Each
            // receiver must be a CaaDeviceModel, or the cast throws InvalidCastException.
            Caa.Transometer.SetupMeasurementSweep(continuous, range_kHz, rxCaas.Select(x => ((CaaDeviceModel)x).Caa).ToList(), numPoints);

            return Caa.Transometer
                .Sweep(cancellationToken)
                .Select(r => new CaaTransometerResult(r.Identifier, r.SweepRange_kHz, r.Complete, r.SweepIteration, r.CalibratedResults));
        }

        #endregion

        #region ILoad and ITransmitter

        /// <summary>
        /// Only IIva devices start a sinewave measurement; for others, starting the load stops any
        /// measurement instead.
        /// </summary>
        Task ILoad.StartAsync() => Caa is Iva.IIva ? Caa.StartMeasurementAsync(MeasurementMode.Sinewave) : Caa.StopMeasurementAsync();

        Task ILoad.StopAsync() => Caa.StopMeasurementAsync();

        bool ITransmitter.TransmitSupported => Caa is Iva.IIva;

        /// <summary>
        /// For non-IIva devices the exception is thrown when the method is called, not returned as
        /// a faulted task.
        /// </summary>
        Task ITransmitter.StartAsync() => Caa is Iva.IIva ? Caa.SetInstrumentStateAsync(InstrumentState.Transmit) : throw new InvalidOperationException("The selected device does not support stimulus mode");
        Task ITransmitter.StopAsync() => Caa.SetInstrumentStateAsync(InstrumentState.Idle);

        Task<double> ITransmitter.GetFrequencyAsync_kHz() => Caa.Transmitter.GetFrequencyAsync_kHz();

        Task ITransmitter.SetFrequencyAsync_kHz(double value) => Caa.Transmitter.SetFrequencyAsync_kHz(value);

        #endregion
    }
}
