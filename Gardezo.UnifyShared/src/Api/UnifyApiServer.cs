/*
 * Connects the app's device, configuration and instrument managers to the remote API server base
 * class, so clients can drive devices and edit limits. The constructor subscribes to
 * device-manager events, which are forwarded to the base class, and to calibration and user-state
 * changes, which keep a cached calibration and the selected mode's measurement subscriptions
 * current. Server methods take a connectionId but act on state shared by every client, and they
 * wait synchronously on async manager calls. ConfigureLimit validates create and modify requests,
 * gathers error messages rather than throwing, and changes stored limits only when no error was
 * gathered.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using GalaSoft.MvvmLight;
using Gardezo.Platform;
using Gardezo.Platform.Extensions;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Units;
using Gardezo.UnifyApi;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.ViewModels;
using Gardezo.UnifyShared.ViewModels.Calibration;
using Environment = System.Environment;
using EventArgs = System.EventArgs;
using Range = Gardezo.Platform.Range;
using Limit = Gardezo.Platform.Plots.Limit;
using MeasurementType = Gardezo.Platform.MeasurementType;
using Unit = Gardezo.Platform.Units.Unit;
using UnitCategory = Gardezo.Platform.Units.UnitCategory;

namespace Gardezo.UnifyShared.Api
{
    public partial class UnifyApiServer : Server
    {
        /// <summary>
        /// Managers supplied by the constructor; every server method and forwarded event goes
        /// through them.
        /// </summary>
        DeviceManager m_deviceManager;
        ConfigurationManager m_configurationManager;
        InstrumentManager m_instrumentManager;
        /// <summary>
        /// User state currently tracked; kept so its PropertyChanged handler can be detached when
        /// ConfigurationManager replaces it.
        /// </summary>
        UserStateModel m_userState;
        CalibrationViewModel m_calibrationVm;
        /// <summary>
        /// Connected client count, changed only through Interlocked in the connect and disconnect
        /// callbacks and exposed by Clients.
        /// </summary>
        int m_clients;
        /// <summary>
        /// Mode whose Model measurement events are subscribed; remembered so those handlers can be
        /// removed before another mode is selected.
        /// </summary>
        ModeViewModel m_selectedMode;
        List<TraceViewModel> m_runningTraces;
        /// <summary>
        /// Calibration matching the devices of the selected calibration collection, or null when
        /// that collection is missing, incomplete or has no match.
        /// </summary>
        Gardezo.UnifyApi.Calibration m_currentCalibration;
        /// <summary>
        /// Both arrays are allocated once at construction with UserStateModel.MaxOpenTraces slots.
        /// </summary>
        int[] m_timeIndex = new int[UserStateModel.MaxOpenTraces];
        TraceData[] m_previousData = new TraceData[UserStateModel.MaxOpenTraces];

        /// <summary>
        /// Subscribes to calibration, device and user-state events, then calls OnUserStateChanged
        /// directly so a user state that already exists is picked up, because UserStateChanged only
        /// reports later replacements.
        /// </summary>
        public UnifyApiServer(DeviceManager deviceManager, ConfigurationManager configurationManager, InstrumentManager instrumentManager)
        {
            m_deviceManager = deviceManager;
            m_configurationManager = configurationManager;
            m_instrumentManager = instrumentManager;
            SoftwareVersion = SoftwareInfo.Version;

            m_calibrationVm = AppResources.CalibrationViewModel;
            m_calibrationVm.PropertyChanged += OnCalibrationViewModelPropertyChanged;

            m_deviceManager.DeviceAdded += OnDeviceManagerDeviceAdded;
            m_deviceManager.DeviceRemoved += OnDeviceManagerDeviceRemoved;
            m_deviceManager.DeviceConnected += OnDeviceManagerDeviceConnected;
            m_deviceManager.DeviceDisconnected += OnDeviceManagerDeviceDisconnected;

            m_configurationManager.UserStateChanged += OnUserStateChanged;
            OnUserStateChanged(this, null);
        }

        /// <summary>
        /// Configure must run before the base Start so the server starts with the given transport.
        /// </summary>
        public void Start(ServerTransport transport)
        {
            Configure(transport);
            Start();
        }

        /// <summary>
        /// Same as the single-transport overload, but configures all listed transports before
        /// starting.
        /// </summary>
        public void Start(List<ServerTransport> transports)
        {
            Configure(transports);
            Start();
        }

        /// <summary>
        /// Number of currently connected clients; ClientsChanged fires after every increment or
        /// decrement.
        /// </summary>
        public int Clients => m_clients;
        public event EventHandler ClientsChanged;
        
        protected override void OnConnected(string connectionId)
        {
            // Interlocked keeps the count correct if connect and disconnect callbacks run on
            // different threads at the same time.
            Interlocked.Increment(ref m_clients);
            ClientsChanged?.Invoke(this, EventArgs.Empty);
        }
        
        protected override void OnDisconnected(string connectionId, Exception error)
        {
            Interlocked.Decrement(ref m_clients);
            ClientsChanged?.Invoke(this, EventArgs.Empty);
        }

        void OnCalibrationViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of SelectedCalCollection can change which calibration applies; other
            // properties are ignored.
            if (e.PropertyName == nameof(CalibrationViewModel.SelectedCalCollection))
            {
                // The collection counts as incomplete when it is null or any port has no device or
                // a device whose Identifier is null or whitespace.
                if (m_calibrationVm.SelectedCalCollection == null || m_calibrationVm.SelectedCalCollection.Ports.Any(p => string.IsNullOrWhiteSpace(p.Device?.Identifier)))
                {
                    //Incomplete calibration, reset current calibration
                    m_currentCalibration = null;
                    return;
                }
                else
                {
                    //Check if existing calibration has changed or is a new calibration
                    var selectedCalCollectionDevices = m_calibrationVm.SelectedCalCollection.Ports.Cast<PortModel>().Select(p => p.Device.Identifier).ToList();
                    // Compares the device lists as sets, in both directions, so order and
                    // duplicates do not matter: cached serials {A,B} and selected [B,A] count as
                    // unchanged and keep the cached calibration. A null cached calibration or null
                    // serial list always falls through to a new lookup.
                    if (m_currentCalibration?.DeviceSerialNumbers != null && selectedCalCollectionDevices.All(c => m_currentCalibration.DeviceSerialNumbers.Contains(c)) &&
                        m_currentCalibration.DeviceSerialNumbers.All(c => selectedCalCollectionDevices.Contains(c)))
                    {
                        //No need to get calibrations, current calibration has not changed
                        return;
                    }
                    // The lookup requires DeviceSerialNumbers to match the selected device
                    // identifiers element by element and in the same order; selected [B,A] does
                    // not match serials [A,B]. No match leaves the cached calibration null.
                    m_currentCalibration = GetCalibrations(null, null).FirstOrDefault(c => c.DeviceSerialNumbers.SequenceEqual(selectedCalCollectionDevices));
                }
            }
        }

        void OnUserStateChanged(object sender, EventArgs e)
        {
            // The old user state is detached first so it can no longer call into this server once
            // it has been replaced.
            if (m_userState != null)
            {
                m_userState.PropertyChanged -= OnUserStatePropertyChanged;
            }
            
            m_userState = m_configurationManager.UserState;
            if (m_userState != null)
            {
                m_userState.PropertyChanged += OnUserStatePropertyChanged;
                // Replays a SelectedMode change so the measurement subscriptions follow the new
                // user state's selected mode straight away.
                OnUserStatePropertyChanged(this, new PropertyChangedEventArgs(nameof(UserStateModel.SelectedMode)));
            }
        }

        void OnUserStatePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only SelectedMode needs handling; the other user-state properties are read when
            // needed.
            switch (e.PropertyName)
            {
                case nameof(UserStateModel.SelectedMode):
                    // Removing the handlers from the previous mode first keeps a mode that is
                    // selected again from being subscribed twice.
                    if (m_selectedMode != null)
                    {
                        m_selectedMode.Model.MeasurementSucceeded -= OnModeModelMeasurementSucceeded;
                        m_selectedMode.Model.MeasurementFailed -= OnModeModelMeasurementFailed;
                    }
                    // Modes holds pairs; the mode view model is the second item of the first pair
                    // whose first item equals SelectedMode.
                    m_selectedMode = m_userState.Modes.FirstOrDefault(m => m.Item1 == m_userState.SelectedMode).Item2;
                    if (m_selectedMode != null)
                    {
                        m_selectedMode.Model.MeasurementSucceeded += OnModeModelMeasurementSucceeded;
                        m_selectedMode.Model.MeasurementFailed += OnModeModelMeasurementFailed;
                    }
                    break;
            }
        }

        /// <summary>
        /// Device-manager events are passed on to the base server: removal by Identifier only,
        /// addition as the API device shape, and connect and disconnect with the string as
        /// received.
        /// </summary>
        void OnDeviceManagerDeviceRemoved(object sender, EventArgs<DeviceModel> e)
        {
            base.OnDeviceRemoved(e.Value.Identifier);
        }

        void OnDeviceManagerDeviceAdded(object sender, EventArgs<DeviceModel> e)
        {
            base.OnDeviceAdded(e.Value.ToUnifyApi());
        }

        void OnDeviceManagerDeviceConnected(object sender, EventArgs<string> e)
        {
            base.OnDeviceConnected(e.Value);
        }

        void OnDeviceManagerDeviceDisconnected(object sender, EventArgs<string> e)
        {
            base.OnDeviceDisconnected(e.Value);
        }

        #region Server Methods
        
        /// <summary>
        /// The connectionId is ignored; discovery is shared by all clients, so one client can stop
        /// a scan that another started.
        /// </summary>
        public override void StartScan(string connectionId)
        {
            m_deviceManager.StartDiscovery(false);
        }

        public override void StopScan(string connectionId)
        {
            m_deviceManager.StopDiscovery();
        }

        public override void ClearDeviceList(string connectionId)
        {
            // Any running discovery is stopped before the list is cleared.
            if (m_deviceManager.IsScanning)
            {
                m_deviceManager.StopDiscovery();
            }
            // GetAwaiter().GetResult() blocks until clearing finishes and rethrows the task's own
            // exception rather than an AggregateException.
            m_deviceManager.ClearDevicesAsync().GetAwaiter().GetResult();
        }

        public override void AddNetworkDevice(string connectionId, string host)
        {
            // A non-null result is an error key; it is translated and appended to a translated
            // message formatted with the host, and the whole text is thrown to the caller.
            var error = m_deviceManager.AddNetworkDevice(host, false).GetAwaiter().GetResult();
            if (error != null)
            {
                throw new Exception(Strings.T("Devices_CannotAddHost", new object[] { host }) + " " + Strings.T(error));
            }
        }

        public override void ConnectDevice(string connectionId, string serialNumber)
        {
            // Connect and disconnect block the calling thread until the device manager's task
            // completes.
            m_deviceManager.ConnectAsync(serialNumber).GetAwaiter().GetResult();
        }

        public override void DisconnectDevice(string connectionId, string serialNumber)
        {
            m_deviceManager.DisconnectAsync(serialNumber, false).GetAwaiter().GetResult();
        }

        public override void ResetDeviceState(string connectionId, string serialNumber)
        {
            // GetDeviceModel resolves the serial number; the device-specific methods below all go
            // through it.
            GetDeviceModel(serialNumber).ResetState();
        }

        public override Gardezo.UnifyApi.Device GetDevice(string connectionId, string serialNumber)
        {
            return GetDeviceModel(serialNumber).ToUnifyApi();
        }

        public override IList<Gardezo.UnifyApi.Device> GetDevices(string connectionId)
        {
            return m_deviceManager.Devices.Values.Select(d => d.ToUnifyApi()).ToList();
        }

        public override Gardezo.UnifyApi.Instrument GetInstrument(string connectionId, string model)
        {
            // Looks the model up through the InstrumentsByModel indexer and converts the result to
            // the API shape.
            return m_instrumentManager.InstrumentsByModel[model].ToUnifyApi();
        }

        public override void IdentifyDevice(string connectionId, string serialNumber)
        {
            var device = GetDeviceModel(serialNumber);
            // Name of the user-state port bound to this device, or null when no port holds it.
            string portName = m_userState.Ports.FirstOrDefault(p => p.Device == device)?.Name;
            // Acts as a toggle: a device that is already identifying gets 0, while any other
            // device gets 10000.
            device.IdentifyAsync(portName, device.IsIdentifying ? 0 : 10000).GetAwaiter().GetResult();
        }

        public override void SetDeviceLocked(string connectionId, string serialNumber, bool locked)
        {
            GetDeviceModel(serialNumber).SetLocked(locked);
        }

        public override void SetDeviceSoundOn(string connectionId, string serialNumber, bool soundOn)
        {
            GetDeviceModel(serialNumber).SetSoundOn(soundOn);
        }

        public override void SetDevicePort(string connectionId, string serialNumber, int port)
        {
            // Zero and negative port numbers are rejected before AssignPort is called.
            if (port <= 0)
            {
                throw new Exception("Port number must be greater than 0");
            }
            m_configurationManager.AssignPort(GetDeviceModel(serialNumber), port);
        }

        public override IList<LimitConfigurationResult> GetLimits(string connectionId)
        {
            // Each stored limit is reported as a success with an empty error list, since it was
            // validated when it was stored.
            return m_userState.Limits.Select(l => new LimitConfigurationResult { Limit = l.ToUnifyApi(), ErrorMessages = new List<string>(), Success = true }).ToList();
        }

        public override void RemoveLimit(string connectionId, string id)
        {
            m_userState.RemoveLimit(id);
        }

        /// <summary>
        /// Create builds a new limit, Modify edits a copy of an existing one, and any other mode is
        /// refused. Errors are gathered instead of thrown; even an exception becomes a message, so
        /// the caller always gets a result whose Success is true only when no error was gathered.
        /// The warning list is returned but nothing in this method fills it.
        /// </summary>
        public override LimitConfigurationResult ConfigureLimit(string connectionId, Gardezo.UnifyApi.Limit limit, ConfigurationMode configurationMode)
        {
            var result = new LimitConfigurationResult();
            var errorMessages = new List<string>();
            var warningMessages = new List<string>();
            try
            {
                if (configurationMode == ConfigurationMode.Create)
                {
                    // Create requires MeasurementType, Type, Y and YUnit; each one that is missing
                    // adds its own error.
                    GenerateErrorIfNull(nameof(Gardezo.UnifyApi.Limit.MeasurementType), limit.MeasurementType.HasValue, errorMessages);
                    GenerateErrorIfNull(nameof(Gardezo.UnifyApi.Limit.Type), limit.Type.HasValue, errorMessages);
                    GenerateErrorIfNull(nameof(Gardezo.UnifyApi.Limit.Y), limit.Y.HasValue, errorMessages);
                    GenerateErrorIfNull(nameof(Gardezo.UnifyApi.Limit.YUnit), limit.YUnit.HasValue, errorMessages);
                    // The X-axis checks run only when a Start, an End or an XUnit is given.
                    // Example: Start=1 with no End and no XUnit adds two errors, one for the
                    // missing End and one for the missing XUnit.
                    if (limit.XRange?.Start.HasValue == true || limit.XRange?.End.HasValue == true || limit.XUnit.HasValue)
                    {
                        if ((limit.XRange?.Start.HasValue == true && limit.XRange?.End.HasValue != true) ||
                            (limit.XRange?.End.HasValue == true && limit.XRange?.Start.HasValue != true))
                        {
                            errorMessages.Add("Must specify both Start and End XRange values");
                        }
                        if (limit.XRange?.Start.HasValue == true && !limit.XUnit.HasValue)
                        {
                            errorMessages.Add("Must specify XUnits when specifying XRange values");
                        }
                        if (limit.XRange?.Start.HasValue != true && limit.XUnit.HasValue)
                        {
                            errorMessages.Add("Must specify XRange values when specifying XUnit");
                        }
                        // A request that gives an XUnit but explicitly sets UseXRange to false
                        // contradicts itself and is refused.
                        if (limit.XUnit.HasValue && limit.UseXRange != null && !limit.UseXRange.Value)
                        {
                            errorMessages.Add("Cannot specify XAxis Range if UseXRange is not set");
                        }

                    }

                    // Nothing is built when a required field or an X-axis rule has already failed.
                    if (errorMessages.Count == 0)
                    {
                        var type = limit.Type.Value.FromUnifyApi();
                        var measurementType = limit.MeasurementType.Value.FromUnifyApi();
                        // Seeded with defaults: a Spectrum limit from 54e3 to 4.1e6 Hz in the
                        // app's frequency unit at -20 dBc, ripple 10 and tolerance 1. The
                        // request's values are then applied through the view model, so its setters
                        // act on them; a missing Name gets a generated label for the measurement
                        // type.
                        var newLimit = new Limit(ConfigurationManager.NewId())
                        {
                            Type = type,
                            Label = limit.Name ?? m_userState.GenerateLimitLabel(measurementType),
                            X1 = m_configurationManager.AppState.FrequencyUnit.Convert(54e3, Unit.Hz),
                            X2 = m_configurationManager.AppState.FrequencyUnit.Convert(4.1e6, Unit.Hz),
                            Y1 = -20,
                            Y2 = -20,
                            MeasurementType = MeasurementType.Spectrum,
                            XUnit = m_configurationManager.AppState.FrequencyUnit,
                            YUnit = Unit.dBc,
                            Ripple = 10,
                            Tolerance = 1
                        };
                        // The view model is disposed when the block ends; only its Model is kept
                        // and stored.
                        using (var vm = new LimitViewModel(newLimit))
                        {
                            vm.MeasurementType = measurementType;
                            vm.YUnit = limit.YUnit.Value.FromUnifyApi();
                            vm.Y = limit.Y.Value;
                            // An omitted Ripple or Tolerance falls back to 10 or 1, the same
                            // values as the seed.
                            vm.Ripple = limit.Ripple ?? 10;
                            vm.Tolerance = limit.Tolerance ?? 1;
                            // When UseXRange is omitted it follows whether an XUnit was given, so
                            // a request with only an XUnit and a range turns the X range on.
                            vm.UseXRange = limit.UseXRange ?? limit.XUnit.HasValue;
                            
                            // only set xrange if values provided
                            if (limit.XUnit.HasValue && vm.UseXRange)
                            {
                                var unit = limit.XUnit.Value.FromUnifyApi();
                                // The allowed unit family comes from the base unit of the
                                // measurement type's domain, not from the unit in the request.
                                var category = measurementType.GetDomainBaseUnit().GetCategory();
                                var range = new Range();
                                // Allowed spans are 54e3 to 4.1e6 Hz for frequency and 0 to 1000 m
                                // for distance, both converted into the view model's XUnit. Time
                                // units are refused, and a unit from the wrong family for the
                                // measurement type is also an error.
                                if (category == UnitCategory.Frequency && Frequency.Units.Contains(unit))
                                {
                                    range = vm.XUnit.Convert(new Range(54e3, 4.1e6), Unit.Hz);
                                }
                                else if (category == UnitCategory.Distance && Distance.Units.Contains(unit))
                                {
                                    range = vm.XUnit.Convert(new Range(0, 1000), Unit.m);
                                }
                                else if (category == UnitCategory.Time && Time.Units.Contains(unit))
                                {
                                    errorMessages.Add($"Limits with unit of type {unit} are currently not supported. Set UseXRange to false instead.");
                                }
                                else
                                {
                                    errorMessages.Add($"Unit of type {unit} is not valid for {measurementType}");
                                }

                                if (errorMessages.Count == 0)
                                {
                                    // XRange is non-null here: with an XUnit given and no errors,
                                    // the earlier checks ensured Start and End were both present.
                                    // Converting into vm.XUnit puts both ranges in one unit; if
                                    // vm.XUnit is Hz, a request of 0.1 to 2 MHz becomes 100e3 to
                                    // 2e6 Hz, inside 54e3 to 4.1e6.
                                    var specifiedRange = vm.XUnit.Convert(new Range(limit.XRange.Start.Value, limit.XRange.End.Value), unit);
                                    if (!range.Contains(specifiedRange))
                                    {
                                        errorMessages.Add($"Specified XAxis range {specifiedRange}{vm.XUnit} is outside of allowed range {range}{vm.XUnit}");
                                    }
                                    else
                                    {
                                        vm.StartX = specifiedRange.Start;
                                        vm.EndX = specifiedRange.End;
                                    }
                                }
                            }
                            // Runs even when X-axis errors exist, so one response lists every
                            // problem.
                            ValidateLimitVM(vm, errorMessages);
                            if (errorMessages.Count == 0)
                            {
                                // The limit is returned and stored only when no error was
                                // gathered.
                                result.Limit = vm.Model.ToUnifyApi();
                                m_userState.AddLimit(vm.Model);
                            }
                        }
                    }
                }
                else if (configurationMode == ConfigurationMode.Modify)
                {
                    // Modify finds the limit by Id; an unknown Id is an error and nothing changes.
                    var limitModel = m_userState.Limits.FirstOrDefault(l => l.Id == limit.Id);
                    if (limitModel == null)
                    {
                        errorMessages.Add($"Limit with id {limit.Id} does not exist");
                    }
                    else
                    {
                        // The view model writes straight into its model, so it edits a copy;
                        // EditLimit below copies the edit into the stored limit only on success.
                        var edited = new Limit(limitModel.Id);
                        edited.CopyFrom(limitModel);
                        using (var vm = new LimitViewModel(edited))
                        {
                            if (limit.MeasurementType.HasValue)
                            {   //ignore for now since it doesn't really do anything
                                var MeasurementType = limit.MeasurementType.Value.FromUnifyApi();
                            }
                            if (limit.Type.HasValue)
                            {
                                vm.Type = limit.Type.Value.FromUnifyApi();
                            }
                            // Same contradiction check as for Create.
                            if (limit.XUnit.HasValue && limit.UseXRange != null && !limit.UseXRange.Value)
                            {
                                errorMessages.Add("Cannot specify XAxis Range if UseXRange is not set");
                            }
                            // UseXRange is applied before the X values so the checks below see the
                            // requested setting, or the stored one when it is omitted.
                            if (limit.UseXRange.HasValue)
                            {
                                vm.UseXRange = limit.UseXRange.Value;
                            }
                            // Unlike Create, Modify accepts a single end. Each end given is
                            // converted from the request's XUnit into vm.XUnit, and only when
                            // UseXRange is true; otherwise the value is dropped without an error
                            // unless UseXRange was explicitly false.
                            if (limit.XRange?.Start.HasValue == true || limit.XRange?.End.HasValue == true || limit.XUnit.HasValue)
                            {
                                if (limit.XUnit.HasValue)
                                {
                                    if (limit.XRange?.Start.HasValue != true && limit.XRange?.End.HasValue != true)
                                    {
                                        errorMessages.Add("Must specify XRange value when specifying XUnit.");
                                    }
                                    else
                                    {
                                        if (limit.XRange?.Start.HasValue == true && vm.UseXRange)
                                        {
                                            vm.StartX = vm.XUnit.Convert(limit.XRange.Start.Value, limit.XUnit.Value.FromUnifyApi());
                                        }
                                        if (limit.XRange?.End.HasValue == true && vm.UseXRange)
                                        {
                                            vm.EndX = vm.XUnit.Convert(limit.XRange.End.Value, limit.XUnit.Value.FromUnifyApi());
                                        }
                                    }
                                }
                                else
                                {
                                    errorMessages.Add("Must specify XUnit when specifying XRange values");
                                }
                            }
                            // Each field left out of the request keeps the value copied from the
                            // stored limit.
                            if (limit.YUnit.HasValue)
                            {
                                vm.YUnit = limit.YUnit.Value.FromUnifyApi();
                            }
                            if (limit.Y.HasValue)
                            {
                                vm.Y = limit.Y.Value;
                            }
                            if (limit.Ripple.HasValue)
                            {
                                vm.Ripple = limit.Ripple.Value;
                            }
                            if (limit.Tolerance.HasValue)
                            {
                                vm.Tolerance = limit.Tolerance.Value;
                            }
                            // The edited copy is checked the same way as a new limit, so a change
                            // of Type or YUnit is checked against the existing X values too.
                            ValidateLimitVM(vm, errorMessages);
                            if (errorMessages.Count == 0)
                            {
                                // The edit is committed only when every check passed, so a partly
                                // invalid request changes nothing in the stored limits.
                                // A blank or missing name keeps the existing label.
                                if (!string.IsNullOrWhiteSpace(limit.Name))
                                {
                                    vm.Model.Label = limit.Name;
                                }
                                m_userState.EditLimit(limit.Id, vm.Model);
                                result.Limit = vm.Model.ToUnifyApi();
                            }
                        }
                    }
                }
                else
                {
                    // Any mode other than Create or Modify gets this message and changes nothing.
                    errorMessages.Add("Limits can not be recycled.");
                }
            }
            catch (Exception e)
            {
                // The full exception text, stack trace included, becomes an error message, so
                // Success turns false.
                errorMessages.Add(e.ToString());
            }
            result.ErrorMessages = errorMessages;
            result.WarningMessages = warningMessages;
            result.Success = errorMessages.Count == 0;
            return result;
        }

        /// <summary>
        /// Adds to the shared error list without clearing it. It checks that both units are in the
        /// view model's allowed lists for its measurement type, then copies the messages of every
        /// failing validator for StartX, EndX, Y and Tolerance.
        /// </summary>
        void ValidateLimitVM(LimitViewModel vm, List<string> errors)
        {
            if (!vm.YUnits.Contains(vm.YUnit))
            {
                errors.Add($"YUnit {vm.YUnit} not supported by {vm.MeasurementType} measurement type");
            }

            if (!vm.XUnits.Contains(vm.XUnit))
            {
                errors.Add($"XUnit {vm.XUnit} not supported by {vm.MeasurementType} measurement type");
            }

            if (!vm.StartXValidator.IsValid)
            {
                errors.AddRange(vm.StartXValidator.ErrorMessages);
            }

            if (!vm.EndXValidator.IsValid)
            {
                errors.AddRange(vm.EndXValidator.ErrorMessages);
            }

            if (!vm.YValidator.IsValid)
            {
                errors.AddRange(vm.YValidator.ErrorMessages);
            }

            if (!vm.ToleranceValidator.IsValid)
            {
                errors.AddRange(vm.ToleranceValidator.ErrorMessages);
            }
        }
        #endregion
    }
}
