/*
 * Backs a form for defining a new measurement test: instrument type and model, test type, receive
 * band, frequency span, display unit and an optional pass/fail limit, which AddTest turns into a
 * new mode holding one channel and its traces. The setters cascade: a new instrument type resets
 * the test type and model list, a new model recomputes CaaType, the allowed span and the band, and
 * a new test type adjusts the criteria and unit. Frequencies are held in kHz and converted to the
 * app-wide unit on each read and write. Four validators gate AddTestCommand, and the setters that
 * affect them revalidate and refresh the command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Gardezo.Platform;
using Gardezo.Platform.Extensions;
using Gardezo.Platform.Pim;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Units;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Validation;

using Range = Gardezo.Platform.Range;
using Unit = Gardezo.Platform.Units.Unit;
using UnitConversion = Gardezo.Platform.Units.Units;

namespace Gardezo.UnifyShared.ViewModels
{
    /// <summary>
    /// Construction order matters here: the model list and the instrument-dependent state must
    /// exist before the start and stop fields are seeded from FrequencyRange_kHz. Validators and
    /// commands are created lazily on first access of their properties, so whichever setter or
    /// method touches one first is the one that builds it.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class AddTestViewModel : ViewModelBase
    {
        /// <summary>
        /// Keys for the validation failures. The three range-related keys are emitted paired with
        /// the allowed range in a Tuple so the message can quote its bounds, while the others are
        /// emitted bare; GenerateErrorMessages maps each key to a localized string.
        /// </summary>
        [Preserve(AllMembers = true)]
        enum ValidationError
        {
            StartAndStopFrequencyOverlapping,
            StartFrequencyOutOfRange,
            StopFrequencyOutOfRange,
            FrequencyOutOfRange,
            VswrOutOfRange,
            ToleranceOutOfRange,
        }

        /// <summary>
        /// Sentinel entry shown first in InstrumentModels, meaning no specific model; wherever it
        /// is selected, the instrument is looked up by InstrumentType instead of by model name.
        /// </summary>
        private const string NULL_INSTRUMENT_MODEL = "Any";

        private InstrumentType m_instrumentType = InstrumentType.IVA;
        private RelayCommand m_helpCommand;
        private bool m_showHelp;
        private RelayCommand m_addTestCommand;
        private RelayCommand<InstrumentType> m_setInstrumentTypeCommand;
        private CaaType m_caaType;
        private string m_instrumentModel;
        private RelayCommand<PassFailCriteria> m_setPassFailCriteriaCommand;
        private PassFailCriteria m_passFailCriteria;
        /// <summary>
        /// Starting limit settings for a new test. LimitValue ends up as the limit's Y position in
        /// the unit TestUnit selects, and the tolerance has to stay above zero while the criteria
        /// is ToleranceLimit.
        /// </summary>
        private double m_limitValue = -80.0;
        private double m_limitTolerance = 10.0;
        private RelayCommand<NewTestType> m_setNewTestTypeCommand;
        private NewTestType m_testType = NewTestType.ReturnLoss;
        private string m_rxBand;
        /// <summary>
        /// Allowed span in kHz for the frequency validators, replaced whenever the model changes.
        /// The constructor reads it, so OnInstrumentModelChanged must have run before that point.
        /// </summary>
        private Range FrequencyRange_kHz { get; set; }
        /// <summary>
        /// Start and stop are stored in kHz whatever the display unit is, so a change of
        /// FrequencyUnit only changes what the getters return and never these values.
        /// </summary>
        private double m_startFrequency_kHz;
        private double m_stopFrequency_kHz;
        private RelayCommand<int> m_setUnitIndexCommand;
        /// <summary>
        /// Index into the two-entry Units list: 0 picks the first unit of the pair, 1 the second.
        /// </summary>
        private int m_unitIndex = 0;
        private IValidator m_startFrequencyValidator;
        private IValidator m_stopFrequencyValidator;
        private IValidator m_limitValueValidator;
        private IValidator m_limitToleranceValidator;

        public AddTestViewModel()
        {
            // UpdateInstrumentModels replaces the initially null model with the sentinel, and that
            // setter already runs OnInstrumentModelChanged; the explicit call that follows runs it
            // again. Either way CaaType, FrequencyRange_kHz and RxBand are set before the span is
            // read below.
            UpdateInstrumentModels();
            OnInstrumentModelChanged();

            // Seeds the span with the full allowed range. The fields are written directly so that
            // no setter validates half-initialised state; all validators are run once at the end
            // of the constructor instead.
            m_startFrequency_kHz = FrequencyRange_kHz.Start;
            m_stopFrequency_kHz = FrequencyRange_kHz.End;

            // Subscribes to the shared app state so that the displayed frequencies follow the
            // global unit setting.
            AppResources.ConfigurationManager.AppState.PropertyChanged += OnAppStatePropertyChanged;

            // Ties the two frequency validators together through DependentValidators. The start
            // validator's overlap check reads the stop frequency as well as the start, which is
            // why the pair is linked.
            StartFrequencyValidator.DependentValidators.Add(StopFrequencyValidator);
            StopFrequencyValidator.DependentValidators.Add(StartFrequencyValidator);

            // Runs each validator that GetValidators yields, so IsValid and the error messages
            // reflect the starting values before the form is first shown.
            foreach (var validator in this.GetValidators())
            {
                validator.Validate();
            }
        }

        private void OnAppStatePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null or empty property name is the standard INotifyPropertyChanged signal that any
            // property may have changed, so it is handled like a FrequencyUnit change. Only the
            // kHz-to-display conversion differs afterwards; the stored kHz fields stay untouched.
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "FrequencyUnit")
            {
                RaisePropertyChanged("StartFrequency");
                RaisePropertyChanged("StopFrequency");
                RaisePropertyChanged("FrequencyUnit");
            }
        }

        #region Command Definitions

        public RelayCommand HelpCommand
        {
            get
            {
                // Created on first access and cached, so bindings always receive the same command
                // instance; executing it toggles ShowHelp.
                return m_helpCommand ?? (m_helpCommand = new RelayCommand(() =>
                {
                    ShowHelp = !ShowHelp;
                }));
            }
        }

        /// <summary>
        /// Drives the help panel's visibility; Set raises the change notification only when the
        /// value actually changes.
        /// </summary>
        public bool ShowHelp
        {
            get { return m_showHelp; }
            set { Set(ref m_showHelp, value); }
        }

        public RelayCommand AddTestCommand
        {
            get
            {
                // CanExecute is true only when all four validators pass. The setters that
                // revalidate call RaiseCanExecuteChanged so that bound controls query it again.
                return m_addTestCommand ?? (m_addTestCommand = new RelayCommand(() => AddTest(),
                    () => StartFrequencyValidator.IsValid
                        && StopFrequencyValidator.IsValid
                        && LimitValueValidator.IsValid
                        && LimitToleranceValidator.IsValid));
            }
        }

        /// <summary>
        /// Lets a view pass the chosen type as the command parameter; all of the work happens in
        /// the InstrumentType setter.
        /// </summary>
        public RelayCommand<InstrumentType> SetInstrumentTypeCommand
        {
            get
            {
                return m_setInstrumentTypeCommand ?? (m_setInstrumentTypeCommand = new RelayCommand<InstrumentType>(
                           instrumentType => { InstrumentType = instrumentType; }));
            }
        }

        #endregion

        public InstrumentType InstrumentType
        {
            get { return m_instrumentType; }
            set
            {
                // Set returns false when the value is unchanged, so the cascade below runs only on
                // a real change.
                if (Set(ref m_instrumentType, value))
                {
                    // Automatically select test type based on instrument type
                    NewTestType = value == InstrumentType.IVA ? NewTestType.ReturnLoss : NewTestType.PIM;

                    // Rebuilds the model list for the new type; if the old model is absent, the
                    // selection switches to the sentinel, whose setter triggers
                    // OnInstrumentModelChanged. When the sentinel was already selected, that
                    // setter sees no change, yet the instrument it resolves to does change with
                    // the type, hence the explicit call. Example: with Any selected, moving from
                    // IVA to another type keeps the model at Any, but Instrument now comes from
                    // InstrumentsByType for the new type.
                    UpdateInstrumentModels();
                    if (InstrumentModel == NULL_INSTRUMENT_MODEL)
                    {
                        OnInstrumentModelChanged();
                    }
                    // The start validator only checks anything for IVA, so its result can flip
                    // with the type.
                    StartFrequencyValidator.Validate();
                    AddTestCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Read-only; its value is computed in OnInstrumentModelChanged, which also raises its
        /// change notification.
        /// </summary>
        public CaaType CaaType
        {
            get { return m_caaType; }
        }

        public List<string> InstrumentModels { get; private set; }

        private void UpdateInstrumentModels()
        {
            // The sentinel always comes first, so the list is never empty and First() below cannot
            // throw. The remaining entries are the model keys whose instrument type matches the
            // current type.
            var instrumentModels = new List<string> { NULL_INSTRUMENT_MODEL };
            instrumentModels.AddRange(AppResources.InstrumentManager.InstrumentsByModel.Where(x => x.Value.Type == InstrumentType).Select(x => x.Key));
            InstrumentModels = instrumentModels;

            // A model belonging to another type, or the initial null, is not in the list, so the
            // selection falls back to the sentinel.
            if (!InstrumentModels.Contains(InstrumentModel))
            {
                InstrumentModel = InstrumentModels.First();
            }

            // The property's private setter does not notify, so the change is announced here.
            RaisePropertyChanged("InstrumentModels");
        }

        public string InstrumentModel
        {
            get { return m_instrumentModel; }
            set
            {
                // Only a real change runs OnInstrumentModelChanged; UpdateInstrumentModels relies
                // on this when it falls back to the sentinel.
                if (Set(ref m_instrumentModel, value))
                {
                    OnInstrumentModelChanged();
                }
            }
        }

        private Instrument Instrument
        {
            get
            {
                // Uses the default instrument for the current type when the sentinel is selected
                // or the model name is not found in InstrumentsByModel; otherwise it returns the
                // instrument registered under that model name.
                return m_instrumentModel == NULL_INSTRUMENT_MODEL || !AppResources.InstrumentManager.InstrumentsByModel.TryGetValue(m_instrumentModel, out Instrument instrument)
                    ? AppResources.InstrumentManager.InstrumentsByType[m_instrumentType]
                    : instrument;
            }
        }

        /// <summary>
        /// Lets a view pass the chosen criteria as the command parameter; the PassFailCriteria
        /// setter does the revalidation.
        /// </summary>
        public RelayCommand<PassFailCriteria> SetPassFailCriteriaCommand
        {
            get
            {
                return m_setPassFailCriteriaCommand ?? (m_setPassFailCriteriaCommand = new RelayCommand<PassFailCriteria>(
                    passFailCriteria => { PassFailCriteria = passFailCriteria; }));
            }
        }

        public PassFailCriteria PassFailCriteria
        {
            get { return m_passFailCriteria; }
            set
            {
                // Both limit checks read PassFailCriteria: the VSWR check is skipped for None, and
                // the tolerance check applies only to ToleranceLimit. Both are therefore rerun.
                if (Set(ref m_passFailCriteria, value))
                {
                    LimitValueValidator.Validate();
                    LimitToleranceValidator.Validate();
                    AddTestCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public double LimitValue
        {
            get { return m_limitValue; }
            set
            {
                if (Set(ref m_limitValue, value))
                {
                    // The VSWR check compares this value against 1, so it is rerun after each
                    // change.
                    LimitValueValidator.Validate();
                    AddTestCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public double LimitTolerance
        {
            get { return m_limitTolerance; }
            set
            {
                if (Set(ref m_limitTolerance, value))
                {
                    // Rerun because the tolerance must be above zero whenever ToleranceLimit is
                    // chosen.
                    LimitToleranceValidator.Validate();
                    AddTestCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Lets a view pass the chosen test type as the command parameter; the NewTestType setter
        /// carries out the cascade.
        /// </summary>
        public RelayCommand<NewTestType> SetNewTestTypeCommand
        {
            get
            {
                return m_setNewTestTypeCommand ?? (m_setNewTestTypeCommand = new RelayCommand<NewTestType>(
                    newTestType => { NewTestType = newTestType; }));
            }
        }

        public NewTestType NewTestType
        {
            get { return m_testType; }
            set
            {
                if (Set(ref m_testType, value))
                {
                    // Criteria follow the test type: switching to RTF clears them, switching to
                    // PIMFinder selects MaxLimit, and any other type turns ToleranceLimit back
                    // into None while keeping None, MaxLimit or MinLimit. A type change therefore
                    // never leaves ToleranceLimit selected, and the criteria setter revalidates
                    // the limit checks itself.
                    if (value == NewTestType.RTF)
                    {
                        PassFailCriteria = PassFailCriteria.None;
                    }
                    else if (value == NewTestType.PIMFinder)
                    {
                        PassFailCriteria = PassFailCriteria.MaxLimit;
                    }
                    else if (PassFailCriteria == PassFailCriteria.ToleranceLimit)
                    {
                        PassFailCriteria = PassFailCriteria.None;
                    }

                    // When both entries of Units are equal, index 0 is forced. Otherwise the
                    // previous index is kept, which stays in bounds because every list Units
                    // returns has two entries.
                    if (SingleUnit) UnitIndex = 0; // Select first unit (i.e., normal or power density/spectral density)

                    // Revalidates after the criteria and unit may have changed. The start
                    // validator also treats PIMFinder differently, skipping the overlap check and
                    // reporting a single-frequency range error.
                    StartFrequencyValidator.Validate();
                    LimitValueValidator.Validate();
                    LimitToleranceValidator.Validate();
                    AddTestCommand.RaiseCanExecuteChanged();
                    // These properties are all derived from NewTestType and have no setters, so
                    // their changes are announced explicitly.
                    RaisePropertyChanged("Units");
                    RaisePropertyChanged("SingleUnit");
                    RaisePropertyChanged("TestUnit");
                    RaisePropertyChanged("DimensionlessYUnit");

                    RaisePropertyChanged("DecimalPlaces");
                    RaisePropertyChanged("Explanation");
                }
            }
        }
        
        private void OnInstrumentModelChanged()
        {
            // An IVA-type instrument whose model name starts with "iWA" yields IWA, any other
            // IVA-type instrument yields IVA, and a non-IVA instrument yields NONE. With the
            // sentinel selected, the model of the default instrument for the type decides.
            m_caaType = Instrument.Type == InstrumentType.IVA
                ? (!string.IsNullOrEmpty(Instrument.Model) && Instrument.Model.StartsWith("iWA") ? CaaType.IWA : CaaType.IVA)
                : CaaType.NONE;

            RaisePropertyChanged("CaaType");

            // An IWA instrument is limited to return loss, cable loss and DTF here, so any other
            // test type is replaced by ReturnLoss, which runs the NewTestType cascade.
            if (CaaType == CaaType.IWA && NewTestType != NewTestType.ReturnLoss && NewTestType != NewTestType.CableLoss && NewTestType != NewTestType.DTF)
            {
                NewTestType = NewTestType.ReturnLoss;
            }

            // The allowed span is always the first receive band's range, or an empty span when the
            // instrument has no bands. It does not depend on the selected band.
            FrequencyRange_kHz = Instrument.RxBands.Any() ? Instrument.RxBands.First().Value.FrequencyRange_kHz : new Range(0.0, 0.0);
            // The allowed span has just changed, so the start range check is rerun.
            StartFrequencyValidator.Validate();
            
            RaisePropertyChanged("RxBands");

            // RxBands is never empty, so FirstOrDefault always yields an entry, and the band is
            // kept when the new instrument still offers it. Example: switching to a model without
            // any receive bands sets RxBand to the empty placeholder.
            if (string.IsNullOrEmpty(RxBand) || !RxBands.Contains(RxBand))
            {
                RxBand = RxBands.FirstOrDefault();
            }
        }

        public List<string> RxBands
        {  
            get
            {
                var rxBands = Instrument.RxBands.Keys.ToList();
                return rxBands.Count > 0 ? rxBands : new List<string> { "" }; // Hack: supply empty band for instruments without any
            }
        }

        public string RxBand
        {
            // Never returns null: an unset band reads as the empty string, matching the
            // placeholder entry in RxBands.
            get { return m_rxBand ?? ""; }
            set { Set(ref m_rxBand, value); }
        }

        // Frequencies
        public Unit FrequencyUnit
        {
            // Read from the shared app state on every access; it has no setter and no field here,
            // and its change notification comes from OnAppStatePropertyChanged.
            get { return AppResources.ConfigurationManager.AppState.FrequencyUnit; }
        }

        public double StartFrequency
        {
            // Converts the stored kHz value into FrequencyUnit; for example, with a display unit
            // of MHz, a stored 1,800,000 kHz reads as 1800.
            get { return UnitConversion.Convert(FrequencyUnit, m_startFrequency_kHz, Unit.kHz); }
            set
            {
                // The entered value is converted back into kHz before the comparison, so Set
                // reports a change only when the kHz value differs.
                var startFrequency_kHz = UnitConversion.Convert(Unit.kHz, value, FrequencyUnit);
                if (Set(ref m_startFrequency_kHz, startFrequency_kHz))
                {
                    StartFrequencyValidator.Validate();
                    AddTestCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public double StopFrequency
        {
            get { return UnitConversion.Convert(FrequencyUnit, m_stopFrequency_kHz, Unit.kHz); }
            set
            {
                // Same kHz round trip as StartFrequency; only the stop validator is invoked
                // directly.
                var stopFrequency_kHz = UnitConversion.Convert(Unit.kHz, value, FrequencyUnit);
                if (Set(ref m_stopFrequency_kHz, stopFrequency_kHz))
                {
                    StopFrequencyValidator.Validate();
                    AddTestCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public List<Unit> Units
        {
            get
            {
                // Each test type maps to a pair of display units, with index 0 as the default.
                // CableLoss and Transmission list Mag twice, which SingleUnit reads as offering no
                // choice. Test types outside this switch throw NotImplementedException, as they do
                // in Explanation.
                switch (NewTestType)
                {
                    case NewTestType.PIM:
                    case NewTestType.SweptPIM:
                    case NewTestType.RTF:
                        return new List<Unit> { Unit.dBm, Unit.dBc };
                    case NewTestType.ChannelPower:
                    case NewTestType.Spectrum:
                    case NewTestType.PIMFinder:
                        return new List<Unit> { Unit.dBm, Unit.mW };
                    case NewTestType.ReturnLoss:
                    case NewTestType.DTF:
                        return new List<Unit> { Unit.Mag, Unit.VSWR };
                    case NewTestType.CableLoss:
                    case NewTestType.Transmission:
                        return new List<Unit> { Unit.Mag, Unit.Mag };
                    default:
                        throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// True when both entries match, which is the case for the Mag pair of CableLoss and
        /// Transmission.
        /// </summary>
        public bool SingleUnit { get { return Units[0] == Units[1]; } }

        public RelayCommand<int> SetUnitIndexCommand
        {
            get
            {
                // The UnitIndex setter does not announce the derived unit properties, so the
                // command raises TestUnit, DimensionlessYUnit and DecimalPlaces after setting it.
                // Other callers of UnitIndex, such as the NewTestType setter, raise them on their
                // own.
                return m_setUnitIndexCommand ?? (m_setUnitIndexCommand = new RelayCommand<int>(
                    unitIndex => { UnitIndex = unitIndex; RaisePropertyChanged("TestUnit"); RaisePropertyChanged("DimensionlessYUnit"); RaisePropertyChanged("DecimalPlaces");}));
            }
        }

        public int UnitIndex
        {
            get
            {
                return m_unitIndex;
            }
            set
            {
                if (Set(ref m_unitIndex, value))
                {
                    // Switching to or from VSWR changes whether the limit value must be at least
                    // 1, so the limit check is rerun.
                    LimitValueValidator.Validate();
                    AddTestCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// The unit used by the new trace and its limit; UnitIndex must be 0 or 1, because every
        /// Units list has exactly two entries.
        /// </summary>
        public Unit TestUnit { get { return Units[UnitIndex]; } }

        public Unit DimensionlessYUnit
        {
            get
            {
                // dBm is mapped to Mag, and every other unit passes through, so dBc, mW, Mag and
                // VSWR are returned unchanged.
                return TestUnit == Unit.dBm
                    ? Unit.Mag
                    : TestUnit;
            }
        }

        public int DecimalPlaces
        {
            // mW values get 10 decimal places; all other units get 6.
            get { return TestUnit == Unit.mW ? 10 : 6; }
        }

        private void AddTest()
        {
            // Builds a new mode from the current app and user state, with a single channel
            // numbered 1, then fills the channel according to NewTestType.
            var userState = AppResources.ConfigurationManager.UserState;
            var mode = new ModeModel(AppResources.ConfigurationManager.AppState, AppResources.ConfigurationManager.UserState, null);
            var channel = new ChannelModel(mode, 1);

            switch (NewTestType)
            {
                // Each test type adds one trace of its measurement type in the selected unit,
                // except RTF, which adds a DTF trace in Mag and a DTP trace in the selected unit.
                // PIM and PIMFinder pass timeMode true; SweptPIM uses the PIM measurement type
                // with timeMode false.
                case NewTestType.CableLoss:
                    channel.AddTrace(CreateTrace(channel, MeasurementType.CableLoss, Units[UnitIndex], false));
                    break;
                case NewTestType.ChannelPower:
                    // Channel power is a spectrum trace with one modulated power measurement
                    // spanning the trace's own range, switched on and shown in the power monitor.
                    var trace = CreateTrace(channel, MeasurementType.Spectrum, Units[UnitIndex], false);
                    
                    // Integrated channel power mode
                    trace.PowerMeasurementsType = PowerMeasurementType.Modulated;
                    trace.AddPowerMeasurement(new PowerMeasurementModel(trace.Range_kHz));
                    trace.PowerMeasurementsEnabled = true;
                    trace.IsPowerMonitorVisible = true;
                    
                    channel.AddTrace(trace);
                    break;
                case NewTestType.DTF:
                    channel.AddTrace(CreateTrace(channel, MeasurementType.DTF, Units[UnitIndex], false));
                    break;
                case NewTestType.RTF:
                    channel.AddTrace(CreateTrace(channel, MeasurementType.DTF, Unit.Mag, false));
                    channel.AddTrace(CreateTrace(channel, MeasurementType.DTP, Units[UnitIndex], false));
                    break;
                case NewTestType.PIM:
                    channel.AddTrace(CreateTrace(channel, MeasurementType.PIM, Units[UnitIndex], true));
                    break;
                case NewTestType.PIMFinder:
                    channel.AddTrace(CreateTrace(channel, MeasurementType.PIMFinder, Units[UnitIndex], true));
                    break;
                case NewTestType.ReturnLoss:
                    channel.AddTrace(CreateTrace(channel, MeasurementType.ReturnLoss, Units[UnitIndex], false));
                    break;
                case NewTestType.Spectrum:
                    channel.AddTrace(CreateTrace(channel, MeasurementType.Spectrum, Units[UnitIndex], false));
                    break;
                case NewTestType.SweptPIM:
                    channel.AddTrace(CreateTrace(channel, MeasurementType.PIM, Units[UnitIndex], false));
                    break;
                case NewTestType.Transmission:
                    channel.AddTrace(CreateTrace(channel, MeasurementType.Transmission, Units[UnitIndex], false));
                    break;
            }
            // The channel joins the mode before any limit is added, and the limit is attached to
            // the first trace of the channel.
            mode.AddChannel(channel);
            AddLimit(channel.Traces[0]);

            // The mode is added to the user state before the lookup, which searches the navigation
            // shortcuts for one whose Mode has this mode's Id. When none matches, the selected
            // page stays as it was.
            userState.AddMode(mode);

            // Hack: navigate user to newly created test
            var testPageShortcut = AppResources.NavigationViewModel.TestPageShortcuts.FirstOrDefault(p => p.Mode?.Id == mode.Id);
            if (testPageShortcut != null)
            {
                AppResources.NavigationViewModel.SelectedTestPage = testPageShortcut;
            }
        }

        private TraceModel CreateTrace(ChannelModel channel, MeasurementType measurementType, Unit format, bool timeMode)
        {
            // Builds one trace connected to the user state's ports named Port 1 and Port 2, then
            // configures it through trace.Set.
            var userState = channel.Mode.UserState;
            var trace = new TraceModel(channel, userState.GetPort("Port 1"), userState.GetPort("Port 2"));

            // Resolves the instrument by model name unless the sentinel is selected, in which case
            // the default instrument for the current type is used.
            var instrument = InstrumentModel != NULL_INSTRUMENT_MODEL
                ? AppResources.InstrumentManager.InstrumentsByModel[InstrumentModel]
                : AppResources.InstrumentManager.InstrumentsByType[InstrumentType];

            // Starts from the trace's own transmit ranges and product; these are replaced only for
            // the PIM-style tests below.
            var txFrequencyRange1_kHz = trace.TxRange1_kHz;
            var txFrequencyRange2_kHz = trace.TxRange2_kHz;
            var pimProduct = trace.Product;
            var useDuration = false;
            // isPim covers fixed-tone PIM, plus PIMFinder only when the instrument type is IWA,
            // because && binds tighter than ||. isSweptPim covers SweptPIM and RTF.
            var isPim = NewTestType == NewTestType.PIM || InstrumentType == InstrumentType.IWA && NewTestType == NewTestType.PIMFinder;
            var isSweptPim = NewTestType == NewTestType.SweptPIM || NewTestType == NewTestType.RTF;

            if (isPim || isSweptPim)
            {
                // Choose the first valid PIM product
                pimProduct = TraceValidator.GetValidProducts(instrument, 1000.0, RxBand, RxBand, RxBand, measurementType).FirstOrDefault();

                // Fixed tones: each transmit range collapses to the band's default frequency for
                // the chosen product, with that frequency as both start and end, and the trace
                // measures over a duration. Swept tones take the transmit band's full ranges
                // instead. Both look up TxBands with the receive band's name as the key.
                if (isPim)
                {
                    var f1_kHz = instrument.TxBands[RxBand].DefaultFrequency1_kHz[pimProduct];
                    var f2_kHz = instrument.TxBands[RxBand].DefaultFrequency2_kHz[pimProduct];
                    txFrequencyRange1_kHz = new Range(f1_kHz, f1_kHz);
                    txFrequencyRange2_kHz = new Range(f2_kHz, f2_kHz);
                    useDuration = true;
                }
                else
                {
                    txFrequencyRange1_kHz = instrument.TxBands[RxBand].FrequencyRange1_kHz.Copy();
                    txFrequencyRange2_kHz = instrument.TxBands[RxBand].FrequencyRange2_kHz.Copy();
                }
            }

            // RxBand fills all three band positions, and the receive band's frequency range
            // becomes the trace's range.
            trace.Set(InstrumentType, measurementType, format, instrument.Model, timeMode, pimProduct, RxBand, RxBand, RxBand,
                instrument.RxBands[RxBand].FrequencyRange_kHz.Copy(), txFrequencyRange1_kHz, txFrequencyRange2_kHz,
                43.0, 43.0, 0, 100.0, 0.82);

            // For IVA, the receive band range from Set is replaced by the user's start and stop in
            // kHz; other instrument types keep the band range.
            if (InstrumentType == InstrumentType.IVA)
            {
                trace.Range_kHz = new Range(m_startFrequency_kHz, m_stopFrequency_kHz);
            }

            // Time-mode traces, which come from PIM and PIMFinder, take a single point.
            if (timeMode) trace.NumPoints = 1;

            trace.UseDuration = useDuration;

            return trace;
        }

        private void AddLimit(TraceModel trace)
        {
            // No limit is created for None. MaxLimit maps to Maximum, MinLimit to Minimum, and any
            // other criteria becomes Tolerance.
            if (PassFailCriteria != PassFailCriteria.None)
            {
                // The limit spans the whole x axis, from negative to positive infinity, at the
                // single height LimitValue. It takes the trace's measurement type and format, and
                // uses seconds as the x unit for time-mode traces or the measurement's domain base
                // unit otherwise.
                var limit = new Limit(ConfigurationManager.NewId())
                {
                    Type = PassFailCriteria == PassFailCriteria.MaxLimit
                        ? LimitType.Maximum
                        : PassFailCriteria == PassFailCriteria.MinLimit
                            ? LimitType.Minimum
                            : LimitType.Tolerance,
                    Label = trace.Channel.Mode.UserState.GenerateLimitLabel(trace.Type),
                    X1 = double.NegativeInfinity,
                    X2 = double.PositiveInfinity,
                    Y1 = LimitValue,
                    Y2 = LimitValue,
                    Tolerance = LimitTolerance,
                    AudioMinToneYOffset = LimitViewModel.DEFAULT_AUDIO_MIN_TONE_Y_OFFSET,
                    AudioMaxToneYOffset = LimitViewModel.DEFAULT_AUDIO_MAX_TONE_Y_OFFSET,
                    AudioSquelchYPosition = LimitViewModel.DEFAULT_AUDIO_SQUELCH_Y_POSITION,
                    MeasurementType = trace.Type,
                    XUnit = trace.TimeMode ? Unit.s : trace.Type.GetDomainBaseUnit(),
                    YUnit = trace.Format
                };

                // The limit is registered with the user state and also attached to the trace
                // through a new LimitResult.
                trace.Channel.Mode.UserState.AddLimit(limit);
                trace.LimitResults.Add(new LimitResult(limit));
            }
        }


        #region Validators

        public IValidator StartFrequencyValidator
        {
            get
            {
                // Checks apply only to IVA. The overlap error fires when stop is below start in
                // the display unit, for example start 2000 and stop 1900, while equal values pass.
                // PIMFinder skips the overlap check and reports the start value against the range
                // as FrequencyOutOfRange.
                return m_startFrequencyValidator ?? (m_startFrequencyValidator = new LambdaValidator(emitError =>
                {
                    if (InstrumentType == InstrumentType.IVA)
                    {
                        if (NewTestType != NewTestType.PIMFinder && StopFrequency < StartFrequency)
                        {
                            emitError(ValidationError.StartAndStopFrequencyOverlapping);
                        }

                        // The range check uses the kHz field to match FrequencyRange_kHz, and the
                        // Tuple carries the range so the message can quote its bounds. Example: a
                        // span of 1,700,000 to 2,200,000 kHz rejects a start of 1,600,000 kHz.
                        if (!FrequencyRange_kHz.Contains(m_startFrequency_kHz))
                        {
                            emitError(Tuple.Create(NewTestType == NewTestType.PIMFinder ? ValidationError.FrequencyOutOfRange : ValidationError.StartFrequencyOutOfRange, FrequencyRange_kHz));
                        }
                    }
                }) { ErrorMessageFormatter = errors => GenerateErrorMessages(errors) });
            }
        }

        public IValidator StopFrequencyValidator
        {
            get
            {
                return m_stopFrequencyValidator ?? (m_stopFrequencyValidator = new LambdaValidator(emitError =>
                {
                    // Skipped for non-IVA instruments and for PIMFinder, where only the start
                    // frequency is used.
                    if (InstrumentType == InstrumentType.IVA && !(NewTestType == NewTestType.PIMFinder))
                    {
                        if (!FrequencyRange_kHz.Contains(m_stopFrequency_kHz))
                        {
                            emitError(Tuple.Create(ValidationError.StopFrequencyOutOfRange, FrequencyRange_kHz));
                        }
                    }
                }) { ErrorMessageFormatter = errors => GenerateErrorMessages(errors) });
            }
        }

        public IValidator LimitValueValidator
        {
            get
            {
                return m_limitValueValidator ?? (m_limitValueValidator = new LambdaValidator(emitError =>
                {
                    // A VSWR cannot be below 1, so when the selected unit is VSWR and the criteria
                    // is anything other than None, a limit value under 1 is rejected; in any other
                    // unit every value passes.
                    if (PassFailCriteria != PassFailCriteria.None
                        && Units[UnitIndex] == Unit.VSWR && LimitValue < 1.0)
                    {
                        emitError(ValidationError.VswrOutOfRange);
                    }
                }) { ErrorMessageFormatter = errors => GenerateErrorMessages(errors) });
            }
        }

        public IValidator LimitToleranceValidator
        {
            get
            {
                return m_limitToleranceValidator ?? (m_limitToleranceValidator = new LambdaValidator(emitError =>
                {
                    // A zero or negative tolerance is rejected, but only while ToleranceLimit is
                    // selected.
                    if (PassFailCriteria == PassFailCriteria.ToleranceLimit && LimitTolerance <= 0.0)
                    {
                        emitError(ValidationError.ToleranceOutOfRange);
                    }
                }) { ErrorMessageFormatter = errors => GenerateErrorMessages(errors) });
            }
        }

        /// <summary>
        /// Each error arrives either as a bare ValidationError or as a Tuple pairing it with a
        /// range; the key is taken from either form and mapped to a localized message. The three
        /// range messages convert the kHz bounds into FrequencyUnit and append the unit name, so
        /// 1,700,000 to 2,200,000 kHz reads as 1700 to 2200 when the unit is MHz. The range is
        /// filled only from the Tuple form, which is how the validators emit those three keys.
        /// </summary>
        private IEnumerable<string> GenerateErrorMessages(IEnumerable<object> errors)
        {
            var errorMessages = new List<string>();

            foreach (var error in errors)
            {
                ValidationError validationError;
                Range range = null;

                if (error is Tuple<ValidationError, Range>)
                {
                    var rangeError = ((Tuple<ValidationError, Range>) error);
                    validationError = rangeError.Item1;
                    range = rangeError.Item2;
                }
                else
                {
                    // A bare error is unboxed directly; an object that is neither form would throw
                    // InvalidCastException here.
                    validationError = (ValidationError) error;
                }

                if (validationError.Equals(ValidationError.StartAndStopFrequencyOverlapping))
                {
                    errorMessages.Add(Strings.T("Error_StartAndStopFrequencyOverlapping"));
                }

                if (validationError.Equals(ValidationError.StartFrequencyOutOfRange))
                {
                    errorMessages.Add(Strings.T("Error_StartFrequencyOutOfRange", UnitConversion.Convert(FrequencyUnit, range.Start, Unit.kHz), UnitConversion.Convert(FrequencyUnit, range.End, Unit.kHz), FrequencyUnit.ToString()));
                }

                if (validationError.Equals(ValidationError.StopFrequencyOutOfRange))
                {
                    errorMessages.Add(Strings.T("Error_StopFrequencyOutOfRange", UnitConversion.Convert(FrequencyUnit, range.Start, Unit.kHz), UnitConversion.Convert(FrequencyUnit, range.End, Unit.kHz), FrequencyUnit.ToString()));
                }

                if (validationError.Equals(ValidationError.FrequencyOutOfRange))
                {
                    errorMessages.Add(Strings.T("Error_FrequencyOutOfRange", UnitConversion.Convert(FrequencyUnit, range.Start, Unit.kHz), UnitConversion.Convert(FrequencyUnit, range.End, Unit.kHz), FrequencyUnit.ToString()));
                }
                
                if (validationError.Equals(ValidationError.VswrOutOfRange))
                {
                    errorMessages.Add(Strings.T("Error_VswrOutOfRange"));
                }

                if (validationError.Equals(ValidationError.ToleranceOutOfRange))
                {
                    errorMessages.Add(Strings.T("Error_ToleranceOutOfRange"));
                }
            }

            return errorMessages;
        }

        #endregion

        /// <summary>
        /// Help text for the selected test type, refreshed through the NewTestType setter's
        /// notification; unknown types throw NotImplementedException, as they do in Units.
        /// </summary>
        public string Explanation
        {
            get
            {
                switch (NewTestType)
                {
                    case NewTestType.CableLoss:
                        return
                            "About Cable Loss Measurements\n\n" +
                            "A cable loss test measure the strength of signal injected into a cable or network of cables that is able to pass through the cable or more generally, the device under test (DUT).\n\n" +
                            "As signals propagate through a cable they gradually decrease in strength due to loss mechanisms in the cable itself (e.g., the resistivity of the cable's conductor) as well as reflections from interconnections along the cable.\n\n" +
                            "Generally, this measures the quality of the DUT and all it's interconnections. Higher quality cables are built with lower loss materials which absorb or leak less energy. Higher quality interconnections cause little signal reflection, meaning more of the injected signal reaches the other end of the DUT. \n\n" +
                            "The cable loss test is done using a signal's round-trip propagation (i.e., the loss measured is divided in half to give the actual loss value). The DUT must be terminated with an appropriately reflective termination (e.g., a short circuit).\n\n" +
                            "The cable loss test requires a range of stimulus frequencies and number of points at which the DUT's loss will be measured.\n\n" +
                            "Finally, the magnitude of the measured loss can be displayed using either logarithmic (dB) or linear units.";
                    case NewTestType.ChannelPower:
                        return
                            "About Channel Power Measurements\n\n" +
                            "A channel power test measures the total RF power between any two frequencies, in a spectrum monitor trace. Both modulated and continuous wave (CW) signals are supported.\n\n" +
                            "Modern cellular radio signals are characterized by wide bandwidths and high peak-to-average power ratios. As carrier aggregation becomes more pervasive, signals increasingly comprise several component carriers distributed across the operator’s frequency band. To complicate matters further, it is not uncommon for two or more operators to share parts of the same RF infrastructure at some cell sites, so that signals from several radio systems travel through the same physical cables and antennas.\n\n" +
                            "In such a crowded spectral environment, measurement of the RF power of a given signal cannot be performed with a conventional wideband RF power meter. Instead, it is necessary to first measure the signal’s spectrum, and then sum up the total power of the spectral components that lie within the band of interest.";
                    case NewTestType.DTF:
                        return
                            "About Distance-to-Fault Measurements\n\n" +
                            "A distance to fault test measures a complex-valued reflection coefficient in the frequency domain and transforms the response into the time domain. With knowledge about how fast the signals move through the device under test (DUT), the time-domain response signal is displayed versus distance.\n\n" +
                            "As in a return loss test, the distance to fault test requires a frequency band over which to inject a signal and measure the reflection coefficient. Along with the bandwidth of the injected signal, the distance that the signal may travel is used to constrain the spatial resolution of the response. The greater the bandwidth of the injected signal and the shorter the distance the signal may travel both increase the apparent spatial resolution of the response.\n\n" +
                            "Generally, a distance to fault test indicates the spatial positions of defects along a cable assembly. The signal characteristics of the cable (i.e., loss per unit length and velocity factor) can be set from a list of various cable types or can be overridden and set to custom values.\n\n" +
                            "Finally, as in a return loss measurement, the magnitude of the reflection coefficient for a distance to fault test can be displayed using linear (Mag) or logarithmic units (dB) or in terms of the voltage standing wave ratio (VSWR).";
                    case NewTestType.PIM:
                        return
                            "About Fixed Tones PIM Measurements\n\n" +
                            "A fixed tones PIM test measures passive intermodulation distortion due to nonlinear effects in passive devices.  The intermodulation (IM) distortion, or PIM, is often classified in terms of the mathematical combination of the stimulus tone frequencies that can generate the PIM signal. The resulting PIM products can fall at frequencies both above (high side) and below (low side) the stimulus tone frequencies.\n\n" +
                            "When measuring PIM, two relatively high power fixed-frequency tones are combined and injected into a passive device under test (DUT). The resulting PIM signal is measured with a receiver. In general the receiver will be band-limited and only able to measure frequencies in a specific and relatively narrow band.  This may limit the choice of PIM product to a subset of all possible product choices.\n\n" +
                            "PIM can cause interference in a communications channel, so generally, the lower the level of PIM, the better the performance of the DUT.  PIM response signals are measured in terms of their absolute power in dBm (a logaritmic power unit relative to 1 mW) or relative to the stimulus power in dBc (a logarithmic unit relative to the maximum stimulus tone power).\n\n" +
                            "This test is defined by the stimulus tones' frequencies and power levels and the choice of measureable PIM product (order and direction).  The PIM response can be displayed using either dBm or dBc units.";
                    case NewTestType.PIMFinder:
                        return
                            "About PIM Finder Measurements\n\n" +
                            "The PIM Finder test uses a receiver and directional antenna to \"sniff\" out intermodulation (mixing) products generated by two or more relatively high powered tones that are radiated into the local environment.\n\n" +
                            "This test can use a supported PIM analyzer (connected to the appropriate transmission network and/or antenna) as the stimulus for the test and an iVA is then tuned to the desired frequency and connected to a directional receive antenna to measure and locate the highest PIM responses. The test may also be set up as a receive-only test using only an iVA and receive antenna where it may not be desired or even possible to control ortransmit the fundamental stimulus tones.\n\n" +
                            "As with most PIM testing, the units used to display the PIM response can be chosen between absolute logarithmic power (dBm) or relative logarithmic power (dBc).\n\n" +
                            "Generally, a limit line is used to indicate the relatively high levels of PIM being generated in the environment.  As the sources of PIM are located and subsequently removed or otherwise mitigated, the limit can be moved lower until the desired level is achieved.";
                    case NewTestType.ReturnLoss:
                        return
                            "About Return Loss Measurements\n\n" +
                            "A return loss test measures the amount of signal reflected or returned from injecting a sinusoidal tone into a device under test (DUT).\n\n" +
                            "Generally, a return loss measures the quality of interconnections in an RF path. Higher quality interconnections produce little or no signal reflection, meaning the return loss tends toward infinity (i.e., all signal is transferred, none is returned).\n\n" +
                            "Return loss tests require a frequency range to be set over which the stimulus tone will be tuned, and the number of points over the frequency range at which the reflected signal will be measured.\n\n" +
                            "The response signal is measured as a series of complex voltage values in the frequency domain (i.e., the values can be decomposed into in-phase and quadrature or real and imaginary components). There are several formats that can be chosen to display the response signal. Commonly used are the magnitude of the reflected signal in either decibel (dB) or linear units, or as the ratio of injected to reflected signal voltage amplitudes called the Voltage Standing Wave Ratio (VSWR).";
                    case NewTestType.RTF:
                        return
                            "About Range-to-Fault Measurements\n\n" +
                            "A range to fault test combines a distance to fault test with a distance to PIM test.\n\n" +
                            "A distance to PIM test uses a specialized device, the Gardezo Range To Fault (RTF) PIM reflectometer, fitted to a PIM analyzer to measure complex-valued signals in the frequency domain.  The measured response is transformed into the time domain and with knowledge about how fast the signals move through the device under test (DUT), is displayed versus distance.\n\n" +
                            "The distance to PIM test requires the PIM stimulus tones' frequencies and power levels to be set. Along with the receive band bandwidth, the maximum distance or range to be analyzed constrains the spatial resolution of transformed responses.\n\n" +
                            "Generally, a distance to PIM test indicates the spatial positions of defects along a cable assembly.  Measurements of both the reflection coefficient and PIM product are transformed into the time domain and scaled for distance using the signal characteristics of the cable (i.e., loss per unit length and velocity factor) being measured.\n\n" +
                            "Finally, as in a return loss measurement, the magnitude of the reflection coefficient in a distance to PIM test can be displayed using linear (Mag) or logarithmic units (dB) or in terms of the voltage standing wave ratio (VSWR).  The PIM response magnitude can similarly be displayed using absolute (dBm) or relative (dBc) logarithmic units.";
                    case NewTestType.Spectrum:
                        return
                            "About Spectrum Monitoring\n\n" +
                            "Spectrum Monitoring provides a simple way to set up a measurement of the spectral content (or power spectral density, PSD) of signals coming from a device under test (DUT).\n\n" +
                            "Spectrum monitoring requires a range of frequencies and the number of points over which a receiver will be tuned to measure the PSD.\n\n" +
                            "Generally, the RF spectrum is monitored to determine if there are any unwanted signals present (e.g., for band clearing), or if desired signals are present at the expected frequencies and power levels (e.g., for coverage testing).\n\n" +
                            "The units available for displaying the spectral content are either logarithmic power (dBm) or linear power (mW).";
                    case NewTestType.SweptPIM:
                        return
                            "About Swept Tones PIM Measurements\n\n" +
                            "A swept tones PIM test measures passive intermodulation distortion due to nonlinear effects in passive devices. Identical in prinicple to a fixed tones PIM test, the swept tones test simply makes the PIM measurement over a number of frequencies where the stimulus tones are stepped across their associated bands.\n\n" +
                            "The intermodulation (IM) distortion, or PIM, is often classified in terms of the mathematical combination of the stimulus tone frequencies that can generate the PIM signal. The resulting PIM products can fall at frequencies both above (high side) and below (low side) the stimulus tone frequencies.\n\n" +
                            "When measuring PIM, two relatively high power tones are combined and injected into a passive device under test (DUT). The resulting PIM signal is measured with a receiver. In general the receiver will be band-limited and only able to measure frequencies in a specific and relatively narrow band.  This may limit the choice of PIM product to a subset of all possible product choices.\n\n" +
                            "PIM can cause interference in a communications channel, so generally, the lower the level of PIM, the better the performance of the DUT.  PIM response signals are measured in terms of their absolute power in dBm (a logaritmic power unit relative to 1 mW) or relative to the stimulus power in dBc (a logarithmic unit relative to the maximum stimulus tone power).\n\n" +
                            "This test is defined by the stimulus tones' frequency bands and power levels and the choice of measureable PIM product (order and direction).  The PIM response can be displayed using either dBm or dBc units.";
                    case NewTestType.Transmission:
                        return
                            "About Transmission Measurements\n\n" +
                            "A transmission test measure the strength of signal injected into a cable or network of cables that is able to pass through the cable or more generally, the device under test (DUT).\n\n" +
                            "As signals propagate through a cable they gradually decrease in strength due to loss mechanisms in the cable itself (e.g., the resistivity of the cable's conductor) as well as reflections from interconnections along the cable.\n\n" +
                            "Generally, this measures the quality of the DUT and all it's interconnections. Higher quality cables are built with lower loss materials which absorb or leak less energy. Higher quality interconnections cause little signal reflection, meaning more of the injected signal reaches the other end of the DUT. \n\n" +
                            "The transmission test requires a range of stimulus frequencies and number of points at which the DUT's loss will be measured. The receiver used to measure the response is located separately from the source used to inject the stimulus signal.\n\n" +
                            "Finally, the magnitude of the measured loss can be displayed using either logarithmic (dB) or linear units.";
                    default:
                        throw new NotImplementedException();
                }
            }
        }
    }
}
