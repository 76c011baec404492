/*
 * Backs the limits dialog for one trace. It splits the user's limits into those that fit the
 * trace's measurement type and units and those that do not, keeps the trace's LimitResults in step
 * with which limits are enabled, and handles adding, editing and removing limits. CreateLimitVMs
 * rebuilds both lists from scratch at construction, on the user state's LimitAdded/LimitRemoved,
 * on a change to the trace's Type, TimeMode or Format, and on a limit's IsEnabled or IsAvailable
 * change. Owners must call Dispose to drop the subscriptions to the user state and the trace.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Gardezo.Platform;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Units;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace Gardezo.UnifyShared.ViewModels
{
    [Preserve(AllMembers = true)]
    public class LimitsConfigurationViewModel : ViewModelBase, IDisposable
    {
        private readonly TraceModel m_trace;
        private readonly UserStateModel m_userState;
        /// <summary>
        /// Assigned after the first CreateLimitVMs call; CreateNewLimit reads the frequency,
        /// distance and PIM units from it.
        /// </summary>
        private AppStateModel AppState;

        ObservableCollection<LimitViewModel> m_availableLimits;
        ObservableCollection<LimitViewModel> m_unavailableLimits;

        RelayCommand m_returnCommand;
        RelayCommand m_addCommand;
        RelayCommand m_removeCommand;

        bool m_isEditing;
        LimitViewModel m_editingLimit;
        LimitViewModel m_selectedLimit;

        public LimitsConfigurationViewModel(TraceModel trace)
        {
            m_trace = trace;
            m_userState = trace.Channel.Mode.UserState;

            CreateLimitVMs();

            m_userState.LimitAdded += OnLimitAdded;
            m_userState.LimitRemoved += OnLimitRemoved;

            m_trace.PropertyChanged += OnTracePropertyChanged;

            AppState = AppResources.ConfigurationManager.AppState;
        }

        public void Dispose()
        {
            m_userState.LimitAdded -= OnLimitAdded;
            m_userState.LimitRemoved -= OnLimitRemoved;

            m_trace.PropertyChanged -= OnTracePropertyChanged;

            // Disposes every limit view model in both lists.
            if (AvailableLimits != null)
            {
                foreach (var limit in AvailableLimits)
                {
                    limit.Dispose();
                }
            }

            if (UnavailableLimits != null)
            {
                foreach (var limit in UnavailableLimits)
                {
                    limit.Dispose();
                }
            }
        }

        public string NoAvailableLimitsString => Strings.T("Limit_NoAvailableLimits", Strings.T(m_trace.Type.ToString()));
        public string AvailableLimitsTitle => Strings.T("Limit_AvailableLimitsTitle", Strings.T(m_trace.Type.ToString()));

        public ObservableCollection<LimitViewModel> AvailableLimits
        {
            get { return m_availableLimits; }
            set { Set(ref m_availableLimits, value); }
        }

        public ObservableCollection<LimitViewModel> UnavailableLimits
        {
            get { return m_unavailableLimits; }
            set { Set(ref m_unavailableLimits, value); }
        }

        private void CreateLimitVMs()
        {
            // The previous view models are disposed before being replaced by the rebuild.
            if (AvailableLimits != null)
            {
                foreach (var limit in AvailableLimits)
                {
                    limit.Dispose();
                }
            }

            if (UnavailableLimits != null)
            {
                foreach (var limit in UnavailableLimits)
                {
                    limit.Dispose();
                }
            }

            var limits = new List<LimitViewModel>();

            // These are the unit sets allowed for the trace's measurement type; both the trace's
            // units and the limit's units must be in them.
            var xUnits = LimitViewModel.GenerateXUnits(m_trace.Type);
            var yUnits = LimitViewModel.GenerateYUnits(m_trace.Type);

            foreach (var limit in m_userState.Limits)
            {
                // A limit counts as enabled when the trace already holds a result whose Definition
                // is this limit.
                var isEnabled = m_trace.LimitResults.Select(_ => _.Definition).Contains(limit);
                // Available means the same measurement type, a y unit shared with the trace's
                // Format, and either x units that fit or an infinite x range. For example, a limit
                // made for another measurement type is never available.
                var isAvailable = (m_trace.Type == limit.MeasurementType && ((xUnits.Contains(m_trace.XAxisUnit) && xUnits.Contains(limit.XUnit)) || limit.IsInfiniteX) && yUnits.Contains(m_trace.Format) && yUnits.Contains(limit.YUnit));

                // True only for the edited view model marked as new, once IsEditing is off and
                // while EditingLimit is still set. ReturnCommand produces exactly this state
                // before forcing a rebuild.
                var isEditingMatch = EditingLimit != null && EditingLimit.Model.Id == limit.Id && EditingLimit.IsNew && isAvailable && !IsEditing;
                var hasResult = isEnabled;
                // A new limit leaving the editor is switched on even if the trace had no result
                // for it.
                isEnabled |= isEditingMatch;

                var limitvm = CreateLimitVM(limit, isEnabled, isAvailable);

                if (isEditingMatch)
                {
                    // A result is added only when none exists, so the limit is not listed twice.
                    if (!hasResult)
                    {
                        m_trace.LimitResults.Add(new LimitResult(limitvm.Model));
                        m_trace.LimitResults = m_trace.LimitResults;
                    }

                    if (isAvailable)
                    {
                        limitvm.FireSelected();
                    }
                }

                limits.Add(limitvm);
            }

            // The split uses the view model's IsAvailable, which CreateLimitVM also sets for
            // enabled limits, so an enabled limit stays in the available list even when its units
            // no longer fit.
            AvailableLimits = new ObservableCollection<LimitViewModel>(limits.Where(l => l.IsAvailable));
            UnavailableLimits = new ObservableCollection<LimitViewModel>(limits.Where(l => !l.IsAvailable));
            // The two title strings depend on the trace Type, which may have just changed, so they
            // are renotified along with the lists.
            RaisePropertyChanged("NoAvailableLimitsString");
            RaisePropertyChanged("AvailableLimits");
            RaisePropertyChanged("UnavailableLimits");
            RaisePropertyChanged("AvailableLimitsTitle");
        }

        private LimitViewModel CreateLimitVM(Limit limit, bool isEnabled, bool isAvailable)
        {
            // The flags are set in the initializer, before the PropertyChanged handler is
            // attached, so they do not trigger another rebuild.
            var limitvm = new LimitViewModel(limit) { IsEnabled = isEnabled, IsAvailable = isAvailable || isEnabled };

            limitvm.PropertyChanged += OnLimitViewModelPropertyChanged;
            limitvm.Selected += (s, e) =>
            {
                SelectedLimit = limitvm;
            };

            limitvm.EditLimitRequest += (s, e) =>
            {
                // The sender becomes EditingLimit, and setting IsEditing switches DialogTitle to
                // edit mode.
                EditingLimit = s as LimitViewModel;
                IsEditing = true;
            };

            return limitvm;
        }

        public RelayCommand ReturnCommand
        {
            get
            {
                return m_returnCommand ?? (m_returnCommand = new RelayCommand(() =>
                {
                    IsEditing = false;
                    // Forces a rebuild and a LimitResults refresh while EditingLimit is still set,
                    // so a new limit is enabled by CreateLimitVMs before EditingLimit is cleared.
                    OnLimitViewModelPropertyChanged(this, new PropertyChangedEventArgs("IsAvailable"));
                    EditingLimit = null;
                }));
            }
        }

        public RelayCommand AddCommand
        {
            get
            {
                return m_addCommand ?? (m_addCommand = new RelayCommand(() =>
                {
                    // Refuses to add when the trace's Format is not a valid y unit for its type,
                    // since the new limit takes its Y unit from that Format.
                    if (!(LimitViewModel.GenerateYUnits(m_trace.Type).Contains(m_trace.Format)))
                    {
                        AppResources.Popupper.Alert(Strings.T("Limit_IncompatibleUnits"), Strings.T("Limit_IncompatibleUnitsMessage", Strings.T(m_trace.Type.ToString()), Strings.T(m_trace.Format.ToString())), Strings.T("Ok"));
                    }
                    else
                    { 
                        AppResources.Sentry.TrackEvent("Limit.Add");

                        // The lookup below relies on AvailableLimits already holding the new limit
                        // once CreateNewLimit returns, as a rebuild through OnLimitAdded provides.
                        // First throws if no available view model has that Id.
                        var limit = CreateNewLimit(m_trace);

                        var evm = AvailableLimits.First(l => l.Model.Id == limit.Id);
                        evm.IsNew = true;
                        evm.MeasurementType = m_trace.Type;

                        // The Y unit is copied only if the view model's allowed set contains the
                        // trace's Format.
                        if (evm.YUnits.Contains(m_trace.Format))
                        {
                            evm.YUnit = m_trace.Format;
                        }

                        evm.EditCommand.Execute(null);
                    }
                }));
            }
        }

        public RelayCommand RemoveCommand
        {
            get
            {
                return m_removeCommand ?? (m_removeCommand = new RelayCommand(() =>
                {
                    // Acts only while a limit is being edited; the lists are rebuilt through
                    // OnLimitRemoved when the user state raises LimitRemoved.
                    if (EditingLimit != null)
                    {
                        m_userState.RemoveLimit(EditingLimit.Model);
                        IsEditing = false;
                        EditingLimit = null;
                    }
                }));
            }
        }

        /// <summary>
        /// Builds a limit with defaults for the trace's measurement type and registers it with the
        /// user state. Types not handled in the switch keep a 54 MHz to 4.1 GHz span (54000 to
        /// 4100000 kHz) and a Y of -20.
        /// </summary>
        private Limit CreateNewLimit(TraceModel trace)
        {
            var label = m_userState.GenerateLimitLabel(trace.Type);

            var limitType = LimitType.Maximum;
            var measurementType = trace.Type;
            var xUnit = AppState.FrequencyUnit;
            var x1 = AppState.FrequencyUnit.Convert(54000.0, Gardezo.Platform.Units.Unit.kHz);
            var x2 = AppState.FrequencyUnit.Convert(4100000.0, Gardezo.Platform.Units.Unit.kHz);
            var yUnit = trace.Format;
            var y1 = -20.0;
            var threshold = 10.0;
            var maxDelta = 8.0;
            var noiseFloor = 15.0;
            // The squelch is -120 dBm converted to the PIM unit, with both power setpoints passed
            // to the conversion.
            var squelch = UnitExtensions.Convert(AppState.PIMUnit, -120.0, Gardezo.Platform.Units.Unit.dBm, trace.PowerSetpoint1_dBm, trace.PowerSetpoint2_dBm);

            switch (trace.Type)
            {
                case MeasurementType.ReturnLoss:
                    limitType = LimitType.Minimum;
                    xUnit = AppState.FrequencyUnit;
                    x1 = AppState.FrequencyUnit.Convert(trace.Range_kHz.Start, Gardezo.Platform.Units.Unit.kHz);
                    x2 = AppState.FrequencyUnit.Convert(trace.Range_kHz.End, Gardezo.Platform.Units.Unit.kHz);
                    y1 = trace.Format.Convert(-10.0, Gardezo.Platform.Units.Unit.dBc);
                    break;

                case MeasurementType.DTF:
                    limitType = LimitType.Maximum;
                    xUnit = AppState.DistanceUnit;
                    x1 = 0;
                    x2 = AppState.DistanceUnit.Convert(trace.DTFRange_m, Gardezo.Platform.Units.Unit.m);
                    y1 = trace.Format.Convert(-20.0, Gardezo.Platform.Units.Unit.dBc);
                    break;
                case MeasurementType.DTP:
                    limitType = LimitType.Maximum;
                    xUnit = AppState.DistanceUnit;
                    x1 = 0;
                    x2 = AppState.DistanceUnit.Convert(trace.DTFRange_m, Gardezo.Platform.Units.Unit.m);
                    y1 = trace.Format.Convert(-100.0, Gardezo.Platform.Units.Unit.dBm, trace.PowerSetpoint1_dBm, trace.PowerSetpoint2_dBm);
                    break;

                case MeasurementType.PIM:
                    limitType = LimitType.Maximum;
                    xUnit = AppState.FrequencyUnit;
                    x1 = AppState.FrequencyUnit.Convert(trace.RxRange_kHz.Start, Gardezo.Platform.Units.Unit.kHz);
                    x2 = AppState.FrequencyUnit.Convert(trace.RxRange_kHz.End, Gardezo.Platform.Units.Unit.kHz);
                    y1 = trace.Format.Convert(-100.0, Gardezo.Platform.Units.Unit.dBm, trace.PowerSetpoint1_dBm, trace.PowerSetpoint2_dBm);
                    break;

                case MeasurementType.PIMFinder:
                    limitType = LimitType.Maximum;
                    xUnit = Gardezo.Platform.Units.Unit.Unknown;
                    x1 = Double.NegativeInfinity;
                    x2 = Double.PositiveInfinity;
                    y1 = trace.Format.Convert(-80.0, Gardezo.Platform.Units.Unit.dBm, trace.PowerSetpoint1_dBm, trace.PowerSetpoint2_dBm);
                    // The PIMFinder tolerance and audio offsets are 10, 8 and 15 when the format
                    // is dBm, and 0.01 otherwise.
                    threshold = trace.Format == Gardezo.Platform.Units.Unit.dBm ? 10.0 : 0.01;
                    maxDelta = trace.Format == Gardezo.Platform.Units.Unit.dBm ? 8.0 : 0.01;
                    noiseFloor = trace.Format == Gardezo.Platform.Units.Unit.dBm ? 15.0 : 0.01;
                    break;

                case MeasurementType.CableLoss:
                    limitType = LimitType.Maximum;
                    xUnit = AppState.FrequencyUnit;
                    x1 = AppState.FrequencyUnit.Convert(trace.Range_kHz.Start, Gardezo.Platform.Units.Unit.kHz);
                    x2 = AppState.FrequencyUnit.Convert(trace.Range_kHz.End, Gardezo.Platform.Units.Unit.kHz);
                    y1 = trace.Format.Convert(-20.0, Gardezo.Platform.Units.Unit.dBc);
                    break;

                case MeasurementType.Spectrum:
                    limitType = LimitType.Maximum;
                    xUnit = AppState.FrequencyUnit;
                    // The span comes from Range_kHz when InstrumentType1 is IVA, and from
                    // RxRange_kHz otherwise.
                    x1 = AppState.FrequencyUnit.Convert(trace.InstrumentType1 == InstrumentType.IVA ? trace.Range_kHz.Start : trace.RxRange_kHz.Start, Gardezo.Platform.Units.Unit.kHz);
                    x2 = AppState.FrequencyUnit.Convert(trace.InstrumentType1 == InstrumentType.IVA ? trace.Range_kHz.End : trace.RxRange_kHz.End, Gardezo.Platform.Units.Unit.kHz);
                    y1 = trace.Format.Convert(-40.0, Gardezo.Platform.Units.Unit.dBm, trace.PowerSetpoint1_dBm, trace.PowerSetpoint2_dBm);
                    break;
            }

            // In time mode the x range is unbounded whatever the type, as it already is for
            // PIMFinder.
            if(trace.TimeMode)
            {
                x1 = Double.NegativeInfinity;
                x2 = Double.PositiveInfinity;
            }

            // Y2 equals Y1, so the limit starts as a flat line.
            var limit = new Limit(ConfigurationManager.NewId())
            {
                Label = label,
                Type = limitType,
                MeasurementType = measurementType,
                XUnit = xUnit,
                X1 = x1,
                X2 = x2,
                YUnit = yUnit,
                Y1 = y1,
                Y2 = y1,
                Ripple = 10,
                Tolerance = threshold,
                AudioMinToneYOffset = maxDelta,
                AudioMaxToneYOffset = noiseFloor,
                AudioSquelchYPosition = squelch
            };

            m_userState.AddLimit(limit);

            return limit;
        }

        public bool IsEditing
        {
            get { return m_isEditing; }
            set
            {
                if (Set(ref m_isEditing, value))
                {
                    // DialogTitle is derived from IsEditing, so it is renotified whenever
                    // IsEditing changes.
                    RaisePropertyChanged("DialogTitle");
                }
            }
        }

        public string DialogTitle
        {
            get { return IsEditing ? Strings.T("Limits") + " > " + Strings.T("EditLimit") : Strings.T("Limits"); }
        }

        public LimitViewModel EditingLimit
        {
            get { return m_editingLimit; }
            set { Set(ref m_editingLimit, value); }
        }

        private void OnLimitAdded(object sender, EventArgs<Limit> e)
        {
            CreateLimitVMs();
        }

        private void OnLimitRemoved(object sender, EventArgs<Limit> e)
        {
            CreateLimitVMs();
            // After a removal, LimitResults is rebuilt from the enabled available limits, which
            // drops any result for the removed limit.
            m_trace.LimitResults = AvailableLimits.Where(limitvm => limitvm.IsEnabled).Select(limitvm => new LimitResult(limitvm.Model)).ToList();
            FireLimitsChanged();
        }

        private void OnTracePropertyChanged(object sender, PropertyChangedEventArgs e)
        { 
            // A null or empty name is ignored here, unlike the handlers that treat it as all
            // properties changed.
            if (string.IsNullOrEmpty(e?.PropertyName)) return;

            if(e.PropertyName == "Type" || e.PropertyName == "TimeMode" || e.PropertyName == "Format")
            {
                CreateLimitVMs();
            }
        }

        private void OnLimitViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Every limit property change rewrites LimitResults as one new result per enabled
            // available limit; a rebuild follows only for IsEnabled or IsAvailable.
            m_trace.LimitResults = AvailableLimits.Where(limitvm => limitvm.IsEnabled).Select(limitvm => new LimitResult(limitvm.Model)).ToList();
            if (e?.PropertyName == "IsEnabled" || e?.PropertyName == "IsAvailable")
            {
                CreateLimitVMs();
            }

            // LimitsChanged fires for every limit property change, including those that cause no
            // rebuild.
            FireLimitsChanged();
        }

        public event EventHandler LimitsChanged;

        public LimitViewModel SelectedLimit
        {
            get { return m_selectedLimit; }
            set { Set(ref m_selectedLimit, value); }
        }

        private void FireLimitsChanged()
        {
            LimitsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
