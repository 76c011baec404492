/*
 * Presents one trace's configuration to the UI and keeps it in step with a TraceModel. The
 * constructor copies the model into local fields. Each user edit then goes through a property
 * setter that converts display units to kHz or metres, runs the matching lazily built validators,
 * and calls SetModelProperties, which writes the whole set back only while the listed validators
 * pass. Changes coming from the model arrive through OnTraceModelPropertyChanged, which sets
 * m_traceModelChanging so those same setters do not switch the entry mode. Every validator's
 * Validated event rebuilds ConfigurationErrors, which swaps notifications in the shared
 * notification manager and drives ConfigurationState and the feature-lock errors, while markers,
 * limits and power measurements follow model events as child view models.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Gardezo.CaaCore.Enums;
using Gardezo.NimbusCommon.Models;
using Gardezo.Platform;
using Gardezo.Platform.Calibration;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Pim;
using Gardezo.Platform.ProtoMan;
using Gardezo.Platform.Units;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Interfaces;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Notifications;
using Gardezo.UnifyShared.Validation;
using Range = Gardezo.Platform.Range;
using Notification = Gardezo.UnifyShared.Notifications.Notification;
using NotificationType = Gardezo.UnifyShared.Notifications.NotificationType;
using Product = Gardezo.Platform.Pim.Product;

namespace Gardezo.UnifyShared.ViewModels
{
    /// <summary>
    /// View model for one trace's configuration. It mirrors the TraceModel in local fields,
    /// validates every edit against the resolved Instrument, and writes back to the model only when
    /// the relevant validators pass.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class TraceViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Stands for "no specific instrument model". It is the first entry of InstrumentModels and
        /// replaces a null model InstrumentModel on the way in. SetModelProperties turns it back
        /// into null before the model is written, so the model never stores this string.
        /// </summary>
        private const string NULL_INSTRUMENT_MODEL = "Any";
        /// <summary>
        /// Read only by the can-execute test of AddPowerMeasurementCommand. With 3, the add command
        /// is disabled once three power measurements exist.
        /// </summary>
        private const double MAX_NUMBER_POWER_MEASUREMENTS = 3;


        #region Validation Errors

        /// <summary>
        /// Codes that the validators emit, either alone or paired in a Tuple with the allowed
        /// Range. GenerateErrorMessages turns each code into one localised message. Codes whose
        /// message shows limits (start, stop or tone frequency, power setpoint, point count) must
        /// be emitted in the tuple form, because the bare form carries no range.
        /// </summary>
        [Preserve(AllMembers = true)]
        private enum ValidationError
        {
            DTFRangeOutOfRange,
            DTFCableLossOutOfRange,
            DTFVelocityFactorOutOfRange,
            /// <summary>
            /// Emitted by both sweep-frequency validators and by each Tx start/stop pair, so one
            /// overlapping pair shows the message on both fields.
            /// </summary>
            StartAndStopFrequencyOverlapping,
            StartFrequencyOutOfRange,
            StopFrequencyOutOfRange,
            FrequencyOutOfRange,
            PowerSetpointOutOfRange,
            NumPointsOutOfRange,
            /// <summary>
            /// Emitted when a DTF sweep is narrower than 2 kHz. The message shows that 2 kHz
            /// minimum converted to the display unit.
            /// </summary>
            InvalidDTFFrequencyRange,
            Port1EqualsPort2,
            Port1InstrumentTypeInvalid,
            Port1InstrumentModelInvalid,
            Port2InstrumentTypeNotIva,
            Port1RxBandInvalid,
            Port1InstrumentDoesNotSupportMeasurement,
            InvalidRx,
            InvalidRxRange,
            /// <summary>
            /// Comes from either the swept-PIM product check in TraceValidator or a point-count
            /// failure from the DTP sweep search.
            /// </summary>
            NotEnoughPoints,
            DurationOutOfRange,
            /// <summary>
            /// Emitted only by SinglePointValidator, for a one-point Spectrum trace under the
            /// continuous or selected-single trigger.
            /// </summary>
            TimeTraceContinuous
        }

        /// <summary>
        /// What the wheel control steps through. CurrentWheelFuntion moves to Limits when a limit
        /// is selected and back to Markers when a marker is selected, or when no enabled limits
        /// remain.
        /// </summary>
        public enum WheelFuntion
        {
            Markers,
            Limits
        }

        #endregion

        #region Commands

        /// <summary>
        /// Backing fields for commands that are built on the first read of their property. The same
        /// instance is then reused, so calls to RaiseCanExecuteChanged reach the object the view is
        /// bound to.
        /// </summary>
        private RelayCommand m_selectCommand;
        private RelayCommand m_addMarkerCommand;
        private RelayCommand m_removeMarkerCommand;
        private RelayCommand m_addPowerMeasurementCommand;
        private RelayCommand m_removePowerMeasurementCommand;

        /// <summary>
        /// Executing the command calls SelectCommandAction if one is set. With no action assigned
        /// it does nothing.
        /// </summary>
        public RelayCommand SelectCommand { get { return m_selectCommand ?? (m_selectCommand = new RelayCommand(() => { if (SelectCommandAction != null) SelectCommandAction(); })); } }

        #endregion

        #region Action Delegates

        /// <summary>
        /// Read each time the command runs, so the owner can assign or replace it after
        /// SelectCommand has been created.
        /// </summary>
        public Action SelectCommandAction { get; set; }

        #endregion

        #region Catch Events

        /// <summary>
        /// Raised after a marker view model has been added or removed, once the marker selection
        /// has been updated.
        /// </summary>
        public event EventHandler MarkersChanged;
        /// <summary>
        /// Raised through FireMarkerSelected on every change of SelectedMarker, including a change
        /// to null.
        /// </summary>
        public event EventHandler<EventArgs<MarkerViewModel>> MarkerSelected;

        #endregion

        #region Private Fields

        /// <summary>
        /// Child view model that owns the available limits and the limit selection. The constructor
        /// subscribes to its PropertyChanged and LimitsChanged events, and Dispose disposes it.
        /// </summary>
        private LimitsConfigurationViewModel m_limitsConfiguration;
        private MarkerViewModel m_selectedMarker;
        private PowerMeasurementViewModel m_selectedPowerMeasurement;
        /// <summary>
        /// Local copies of the trace settings. Setters write these first, and SetModelProperties
        /// copies the group to the model later. While a validator fails, the values shown here can
        /// differ from what the model holds.
        /// </summary>
        private InstrumentType m_instrumentType;
        private string m_instrumentModel;
        private MeasurementType m_type;
        private bool m_timeMode;
        private Unit m_format;
        private PortViewModel m_port1;
        private PortViewModel m_port2;
        /// <summary>
        /// Always held in metres. DTFRange converts to and from the channel's distance unit on
        /// every read and write.
        /// </summary>
        private double m_DTFRange_m;
        private double m_DTFVelocityFactor;
        private double m_DTFCableLoss_dB_per_m;
        /// <summary>
        /// Product name, possibly null. Product exposes it as "" when null, and SetModelProperties
        /// looks the product up again by this name.
        /// </summary>
        private string m_product;
        private RelayCommand m_magicWandCommand;
        private string m_rxBand;
        private string m_txBand1;
        private string m_txBand2;
        /// <summary>
        /// Sweep frequencies are kept in kHz. The public properties convert to FrequencyUnit on
        /// read and from it on write, so a change of display unit never alters these values.
        /// </summary>
        private double m_startFrequency_kHz;
        private double m_stopFrequency_kHz;
        /// <summary>
        /// Span, centre and step drive the sweep in centre/span mode. In start/stop mode they are
        /// recomputed from the model range by UpdateCenterSpanStepFrequencies.
        /// </summary>
        private double m_frequencySpan_kHz;
        private double m_centerFrequency_kHz;
        public double m_frequencyStep_kHz;
        /// <summary>
        /// True when the sweep is entered as centre, span and step. Direct edits to start, stop or
        /// the point count turn it off, and edits to centre, span or step turn it on.
        /// </summary>
        private bool m_centerSpanMode;
        /// <summary>
        /// Not edited directly by the user. It is set from the Rx band for Spectrum, from the
        /// product check for PIM, or through SetRxFrequencyRange, and it reaches the model only
        /// through SetModelProperties.
        /// </summary>
        private Range m_rxRange_kHz;
        /// <summary>
        /// Tx ranges for the two tones in kHz. For fixed-tone PIM only the start values are
        /// checked, since each tone is a single frequency.
        /// </summary>
        private double m_txStartFrequency1_kHz;
        private double m_txStopFrequency1_kHz;
        private double m_txStartFrequency2_kHz;
        private double m_txStopFrequency2_kHz;
        /// <summary>
        /// Rx sweep step in kHz. It is written to the model by its own setter and used by the
        /// swept-PIM product check.
        /// </summary>
        private double m_rxSweepStep_kHz;
        private double m_powerSetpoint1_dBm;
        private double m_powerSetpoint2_dBm;
        /// <summary>
        /// Duration in whole seconds. The model keeps milliseconds, so reads divide by 1000 and
        /// writes multiply by 1000.
        /// </summary>
        private int m_duration_s;
        /// <summary>
        /// Point count for non-DTF traces. For DTF, NumPoints reads the model directly and ignores
        /// this field.
        /// </summary>
        private int m_numPoints;
        private RelayCommand m_traceSaveCommand;
        private RelayCommand m_memorySaveCommand;
        private RelayCommand m_traceLoadCommand;
        private RelayCommand m_memoryLoadCommand;

        #endregion

        #region Validators

        /// <summary>
        /// Each validator is created on first access to its property and kept for the life of the
        /// view model. The dependency links added in the constructor, and the Validated handlers,
        /// therefore stay attached to the same objects.
        /// </summary>
        private IValidator m_port1Validator;
        private IValidator m_port2Validator;
        private IValidator m_DTFRangeValidator;
        private IValidator m_DTFVelocityFactorValidator;
        private IValidator m_DTFCableLossValidator;
        private IValidator m_startFrequencyValidator;
        private IValidator m_stopFrequencyValidator;
        private IValidator m_productValidator;
        private IValidator m_txStartFrequency1Validator;
        private IValidator m_txStopFrequency1Validator;
        private IValidator m_txStartFrequency2Validator;
        private IValidator m_txStopFrequency2Validator;
        private IValidator m_powerSetpoint1Validator;
        private IValidator m_powerSetpoint2Validator;
        private IValidator m_numPointsValidator;
        private IValidator m_durationValidator;
        private IValidator m_singlePointValidator;
        private IValidator m_powerMeasurementsValidator;

        /// <summary>
        /// Checks the first port against the trace settings. It is re-run by Port2Validator, by the
        /// Port1, InstrumentType, RxBand and Type setters, and by OnInstrumentModelChanged.
        /// </summary>
        public IValidator Port1Validator
        {
            get
            {
                if (m_port1Validator == null)
                {
                    m_port1Validator = new LambdaValidator(emitError =>
                    {
                        // Both port validators raise this error, and each re-runs the other, so
                        // the error shows on both ports and clears on both.
                        if (IsTypeTwoPort && Port1 == Port2)
                        {
                            emitError(ValidationError.Port1EqualsPort2);
                        }
                        // Device checks use the model's port rather than the Port1 view model. An
                        // empty port skips them. Only the first failing check is reported, in this
                        // order: instrument type, instrument model, measurement support, then Rx
                        // band.
                        var device = Model.Port1?.Device;
                        if (device != null)
                        {
                            if (device.InstrumentType != InstrumentType)
                            {
                                emitError(ValidationError.Port1InstrumentTypeInvalid);
                            }
                            else if (InstrumentModel != NULL_INSTRUMENT_MODEL && device.InstrumentModel != InstrumentModel)
                            {
                                emitError(ValidationError.Port1InstrumentModelInvalid);
                            }
                            else if (!device.SupportedMeasurementTypes.Contains(Type))
                            {
                                emitError(ValidationError.Port1InstrumentDoesNotSupportMeasurement);
                            }
                            else if (RxBand != null && !AppResources.InstrumentManager.InstrumentsByModel[device.InstrumentModel].RxBands.ContainsKey(RxBand))
                            {
                                emitError(ValidationError.Port1RxBandInvalid);
                            }
                        }
                    })
                    {
                        // Turns the emitted codes, bare or paired with a range, into display
                        // strings through GenerateErrorMessages. The same formatter is attached to
                        // each code-emitting validator in this class.
                        ErrorMessageFormatter = errors => GenerateErrorMessages(errors)
                    };
                }
                return m_port1Validator;
            }
        }

        public IValidator Port2Validator
        {
            get
            {
                if (m_port2Validator == null)
                {
                    m_port2Validator = new LambdaValidator(emitError =>
                    {
                        // The port checks apply only to two-port traces: Transmission, or
                        // PIMFinder on a PIM instrument. Every other type passes.
                        if (IsTypeTwoPort)
                        {
                            if (Port1 == Port2)
                            {
                                emitError(ValidationError.Port1EqualsPort2);
                            }
                            var device = Model.Port2?.Device;
                            // The second port accepts only an IVA instrument or an interference
                            // canceller. An empty port passes.
                            if (device != null && device.InstrumentType != InstrumentType.IVA && device.DeviceType != DeviceType.Rtf)
                            {
                                emitError(ValidationError.Port2InstrumentTypeNotIva);
                            }
                        }
                    })
                    {
                        ErrorMessageFormatter = errors => GenerateErrorMessages(errors)
                    };
                }
                return m_port2Validator;
            }
        }

        public IValidator DTFRangeValidator
        {
            get
            {
                if (m_DTFRangeValidator == null)
                {
                    m_DTFRangeValidator = new LambdaValidator(emitError =>
                    {
                        // Checks the metre value against the channel's absolute DTF range for both
                        // DTF and DTP. Every other type passes, so a stale range does not block a
                        // type change.
                        if ((IsTypeDTFOrDTP) && !Channel.Model.AbsoluteDTFRange_m.Contains(m_DTFRange_m))
                        {
                            emitError(ValidationError.DTFRangeOutOfRange);
                        }
                    })
                    {
                        ErrorMessageFormatter = errors => GenerateErrorMessages(errors)
                    };
                }
                return m_DTFRangeValidator;
            }
        }

        public IValidator DTFVelocityFactorValidator
        {
            get
            {
                if (m_DTFVelocityFactorValidator == null)
                {
                    m_DTFVelocityFactorValidator = new LambdaValidator(emitError =>
                    {
                        // The velocity factor is checked for DTF and DTP against the channel's
                        // allowed range. A change re-runs ProductValidator through the dependency
                        // link.
                        if ((IsTypeDTFOrDTP) && !Channel.Model.DTFVelocityFactorRange.Contains(DTFVelocityFactor))
                        {
                            emitError(ValidationError.DTFVelocityFactorOutOfRange);
                        }
                    })
                    {
                        ErrorMessageFormatter = errors => GenerateErrorMessages(errors)
                    };
                }
                return m_DTFVelocityFactorValidator;
            }
        }

        public IValidator DTFCableLossValidator
        {
            get
            {
                if (m_DTFCableLossValidator == null)
                {
                    m_DTFCableLossValidator = new LambdaValidator(emitError =>
                    {
                        // Cable loss is checked only for plain DTF on a non-PIM instrument. DTP
                        // traces and PIM instruments never report this error.
                        if (!IsPIMInstrument && IsTypeDTF && !Channel.Model.DTFCableLossRange.Contains(DTFCableLoss_dB_per_m))
                        {
                            emitError(ValidationError.DTFCableLossOutOfRange);
                        }
                    })
                    {
                        ErrorMessageFormatter = errors => GenerateErrorMessages(errors)
                    };
                }
                return m_DTFCableLossValidator;
            }
        }

        public IValidator StartFrequencyValidator
        {
            get
            {
                if (m_startFrequencyValidator == null)
                {
                    m_startFrequencyValidator = new LambdaValidator(emitError =>
                    {
                        // PIM instruments have no start/stop receive sweep to check, so this
                        // validator always passes for them.
                        if (IsPIMInstrument)
                        {
                            return;
                        }
                        // Start may equal stop when the trace has a single point.
                        if (StartFrequency >= StopFrequency && NumPoints > 1)
                        {
                            emitError(ValidationError.StartAndStopFrequencyOverlapping);
                        }
                        else if (IsTypeDTF && (m_stopFrequency_kHz - m_startFrequency_kHz) < 2)
                        {
                            emitError(ValidationError.InvalidDTFFrequencyRange);
                        }
                        if (RxBand != null)
                        {
                            Instrument.RxBand rxBand;
                            // An Rx band unknown to the resolved instrument passes silently. The
                            // band's range travels with the error so the message can show it in
                            // display units.
                            if (Instrument.RxBands.TryGetValue(RxBand, out rxBand) && !rxBand.FrequencyRange_kHz.Contains(m_startFrequency_kHz))
                            {
                                emitError(Tuple.Create(ValidationError.StartFrequencyOutOfRange, rxBand.FrequencyRange_kHz));
                            }
                        }
                        
                    })
                    {
                        ErrorMessageFormatter = errors => GenerateErrorMessages(errors)
                    };
                }
                return m_startFrequencyValidator;
            }
        }

        public IValidator StopFrequencyValidator
        {
            get
            {
                if (m_stopFrequencyValidator == null)
                {
                    m_stopFrequencyValidator = new LambdaValidator(emitError =>
                    {
                        // The stop frequency is also skipped in time mode, where only the start
                        // frequency applies.
                        if (IsPIMInstrument || TimeMode)
                        {
                            return;
                        }
                        // This mirrors the start check, so the overlap message appears on both
                        // fields. The dependency links re-run each one when the other changes.
                        if (StopFrequency <= StartFrequency && NumPoints > 1)
                        {
                            emitError(ValidationError.StartAndStopFrequencyOverlapping);
                        }
                        else if (IsTypeDTF && m_stopFrequency_kHz - m_startFrequency_kHz < 2)
                        {
                            emitError(ValidationError.InvalidDTFFrequencyRange);
                        }
                        if (RxBand != null)
                        {
                            Instrument.RxBand rxBand;
                            // The stop value is checked against the same Rx band range as the
                            // start value. An unknown band skips the check.
                            if (Instrument.RxBands.TryGetValue(RxBand, out rxBand) && !rxBand.FrequencyRange_kHz.Contains(m_stopFrequency_kHz))
                            {
                                emitError(Tuple.Create(ValidationError.StopFrequencyOutOfRange, rxBand.FrequencyRange_kHz));
                            }
                        }
                    })
                    {
                        ErrorMessageFormatter = errors => GenerateErrorMessages(errors)
                    };
                }
                return m_stopFrequencyValidator;
            }
        }

        public IValidator ProductValidator
        {
            get
            {
                if (m_productValidator == null)
                {
                    m_productValidator = new LambdaValidator(emitError =>
                    {
                        // Product checks run only with a live source, a chosen Rx band, and valid
                        // Tx and DTF inputs. Otherwise their errors would repeat problems that are
                        // already reported elsewhere.
                        if (!Channel.LiveSource || string.IsNullOrWhiteSpace(RxBand)
                            || !TxStartFrequency1Validator.IsValid || !TxStopFrequency1Validator.IsValid || !TxStartFrequency2Validator.IsValid || !TxStopFrequency2Validator.IsValid
                            || !DTFRangeValidator.IsValid || !DTFVelocityFactorValidator.IsValid)
                        {
                            return;
                        }
                        // When ByName gives null, none of the checks below run and the validator
                        // passes.
                        var product = Gardezo.Platform.Pim.Product.ByName(m_product);
                        if (product != null)
                        {
                            // IsTypePIM covers fixed-tone PIM and PIMFinder on a PIM instrument.
                            // The product's receive frequency is computed from the two Tx start
                            // frequencies alone, and the stop values play no part here.
                            if (IsTypePIM)
                            {
                                // The indexer is reached only after the guard above has rejected a
                                // blank RxBand.
                                var rxRange = Instrument.RxBands[RxBand].FrequencyRange_kHz;
                                var rx = product.GetRxFrequency_kHz(m_txStartFrequency1_kHz, m_txStartFrequency2_kHz);
                                if (!rxRange.Contains(rx))
                                {
                                    emitError(ValidationError.InvalidRx);
                                }
                                else
                                {
                                    // For fixed-tone PIM the receive range shrinks to the single
                                    // product frequency.
                                    RxRange_kHz = new Range(rx, rx);
                                }
                            }
                            // Swept PIM is checked over both full Tx ranges, using the
                            // instrument's frequency resolution and the chosen Rx sweep step. Only
                            // RxRangeError and NotEnoughPoints are treated as failures. Any other
                            // result is accepted.
                            if (Type == MeasurementType.PIM && !TimeMode)
                            {
                                var rxRange = Instrument.RxBands[RxBand].FrequencyRange_kHz;
                                var (sweepValidity, correctedRx) = TraceValidator.IsProductValid(
                                    product,
                                    Instrument.FrequencyResolution_kHz,
                                    m_rxSweepStep_kHz,
                                    rxRange,
                                    new Range(m_txStartFrequency1_kHz, m_txStopFrequency1_kHz),
                                    new Range(m_txStartFrequency2_kHz, m_txStopFrequency2_kHz),
                                    1
                                );
                                if (sweepValidity == TraceValidator.SweepValidity.RxRangeError)
                                {
                                    emitError(ValidationError.InvalidRxRange);
                                }
                                else if (sweepValidity == TraceValidator.SweepValidity.NotEnoughPoints)
                                {
                                    emitError(ValidationError.NotEnoughPoints);
                                }
                                else
                                {
                                    // For swept PIM the receive range is taken from
                                    // TraceValidator, which may correct it to fit the sweep.
                                    RxRange_kHz = correctedRx;
                                }
                            }
                            if (Type == MeasurementType.DTP)
                            {
                                try
                                {
                                    // The result of the sweep search is discarded, and only
                                    // whether it throws matters. The range argument is the DTF
                                    // range plus 20 m, with a floor of 120 m. Example: 50 m gives
                                    // 120 m and 150 m gives 170 m. Only AggregateException is
                                    // caught here, so any other exception type leaves the
                                    // validator.
                                    DtpSweep.GetOptimalSweep(
                                        new Measurement(product, FrontPort.Port1, FrontPort.Port1, RxSwitch.None),
                                        new Dictionary<TransmitterID, Range>
                                        {
                                            [TransmitterID.Tx1] = new Range(m_txStartFrequency1_kHz, m_txStopFrequency1_kHz),
                                            [TransmitterID.Tx2] = new Range(m_txStartFrequency2_kHz, m_txStopFrequency2_kHz)
                                        },
                                        Instrument.RxBands[m_rxBand].FrequencyRange_kHz,
                                        Instrument.FrequencyResolution_kHz,
                                        m_DTFVelocityFactor,
                                        Math.Max(m_DTFRange_m + 20, 120), // Add some extra to range as this is the range you are allowed to use in trace config.
                                        new Dictionary<TransmitterID, double>
                                        {
                                            [TransmitterID.Tx1] = m_powerSetpoint1_dBm,
                                            [TransmitterID.Tx2] = m_powerSetpoint2_dBm,
                                        }
                                    );
                                }
                                catch (AggregateException e)
                                {
                                    // A point-count failure anywhere in the inner exceptions is
                                    // reported as too few points. Every other failure is reported
                                    // as an invalid Rx range.
                                    if (e.InnerExceptions.Any(e => e is DtpSweep.PointCountException))
                                    {
                                        emitError(ValidationError.NotEnoughPoints);
                                    }
                                    else
                                    {
                                        emitError(ValidationError.InvalidRxRange);
                                    }
                                }
                            }
                        }
                    })
                    {
                        ErrorMessageFormatter = errors => GenerateErrorMessages(errors)
                    };
                }
                return m_productValidator;
            }
        }

        /// <summary>
        /// Rebuilds the product list for the current instrument, bands and type. It is called by
        /// the constructor, by OnInstrumentModelChanged, and by the Type, RxBand and TxBand
        /// setters.
        /// </summary>
        private void UpdateProducts()
        {
            // PIM instruments take products from their band tables, using the first Rx sweep step.
            // Other instruments take them from the Rx and Tx frequency span.
            List<string> products = null;
            // All three band names must be non-empty. The first Rx sweep step, 100 kHz, is
            // converted to the display unit by RxSweepSteps and back to kHz here.
            if (IsPIMInstrument && !string.IsNullOrEmpty(RxBand) && !string.IsNullOrEmpty(TxBand1) && !string.IsNullOrEmpty(TxBand2))
            {
                products = TraceValidator.GetValidProducts(
                    Instrument,
                    Units.Convert(Unit.kHz, RxSweepSteps.First(), FrequencyUnit),
                    RxBand,
                    TxBand1,
                    TxBand2,
                    Type)
                    .Select(product => product.Name).ToList();
            }
            // On non-PIM instruments a product list is built only for PIM-type measurements. It
            // uses the current receive range and the span from the Tx1 start to the Tx2 stop.
            if (products == null && !IsPIMInstrument && IsTypePIMOrSweptPIM)
            {
                products = TraceValidator.GetValidProducts(
                    RxRange_kHz,
                    Units.Convert(Unit.kHz, TxStartFrequency1, FrequencyUnit),
                    Units.Convert(Unit.kHz, TxStopFrequency2, FrequencyUnit))
                    .Select(p => p.Name).ToList();
            }
            // A single empty entry keeps the picker from being empty. The current Product is not
            // replaced by that empty entry.
            if (products == null || products.Count == 0)
            {
                products = new List<string> { "" };
            }
            // Products has a private auto setter that raises nothing, so the change is announced
            // at the end of this method.
            Products = products;
            var firstProduct = Products.FirstOrDefault();
            // The current product is replaced only when it is missing from the new list. Setting
            // Product runs ProductValidator and SetModelProperties.
            if (!Products.Contains(Product) && !string.IsNullOrWhiteSpace(firstProduct))
            {
                Product = firstProduct;
            }
            RaisePropertyChanged("Products");
        }

        public IValidator TxStartFrequency1Validator
        {
            get
            {
                if (m_txStartFrequency1Validator == null)
                {
                    // Checks the first tone's start value. Through the dependency links, each run
                    // also re-runs TxStopFrequency1Validator and ProductValidator.
                    m_txStartFrequency1Validator = new LambdaValidator(emitError =>
                    {
                        if (Type != MeasurementType.Spectrum && Type != MeasurementType.DTF)
                        {
                            // Start greater than stop matters only for swept PIM. In other modes
                            // the start field is a single tone, so the out-of-range error wording
                            // changes to match.
                            if (Type == MeasurementType.PIM && !TimeMode && TxStartFrequency1 > TxStopFrequency1)
                            {
                                emitError(ValidationError.StartAndStopFrequencyOverlapping);
                            }
                            Instrument.TxBand txBand1;
                            // The value is checked against the first-tone range of TxBand1. A band
                            // name unknown to the resolved instrument passes.
                            if (Instrument.TxBands.TryGetValue(TxBand1, out txBand1) && !txBand1.FrequencyRange1_kHz.Contains(m_txStartFrequency1_kHz))
                            {
                                emitError(Tuple.Create((Type != MeasurementType.PIM || TimeMode) ? ValidationError.FrequencyOutOfRange : ValidationError.StartFrequencyOutOfRange, txBand1.FrequencyRange1_kHz));
                            }
                        }
                    })
                    {
                        ErrorMessageFormatter = errors => GenerateErrorMessages(errors)
                    };
                }
                return m_txStartFrequency1Validator;
            }
        }

        public IValidator TxStopFrequency1Validator
        {
            get
            {
                if (m_txStopFrequency1Validator == null)
                {
                    // Checks the first tone's stop value. Fixed-tone PIM, Spectrum and DTF skip
                    // it, because they have no Tx sweep.
                    m_txStopFrequency1Validator = new LambdaValidator(emitError =>
                    {
                        // Stop frequencies are checked only where a Tx sweep exists: swept PIM and
                        // distortion-to-PIM.
                        if ((Type == MeasurementType.PIM && !TimeMode) || Type == MeasurementType.DTP)
                        {
                            // Equal start and stop values are accepted. Only a stop below the
                            // start is an error.
                            if (TxStopFrequency1 < TxStartFrequency1)
                            {
                                emitError(ValidationError.StartAndStopFrequencyOverlapping);
                            }
                            Instrument.TxBand txBand1;
                            if (Instrument.TxBands.TryGetValue(TxBand1, out txBand1) && !txBand1.FrequencyRange1_kHz.Contains(m_txStopFrequency1_kHz))
                            {
                                emitError(Tuple.Create(ValidationError.StopFrequencyOutOfRange, txBand1.FrequencyRange1_kHz));
                            }
                        }
                    })
                    {
                        ErrorMessageFormatter = errors => GenerateErrorMessages(errors)
                    };
                }
                return m_txStopFrequency1Validator;
            }
        }

        public IValidator TxStartFrequency2Validator
        {
            get
            {
                if (m_txStartFrequency2Validator == null)
                {
                    // Same rules as tone 1, applied to the second tone with FrequencyRange2_kHz of
                    // TxBand2.
                    m_txStartFrequency2Validator = new LambdaValidator(emitError =>
                    {
                        if (Type != MeasurementType.Spectrum && Type != MeasurementType.DTF)
                        {
                            if (Type == MeasurementType.PIM && !TimeMode && TxStartFrequency2 > TxStopFrequency2)
                            {
                                emitError(ValidationError.StartAndStopFrequencyOverlapping);
                            }
                            Instrument.TxBand txBand2;
                            // Tone 2 has its own range in the band table, separate from tone 1's
                            // FrequencyRange1_kHz.
                            if (Instrument.TxBands.TryGetValue(TxBand2, out txBand2) && !txBand2.FrequencyRange2_kHz.Contains(m_txStartFrequency2_kHz))
                            {
                                emitError(Tuple.Create((Type != MeasurementType.PIM || TimeMode) ? ValidationError.FrequencyOutOfRange : ValidationError.StartFrequencyOutOfRange, txBand2.FrequencyRange2_kHz));
                            }
                        }
                    })
                    {
                        ErrorMessageFormatter = errors => GenerateErrorMessages(errors)
                    };
                }
                return m_txStartFrequency2Validator;
            }
        }

        public IValidator TxStopFrequency2Validator
        {
            get
            {
                if (m_txStopFrequency2Validator == null)
                {
                    m_txStopFrequency2Validator = new LambdaValidator(emitError =>
                    {
                        // Same gating as tone 1: checked for swept PIM and DTP only.
                        if ((Type == MeasurementType.PIM && !TimeMode) || Type == MeasurementType.DTP)
                        {
                            if (TxStopFrequency2 < TxStartFrequency2)
                            {
                                emitError(ValidationError.StartAndStopFrequencyOverlapping);
                            }
                            Instrument.TxBand txBand2;
                            if (Instrument.TxBands.TryGetValue(TxBand2, out txBand2) && !txBand2.FrequencyRange2_kHz.Contains(m_txStopFrequency2_kHz))
                            {
                                emitError(Tuple.Create(ValidationError.StopFrequencyOutOfRange, txBand2.FrequencyRange2_kHz));
                            }
                        }
                    })
                    {
                        ErrorMessageFormatter = errors => GenerateErrorMessages(errors)
                    };
                }
                return m_txStopFrequency2Validator;
            }
        }

        public IValidator PowerSetpoint1Validator
        {
            get
            {
                if (m_powerSetpoint1Validator == null)
                {
                    m_powerSetpoint1Validator = new LambdaValidator(emitError =>
                    {
                        Instrument.TxBand txBand;
                        // Power limits come from the first-tone power range of TxBand1. Spectrum
                        // and DTF traces, and unknown bands, pass. The range travels with the code
                        // so the message can show its limits in dBm.
                        if (Type != MeasurementType.Spectrum && Type != MeasurementType.DTF && Instrument.TxBands.TryGetValue(TxBand1, out txBand) && !txBand.PowerRange1_dBm.Contains(m_powerSetpoint1_dBm))
                        {
                            emitError(Tuple.Create(ValidationError.PowerSetpointOutOfRange, txBand.PowerRange1_dBm));
                        }
                    })
                    {
                        ErrorMessageFormatter = errors => GenerateErrorMessages(errors)
                    };
                }
                return m_powerSetpoint1Validator;
            }
        }

        public IValidator PowerSetpoint2Validator
        {
            get
            {
                if (m_powerSetpoint2Validator == null)
                {
                    m_powerSetpoint2Validator = new LambdaValidator(emitError =>
                    {
                        Instrument.TxBand txBand;
                        // The second tone uses PowerRange2_dBm of TxBand2, which is checked
                        // independently of tone 1.
                        if (Type != MeasurementType.Spectrum && Type != MeasurementType.DTF && Instrument.TxBands.TryGetValue(TxBand2, out txBand) && !txBand.PowerRange2_dBm.Contains(m_powerSetpoint2_dBm))
                        {
                            emitError(Tuple.Create(ValidationError.PowerSetpointOutOfRange, txBand.PowerRange2_dBm));
                        }
                    })
                    {
                        ErrorMessageFormatter = errors => GenerateErrorMessages(errors)
                    };
                }
                return m_powerSetpoint2Validator;
            }
        }

        public IValidator NumPointsValidator
        {
            get
            {
                if (m_numPointsValidator == null)
                {
                    m_numPointsValidator = new LambdaValidator(emitError =>
                    {
                        // DTF is exempt because its point count comes from the model.
                        if (!IsTypeDTF && !Instrument.MeasurementPointsRange.Contains(m_numPoints))
                        {
                            emitError(Tuple.Create(ValidationError.NumPointsOutOfRange, Instrument.MeasurementPointsRange));
                        }
                    })
                    {
                        ErrorMessageFormatter = errors => GenerateErrorMessages(errors)
                    };
                }
                return m_numPointsValidator;
            }
        }

        public IValidator DurationValidator
        {
            get
            {
                if (m_durationValidator == null)
                {
                    m_durationValidator = new LambdaValidator(emitError =>
                    {
                        // The duration must be 10 to 300 s inclusive, and it is only checked while
                        // a duration is in use. Fixed-tone PIM always uses a duration.
                        if (UsingDuration && (m_duration_s < 10 || m_duration_s > 300))
                        {
                            emitError(ValidationError.DurationOutOfRange);
                        }
                    })
                    {
                        ErrorMessageFormatter = errors => GenerateErrorMessages(errors)
                    };
                }
                return m_durationValidator;
            }
        }

        public IValidator SinglePointValidator
        {
            get
            {
                if (m_singlePointValidator == null)
                {
                    m_singlePointValidator = new LambdaValidator(emitError =>
                   {
                       // A single-point Spectrum trace is rejected under the continuous and
                       // selected-single triggers.
                       if (IsTypeSpectrum && m_numPoints == 1 && (Model.Channel.Mode.Trigger == Enums.Trigger.Continuous || Model.Channel.Mode.Trigger == Enums.Trigger.SelectedSingle))
                       {
                           emitError(ValidationError.TimeTraceContinuous);
                       }
                   })
                    {
                        ErrorMessageFormatter = errors => GenerateErrorMessages(errors)
                    };
                }
                return m_singlePointValidator;
            }
        }

        public IValidator PowerMeasurementsValidator
        {
            get
            {
                if (m_powerMeasurementsValidator == null)
                {
                    m_powerMeasurementsValidator = new LambdaValidator(emitError =>
                    {
                        // Forwards each power measurement's own error messages so they count as
                        // errors of this trace.
                        foreach (var measurement in PowerMeasurements)
                        {
                            foreach (var validator in measurement.GetValidators())
                            {
                                foreach (var message in validator.ErrorMessages)
                                {
                                    emitError(message);
                                }
                            }
                        }
                    });
                }
                return m_powerMeasurementsValidator;
            }
        }

        #endregion

        #region Download Status Properties

        /// <summary>
        /// Set only while FixProperties runs. SetModelProperties checks it and writes nothing while
        /// it is true.
        /// </summary>
        private bool m_fixingProperties = false;
        /// <summary>
        /// Makes a second Dispose call return at once.
        /// </summary>
        private bool m_disposed = false;
        /// <summary>
        /// Starts empty, so the first UpdatePorts finds no view models to reuse and creates one for
        /// each port.
        /// </summary>
        private List<PortViewModel> m_ports = new List<PortViewModel>();
        /// <summary>
        /// Point count saved when time mode turns a non-PIM trace into a single point. The 201 here
        /// is used if time mode is switched off before any count has been saved.
        /// </summary>
        private int m_oldNumPoints = 201;
        /// <summary>
        /// True while a centre, span or step edit is in progress. The start, stop and NumPoints
        /// setters check it so they do not call UpdateCenterSpanStepFrequencies again.
        /// </summary>
        private bool m_updatingCenterSpanFrequencies = false;

        /// <summary>
        /// Rx sweep steps offered, in kHz. RxSweepSteps converts them for display. The first entry,
        /// 100 kHz, is the step used when filtering products and types.
        /// </summary>
        private List<double> m_rxSweepSteps_kHz = new List<double>
        {
            100,
            200,
            500,
            1000
        };

        #endregion

        #region Constructors

        public TraceViewModel(TraceModel model, ChannelViewModel channel)
        {
            Model = model;
            Channel = channel;

            // The type is copied into the field directly, so the InstrumentType setter's side
            // effects do not run before the rest of the state exists.
            m_instrumentType = Model.InstrumentType1;

            Markers = new ObservableCollection<MarkerViewModel>();

            // Feature locks are created before any validation, because UpdateFeatureLockErrors
            // reads their status the first time a validator finishes.
            ChannelPowerFeatureLock = new FeatureLock(this, Feature.ChannelPower);
            ChannelPowerFeatureLock.PropertyChanged += OnFeatureLockPropertyChanged;
            TransmissionFeatureLock = new FeatureLock(this, Feature.Transmission);
            TransmissionFeatureLock.PropertyChanged += OnFeatureLockPropertyChanged;
            PimFinderFeatureLock = new FeatureLock(this, Feature.PimFinder);
            PimFinderFeatureLock.PropertyChanged += OnFeatureLockPropertyChanged;

            PowerMeasurements = new ObservableCollection<PowerMeasurementViewModel>();
            foreach (var measurement in Model.PowerMeasurements)
            {
                var powerMeasurement = new PowerMeasurementViewModel(measurement, this);
                PowerMeasurements.Add(powerMeasurement);
                // Each added item becomes the selection in turn, so the last loaded power
                // measurement ends up selected.
                SelectedPowerMeasurement = powerMeasurement;
            }
            // Rebuilds the model's result list so it has one entry for each loaded measurement, in
            // the same order.
            UpdatePowerMeasurementResults();

            // "Custom" comes first and stands for a null CableType in the model. The cable
            // specification ids follow.
            CableTypes = new List<string> { "Custom" };
            CableTypes.AddRange(CableSpecification.All.Select(c => c.Id));

            // Fields are copied directly, not through setters, so no validation or model writes
            // happen while the state is partly filled.
            m_instrumentModel = Model.InstrumentModel ?? NULL_INSTRUMENT_MODEL;
            m_type = Model.Type;
            m_timeMode = model.TimeMode;
            m_format = Model.Format;
            m_product = Model.Product?.Name;
            m_rxBand = Model.RxBand;
            m_txBand1 = Model.TxBand1;
            m_txBand2 = Model.TxBand2;

            // Ports must be filled before the lookups below. The lookup matches by model
            // reference, so a model port missing from the user's ports leaves the selection null.
            UpdatePorts();
            m_port1 = Ports.FirstOrDefault(vm => vm.Model == Model.Port1);
            m_port2 = Ports.FirstOrDefault(vm => vm.Model == Model.Port2);
            m_DTFRange_m = Model.DTFRange_m;
            m_DTFVelocityFactor = Model.DTFVelocityFactor;
            m_DTFCableLoss_dB_per_m = Model.DTFCableLoss_dB_per_m;

            // Set frequencies without validation or model updates
            m_centerSpanMode = Model.CenterSpanMode;
            m_startFrequency_kHz = Model.Range_kHz.Start;
            m_stopFrequency_kHz = Model.Range_kHz.End;
            m_centerFrequency_kHz = Model.FrequencyCenter_kHz;
            m_frequencySpan_kHz = Model.FrequencySpan_kHz;
            m_frequencyStep_kHz = Model.FrequencyStep_kHz;
            m_rxRange_kHz = Model.RxRange_kHz;
            m_txStartFrequency1_kHz = Model.TxRange1_kHz.Start;
            m_txStopFrequency1_kHz = Model.TxRange1_kHz.End;
            m_txStartFrequency2_kHz = Model.TxRange2_kHz.Start;
            m_txStopFrequency2_kHz = Model.TxRange2_kHz.End;

            m_rxSweepStep_kHz = Model.RxSweepStep_kHz;
            m_powerSetpoint1_dBm = Model.PowerSetpoint1_dBm;
            m_powerSetpoint2_dBm = Model.PowerSetpoint2_dBm;
            // Integer division drops the sub-second part. Example: 1500 ms becomes 1 s.
            m_duration_s = Model.Duration_ms / 1000;
            m_useDuration = Model.UseDuration;
            m_numPoints = Model.NumPoints;

            // If the model's type is not offered for the current bands, UpdateTypes sets Type
            // through its setter, so that setter's validation and model write run here as well.
            UpdateTypes();

            // Fills in missing bands, the Tx ranges and the type for the resolved instrument. The
            // product list is then rebuilt from the repaired bands.
            FixProperties();
            UpdateProducts();
            // If the stored model name is not offered for the instrument type, this resets it to
            // "Any", and the InstrumentModel setter then runs the full instrument-change pass.
            UpdateInstrumentModels();

            // Validators that compare a pair of values re-run each other, so fixing one end clears
            // the error on the other. Edits to Tx ranges and DTF settings also re-check the
            // product.
            Port1Validator.DependentValidators.Add(Port2Validator);
            Port2Validator.DependentValidators.Add(Port1Validator);
            StartFrequencyValidator.DependentValidators.Add(StopFrequencyValidator);
            StopFrequencyValidator.DependentValidators.Add(StartFrequencyValidator);
            TxStartFrequency1Validator.DependentValidators.Add(TxStopFrequency1Validator);
            TxStartFrequency1Validator.DependentValidators.Add(ProductValidator);
            TxStopFrequency1Validator.DependentValidators.Add(TxStartFrequency1Validator);
            TxStopFrequency1Validator.DependentValidators.Add(ProductValidator);
            TxStartFrequency2Validator.DependentValidators.Add(TxStopFrequency2Validator);
            TxStartFrequency2Validator.DependentValidators.Add(ProductValidator);
            TxStopFrequency2Validator.DependentValidators.Add(TxStartFrequency2Validator);
            TxStopFrequency2Validator.DependentValidators.Add(ProductValidator);
            DTFRangeValidator.DependentValidators.Add(ProductValidator);
            DTFVelocityFactorValidator.DependentValidators.Add(ProductValidator);

            // The limits view model must exist before the marker loop below, because selecting a
            // marker clears LimitsConfiguration.SelectedLimit.
            LimitsConfiguration = new LimitsConfigurationViewModel(Model);
            LimitsConfiguration.PropertyChanged += OnLimitsConfigurationPropertyChanged;
            LimitsConfiguration.LimitsChanged += OnLimitsConfigurationLimitsChanged;
            // Existing markers are replayed through the handler used for later additions. Each
            // becomes the selection in turn, so the last one ends up selected.
            foreach (MarkerModel markerModel in model.Markers)
            {
                OnMarkerAdded(this, new EventArgs<MarkerModel>(markerModel));
            }
            // Subscribed only after the replay, so existing markers are not added twice.
            Model.MarkerAdded += OnMarkerAdded;
            Model.MarkerRemoved += OnMarkerRemoved;
            // Show any valid limits if there are no markers
            if (Markers.Count == 0)
            {
                // With no markers, the first limit that has results is selected, so the wheel has
                // something to act on.
                LimitsConfiguration.SelectedLimit = EnabledLimits.FirstOrDefault();
            }

            // Each handler attached here is removed again in Dispose. The app state and user state
            // belong to the channel mode, not to this trace.
            Model.DeviceChanged += OnDeviceChanged;
            Model.PowerMeasurementAdded += OnPowerMeasurementAdded;
            Model.PowerMeasurementRemoved += OnPowerMeasurementRemoved;
            Model.Channel.Mode.AppState.PropertyChanged += OnAppStatePropertyChanged;
            Model.Channel.Mode.UserState.PortsChanged += OnPortsChanged;
            Model.PropertyChanged += OnTraceModelPropertyChanged;
            // Runs again now that the handlers are attached. Existing view models are reused, so
            // the Port1 and Port2 selections keep their instances.
            UpdatePorts();

            // Handlers are attached before the first Validate call, so errors that exist at
            // construction already raise notifications.
            foreach (var validator in this.GetValidators())
            {
                validator.Validated += OnConfigurationValidated;
                validator.Validate();
            }
        }

        #endregion

        #region Limits Configuration ViewModel and Events

        /// <summary>
        /// Reacts only to a change of SelectedLimit. A non-null limit moves the wheel to limits and
        /// becomes the model's selected limit.
        /// </summary>
        private void OnLimitsConfigurationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e?.PropertyName == "SelectedLimit")
            {
                if (LimitsConfiguration.SelectedLimit != null)
                {
                    // A null selection is ignored, so clearing the limit leaves the wheel function
                    // and Model.SelectedLimit unchanged.
                    switch (CurrentWheelFuntion)
                    {
                        case WheelFuntion.Markers:
                            CurrentWheelFuntion = WheelFuntion.Limits;
                            break;
                        case WheelFuntion.Limits:
                            break;
                    }
                    // Selecting a limit clears the marker selection. FireMarkerSelected does the
                    // reverse, so only one of the two is ever active.
                    Model.SelectedLimit = LimitsConfiguration.SelectedLimit.Model;
                    // Setting the marker to null calls FireMarkerSelected with null. That leaves
                    // the wheel function and Model.SelectedLimit untouched, so the limit just
                    // chosen survives.
                    SelectedMarker = null;
                }
            }
        }
        /// <summary>
        /// Raised when the set of limits changes. Only the Limits wheel function needs handling,
        /// since the Markers function does not depend on the limits.
        /// </summary>
        private void OnLimitsConfigurationLimitsChanged(object sender, EventArgs e)
        {
            switch (CurrentWheelFuntion)
            {
                case WheelFuntion.Markers:
                    break;
                case WheelFuntion.Limits:
                    // When the last enabled limit goes away, the wheel returns to markers and
                    // picks the first marker if none is selected.
                    if (EnabledLimits.Count <= 0)
                    {
                        CurrentWheelFuntion = WheelFuntion.Markers;
                        if (m_selectedMarker == null && Markers.Count > 0)
                        {
                            SelectedMarker = Markers.First();
                        }
                    }
                    else if (!EnabledLimits.Any(l => l.Model.Id == LimitsConfiguration.SelectedLimit.Model.Id))
                    {
                        LimitsConfiguration.SelectedLimit = EnabledLimits.FirstOrDefault();
                    }
                    else
                    {
                        // Re-runs the selection handler so the model's selected limit stays in
                        // step with the view.
                        OnLimitsConfigurationPropertyChanged(this, new PropertyChangedEventArgs("SelectedLimit"));
                    }
                    break;
                    
            }
        }

        /// <summary>
        /// Starts as Markers, the enum's first value. The setter is private and raises no change
        /// notification.
        /// </summary>
        public WheelFuntion CurrentWheelFuntion { get; private set; }

        #endregion

        #region Property Setter Methods

        /// <summary>
        /// Repairs the settings after the instrument changes, so the band names and type exist in
        /// the new instrument's tables. It runs in the constructor and in OnInstrumentModelChanged.
        /// </summary>
        private void FixProperties()
        {
            // While this flag is set, SetModelProperties writes nothing, so defaults filled in one
            // at a time never push a half-built configuration to the model.
            m_fixingProperties = true;
            // RxBand returns "" for null. RxBands lists the bands of the chosen model, or of the
            // type's default instrument. A missing band becomes the first one, through the setter,
            // so on a PIM instrument both Tx bands follow it.
            if (string.IsNullOrEmpty(RxBand) || !RxBands.Contains(RxBand))
            {
                RxBand = RxBands.FirstOrDefault();
            }
            if (string.IsNullOrEmpty(TxBand1) || !TxBands.Contains(TxBand1))
            {
                TxBand1 = TxBands.FirstOrDefault();
            }
            if (string.IsNullOrEmpty(TxBand2) || !TxBands.Contains(TxBand2))
            {
                TxBand2 = TxBands.FirstOrDefault();
            }
            // Tx frequencies are seeded from the band only when both ends are still zero, which is
            // the sign of an unset range. Values the user entered are kept.
            if (TxStartFrequency1 == 0 && TxStopFrequency1 == 0 && !string.IsNullOrEmpty(TxBand1))
            {
                // The band table is in kHz but the setters take display units, so each value is
                // converted into FrequencyUnit first.
                TxStartFrequency1 = Units.Convert(FrequencyUnit, Instrument.TxBands[TxBand1].FrequencyRange1_kHz.Start, Unit.kHz);
                TxStopFrequency1 = Units.Convert(FrequencyUnit, Instrument.TxBands[TxBand1].FrequencyRange1_kHz.End, Unit.kHz);
            }
            if (TxStartFrequency2 == 0 && TxStopFrequency2 == 0 && !string.IsNullOrEmpty(TxBand2))
            {
                TxStartFrequency2 = Units.Convert(FrequencyUnit, Instrument.TxBands[TxBand2].FrequencyRange2_kHz.Start, Unit.kHz);
                TxStopFrequency2 = Units.Convert(FrequencyUnit, Instrument.TxBands[TxBand2].FrequencyRange2_kHz.End, Unit.kHz);
            }
            // Types must hold at least one entry here, since First() is called on it.
            if (!Types.Contains(Type))
            {
                Type = Types.First();
            }
            m_fixingProperties = false;
        }

        private void SetModelProperties()
        {
            // The model keeps its last fully valid configuration. It is written only when every
            // validator listed here passes.
            if (!m_fixingProperties && ProductValidator.IsValid && TxStartFrequency1Validator.IsValid &&
                TxStopFrequency1Validator.IsValid && TxStartFrequency2Validator.IsValid && TxStopFrequency2Validator.IsValid &&
                PowerSetpoint1Validator.IsValid && PowerSetpoint2Validator.IsValid &&
                DTFCableLossValidator.IsValid && DTFRangeValidator.IsValid && DTFVelocityFactorValidator.IsValid)
            {
                // Writes everything in one call. "Any" becomes null and the product is looked up
                // again by name. Sweep start and stop, point count, duration, ports, sweep step
                // and centre/span mode are not part of this call. Their own setters write them to
                // the model.
                Model.Set(
                    m_instrumentType,
                    m_type,
                    m_format,
                    m_instrumentModel == NULL_INSTRUMENT_MODEL ? null : m_instrumentModel,
                    m_timeMode,
                    Gardezo.Platform.Pim.Product.ByName(m_product),
                    m_rxBand,
                    m_txBand1,
                    m_txBand2,
                    m_rxRange_kHz,
                    new Range(m_txStartFrequency1_kHz, m_txStopFrequency1_kHz),
                    new Range(m_txStartFrequency2_kHz, m_txStopFrequency2_kHz),
                    m_powerSetpoint1_dBm,
                    m_powerSetpoint2_dBm,
                    m_DTFCableLoss_dB_per_m,
                    m_DTFRange_m,
                    m_DTFVelocityFactor
                );
            }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Detaches this view model from the model, disposes its child view models and withdraws
        /// its notifications. It must run when the trace view is discarded, because the
        /// subscriptions made in the constructor hold references to this object.
        /// </summary>
        public void Dispose()
        {
            // Dispose can be called more than once safely. After the first call it does nothing.
            if (m_disposed)
                return;
            m_disposed = true;

            // Disposed first so the limits view model stops reacting before the marker and model
            // handlers go away.
            LimitsConfiguration.Dispose();

            Model.MarkerAdded -= OnMarkerAdded;
            Model.MarkerRemoved -= OnMarkerRemoved;
            // Each marker view model is disposed before the collection is cleared.
            foreach (var marker in Markers)
            {
                marker.Dispose();
            }
            Markers.Clear();

            // Each handler that the constructor attached to the model and to its channel mode's
            // app and user state is removed here.
            Model.DeviceChanged -= OnDeviceChanged;
            Model.PowerMeasurementAdded -= OnPowerMeasurementAdded;
            Model.PowerMeasurementRemoved -= OnPowerMeasurementRemoved;
            Model.Channel.Mode.AppState.PropertyChanged -= OnAppStatePropertyChanged;
            Model.Channel.Mode.UserState.PortsChanged -= OnPortsChanged;
            Model.PropertyChanged -= OnTraceModelPropertyChanged;
            // The three feature locks are disposed. The handlers this view model attached to them
            // are not removed here.
            ChannelPowerFeatureLock.Dispose();
            TransmissionFeatureLock.Dispose();
            PimFinderFeatureLock.Dispose();

            // Notifications raised by this trace are withdrawn so they do not outlive it.
            foreach (Notification notification in ConfigurationErrors)
            {
                AppResources.NotificationManager.RemoveNotification(notification);
            }

            foreach (Notification notification in ConfigurationFeatureLockErrors)
            {
                AppResources.NotificationManager.RemoveNotification(notification);
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// A new device on a port can change which Instrument resolves, so the full
        /// instrument-change pass runs.
        /// </summary>
        private void OnDeviceChanged(object sender, EventArgs e)
        {
            OnInstrumentModelChanged();
        }

        /// <summary>
        /// Raised when the user's port list changes, so the Ports list is rebuilt.
        /// </summary>
        private void OnPortsChanged(object sender, EventArgs e)
        {
            UpdatePorts();
        }

        /// <summary>
        /// Rebuilds Ports in the order of the user's ports. Ports that no longer exist drop out of
        /// the list.
        /// </summary>
        private void UpdatePorts()
        {
            List<PortViewModel> ports = new List<PortViewModel>();
            foreach (PortModel p in Model.Channel.Mode.UserState.Ports)
            {
                // Existing port view models are reused, so the Port1 and Port2 selections keep the
                // same instances.
                PortViewModel portViewModel = Ports.FirstOrDefault(vm => vm.Model == p);
                if (portViewModel == null)
                {
                    portViewModel = new PortViewModel(p);
                }

                ports.Add(portViewModel);
            }
            // A new list is built each time, so the Ports setter always sees a different reference
            // and raises a change.
            Ports = ports;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The owning channel. Validators read its DTF ranges and live-source flag.
        /// </summary>
        public ChannelViewModel Channel { get; private set; }
        /// <summary>
        /// The trace model this view model mirrors. It is set once in the constructor.
        /// </summary>
        public TraceModel Model { get; private set; }

        // Limits

        public LimitsConfigurationViewModel LimitsConfiguration
        {
            get { return m_limitsConfiguration; }
            // Raises a change only when a different instance is assigned.
            set { Set(ref m_limitsConfiguration, value); }
        }

        // Markers

        public ObservableCollection<MarkerViewModel> Markers { get; private set; }

        public MarkerViewModel SelectedMarker
        {
            get { return m_selectedMarker; }
            set
            {
                // Set returns true only when the value actually changes, so reselecting the
                // current marker has no side effects.
                if (Set(ref m_selectedMarker, value))
                {
                    RaisePropertyChanged("SelectedMarkerOrDefault");
                    if (m_selectedMarker != null)
                    {
                        // A non-null marker clears the limit selection. The limit handler ignores
                        // that null, so the two handlers do not loop.
                        LimitsConfiguration.SelectedLimit = null;
                    }
                    FireMarkerSelected(m_selectedMarker);
                    // Both command states depend on the marker selection, so both are refreshed.
                    RemoveMarkerCommand.RaiseCanExecuteChanged();
                    AddMarkerCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public MarkerViewModel SelectedMarkerOrDefault
        {
            get => m_selectedMarker ?? MarkerViewModel.DEFAULT;
            // The DEFAULT sentinel stands for "no marker" so bindings never see null.
            set => SelectedMarker = value == MarkerViewModel.DEFAULT ? null : value;
        }

        public ObservableCollection<LimitViewModel> Limits => LimitsConfiguration.AvailableLimits;
        /// <summary>
        /// A limit counts as enabled only when the model has a result for it.
        /// </summary>
        public List<LimitViewModel> EnabledLimits => LimitsConfiguration.AvailableLimits.Where(l => Model.LimitResults.Any(lr => lr.Definition.Id == l.Model.Id)).ToList();
        /// <summary>
        /// Forwards to LimitsConfiguration, which raises the change and runs the selection handler
        /// above.
        /// </summary>
        public LimitViewModel SelectedLimit { get { return LimitsConfiguration.SelectedLimit; } set { LimitsConfiguration.SelectedLimit = value; } }
        /// <summary>
        /// Each lock tracks one licensed feature. Its property changes re-run
        /// UpdateFeatureLockErrors through OnFeatureLockPropertyChanged.
        /// </summary>
        public FeatureLock ChannelPowerFeatureLock { get; private set; }
        public FeatureLock TransmissionFeatureLock { get; private set; }
        public FeatureLock PimFinderFeatureLock { get; private set; }

        /// <summary>
        /// A new list is built on each read.
        /// </summary>
        public List<OffsetType> OffsetTypes => new List<OffsetType> { OffsetType.Attenuation, OffsetType.Gain };

        public PowerMeasurementType PowerMeasurementsType
        {
            get
            {
                // Reads and writes go straight to the model. The setter raises the change only
                // when the value differs.
                return Model.PowerMeasurementsType;
            }
            set
            {
                if (Model.PowerMeasurementsType != value)
                {
                    Model.PowerMeasurementsType = value;
                    RaisePropertyChanged("PowerMeasurementsType");
                }
            }
        }

        public ObservableCollection<PowerMeasurementViewModel> PowerMeasurements { get; private set; }

        public PowerMeasurementViewModel SelectedPowerMeasurement
        {
            // Returns the DEFAULT sentinel when nothing is selected. DEFAULT is never in
            // PowerMeasurements, so RemovePowerMeasurementCommand stays disabled until a real
            // measurement is selected.
            get { return m_selectedPowerMeasurement ?? PowerMeasurementViewModel.DEFAULT; }
            set { Set(ref m_selectedPowerMeasurement, value); }
        }

        /// <summary>
        /// Both units come from the channel mode's app state. OnAppStatePropertyChanged raises the
        /// dependent display values when either one changes.
        /// </summary>
        public Unit FrequencyUnit { get { return Channel.Model.Mode.AppState.FrequencyUnit; } }
        public Unit DistanceUnit { get { return Channel.Model.Mode.AppState.DistanceUnit; } }
        public Unit XAxisUnit { get { return Model.XAxisUnit; } }

        /// <summary>
        /// Derived flags with no backing fields. The Type, TimeMode and InstrumentType setters
        /// raise their names by hand, so a new flag has to be added to those raise lists too.
        /// </summary>
        public bool IsTypeDTF => Type == MeasurementType.DTF;
        public bool IsTypeDTFOrDTP => Type == MeasurementType.DTF || Type == MeasurementType.DTP;
        public bool IsTypeDTFOrPIMFinder => Type == MeasurementType.DTF || Type == MeasurementType.PIMFinder;
        public bool IsTypePIMFinder => Type == MeasurementType.PIMFinder;
        public bool IsTypeTwoPortPIMFinder => InstrumentType == InstrumentType.IPA && Type == MeasurementType.PIMFinder;
        public bool IsTypeTwoPort => Type == MeasurementType.Transmission || IsTypeTwoPortPIMFinder;
        public bool IsTypeSpectrum => Type == MeasurementType.Spectrum;
        /// <summary>
        /// Fixed-tone PIM: PIM in time mode, or PIMFinder on a PIM instrument. Several validators
        /// and MagicWandCommand use it to choose single-frequency behaviour.
        /// </summary>
        public bool IsTypePIM => (Type == MeasurementType.PIM && TimeMode) || IsTypeTwoPortPIMFinder;
        public bool IsTypeSweptPIM => Type == MeasurementType.PIM && !TimeMode;
        /// <summary>
        /// True for PIM in either time mode and for PIMFinder on a PIM instrument. UpdateProducts
        /// uses it on non-PIM instruments.
        /// </summary>
        public bool IsTypePIMOrSweptPIM => Type == MeasurementType.PIM || IsTypeTwoPortPIMFinder;
        public bool IsTypePIMOrSweptPIMOrDTP =>  Type == MeasurementType.PIM || Type == MeasurementType.DTP || IsTypeTwoPortPIMFinder;
        public bool IsTypeSpectrumOrSweptPIM => Type == MeasurementType.Spectrum || (Type == MeasurementType.PIM && !TimeMode);
        /// <summary>
        /// Unlike the flags above, this counts PIMFinder on any instrument type.
        /// </summary>
        public bool IsTypeSpectrumOrPIMOrSweptPIM => Type == MeasurementType.Spectrum || Type == MeasurementType.PIM || Type == MeasurementType.PIMFinder;
        /// <summary>
        /// A PIM instrument is one of type IPA. This flag selects the band-table product rules and
        /// skips the start/stop sweep checks.
        /// </summary>
        public bool IsPIMInstrument => InstrumentType == InstrumentType.IPA;

        /// <summary>
        /// Lists the types that may run in time mode. When a type is not listed, the Type and
        /// instrument-change paths force TimeMode on for PIMFinder and off otherwise.
        /// </summary>
        public bool IsTimeModeSupported => Type == MeasurementType.ReturnLoss || Type == MeasurementType.CableLoss || Type == MeasurementType.Transmission || (InstrumentType == InstrumentType.IVA && Type == MeasurementType.Spectrum) || Type == MeasurementType.PIM;
        public bool IsTimeModeForced => Type == MeasurementType.PIMFinder;
        public bool ShowChannelPower => InstrumentType == InstrumentType.IVA && Type == MeasurementType.Spectrum && !TimeMode;
        public bool ShowRxBand => IsPIMInstrument && Type != MeasurementType.DTF && !IsBandCommon;
        public bool ShowRxStep => IsPIMInstrument && IsTypeSpectrumOrSweptPIM;
        public bool ShowOffset => Type == MeasurementType.PIMFinder || Type == MeasurementType.Spectrum;
        public bool ShowProduct => IsPIMInstrument && Type != MeasurementType.DTF && Type != MeasurementType.Spectrum;
        /// <summary>
        /// Duration is hidden for DTF and DTP. ShowUseDuration also hides the toggle for fixed-tone
        /// PIM, where a duration is always used.
        /// </summary>
        public bool ShowDuration => Type != MeasurementType.DTF && Type != MeasurementType.DTP;
        public bool ShowUseDuration => ShowDuration && !IsTypePIM;
        public bool ShowResponse => ShowRxBand || ShowProduct || ShowDuration;
        /// <summary>
        /// Spectrum shows the calibration status only when power measurements are enabled and at
        /// least one exists.
        /// </summary>
        public bool ShowCalStatus => (Type == MeasurementType.DTF && InstrumentType == InstrumentType.IVA) || Type == MeasurementType.ReturnLoss || Type == MeasurementType.CableLoss
            || (Type == MeasurementType.Spectrum && PowerMeasurementsEnabled && PowerMeasurements.Count > 0)
            || Type == MeasurementType.Transmission || Type == MeasurementType.DTP;
        /// <summary>
        /// Bands are shared between Rx and both Tx tones on PIM instruments. The RxBand setter then
        /// copies the Rx band to both Tx bands.
        /// </summary>
        public bool IsBandCommon => InstrumentType == InstrumentType.IPA;
        public bool ShowPointsStatus => Type != MeasurementType.DTF && Type != MeasurementType.PIMFinder && InstrumentType == InstrumentType.IVA;
        /// <summary>
        /// A missing port, model or device counts as false.
        /// </summary>
        public bool ShowConfigOverride => Port1?.Model?.Device?.ConfigOverride == true || Port2?.Model?.Device?.ConfigOverride == true;
        public string ConfigOverrideString => $"Config Override";

        public bool ShowSpectrumPowerRanges => Type == MeasurementType.Spectrum && InstrumentType == InstrumentType.IVA;
        /// <summary>
        /// Filled once in the constructor.
        /// </summary>
        public List<string> CableTypes { get; }
        public List<PortViewModel> Ports
        {
            get
            {
                return m_ports;
            }
            set
            {
                // Raises a change when a different list reference is assigned.
                Set(ref m_ports, value);
            }
        }
        /// <summary>
        /// TraceModel.Formats maps each type to its formats. The Type setter resets Format to the
        /// first entry whenever the current format is missing from this list.
        /// </summary>
        public List<Unit> Formats
        {
            get
            {
                // Without a live source, only formats that convert from the current one are
                // offered.
                return Model.Channel.LiveSource ? TraceModel.Formats[Type] : TraceModel.Formats[Type].Where(u => Units.CanConvert(u, Format)).ToList();
            }
        }
        /// <summary>
        /// These strings must match the ones tested in SpectrumPowerRange, since the setter maps
        /// them by exact comparison. A new list is built on each read.
        /// </summary>
        public List<string> SpectrumPowerRanges
        {
            get
            {
                return new List<string> { "Auto Ranging", "-50 to +20 dBm", "-115 to -35 dBm" };
            }
        }

        public int Index { get { return Model.Index; } }
        public bool IsVisible { get { return Model.IsVisible; } set { Model.IsVisible = value; } }
        /// <summary>
        /// A local name override. While m_name is null, the model's name shows. Setting it does not
        /// write the model.
        /// </summary>
        public string Name { get { return m_name ?? Model.Name; } set { Set(ref m_name, value); } }

        public List<InstrumentType> InstrumentTypes => new List<InstrumentType> { InstrumentType.IPA, InstrumentType.IVA };
        public InstrumentType InstrumentType
        {
            get { return m_instrumentType; }
            set
            {
                if (Set(ref m_instrumentType, value))
                {
                    // UpdateInstrumentModels runs first, so a model that belongs to the old type
                    // falls back to "Any". That setter then runs OnInstrumentModelChanged itself.
                    UpdateInstrumentModels();
                    // If the model stays "Any", the InstrumentModel setter sees no change and does
                    // not fire, so the instrument change is handled here directly.
                    if (InstrumentModel == NULL_INSTRUMENT_MODEL)
                    {
                        OnInstrumentModelChanged();
                    }
                    // Port1Validator runs again because the instrument-type check compares the
                    // port's device with the new type.
                    Port1Validator.Validate();
                    SetModelProperties();
                    RaisePropertyChanged("IsTypeTwoPortPIMFinder");
                    RaisePropertyChanged("IsTypePIM");
                    RaisePropertyChanged("IsTimeModeSupported");
                    RaisePropertyChanged("IsBandCommon");
                    RaisePropertyChanged("IsPIMInstrument");
                    RaisePropertyChanged("ShowChannelPower");
                    RaisePropertyChanged("ShowRxBand");
                    RaisePropertyChanged("ShowRxStep");
                    RaisePropertyChanged("ShowProduct");
                    RaisePropertyChanged("UsingDuration");
                    RaisePropertyChanged("ShowPointsStatus");
                    RaisePropertyChanged("ShowConfigOverride");
                    RaisePropertyChanged("ShowCalStatus");
                }
            }
        }
        /// <summary>
        /// Rebuilt by UpdateInstrumentModels. The private auto setter raises nothing, so that
        /// method announces the change.
        /// </summary>
        public List<string> InstrumentModels { get; private set; }
        private void UpdateInstrumentModels()
        {
            var instrumentModels = new List<string>() { NULL_INSTRUMENT_MODEL };
            // "Any" comes first, followed by every known model whose instrument type matches, in
            // the manager's dictionary order.
            instrumentModels.AddRange(AppResources.InstrumentManager.InstrumentsByModel.Where(x => x.Value.Type == InstrumentType).Select(x => x.Key));
            InstrumentModels = instrumentModels;
            // Changing the instrument type can leave the chosen model out of the list. It then
            // falls back to "Any", which is always the first entry.
            if (!InstrumentModels.Contains(InstrumentModel))
            {
                InstrumentModel = InstrumentModels.First();
            }
            RaisePropertyChanged("InstrumentModels");
        }

        public string InstrumentModel
        {
            get { return m_instrumentModel; }
            set
            {
                // Runs the instrument-change pass only when the name actually changes.
                if (Set(ref m_instrumentModel, value))
                {
                    OnInstrumentModelChanged();
                }
            }
        }

        private void OnInstrumentModelChanged()
        {
            // Records a tracking event that names the chosen instrument model.
            AppResources.Sentry.TrackEvent("Trace.Instrument." + InstrumentModel);
            // Time mode is forced on for PIMFinder and forced off for types that do not support
            // it. Otherwise the user's setting is kept.
            if (!IsTimeModeSupported)
            {
                if (IsTimeModeForced)
                {
                    TimeMode = true;
                }
                else
                {
                    TimeMode = false;
                }
            }
            // The order matters. FixProperties repairs bands and type for the new instrument.
            // UpdateProducts and UpdateTypes then rebuild the lists from those bands. Only after
            // that do the validators and SetModelProperties run.
            FixProperties();
            UpdateProducts();
            UpdateTypes();
            // The stop-side frequency validators and ProductValidator are reached through the
            // dependency links of the start-side validators run here.
            Port1Validator.Validate();
            DTFCableLossValidator.Validate();
            StartFrequencyValidator.Validate();
            TxStartFrequency1Validator.Validate();
            TxStartFrequency2Validator.Validate();
            PowerSetpoint1Validator.Validate();
            PowerSetpoint2Validator.Validate();
            SetModelProperties();
            // The two-port PIMFinder flags depend on the instrument type, so they are raised only
            // while the type is PIMFinder.
            if (Type == MeasurementType.PIMFinder)
            {
                RaisePropertyChanged("IsTypeTwoPortPIMFinder");
                RaisePropertyChanged("IsTypeTwoPort");
                RaisePropertyChanged("IsTypePIM");
                RaisePropertyChanged("IsTypePIMOrSweptPIM");
                RaisePropertyChanged("IsTypePIMOrSweptPIMOrDTP");
            }
            RaisePropertyChanged("IsTimeModeSupported");
            RaisePropertyChanged("IsTimeModeForced");
            RaisePropertyChanged("ShowSpectrumPowerRanges");
            RaisePropertyChanged("IsBandCommon");
            RaisePropertyChanged("IsPIMInstrument");
            RaisePropertyChanged("ShowChannelPower");
            RaisePropertyChanged("ShowRxBand");
            RaisePropertyChanged("ShowRxStep");
            RaisePropertyChanged("ShowProduct");
            RaisePropertyChanged("ShowDuration");
            RaisePropertyChanged("ShowUseDuration");
            RaisePropertyChanged("ShowResponse");
            RaisePropertyChanged("RxBands");
            RaisePropertyChanged("TxBands");
            RaisePropertyChanged("ShowPointsStatus");
            RaisePropertyChanged("ShowConfigOverride");
            RaisePropertyChanged("ShowCalStatus");
        }

        public Instrument Instrument
        {
            get
            {
                // Resolved again on every read, with no caching, so the result follows the current
                // port device, type, model name and Rx band.
                DeviceModel device = Model.Port1?.Device;
                Instrument instrument;
                if (device != null)
                {
                    // A match by the device's configuration comes before a lookup by the device's
                    // model name.
                    if (device.TryGetInstrumentByConfiguration(out instrument)
                        || AppResources.InstrumentManager.InstrumentsByModel.TryGetValue(device.InstrumentModel, out instrument))
                    {
                        // The device's instrument is used only if it matches the chosen type,
                        // matches the model (unless the model is "Any"), and knows the current Rx
                        // band. Otherwise the explicit model is used, and then the default for the
                        // type.
                        if (instrument.Type == m_instrumentType
                            && (instrument.Model == m_instrumentModel || m_instrumentModel == NULL_INSTRUMENT_MODEL)
                            && RxBand != null && instrument.RxBands.ContainsKey(RxBand))
                        {
                            return instrument;
                        }
                    }
                }
                // With an explicit model name that the manager knows, that instrument is used even
                // when the port holds a different device.
                if (m_instrumentModel != NULL_INSTRUMENT_MODEL && AppResources.InstrumentManager.InstrumentsByModel.TryGetValue(m_instrumentModel, out instrument))
                {
                    return instrument;
                }
                // The final fallback is the default instrument for the chosen type. It does not
                // depend on the Rx band or the port.
                return AppResources.InstrumentManager.InstrumentsByType[m_instrumentType];
            }
        }

        /// <summary>
        /// The offered measurement types. The private setter raises nothing, so UpdateTypes
        /// announces the change.
        /// </summary>
        public List<MeasurementType> Types { get; private set; }
        private void UpdateTypes()
        {
            // All three band names must be non-empty and known to the resolved instrument.
            // Otherwise every type the instrument supports is offered, unfiltered.
            if (IsPIMInstrument
                && !string.IsNullOrEmpty(RxBand) && !string.IsNullOrEmpty(TxBand1) && !string.IsNullOrEmpty(TxBand2)
                && Instrument.RxBands.ContainsKey(RxBand) && Instrument.TxBands.ContainsKey(TxBand1) && Instrument.TxBands.ContainsKey(TxBand2))
            {
                // On PIM instruments, only measurement types that have at least one valid product
                // for the current bands are offered.
                Types = Instrument.MeasurementTypes.Where(type =>
                    TraceValidator.GetValidProducts(
                        Instrument,
                        Units.Convert(Unit.kHz, RxSweepSteps.First(), FrequencyUnit),
                        RxBand,
                        TxBand1,
                        TxBand2,
                        type)
                        .Count() > 0
                ).ToList();
            }
            else
            {
                // Types then refers to the instrument's own list rather than a filtered copy.
                Types = Instrument.MeasurementTypes;
            }
            // Types.First() assumes the instrument offers at least one type. Type is reset
            // whenever the current one is no longer offered.
            if (!Types.Contains(Type))
            {
                Type = Types.First();
            }
            RaisePropertyChanged("Types");
        }
        public MeasurementType Type
        {
            get
            {
                return m_type;
            }
            set
            {
                if (Set(ref m_type, value))
                {
                    // Records a tracking event that names the new type.
                    AppResources.Sentry.TrackEvent("Trace.Type." + m_type.ToString());
                    // The format is reset when the new type does not support it.
                    if (!Formats.Contains(Format))
                    {
                        Format = Formats.First();
                    }
                    // Spectrum always shows the whole Rx band, so switching to Spectrum resets the
                    // receive range to that band.
                    if (m_type == MeasurementType.Spectrum && m_rxBand != null)
                    {
                        RxRange_kHz = Instrument.RxBands[m_rxBand].FrequencyRange_kHz;
                    }
                    // Offset applies only to PIMFinder and Spectrum, so it is zeroed for every
                    // other type.
                    if (!ShowOffset)
                    {
                        Model.Offset_dB = 0;
                    }
                    if (!IsTimeModeSupported)
                    {
                        if (IsTimeModeForced)
                        {
                            TimeMode = true;
                        }
                        else
                        {
                            TimeMode = false;
                        }
                    }
                    // Products are rebuilt for the new type before the validators run, since
                    // ProductValidator reads the current product.
                    UpdateProducts();
                    Port1Validator.Validate();
                    // The DTF validators run here because DTF and DTP turn their checks on and
                    // other types turn them off.
                    DTFRangeValidator.Validate();
                    DTFVelocityFactorValidator.Validate();
                    DTFCableLossValidator.Validate();
                    StartFrequencyValidator.Validate();
                    TxStartFrequency1Validator.Validate();
                    TxStartFrequency2Validator.Validate();
                    PowerSetpoint1Validator.Validate();
                    PowerSetpoint2Validator.Validate();
                    DurationValidator.Validate();
                    SetModelProperties();
                    // Many derived flags and visibility properties depend on Type. The whole group
                    // is raised so every binding re-reads it.
                    RaisePropertyChanged("TimeMode");
                    RaisePropertyChanged("IsTypeDTF");
                    RaisePropertyChanged("IsTypeDTFOrDTP");
                    RaisePropertyChanged("IsTypeDTFOrPIMFinder");
                    RaisePropertyChanged("IsTypePIMFinder");
                    RaisePropertyChanged("IsTypeTwoPort");
                    RaisePropertyChanged("IsTypeSpectrum");
                    RaisePropertyChanged("IsTypePIM");
                    RaisePropertyChanged("IsTypeSweptPIM");
                    RaisePropertyChanged("IsTypePIMOrSweptPIM");
                    RaisePropertyChanged("IsTypePIMOrSweptPIMOrDTP");
                    RaisePropertyChanged("IsTypeSpectrumOrSweptPIM");
                    RaisePropertyChanged("IsTimeModeSupported");
                    RaisePropertyChanged("IsTimeModeForced");
                    RaisePropertyChanged("ShowChannelPower");
                    RaisePropertyChanged("ShowRxBand");
                    RaisePropertyChanged("ShowRxStep");
                    RaisePropertyChanged("ShowProduct");
                    RaisePropertyChanged("ShowDuration");
                    RaisePropertyChanged("ShowUseDuration");
                    RaisePropertyChanged("UseDuration");
                    RaisePropertyChanged("UsingDuration");
                    RaisePropertyChanged("ShowResponse");
                    RaisePropertyChanged("ShowCalStatus");
                    RaisePropertyChanged("ShowSpectrumPowerRanges");
                    RaisePropertyChanged("Formats");
                    RaisePropertyChanged("Format");
                    RaisePropertyChanged("NumPoints");
                    RaisePropertyChanged("ShowPointsStatus");
                    RaisePropertyChanged("ShowConfigOverride");
                    RaisePropertyChanged("ShowOffset");
                }
            }
        }

        public bool TimeMode
        {
            get
            {
                return m_timeMode;
            }
            set
            {
                if (Set(ref m_timeMode, value))
                {
                    if (!IsPIMInstrument)
                    {
                        // On non-PIM instruments, time mode means a single point. The previous
                        // count is saved and restored when time mode is switched off (201 if none
                        // was saved).
                        if (value && NumPoints != 1)
                        {
                            // Saves the current count before forcing one point. Example: 401
                            // points becomes 1, and switching time mode off restores 401.
                            m_oldNumPoints = NumPoints;
                            NumPoints = 1;
                        }
                        else if (!value && NumPoints == 1)
                        {
                            NumPoints = m_oldNumPoints;
                        }
                    }
                    // ProductValidator runs again because fixed-tone and swept PIM are checked
                    // differently.
                    ProductValidator.Validate();
                    DurationValidator.Validate();
                    AppResources.Sentry.TrackEvent("Trace.TimeMode." + TimeMode.ToString());
                    SetModelProperties();
                    // Type is raised because the derived flags read TimeMode, and views bound
                    // through Type refresh with it.
                    RaisePropertyChanged("Type");
                    RaisePropertyChanged("TimeMode");
                    RaisePropertyChanged("IsTypeDTF");
                    RaisePropertyChanged("IsTypeDTFOrDTP");
                    RaisePropertyChanged("IsTypeDTFOrPIMFinder");
                    RaisePropertyChanged("IsTypePIMFinder");
                    RaisePropertyChanged("IsTypeTwoPort");
                    RaisePropertyChanged("IsTypeSpectrum");
                    RaisePropertyChanged("IsTypePIM");
                    RaisePropertyChanged("IsTypeSweptPIM");
                    RaisePropertyChanged("IsTypePIMOrSweptPIM");
                    RaisePropertyChanged("IsTypePIMOrSweptPIMOrDTP");
                    RaisePropertyChanged("IsTypeSpectrumOrSweptPIM");
                    RaisePropertyChanged("IsTimeModeSupported");
                    RaisePropertyChanged("IsTimeModeForced");
                    RaisePropertyChanged("ShowChannelPower");
                    RaisePropertyChanged("ShowUseDuration");
                    RaisePropertyChanged("UseDuration");
                    RaisePropertyChanged("UsingDuration");
                    RaisePropertyChanged("ShowRxStep");
                    RaisePropertyChanged("ShowResponse");
                    RaisePropertyChanged("ShowCalStatus");
                    RaisePropertyChanged("ShowSpectrumPowerRanges");
                    RaisePropertyChanged("Formats");
                    RaisePropertyChanged("Format");
                    RaisePropertyChanged("NumPoints");
                    RaisePropertyChanged("ShowPointsStatus");
                    RaisePropertyChanged("ShowConfigOverride");
                }
            }
        }
        public Unit Format
        {
            get
            {
                return m_format;
            }
            set
            {
                // Records a tracking event for the chosen format, then writes the model if the
                // trace validates.
                if (Set(ref m_format, value))
                {
                    AppResources.Sentry.TrackEvent("Trace.Format." + Format.ToString());
                    SetModelProperties();
                }
            }
        }
        public PortViewModel Port1 { get { return m_port1; }
            set
            {
                if (Set(ref m_port1, value))
                {
                    // A cleared port is looked up under an empty name.
                    Model.Port1 = Model.Channel.Mode.UserState.GetPort(Port1?.Name ?? "", true);
                    Port1Validator.Validate();
                }
            }
        }
        public PortViewModel Port2 { get { return m_port2; }
            set
            {
                if (Set(ref m_port2, value))
                {
                    // Port2Validator reads Model.Port2, so the model is written first. Its
                    // dependency link re-runs Port1Validator.
                    Model.Port2 = Model.Channel.Mode.UserState.GetPort(Port2?.Name ?? "", true);
                    Port2Validator.Validate();
                }
            }
        }
        /// <summary>
        /// Passes straight through to the model. The change notice arrives from the model's
        /// PreampMode event.
        /// </summary>
        public PreampMode PreampMode { get { return Model.PreampMode; } set { Model.PreampMode = value; } }
        public string SpectrumPowerRange
        {
            get
            {
                // On reading, any mode other than Off or On shows as "Auto Ranging".
                return PreampMode == PreampMode.Off ? "-50 to +20 dBm" :
                    PreampMode == PreampMode.On ? "-115 to -35 dBm" : "Auto Ranging";
            }
            set
            {
                if (value == "-50 to +20 dBm")
                {
                    PreampMode = PreampMode.Off;
                }
                else if (value == "-115 to -35 dBm")
                {
                    PreampMode = PreampMode.On;
                }
                else if (value == "Auto Ranging")
                {
                    PreampMode = PreampMode.Auto;
                }
                else
                {
                    // Only the three strings in SpectrumPowerRanges are accepted. Any other value
                    // throws.
                    throw new ArgumentOutOfRangeException("SpectrumPowerRange string is invalid");
                }

                // The setter raises the change itself. The model also raises PreampMode, which the
                // model handler forwards separately.
                RaisePropertyChanged(nameof(SpectrumPowerRange));
            }
        }
        public double DTFRange
        {
            get
            {
                // Converts metres to the display unit. Example: 30 m shown in feet is about 98.4.
                return Units.Convert(DistanceUnit, m_DTFRange_m, Unit.m);
            }
            set
            {
                // DTF range is stored in metres whatever distance unit is shown.
                double dtfRange_m = Units.Convert(Unit.m, value, DistanceUnit);
                // Set receives the name "DTFRange", so the view hears the public property name and
                // the messenger is not broadcast to.
                if (Set(ref m_DTFRange_m, dtfRange_m, false, "DTFRange"))
                {
                    DTFRangeValidator.Validate();
                    SetModelProperties();
                }
                
            }
        }
        public double DTFVelocityFactor
        {
            get
            {
                return m_DTFVelocityFactor;
            }
            set
            {
                // The validator runs before the model write, and its dependency link re-checks the
                // product.
                if (Set(ref m_DTFVelocityFactor, value))
                {
                    DTFVelocityFactorValidator.Validate();
                    SetModelProperties();
                }
            }
        }
        public double DTFCableLoss_dB_per_m
        {
            get
            {
                return m_DTFCableLoss_dB_per_m;
            }
            set
            {
                // Cable loss has no unit conversion. It is stored and shown in dB per metre.
                if (Set(ref m_DTFCableLoss_dB_per_m, value))
                {
                    DTFCableLossValidator.Validate();
                    SetModelProperties();
                }
            }
        }
        public bool IsCustomCable
        {
            // A null cable type in the model means a custom cable.
            get { return Model.CableType == null; }
        }

        public string CableType
        {
            get { return Model.CableType ?? "Custom"; }
            // "Custom" is stored as null. No change is raised here, because the model handler
            // raises CableType and IsCustomCable.
            set { Model.CableType = value == "Custom" ? null : value; }
        }

        /// <summary>
        /// Always holds at least one entry. UpdateProducts puts a single "" in it when nothing is
        /// valid.
        /// </summary>
        public List<string> Products { get; private set; }
        public string Product
        {
            get
            {
                // Returns "" for a null name, which also makes an unset product compare equal to
                // the empty entry in Products.
                return m_product ?? "";
            }
            set
            {
                if (Set(ref m_product, value))
                {
                    ProductValidator.Validate();
                    SetModelProperties();
                }
            }
        }
        public RelayCommand MagicWandCommand
        {
            get
            {
                // Fills in defaults from the current band. For IVA it spans the Rx band. For IPA
                // it sets both tones and clamps their power. Other instrument types are left
                // unchanged.
                return m_magicWandCommand ?? (m_magicWandCommand = new RelayCommand(() =>
                {
                    if (InstrumentType == InstrumentType.IVA)
                    {
                        Instrument.RxBand rxBand;
                        // RxBand is "" when unset. A band missing from the instrument leaves the
                        // frequencies as they are.
                        if (Instrument.RxBands.TryGetValue(RxBand, out rxBand))
                        {
                            // For IVA the receive sweep is set to cover the whole Rx band.
                            StartFrequency = Units.Convert(FrequencyUnit, rxBand.FrequencyRange_kHz.Start, Unit.kHz);
                            StopFrequency = Units.Convert(FrequencyUnit, rxBand.FrequencyRange_kHz.End, Unit.kHz);
                        }
                    }
                    else if (InstrumentType == InstrumentType.IPA)
                    {
                        // The product chosen here picks the default tone frequency for fixed-tone
                        // PIM from the band's per-product table.
                        Product product = Gardezo.Platform.Pim.Product.ByName(m_product);
                        Instrument.TxBand txBand;
                        if (Instrument.TxBands.TryGetValue(TxBand1, out txBand))
                        {
                            // Fixed-tone PIM starts at the band's default frequency for the
                            // product. Sweeps start at the band edge.
                            TxStartFrequency1 = IsTypePIM ? Units.Convert(FrequencyUnit, txBand.DefaultFrequency1_kHz[product], Unit.kHz) : Units.Convert(FrequencyUnit, txBand.FrequencyRange1_kHz.Start, Unit.kHz);
                            TxStopFrequency1 = Units.Convert(FrequencyUnit, txBand.FrequencyRange1_kHz.End, Unit.kHz);
                            // Keeps the current power but clamps it into the band. Example: with a
                            // band of -10 to 43 dBm, a setting of 50 becomes 43.
                            PowerSetpoint1_dBm = Math.Min(Math.Max(PowerSetpoint1_dBm, txBand.PowerRange1_dBm.Start), txBand.PowerRange1_dBm.End);
                        }
                        // Tone 2 uses the band looked up by TxBand2, which can differ from TxBand1
                        // when the bands are not shared.
                        if (Instrument.TxBands.TryGetValue(TxBand2, out txBand))
                        {
                            TxStartFrequency2 = IsTypePIM ? Units.Convert(FrequencyUnit, txBand.DefaultFrequency2_kHz[product], Unit.kHz) : Units.Convert(FrequencyUnit, txBand.FrequencyRange2_kHz.Start, Unit.kHz);
                            TxStopFrequency2 = Units.Convert(FrequencyUnit, txBand.FrequencyRange2_kHz.End, Unit.kHz);
                            PowerSetpoint2_dBm = Math.Min(Math.Max(PowerSetpoint2_dBm, txBand.PowerRange2_dBm.Start), txBand.PowerRange2_dBm.End);
                        }
                    }
                }));
            }
        }

        // Band Configuration
        public List<string> RxBands
        {
            get
            {
                Instrument instrument;
                // Only the explicit model or the type's default instrument is used here, not the
                // port's device as in Instrument. The list can therefore differ from the bands of
                // the resolved instrument.
                if (m_instrumentModel == NULL_INSTRUMENT_MODEL || !AppResources.InstrumentManager.InstrumentsByModel.TryGetValue(m_instrumentModel, out instrument))
                {
                    instrument = AppResources.InstrumentManager.InstrumentsByType[m_instrumentType];
                }
                var keys = instrument.RxBands.Keys.ToList();
                // A single empty entry stands in when the instrument has no bands, so the list is
                // never empty.
                return keys.Count > 0 ? keys : new List<string>() { "" };
            }
        }
        public string RxBand
        {
            get
            {
                // Returns "" for null, so string checks elsewhere never see null.
                return m_rxBand ?? "";
            }
            set
            {
                if (Set(ref m_rxBand, value))
                {
                    // When bands are shared, both Tx bands follow the Rx band. The TxBand setters
                    // then skip type and product updates, which this setter does itself right
                    // after.
                    if (IsBandCommon)
                    {
                        TxBand1 = value;
                        TxBand2 = value;
                    }
                    // In Spectrum mode the receive range always spans the whole Rx band.
                    if (Type == MeasurementType.Spectrum && m_rxBand != null)
                    {
                        RxRange_kHz = Instrument.RxBands[m_rxBand].FrequencyRange_kHz;
                    }
                    
                    // Port1Validator runs first because the device band check depends on RxBand.
                    // Types and products are then rebuilt for the new band before the product is
                    // validated and the model written.
                    Port1Validator.Validate();
                    UpdateTypes();
                    UpdateProducts();

                    ProductValidator.Validate();

                    SetModelProperties();
                }
            }
        }
        public List<string> TxBands
        {
            get
            {
                Instrument instrument;
                // Uses the same instrument choice as RxBands, so Rx and Tx band lists always come
                // from one instrument.
                if (m_instrumentModel == NULL_INSTRUMENT_MODEL || !AppResources.InstrumentManager.InstrumentsByModel.TryGetValue(m_instrumentModel, out instrument))
                {
                    instrument = AppResources.InstrumentManager.InstrumentsByType[m_instrumentType];
                }
                var keys = instrument.TxBands.Keys.ToList();
                return keys.Count > 0 ? keys : new List<string>() { "" };
            }
        }
        public string TxBand1
        {
            get
            {
                return m_txBand1 ?? "";
            }
            set
            {
                if (Set(ref m_txBand1, value))
                {
                    // Only the start validator runs directly. Its dependency links re-run the stop
                    // validator and the product check.
                    TxStartFrequency1Validator.Validate();
                    PowerSetpoint1Validator.Validate();
                    if (!IsBandCommon)
                    {
                        UpdateTypes();
                        UpdateProducts();
                        SetModelProperties();
                    }
                }
            }
        }
        public string TxBand2
        {
            get
            {
                return m_txBand2 ?? "";
            }
            set
            {
                if (Set(ref m_txBand2, value))
                {
                    // The second tone is validated the same way as the first, against TxBand2.
                    TxStartFrequency2Validator.Validate();
                    PowerSetpoint2Validator.Validate();
                    if (!IsBandCommon)
                    {
                        UpdateTypes();
                        UpdateProducts();
                        SetModelProperties();
                    }
                }
            }
        }
        public double StartFrequency
        {
            get
            {
                return Units.Convert(FrequencyUnit, m_startFrequency_kHz, Unit.kHz);
            }
            set
            {
                // Values pushed back from the model must not change the user's entry mode. Only
                // direct edits switch CenterSpanMode off.
                if (!m_traceModelChanging)
                {
                    // Any direct edit of start switches the trace to start/stop entry.
                    CenterSpanMode = false;
                }
                // Converts from the display unit to kHz. Example: 850 MHz becomes 850000 kHz.
                double frequency_kHz = Units.Convert(Unit.kHz, value, FrequencyUnit);
                if (Set(ref m_startFrequency_kHz, frequency_kHz, false, "StartFrequency"))
                {
                    StartFrequencyValidator.Validate();
                    // The model range is written only when both ends validate. Otherwise the model
                    // keeps its last valid range.
                    if (StartFrequencyValidator.IsValid && StopFrequencyValidator.IsValid)
                    {
                        Model.Range_kHz = new Range(m_startFrequency_kHz, m_stopFrequency_kHz);
                        // During a centre, span or step edit the caller recomputes those values
                        // itself, so the recomputation is skipped here.
                        if (!m_updatingCenterSpanFrequencies)
                        {
                            UpdateCenterSpanStepFrequencies();
                        }
                    }
                    // Power measurement view models depend on the sweep range, so their bindings
                    // are refreshed.
                    RaisePropertyChanged("PowerMeasurements");
                    RaisePropertyChanged("SelectedPowerMeasurement");
                }
            }
        }
        public double StopFrequency
        {
            get
            {
                return Units.Convert(FrequencyUnit, m_stopFrequency_kHz, Unit.kHz);
            }
            set
            {
                if (!m_traceModelChanging)
                {
                    CenterSpanMode = false;
                }
                // Follows the same path as StartFrequency, with the stop validator run directly
                // and the start validator reached through the link.
                double frequency_kHz = Units.Convert(Unit.kHz, value, FrequencyUnit);
                if (Set(ref m_stopFrequency_kHz, frequency_kHz, false, "StopFrequency"))
                {
                    StopFrequencyValidator.Validate();
                    if (StartFrequencyValidator.IsValid && StopFrequencyValidator.IsValid)
                    {
                        Model.Range_kHz = new Range(m_startFrequency_kHz, m_stopFrequency_kHz);
                        if (!m_updatingCenterSpanFrequencies)
                        {
                            UpdateCenterSpanStepFrequencies();
                        }
                    }
                    RaisePropertyChanged("PowerMeasurements");
                    RaisePropertyChanged("SelectedPowerMeasurement");
                }
            }
        }
        public double FrequencySpan
        {
            get
            {
                return Units.Convert(FrequencyUnit, m_frequencySpan_kHz, Unit.kHz);
            }
            set
            {
                if (!m_traceModelChanging)
                {
                    // Any direct span edit switches the trace to centre/span entry.
                    CenterSpanMode = true;
                }
                // The flag is set before the change and cleared after it, so the frequency and
                // NumPoints setters reached from UpdateCenterSpanStepFrequencies do not call it
                // again.
                m_updatingCenterSpanFrequencies = true;
                double frequencySpan_kHz = Units.Convert(Unit.kHz, value, FrequencyUnit);
                // When the span is unchanged, nothing is recomputed and the guard flag is simply
                // cleared.
                if (Set(ref m_frequencySpan_kHz, frequencySpan_kHz, false, "FrequencySpan"))
                {
                    UpdateCenterSpanStepFrequencies();
                }
                m_updatingCenterSpanFrequencies = false;
            }
        }
        public double CenterFrequency
        {
            get
            {
                return Units.Convert(FrequencyUnit, m_centerFrequency_kHz, Unit.kHz);
            }
            set
            {
                if (!m_traceModelChanging)
                {
                    // Any direct centre edit switches the trace to centre/span entry. The start
                    // and stop values follow from the recomputation.
                    CenterSpanMode = true;
                }
                m_updatingCenterSpanFrequencies = true;
                double centerFrequency_kHz = Units.Convert(Unit.kHz, value, FrequencyUnit);
                if (Set(ref m_centerFrequency_kHz, centerFrequency_kHz, false, "CenterFrequency"))
                {
                    UpdateCenterSpanStepFrequencies();
                }
                m_updatingCenterSpanFrequencies = false;
            }
        }
        public double FrequencyStep
        {
            get
            {
                return Units.Convert(FrequencyUnit, m_frequencyStep_kHz, Unit.kHz);
            }
            set
            {
                if (!m_traceModelChanging)
                {
                    // Changing the step in centre/span mode changes the point count, and start and
                    // stop follow from that count.
                    CenterSpanMode = true;
                }
                m_updatingCenterSpanFrequencies = true;
                double frequencyStep_kHz = Units.Convert(Unit.kHz, value, FrequencyUnit);
                if (Set(ref m_frequencyStep_kHz, frequencyStep_kHz, false, "FrequencyStep"))
                {
                    UpdateCenterSpanStepFrequencies();
                }
                m_updatingCenterSpanFrequencies = false;
            }
        }
        /// <summary>
        /// Keeps the two ways of entering a sweep consistent. In centre/span mode it derives start,
        /// stop and point count. In start/stop mode it derives centre, span and step from the model
        /// range.
        /// </summary>
        private void UpdateCenterSpanStepFrequencies()
        {
            if (m_centerSpanMode)
            {
                // In centre/span mode the point count comes from step and span rather than being
                // entered.
                int numPoints = CalculateCenterSpanPoints(m_frequencyStep_kHz, m_frequencySpan_kHz);
                if (m_frequencyStep_kHz != 0)
                {
                    // Start and stop come from the rounded point count, not the requested span, so
                    // the real span can be wider. Example: 5 points at 300 kHz is 1200 kHz, so a
                    // 1000 kHz centre gives 400 to 1600 kHz.
                    double actualSpan_kHz = (numPoints - 1) * m_frequencyStep_kHz;
                    double startFrequency_kHz = m_centerFrequency_kHz - actualSpan_kHz / 2;
                    double stopFrequency_kHz = m_centerFrequency_kHz + actualSpan_kHz / 2;
                    // The backing fields are set directly, not through StartFrequency and
                    // StopFrequency, so this does not re-enter those setters or switch
                    // CenterSpanMode off.
                    bool startChanged = Set(ref m_startFrequency_kHz, startFrequency_kHz, false, "UpdateCenterSpanStepFrequencies");
                    bool stopChanged = Set(ref m_stopFrequency_kHz, stopFrequency_kHz, false, "UpdateCenterSpanStepFrequencies");
                    // When neither end moved, validation and the model write are skipped.
                    if (startChanged || stopChanged)
                    {
                        // Stop is validated first. Each of the two validators re-runs the other
                        // through the dependency links.
                        StopFrequencyValidator.Validate();
                        StartFrequencyValidator.Validate();
                        if (StartFrequencyValidator.IsValid && StopFrequencyValidator.IsValid)
                        {
                            Model.Range_kHz = new Range(m_startFrequency_kHz, m_stopFrequency_kHz);
                            Model.FrequencyCenter_kHz = m_centerFrequency_kHz;
                            Model.FrequencySpan_kHz = m_frequencySpan_kHz;
                            Model.FrequencyStep_kHz = m_frequencyStep_kHz;
                        }
                        // The Set calls above notify under the method's name, so the public names
                        // are raised here.
                        RaisePropertyChanged("StartFrequency");
                        RaisePropertyChanged("StopFrequency");
                    }
                }
                // NumPoints is set even when the step is zero, so the trace drops to one point.
                // The NumPoints setter checks m_updatingCenterSpanFrequencies, which stops it
                // recursing back into this method.
                NumPoints = numPoints;
                RaisePropertyChanged("PowerMeasurements");
                RaisePropertyChanged("SelectedPowerMeasurement");
            }
            else
            {
                // In start/stop mode, centre, span and step are derived from the model range and
                // point count. Example: 100 to 1100 kHz with 201 points gives centre 600, span
                // 1000 and step 5. A single point gives step 0.
                Model.FrequencyCenter_kHz = Model.Range_kHz.Start + Model.Range_kHz.Span / 2;
                Model.FrequencySpan_kHz = Model.Range_kHz.Span;
                Model.FrequencyStep_kHz = m_numPoints > 1 ? Model.Range_kHz.Span / (m_numPoints - 1) : 0;

                // The local fields copy the model directly, so the getters match without running
                // the centre, span and step setters, which would switch CenterSpanMode on.
                m_centerFrequency_kHz = Model.FrequencyCenter_kHz;
                m_frequencySpan_kHz = Model.FrequencySpan_kHz;
                m_frequencyStep_kHz = Model.FrequencyStep_kHz;
                RaisePropertyChanged("FrequencySpan");
                RaisePropertyChanged("CenterFrequency");
                RaisePropertyChanged("FrequencyStep");
            }
        }
        /// <summary>
        /// Returns the point count for a step and a span, both in kHz.
        /// </summary>
        private int CalculateCenterSpanPoints(double step_kHz, double span_kHz)
        {
            // A zero step cannot divide the span, so it means a single point.
            if (step_kHz == 0)
            {
                return 1;
            }
            else
            {
                // Step and StartStop are all assumed to be in kHz units
                double rawNumPoints = (span_kHz / step_kHz) + 1;
                // Rounds to the nearest whole count, forces at least 3 points and then an odd
                // count, so a centre point always exists. Example: span 1000 kHz and step 300 kHz
                // give 1000/300 + 1 = 4.33, which rounds to 4 and is bumped to 5.
                int numPoints = Math.Max((int)Math.Round(rawNumPoints, 0), 3); // always odd number of points
                // Example: span 1000 kHz and step 5 kHz give 201, which is already odd and stays
                // 201. A zero span gives 1, which is raised to 3.
                if (numPoints.IsEven())
                {
                    numPoints += 1;
                }
                return numPoints;
            }
        }
        public double StepIncrement
        {
            get
            {
                switch (FrequencyUnit)
                {
                    // Returns 1 MHz in the current display unit, so the step control moves by the
                    // same frequency in every unit. Any other unit gets 10.
                    case Unit.Hz: return 1e6;
                    case Unit.kHz: return 1e3;
                    case Unit.MHz: return 1;
                    case Unit.GHz: return 1e-3;
                }
                return 10;
            }
        }
        public bool CenterSpanMode
        {
            get
            {
                return m_centerSpanMode;
            }
            set
            {
                // Only the mode flag is written to the model. No validation is needed for it.
                if (Set(ref m_centerSpanMode, value))
                {
                    Model.CenterSpanMode = m_centerSpanMode;
                }
            }
        }
        private Range RxRange_kHz
        {
            get { return m_rxRange_kHz; }
            set
            {
                // Raises the display properties only when the range changes. The model receives it
                // later, through SetModelProperties.
                if (m_rxRange_kHz != value)
                {
                    m_rxRange_kHz = value;
                    RaisePropertyChanged("RxStartFrequency");
                    RaisePropertyChanged("RxStopFrequency");
                }
            }
        }
        public double RxStartFrequency
        {
            // The Rx range is read-only in the view and converted to the display unit on every
            // read.
            get { return Units.Convert(FrequencyUnit, m_rxRange_kHz.Start, Unit.kHz); }
        }
        public double RxStopFrequency
        {
            get { return Units.Convert(FrequencyUnit, m_rxRange_kHz.End, Unit.kHz); }
        }
        public double TxStartFrequency1
        {
            get
            {
                return Units.Convert(FrequencyUnit, m_txStartFrequency1_kHz, Unit.kHz);
            }
            set
            {
                // Converts the display value to kHz before storing. The model is written only if
                // every listed validator passes.
                double frequency_kHz = Units.Convert(Unit.kHz, value, FrequencyUnit);
                if (Set(ref m_txStartFrequency1_kHz, frequency_kHz, false, "TxStartFrequency1"))
                {
                    TxStartFrequency1Validator.Validate();
                    SetModelProperties();
                }
            }
        }
        public double TxStopFrequency1
        {
            get
            {
                return Units.Convert(FrequencyUnit, m_txStopFrequency1_kHz, Unit.kHz);
            }
            set
            {
                double frequency_kHz = Units.Convert(Unit.kHz, value, FrequencyUnit);
                // The stop validator runs directly, and its links re-check the start and the
                // product.
                if (Set(ref m_txStopFrequency1_kHz, frequency_kHz, false, "TxStopFrequency1"))
                {
                    TxStopFrequency1Validator.Validate();
                    SetModelProperties();
                }
            }
        }
        public double TxStartFrequency2
        {
            get
            {
                return Units.Convert(FrequencyUnit, m_txStartFrequency2_kHz, Unit.kHz);
            }
            set
            {
                double frequency_kHz = Units.Convert(Unit.kHz, value, FrequencyUnit);
                if (Set(ref m_txStartFrequency2_kHz, frequency_kHz, false, "TxStartFrequency2"))
                {
                    TxStartFrequency2Validator.Validate();
                    SetModelProperties();
                }
            }
        }
        public double TxStopFrequency2
        {
            get
            {
                return Units.Convert(FrequencyUnit, m_txStopFrequency2_kHz, Unit.kHz);
            }
            set
            {
                double frequency_kHz = Units.Convert(Unit.kHz, value, FrequencyUnit);
                if (Set(ref m_txStopFrequency2_kHz, frequency_kHz, false, "TxStopFrequency2"))
                {
                    TxStopFrequency2Validator.Validate();
                    SetModelProperties();
                }
            }
        }
        public List<double> RxSweepSteps
        {
            get
            {
                // A new list is built on each read, converted into the current display unit.
                List<double> rxSweepSteps = new List<double>();
                foreach (var rxSweepStep_kHz in m_rxSweepSteps_kHz)
                {
                    rxSweepSteps.Add(Units.Convert(FrequencyUnit, rxSweepStep_kHz, Unit.kHz));
                }
                return rxSweepSteps;
            }
        }
        public double RxSweepStep
        {
            get
            {
                return Units.Convert(FrequencyUnit, m_rxSweepStep_kHz, Unit.kHz);
            }
            set
            {
                double frequency_kHz = Units.Convert(Unit.kHz, value, FrequencyUnit);
                if (Set(ref m_rxSweepStep_kHz, frequency_kHz, false, "RxSweepStep"))
                {
                    // Written to the model directly, outside SetModelProperties, even if the
                    // product check then fails.
                    Model.RxSweepStep_kHz = frequency_kHz;
                    ProductValidator.Validate();
                }
            }
        }
        public double PowerSetpoint1_dBm
        {
            get
            {
                return m_powerSetpoint1_dBm;
            }
            set
            {
                // The value is in dBm and needs no conversion. The validator checks it against the
                // Tx1 band's power range.
                if (Set(ref m_powerSetpoint1_dBm, value))
                {
                    PowerSetpoint1Validator.Validate();
                    SetModelProperties();
                }
            }
        }
        public double PowerSetpoint2_dBm
        {
            get
            {
                return m_powerSetpoint2_dBm;
            }
            set
            {
                // Checked against the Tx2 band's second-tone power range.
                if (Set(ref m_powerSetpoint2_dBm, value))
                {
                    PowerSetpoint2Validator.Validate();
                    SetModelProperties();
                }
            }
        }
        public int Duration_s
        {
            get
            {
                return m_duration_s;
            }
            set
            {
                if (Set(ref m_duration_s, value))
                {
                    DurationValidator.Validate();
                    // Duration reaches the model only while it passes validation. The stored value
                    // is in milliseconds.
                    if (DurationValidator.IsValid)
                    {
                        Model.Duration_ms = value * 1000;
                    }
                }
            }
        }
        /// <summary>
        /// Whether the user asked for a duration. Fixed-tone PIM uses one regardless, through
        /// UsingDuration.
        /// </summary>
        private bool m_useDuration = false;
        public bool UseDuration
        {
            get
            {
                return m_useDuration;
            }
            set
            {
                if (Set(ref m_useDuration, value))
                {
                    // The flag goes to the model at once. The duration value itself still reaches
                    // the model only through the Duration_s setter.
                    Model.UseDuration = value;
                    DurationValidator.Validate();
                    RaisePropertyChanged("UsingDuration");
                }
            }
        }
        /// <summary>
        /// A duration applies when the user turned it on, or always for fixed-tone PIM.
        /// </summary>
        public bool UsingDuration => UseDuration || IsTypePIM;

        public int NumPoints
        {
            get
            {
                return IsTypeDTF ? Model.NumPoints : m_numPoints;
            }
            set
            {
                // Only direct edits switch off centre/span mode. Counts coming from the model, or
                // from UpdateCenterSpanStepFrequencies, leave it as it is.
                if (!m_traceModelChanging && !m_updatingCenterSpanFrequencies)
                {
                    CenterSpanMode = false;
                }
                // DTF point counts come from the model and cannot be edited here, so the getter
                // and setter bypass m_numPoints for DTF.
                if (!IsTypeDTF && Set(ref m_numPoints, value)) // Set method won't change the model if it isn't valid for DTF num points when IsTypeDTF 
                {
                    // A count of 1 turns time mode on and any other count turns it off. The
                    // TimeMode setter only changes NumPoints when it actually differs, which stops
                    // a loop.
                    if (!IsPIMInstrument && TimeMode != (value == 1))
                        TimeMode = value == 1;

                    // The range check comes from the resolved Instrument's measurement points
                    // range.
                    NumPointsValidator.Validate();
                    if (NumPointsValidator.IsValid)
                    {
                        // An out-of-range count stays in the view model but is not written to the
                        // model.
                        Model.NumPoints = value;
                        if (!m_updatingCenterSpanFrequencies)
                        {
                            UpdateCenterSpanStepFrequencies();
                        }
                    }
                    // These run even for an out-of-range count, because start equal to stop is
                    // allowed only for a single point.
                    SinglePointValidator.Validate();
                    StartFrequencyValidator.Validate();
                    StopFrequencyValidator.Validate();
                }
            }
        }
        public double? Progress
        {
            get
            {
                // Read straight from the model. The model handler raises the change.
                return Model.Progress;
            }
        }

        public bool IsLimitsVisible
        {
            get { return Model.IsLimitsVisible; }
            set { Model.IsLimitsVisible = value; }
        }

        public bool IsPowerMonitorVisible
        {
            get { return Model.IsPowerMonitorVisible; }
            set { Model.IsPowerMonitorVisible = value; }
        }

        public bool PowerMeasurementsEnabled
        {
            get
            {
                return Model.PowerMeasurementsEnabled;
            }
            set
            {
                Model.PowerMeasurementsEnabled = value;
            }
        }

        /// <summary>
        /// A null result, meaning not yet known, counts as not passing. IsLimitsPassingNotNull
        /// tells the two apart.
        /// </summary>
        public bool IsLimitsPassing { get { return Model.IsLimitsPassing == true; } }
        public bool IsLimitsPassingNotNull { get { return Model.IsLimitsPassing != null; } }
        public bool IsSelected { get { return Model.IsSelected; } set { Model.IsSelected = value; } }
        public TraceHoldFunction HoldFunction { get { return Model.HoldFunction; } set { Model.HoldFunction = value; } }
        public MathModel TraceMath { get { return Model.TraceMath; } set { Model.TraceMath = value; } }
        public List<MathModel> TraceMathOptions
        {
            get
            {
                // The sort works on a copy, so the model's list keeps its own order. Example:
                // operand indices 2, null and 0 within one operation sort as null, 0, 2.
                var traceMathOptions = new List<MathModel>(Model.TraceMathOptions);
                // Sorted by operation, then by operand index. A null operand counts as -1, so it
                // comes first within its operation.
                traceMathOptions.Sort((a, b) =>
                {
                    int comp = (int)a.Operation - (int)b.Operation;
                    if (comp != 0)
                    {
                        return comp;
                    }
                    int indexA = a.Operand == null ? -1 : a.Operand.Index;
                    int indexB = b.Operand == null ? -1 : b.Operand.Index;
                    return indexA - indexB;
                });
                return traceMathOptions;
            }
        }
        /// <summary>
        /// A new list is built on each read.
        /// </summary>
        public List<TraceHoldFunction> HoldFunctions { get { return new List<TraceHoldFunction> { TraceHoldFunction.Max, TraceHoldFunction.Min }; } }

        /// <summary>
        /// True only while OnTraceModelPropertyChanged is applying model values to this view
        /// model's setters.
        /// </summary>
        private bool m_traceModelChanging = false;

        /// <summary>
        /// Enabled only while the output data has at least one point. The model handler raises
        /// CanExecuteChanged when OutputData changes.
        /// </summary>
        public RelayCommand TraceSaveCommand => m_traceSaveCommand ?? (m_traceSaveCommand = new RelayCommand(async () =>
        {
            AppResources.Sentry.TrackEvent("Trace.Save.Trace");
            await SaveTrace(Strings.T("TraceSaveLoadDialog_SaveTrace"), Model.OutputData);
        },
        () => (Model.OutputData?.Points.Count ?? 0) > 0));

        /// <summary>
        /// The same as TraceSaveCommand, but for the stored memory trace, which is enabled only
        /// while it has points.
        /// </summary>
        public RelayCommand MemorySaveCommand => m_memorySaveCommand ?? (m_memorySaveCommand = new RelayCommand(async () =>
        {
            AppResources.Sentry.TrackEvent("Trace.Save.Memory");
            await SaveTrace(Strings.T("TraceSaveLoadDialog_SaveMemory"), Model.MemoryData);
        },
        () => (Model.MemoryData?.Points.Count ?? 0) > 0));
        
        private async Task SaveTrace(string title, TraceData data)
        {
            // Repeats the can-execute test, so a stale button state cannot save empty data.
            if (data == null || data.Points.Count == 0)
            {
                return;
            }

            try
            {
                // The CSV is written to a temporary file first. The file browser then saves it to
                // the place the user chooses.
                var temporaryFileName = System.IO.Path.Combine(AppResources.TempDirectory, GenerateDefaultTraceFileName());
                // FileMode.Create overwrites a temporary file of the same name. The file is closed
                // before the file browser reads it.
                using (var writer = new System.IO.StreamWriter(System.IO.File.Open(temporaryFileName, System.IO.FileMode.Create, System.IO.FileAccess.Write)))
                {
                    var plotData = new PlotData();
                    // The data is wrapped as a single trace so PlotData can write it in its CSV
                    // layout.
                    plotData.Traces.Add(new Trace(data, null, null));
                    await writer.WriteAsync(plotData.ToCsv());
                }

                FileResult result = await AppResources.FileBrowser.SaveFile(new FileRequest
                {
                    TemporaryFileName = temporaryFileName,
                    Title = title,
                    FileExtension = ".csv",
                    Directory = AppResources.ConfigurationManager.AppState.TracesDirectory,
                    DefaultDirectory = AppResources.DefaultTracesDirectory
                });
                // Remembers the chosen directory for the next save or load.
                AppResources.ConfigurationManager.AppState.TracesDirectory = result.Directory;
            }
            catch (TaskCanceledException)
            {
                // This just means the user pressed cancel in the file open dialog
            }
            catch (Exception e)
            {
                // Any other failure, including one while writing the temporary file, becomes a
                // system-exception notification and the save ends.
                AppResources.NotificationManager.AddSystemExceptonNotification(e, false, false, "Error_SystemException_Title");
            }
        }

        /// <summary>
        /// Built from the model's type, format and x-axis unit, plus the local time to the second.
        /// Two saves within the same second produce the same name.
        /// </summary>
        private string GenerateDefaultTraceFileName()
        {
            // Adding more details to the save trace file name. 
            // Not to be displayed as a trace name.
            return $"Trace-{Model.Type}-{Model.Format}-{Model.XAxisUnit}-{DateTime.Now:yyyyMMMdd-HHmmss}.csv";
        }

        /// <summary>
        /// Has no can-execute test. A null result from LoadTrace, after a cancel, a failure or a
        /// rejected file, leaves the output data unchanged.
        /// </summary>
        public RelayCommand TraceLoadCommand => m_traceLoadCommand ?? (m_traceLoadCommand = new RelayCommand(async () =>
        {
            AppResources.Sentry.TrackEvent("Trace.Load.Trace");
            TraceData data = await LoadTrace(Strings.T("TraceSaveLoadDialog_LoadTrace"));
            if (data != null)
            {
                Model.OutputData = data;
            }
        }));
        /// <summary>
        /// Loads into the memory trace instead of the output data. The same checks apply.
        /// </summary>
        public RelayCommand MemoryLoadCommand => m_memoryLoadCommand ?? (m_memoryLoadCommand = new RelayCommand(async () =>
        {
            AppResources.Sentry.TrackEvent("Trace.Load.Memory");
            TraceData data = await LoadTrace(Strings.T("TraceSaveLoadDialog_LoadMemory"));
            if (data != null)
            {
                Model.MemoryData = data;
            }
        }));

        private async Task<TraceData> LoadTrace(string title)
        {
            try
            {
                FileResult result = await AppResources.FileBrowser.OpenFile(new FileRequest
                {
                    Title = title,
                    FileExtension = ".csv",
                    Directory = AppResources.ConfigurationManager.AppState.TracesDirectory,
                    DefaultDirectory = AppResources.DefaultTracesDirectory
                });
                // The chosen directory is remembered before the file is read, so it is kept even
                // when the contents are rejected.
                AppResources.ConfigurationManager.AppState.TracesDirectory = result.Directory;
                using (System.IO.StreamReader reader = new System.IO.StreamReader(result.Open()))
                {
                    string csv = reader.ReadToEnd();
                    var data = PlotData.FromCsv(csv);
                    var trace = data.Traces.FirstOrDefault();
                    // Only the first trace in the file is used. It must have points and match this
                    // trace's measurement type.
                    if (trace == null || trace.Data == null || trace.Data.Points.Count == 0)
                    {
                        await AppResources.Popupper.Alert("Error", "TraceSaveLoadDialog_TraceDataIsMissingOrInvalid", "Close");
                    }
                    else if (trace.Data.Type != Model.Type)
                    {
                        await AppResources.Popupper.Alert("Error", "TraceSaveLoadDialog_MeasurementTypeMismatchError_Message", "Close");
                    }
                    else
                    {
                        // This is the same data checked above as trace.Data.
                        return data.Traces[0].Data;
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // This just means the user pressed cancel in the file open dialog
            }
            catch (Exception e)
            {
                AppResources.NotificationManager.AddSystemExceptonNotification(e, false, false, "Error_SystemException_Title");
            }
            // Reached after a rejected file, a cancel or an error. Callers treat null as "nothing
            // loaded".
            return null; // invalid data or error
        }

        #endregion

        public IEnumerable<Notification> ConfigurationErrors
        {
            get
            {
                return m_configurationErrors;
            }
            private set
            {
                // The old notifications are removed before the new ones are added, so the
                // notification manager never shows stale errors.
                var oldErrors = m_configurationErrors;
                // Set compares references, so each newly built list counts as a change even when
                // its messages are the same.
                if (Set(ref m_configurationErrors, value))
                {
                    foreach (var notificaction in oldErrors)
                    {
                        AppResources.NotificationManager.RemoveNotification(notificaction);
                    }

                    foreach (var notificaction in m_configurationErrors)
                    {
                        AppResources.NotificationManager.AddBackgroundNotification(notificaction);
                    }
                    // The state depends on this list, so views bound to ConfigurationState
                    // refresh.
                    RaisePropertyChanged("ConfigurationState");
                }
            }
        }

        public ConfigurationState ConfigurationState
        {
            get
            {
                // Priority runs from configuration errors, to feature locks, to warnings.
                if (ConfigurationErrors.Count() > 0) return ConfigurationState.Error;
                if (ConfigurationFeatureLockErrors.Count() > 0) return ConfigurationState.FeatureLockError;
                if (Model.LimitWarnings.Count > 0 || Model.TraceMathWarnings.Count > 0) return ConfigurationState.Warning;
                return ConfigurationState.Good;
            }
        }

        /// <summary>
        /// Maps each emitted code to one localised message. Each code is tested in its own if, so
        /// an error produces one message.
        /// </summary>
        IEnumerable<string> GenerateErrorMessages(IEnumerable<object> errors)
        {
            var errorMessages = new List<string>();
            foreach (var error in errors)
            {
                ValidationError validationError;
                Range range = null;

                // An error is either a bare ValidationError or a tuple that carries the allowed
                // range. Range-based messages are only emitted with the tuple form.
                if (error is Tuple<ValidationError, Range> tuple)
                {
                    validationError = tuple.Item1;
                    range = tuple.Item2;
                }
                else
                {
                    // Anything that is neither the tuple nor a ValidationError fails this cast
                    // with an exception.
                    validationError = (ValidationError)error;
                }

                if (validationError.Equals(ValidationError.DTFRangeOutOfRange))
                {
                    // The DTF range limits are stored in metres and shown in the current distance
                    // unit.
                    errorMessages.Add(Strings.T("Error_RangeOutOfRange", Units.Convert(DistanceUnit, Channel.Model.AbsoluteDTFRange_m.Start, Unit.m), Units.Convert(DistanceUnit, Channel.Model.AbsoluteDTFRange_m.End, Unit.m), DistanceUnit.ToString()));
                }
                if (validationError.Equals(ValidationError.DTFCableLossOutOfRange))
                {
                    errorMessages.Add(Strings.T("Error_CableLossOutOfRange", Channel.Model.DTFCableLossRange.Start, Channel.Model.DTFCableLossRange.End));
                }
                if (validationError.Equals(ValidationError.DTFVelocityFactorOutOfRange))
                {
                    errorMessages.Add(Strings.T("Error_VelocityFactorOutOfRange", Channel.Model.DTFVelocityFactorRange.Start, Channel.Model.DTFVelocityFactorRange.End));
                }
                if (validationError.Equals(ValidationError.StartAndStopFrequencyOverlapping))
                {
                    errorMessages.Add(Strings.T("Error_StartAndStopFrequencyOverlapping"));
                }
                if (validationError.Equals(ValidationError.StartFrequencyOutOfRange))
                {
                    // The allowed range arrives in kHz and is converted to the display unit along
                    // with its unit name.
                    errorMessages.Add(Strings.T("Error_StartFrequencyOutOfRange", Units.Convert(FrequencyUnit, range.Start, Unit.kHz), Units.Convert(FrequencyUnit, range.End, Unit.kHz), FrequencyUnit.ToString()));
                }
                if (validationError.Equals(ValidationError.StopFrequencyOutOfRange))
                {
                    errorMessages.Add(Strings.T("Error_StopFrequencyOutOfRange", Units.Convert(FrequencyUnit, range.Start, Unit.kHz), Units.Convert(FrequencyUnit, range.End, Unit.kHz), FrequencyUnit.ToString()));
                }
                if (validationError.Equals(ValidationError.FrequencyOutOfRange))
                {
                    errorMessages.Add(Strings.T("Error_FrequencyOutOfRange", Units.Convert(FrequencyUnit, range.Start, Unit.kHz), Units.Convert(FrequencyUnit, range.End, Unit.kHz), FrequencyUnit.ToString()));
                }
                if (validationError.Equals(ValidationError.PowerSetpointOutOfRange))
                {
                    errorMessages.Add(Strings.T("Error_PowerSetpointOutOfRange", range.Start, range.End, "dBm"));
                }
                if (validationError.Equals(ValidationError.NumPointsOutOfRange))
                {
                    errorMessages.Add(Strings.T("Error_NumPointsOutOfRange", range.Start, range.End));
                }
                if (validationError.Equals(ValidationError.InvalidDTFFrequencyRange))
                {
                    // The 2 kHz DTF minimum is shown in the display unit. Example: in MHz it shows
                    // as 0.002.
                    errorMessages.Add(Strings.T("Error_InvalidDTFFrequencyRange", Units.Convert(FrequencyUnit, 2, Unit.kHz), FrequencyUnit.ToString()));
                }
                if (validationError.Equals(ValidationError.Port1EqualsPort2))
                {
                    errorMessages.Add(Strings.T("Error_Port1EqualsPort2"));
                }
                if (validationError.Equals(ValidationError.Port1InstrumentTypeInvalid))
                {
                    // The port messages name the device model, which may be null, and the port
                    // view model.
                    errorMessages.Add(Strings.T("Error_InstrumentTypeInvalid", Model.Port1.Device?.InstrumentModel, Port1));
                }
                if (validationError.Equals(ValidationError.Port1InstrumentModelInvalid))
                {
                    errorMessages.Add(Strings.T("Error_InstrumentModelInvalid", Model.Port1.Device?.InstrumentModel, Port1));
                }
                if (validationError.Equals(ValidationError.Port2InstrumentTypeNotIva))
                {
                    errorMessages.Add(Strings.T("Error_InstrumentTypeNotIva", Model.Port2.Device?.InstrumentModel, Port2));
                }
                if (validationError.Equals(ValidationError.Port1RxBandInvalid))
                {
                    errorMessages.Add(Strings.T("Error_RxBandInvalid", Model.Port1.Device?.InstrumentModel, Port1));
                }
                if (validationError.Equals(ValidationError.Port1InstrumentDoesNotSupportMeasurement))
                {
                    errorMessages.Add(Strings.T("Error_MeasurementTypeNotSupported", Model.Port1.Device?.InstrumentModel, Port1));
                }
                if (validationError.Equals(ValidationError.InvalidRx))
                {
                    errorMessages.Add(Strings.T("Transceivers_InvalidRx_Summary"));
                }
                if (validationError.Equals(ValidationError.InvalidRxRange))
                {
                    errorMessages.Add(Strings.T("Transceivers_InvalidRxRange_Summary"));
                }
                if (validationError.Equals(ValidationError.NotEnoughPoints))
                {
                    errorMessages.Add(Strings.T("Transceivers_NotEnoughPoints_Summary"));
                }
                if (validationError.Equals(ValidationError.DurationOutOfRange))
                {
                    errorMessages.Add(Strings.T("Error_DurationOutOfRange", 10, 300));
                }
                if (validationError.Equals(ValidationError.TimeTraceContinuous))
                {
                    errorMessages.Add(Strings.T("Error_TimeTraceContinuous"));
                }
            }
            return errorMessages;
        }

        private void OnConfigurationValidated(object sender, EventArgs e)
        {
            // Any validator finishing rebuilds the whole list from every validator that
            // GetValidators returns. One validator's run therefore replaces all of this trace's
            // configuration notifications.
            ConfigurationErrors = this.GetValidators()
                .SelectMany(v => v.ErrorMessages)
                .Select(msg => new Notification(NotificationType.ConfigurationError,
                        Strings.T("Notification_TargetedConfigurationError", Model.FullName), msg)
                    { IsClearable = false }).ToList();

            // Runs after ConfigurationErrors has been set, because the feature-lock update checks
            // ConfigurationState, which reads that list.
            UpdateFeatureLockErrors();
        }

        private void OnFeatureLockPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A lock status change re-evaluates the feature-lock errors without re-running
            // validation.
            UpdateFeatureLockErrors();
        }

        private void UpdateFeatureLockErrors()
        {
            // Feature-lock errors are recalculated only while there are no configuration errors.
            // Until then the last computed set is kept.
            if (ConfigurationState != ConfigurationState.Error)
            {
                // No feature locks until the configuration is valid
                List<string> errorMessages = new List<string>();

                // Channel power is locked only for Spectrum traces that actually have power
                // measurements.
                if (Type == MeasurementType.Spectrum && Model.PowerMeasurements.Count > 0 && ChannelPowerFeatureLock.Status.IsLocked())
                {
                    // The lock's own error text becomes the message, and the notification is
                    // titled with the trace's full name.
                    errorMessages.Add(ChannelPowerFeatureLock.Error);
                }

                if (Type == MeasurementType.Transmission && TransmissionFeatureLock.Status.IsLocked())
                {
                    errorMessages.Add(TransmissionFeatureLock.Error);
                }

                if (Type == MeasurementType.PIMFinder && PimFinderFeatureLock.Status.IsLocked())
                {
                    errorMessages.Add(PimFinderFeatureLock.Error);
                }

                // The messages are kept both as plain text for binding and as notifications for
                // the notification manager.
                FeatureLockErrorMessages = errorMessages;
                ConfigurationFeatureLockErrors = errorMessages.Select(msg => new Notification(NotificationType.ConfigurationFeatureLockError, Model.FullName + " " + Strings.T("FeatureLocked_Title"), msg) { IsClearable = false }).ToList();
            }
        }

        /// <summary>
        /// Starts as an empty list, so bindings see no messages before the first update.
        /// </summary>
        private IEnumerable<string> m_featureLockErrorMessages = new List<string>();
        public IEnumerable<string> FeatureLockErrorMessages
        {
            get
            {
                return m_featureLockErrorMessages;
            }
            private set
            {
                Set(ref m_featureLockErrorMessages, value);
            }
        }

        /// <summary>
        /// Both lists start empty, so the first assignment has nothing to remove.
        /// </summary>
        private IEnumerable<Notification> m_configurationErrors = new List<Notification>();
        private IEnumerable<Notification> m_configurationFeatureLockErrors = new List<Notification>();
        public IEnumerable<Notification> ConfigurationFeatureLockErrors
        {
            get
            {
                return m_configurationFeatureLockErrors;
            }
            private set
            {
                var oldErrors = m_configurationFeatureLockErrors;
                // Follows the same swap as ConfigurationErrors: old notifications are removed
                // before the new ones are added.
                if (Set(ref m_configurationFeatureLockErrors, value))
                {
                    foreach (var notificaction in oldErrors)
                    {
                        AppResources.NotificationManager.RemoveNotification(notificaction);
                    }

                    foreach (var notificaction in m_configurationFeatureLockErrors)
                    {
                        AppResources.NotificationManager.AddBackgroundNotification(notificaction);
                    }
                    RaisePropertyChanged("ConfigurationState");
                }
            }
        }

        /// <summary>
        /// Stored values stay in kHz and metres. Only the displayed values change, so this raises
        /// the converted properties and re-runs the frequency validators so their messages show the
        /// new unit.
        /// </summary>
        private void OnAppStatePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "FrequencyUnit")
            {
                RaisePropertyChanged("FrequencyUnit");
                RaisePropertyChanged("StartFrequency");
                RaisePropertyChanged("StopFrequency");
                RaisePropertyChanged("CenterFrequency");
                RaisePropertyChanged("FrequencySpan");
                RaisePropertyChanged("FrequencyStep");
                RaisePropertyChanged("TxStartFrequency1");
                RaisePropertyChanged("TxStopFrequency1");
                RaisePropertyChanged("TxStartFrequency2");
                RaisePropertyChanged("TxStopFrequency2");
                RaisePropertyChanged("RxStartFrequency");
                RaisePropertyChanged("RxStopFrequency");
                RaisePropertyChanged("XAxisUnit");
                RaisePropertyChanged("RxSweepStep");
                RaisePropertyChanged("RxSweepSteps");
                StartFrequencyValidator.Validate();
                StopFrequencyValidator.Validate();
                TxStartFrequency1Validator.Validate();
                TxStopFrequency1Validator.Validate();
                TxStartFrequency2Validator.Validate();
                TxStopFrequency2Validator.Validate();
            }
            // DTF range is stored in metres, so only its display and its validation message need
            // refreshing.
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "DistanceUnit")
            {
                RaisePropertyChanged("DistanceUnit");
                RaisePropertyChanged("DTFRange");
                RaisePropertyChanged("XAxisUnit");
                DTFRangeValidator.Validate();
            }
            // The x-axis unit can depend on the time unit, so it is raised again.
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "TimeUnit")
            {
                RaisePropertyChanged("XAxisUnit");
            }
        }

        private void OnTraceModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                // The flag tells setters that the change came from the model. The finally block
                // clears it even if a setter throws, so later user edits are not treated as model
                // echoes.
                m_traceModelChanging = true;
                // A null or empty property name means "everything changed", so every branch runs.
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "InstrumentModel")
                {
                    // Setting InstrumentModel can run the instrument-change pass and write the
                    // model through SetModelProperties. Values equal to the local copy are ignored
                    // by Set, which stops the write from echoing back.
                    InstrumentModel = Model.InstrumentModel ?? NULL_INSTRUMENT_MODEL;
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "Type")
                {
                    Type = Model.Type;
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "Format")
                {
                    Format = Model.Format;
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "Product")
                {
                    Product = Model.Product?.Name;
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "RxBand")
                {
                    RxBand = Model.RxBand;
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "TxBand1")
                {
                    TxBand1 = Model.TxBand1;
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "TxBand2")
                {
                    TxBand2 = Model.TxBand2;
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "IsSelected")
                {
                    RaisePropertyChanged("IsSelected");
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "Index")
                {
                    RaisePropertyChanged("Index");
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "IsVisible")
                {
                    RaisePropertyChanged("IsVisible");
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "Name")
                {
                    RaisePropertyChanged("Name");
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "XAxis")
                {
                    RaisePropertyChanged("XAxisUnit");
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "Port1")
                {
                    // The model port is matched to its view model by reference. A port missing
                    // from Ports gives null.
                    Port1 = Ports.FirstOrDefault(vm => vm.Model == Model.Port1);
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "Port2")
                {
                    Port2 = Ports.FirstOrDefault(vm => vm.Model == Model.Port2);
                }
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "PreampMode")
                {
                    RaisePropertyChanged(nameof(PreampMode));
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "DTFRange_m")
                {
                    // The model value in metres is converted to the display unit, and the DTFRange
                    // setter converts it back to metres.
                    DTFRange = Units.Convert(DistanceUnit, Model.DTFRange_m, Unit.m);
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "DTFVelocityFactor")
                {
                    DTFVelocityFactor = Model.DTFVelocityFactor;
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "DTFCableLoss_dB_per_m")
                {
                    DTFCableLoss_dB_per_m = Model.DTFCableLoss_dB_per_m;
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "CableType")
                {
                    RaisePropertyChanged("CableType");
                    RaisePropertyChanged("IsCustomCable");
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "Range_kHz")
                {
                    // Start is applied before stop. Each is validated against the other's current
                    // value, and m_traceModelChanging keeps CenterSpanMode unchanged.
                    StartFrequency = Units.Convert(FrequencyUnit, Model.Range_kHz.Start, Unit.kHz);
                    StopFrequency = Units.Convert(FrequencyUnit, Model.Range_kHz.End, Unit.kHz);
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "RxRange_kHz")
                {
                    RxRange_kHz = Model.RxRange_kHz;
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "TxRange1_kHz")
                {
                    TxStartFrequency1 = Units.Convert(FrequencyUnit, Model.TxRange1_kHz.Start, Unit.kHz);
                    TxStopFrequency1 = Units.Convert(FrequencyUnit, Model.TxRange1_kHz.End, Unit.kHz);
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "TxRange2_kHz")
                {
                    TxStartFrequency2 = Units.Convert(FrequencyUnit, Model.TxRange2_kHz.Start, Unit.kHz);
                    TxStopFrequency2 = Units.Convert(FrequencyUnit, Model.TxRange2_kHz.End, Unit.kHz);
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "RxSweepStep_kHz")
                {
                    RxSweepStep = Units.Convert(FrequencyUnit, Model.RxSweepStep_kHz, Unit.kHz);
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "PowerSetpoint1_dBm")
                {
                    PowerSetpoint1_dBm = Model.PowerSetpoint1_dBm;
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "PowerSetpoint2_dBm")
                {
                    PowerSetpoint2_dBm = Model.PowerSetpoint2_dBm;
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "Duration_ms")
                {
                    // Integer division drops the sub-second part of the duration.
                    Duration_s = Model.Duration_ms / 1000;
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "UseDuration")
                {
                    UseDuration = Model.UseDuration;
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "NumPoints")
                {
                    // For non-DTF traces the setter applies the count and may switch time mode.
                    // For DTF the count is read from the model anyway.
                    if (!IsTypeDTF)
                    {
                        NumPoints = Model.NumPoints;
                    }
                    else
                    {
                        // DTF point counts are read straight from the model, so only a refresh is
                        // needed here.
                        RaisePropertyChanged("NumPoints"); // Just in case we need to force a refresh for numpoints shown in the UI
                    }
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "Trigger")
                {
                    // The single-point rule depends on the trigger, so a trigger change re-runs
                    // it.
                    SinglePointValidator.Validate();
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "IsLimitsVisible")
                {
                    RaisePropertyChanged("IsLimitsVisible");
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "IsLimitsPassing")
                {
                    // The beep sounds only on an explicit fail while running, not while the result
                    // is still unknown (null).
                    if (Model.IsLimitsPassing == false && Model.Channel.Mode.Running && Model.Channel.Mode.AppState.BeepOnFail)
                    {
                        // PIMFinder gets one long beep, and other types get five beeps.
                        Beeper.Beep(Type == MeasurementType.PIMFinder ? Beeper.BeepType.BeepLong : Beeper.BeepType.FiveBeeps, false);
                    }
                    RaisePropertyChanged("IsLimitsPassing");
                    RaisePropertyChanged("IsLimitsPassingNotNull");
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "Progress")
                {
                    RaisePropertyChanged("Progress");
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "HoldFunction")
                {
                    RaisePropertyChanged("HoldFunction");
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "OutputData")
                {
                    // CanExecuteChanged is raised through the main-thread dispatcher.
                    AppResources.MainThreadDispatcher.Invoke(TraceSaveCommand.RaiseCanExecuteChanged);
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "MemoryData")
                {
                    AppResources.MainThreadDispatcher.Invoke(MemorySaveCommand.RaiseCanExecuteChanged);
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "TraceMathOptions")
                {
                    RaisePropertyChanged("TraceMathOptions");
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "TraceMath")
                {
                    RaisePropertyChanged("TraceMath");
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "PowerMeasurements")
                {
                    RaisePropertyChanged("PowerMeasurements");
                    RaisePropertyChanged("SelectedPowerMeasurement");
                    RaisePropertyChanged("ShowCalStatus");
                    RaisePropertyChanged("ShowChannelPower");
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "PowerMeasurementResults")
                {
                    RaisePropertyChanged("PowerMeasurements");
                    RaisePropertyChanged("SelectedPowerMeasurement");
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "PowerMeasurementsPower")
                {
                    RaisePropertyChanged("PowerMeasurements");
                    RaisePropertyChanged("SelectedPowerMeasurement");
                }
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "PowerMeasurementsEnabled")
                {
                    RaisePropertyChanged("PowerMeasurementsEnabled");
                    RaisePropertyChanged("PowerMeasurements");
                    RaisePropertyChanged("SelectedPowerMeasurement");
                    RaisePropertyChanged("ShowCalStatus");
                }
                // Warnings affect only ConfigurationState, so that is the only property raised.
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "LimitWarnings" || e?.PropertyName == "TraceMathWarnings")
                {
                    RaisePropertyChanged("ConfigurationState");
                }
            }
            finally
            {
                // Always cleared, even when a setter throws, so later user edits switch modes as
                // normal.
                m_traceModelChanging = false;
            }
        }

        private void OnMarkerAdded(object sender, EventArgs<MarkerModel> e)
        {
            // Creates the marker view model and makes it the selection. FireMarkersChanged runs
            // after the selection is settled.
            var viewModel = new MarkerViewModel(e.Value, this);
            // The handler captures this view model, so a Selected event from the marker selects it
            // here.
            viewModel.Selected += (s, e2) => SelectedMarker = viewModel;
            Markers.Add(viewModel);
            SelectedMarker = viewModel;
            FireMarkersChanged();
        }

        private void OnMarkerRemoved(object sender, EventArgs<MarkerModel> e)
        {
            // Matches by model reference and removes at most one view model.
            for (var i = 0; i < Markers.Count; i++)
            {
                if (Markers[i].Model == e.Value)
                {
                    // The selection is cleared before disposal so nothing keeps acting on a
                    // disposed marker. The last remaining marker is then selected.
                    if (SelectedMarker == Markers[i])
                        SelectedMarker = null;
                    Markers[i].Dispose();
                    Markers.RemoveAt(i);
                    break;
                }
            }

            // When markers remain, the last one becomes the selection. When none remain, the first
            // enabled limit is shown instead.
            if (Markers.Count > 0)
            {
                SelectedMarker = Markers[Markers.Count - 1];
            }
            else
            {
                // Show any valid limits if there are no markers
                LimitsConfiguration.SelectedLimit = EnabledLimits.FirstOrDefault();
            }
            FireMarkersChanged();
        }

        private void OnPowerMeasurementAdded(object sender, EventArgs<PowerMeasurementModel> e)
        {
            // The new measurement becomes the selection, and the model's result list is rebuilt to
            // include it.
            var viewModel = new PowerMeasurementViewModel(e.Value, this);
            PowerMeasurements.Add(viewModel);
            SelectedPowerMeasurement = viewModel;
            UpdatePowerMeasurementResults();

            RemovePowerMeasurementCommand.RaiseCanExecuteChanged();
            AddPowerMeasurementCommand.RaiseCanExecuteChanged();
            // Re-running this validator brings the new measurement's messages into the trace's
            // error list.
            PowerMeasurementsValidator.Validate();
        }

        private void OnPowerMeasurementRemoved(object sender, EventArgs<PowerMeasurementModel> e)
        {
            PowerMeasurementViewModel powerMeasurementViewModel = null;
            for (var i = 0; i < PowerMeasurements.Count; i++)
            {
                if (PowerMeasurements[i].Model == e.Value)
                {
                    powerMeasurementViewModel = PowerMeasurements[i];
                    PowerMeasurements.RemoveAt(i);
                    break;
                }
            }

            // The last remaining measurement becomes the selection, or null when the list is
            // empty.
            SelectedPowerMeasurement = PowerMeasurements.Count > 0 ? PowerMeasurements[PowerMeasurements.Count - 1] : null;
            UpdatePowerMeasurementResults();

            RemovePowerMeasurementCommand.RaiseCanExecuteChanged();
            AddPowerMeasurementCommand.RaiseCanExecuteChanged();
            PowerMeasurementsValidator.Validate();
            // The removed view model is disposed last, after the list, the selection and the
            // commands have moved on.
            powerMeasurementViewModel.Dispose();
        }

        private void UpdatePowerMeasurementResults()
        {
            // The results list is rebuilt in full, in the same order as PowerMeasurements.
            Model.PowerMeasurementResults = PowerMeasurements.Select(measurement => new PowerMeasurementResult(measurement.Model.Measurement)).ToList();
        }

        public RelayCommand AddMarkerCommand
        {
            get
            {
                // Adds a marker to the model. MarkerAdded then creates the view model. At most six
                // markers are allowed.
                return m_addMarkerCommand ?? (m_addMarkerCommand = new RelayCommand(() =>
                {
                    AppResources.Sentry.TrackEvent("Marker.Add");
                    Model.AddMarker(new MarkerModel());
                    // Selecting Markers.Last() has no effect if the added-marker handler already
                    // chose it, since Set ignores an unchanged value.
                    SelectedMarker = Markers.Last();
                },
                () => Markers.Count < 6));
            }
        }

        public RelayCommand RemoveMarkerCommand
        {
            get
            {
                // Passes the selected marker's position in Markers as the model index. It is
                // enabled only while the selection is in the list.
                return m_removeMarkerCommand ?? (m_removeMarkerCommand = new RelayCommand(() =>
                {
                    AppResources.Sentry.TrackEvent("Marker.Remove");
                    Model.RemoveMarker(Markers.IndexOf(SelectedMarker));
                },
                () => Markers.Contains(SelectedMarker)));
            }
        }

        public RelayCommand AddPowerMeasurementCommand
        {
            get
            {
                // The new measurement covers the current sweep, start to stop, in kHz.
                return m_addPowerMeasurementCommand ?? (m_addPowerMeasurementCommand = new RelayCommand(() =>
                {
                    AppResources.Sentry.TrackEvent("Trace.PowerMeasurement.Add");
                    // A single-point trace gets a zero-width power measurement at the start
                    // frequency.
                    Model.AddPowerMeasurement(new PowerMeasurementModel(new Range(m_startFrequency_kHz, m_numPoints > 1 ? m_stopFrequency_kHz : m_startFrequency_kHz))); // Models only keep kHz as base unit
                    SelectedPowerMeasurement = PowerMeasurements.Last();
                },
                () => PowerMeasurements.Count < MAX_NUMBER_POWER_MEASUREMENTS));
            }
        }

        public RelayCommand RemovePowerMeasurementCommand
        {
            get
            {
                // Enabled only while the selection is a real measurement, not the DEFAULT
                // sentinel.
                return m_removePowerMeasurementCommand ?? (m_removePowerMeasurementCommand = new RelayCommand(() =>
                {
                    AppResources.Sentry.TrackEvent("Trace.PowerMeasurement.Remove");
                    Model.RemovePowerMeasurement(PowerMeasurements.IndexOf(SelectedPowerMeasurement));
                },
                () => PowerMeasurements.Contains(SelectedPowerMeasurement)));
            }
        }

        private void FireMarkersChanged()
        {
            // No handler may be attached, so the event is raised only when one exists.
            MarkersChanged?.Invoke(this, EventArgs.Empty);
        }

        #region API

        private string m_id;
        /// <summary>
        /// Local display name used by Name. While it is null, the model's name shows.
        /// </summary>
        private string m_name;

        /// <summary>
        /// The id the API names the trace by.
        /// </summary>
        public string Id
        {
            get { return m_id; }
            // Kept only in this view model. Setting it raises a change but does not touch the
            // model.
            set { Set(ref m_id, value); }
        }

        /// <summary>
        /// Position of Port1 in Ports; setting a position in Ports selects that port.
        /// </summary>
        public int Port1Index
        {
            // Reads -1 when Port1 is null or not in Ports. Setting an index outside the list is
            // ignored.
            get { return Ports.IndexOf(Port1); }
            set { if (value >= 0 && value < Ports.Count) Port1 = Ports[value]; }
        }

        /// <summary>
        /// Position of Port2 in Ports; setting a position in Ports selects that port.
        /// </summary>
        public int Port2Index
        {
            // Behaves like Port1Index but for the second port.
            get { return Ports.IndexOf(Port2); }
            set { if (value >= 0 && value < Ports.Count) Port2 = Ports[value]; }
        }

        public OxyPlot.OxyColor Color
        {
            get { return Model.Color; }
            // Writes the model and then raises the change here, since the model handler does not
            // forward Color.
            set { Model.Color = value; RaisePropertyChanged(nameof(Color)); }
        }

        /// <summary>
        /// The trace's tags; setting replaces them with the given ones.
        /// </summary>
        public ObservableCollection<string> Tags
        {
            get { return Model.Tags; }
            set
            {
                // The new tags are copied before the model's collection is cleared, so passing the
                // model's own Tags collection does not end up emptying it. A null value clears all
                // tags.
                var tags = value?.ToList() ?? new List<string>();
                Model.Tags.Clear();
                foreach (var tag in tags)
                {
                    Model.Tags.Add(tag);
                }
                RaisePropertyChanged(nameof(Tags));
            }
        }

        public double Offset_dB
        {
            get { return Model.Offset_dB; }
            // Written to the model directly with no validation. The Type setter zeroes it for
            // types other than PIMFinder and Spectrum.
            set { Model.Offset_dB = value; RaisePropertyChanged(nameof(Offset_dB)); }
        }

        public bool HoldEnabled
        {
            get { return Model.HoldEnabled; }
            // Passes through to the model and raises the change.
            set { Model.HoldEnabled = value; RaisePropertyChanged(nameof(HoldEnabled)); }
        }

        /// <summary>
        /// Shows the trace on the plot.
        /// </summary>
        public void Enable()
        {
            // Goes through IsVisible, which writes the model. The view hears the change from the
            // model handler.
            IsVisible = true;
        }

        /// <summary>
        /// Hides the trace from the plot.
        /// </summary>
        public void Disable()
        {
            IsVisible = false;
        }

        /// <summary>
        /// The versions chosen for the trace's limits.
        /// </summary>
        public ObservableCollection<LimitVersionViewModel> LimitVersions { get; } = new ObservableCollection<LimitVersionViewModel>();

        /// <summary>
        /// Ties a version to the selected limit and marks whether the trace uses it; selecting one
        /// version of a limit deselects its others. A version not yet listed is added.
        /// </summary>
        public void SelectLimitVersion(LimitVersionViewModel version, bool isSelected)
        {
            // Does nothing without both a version and a selected limit.
            if (version == null || SelectedLimit == null)
            {
                return;
            }
            // The version is tied to whichever limit is selected at the time of the call.
            version.Limit = SelectedLimit;
            if (isSelected)
            {
                // Selecting a version clears the other versions of the same limit, so only one
                // version per limit stays selected.
                foreach (var other in LimitVersions.Where(v => v != version && v.Limit?.Model == SelectedLimit.Model))
                {
                    other.IsSelected = false;
                }
            }
            version.IsSelected = isSelected;
            // A version not yet listed is added, and it keeps the selection state set above.
            if (!LimitVersions.Contains(version))
            {
                LimitVersions.Add(version);
            }
        }

        /// <summary>
        /// Selects the named version of the selected limit.
        /// </summary>
        public void SelectLimitVersion(string version, bool isSelected)
        {
            SelectLimitVersion(LimitVersions.FirstOrDefault(v => v.Version == version && v.Limit?.Model == SelectedLimit?.Model) ?? new LimitVersionViewModel(version), isSelected);
        }

        public ObservableCollection<MarkerViewModel> GetMarkers()
        {
            // Returns the live collection, so callers see later additions and removals.
            return Markers;
        }

        /// <summary>
        /// Adds a free marker: one with an empty id, for the API to fill.
        /// </summary>
        public void AddMarker()
        {
            // The marker is added to the model. MarkerAdded then creates and selects its view
            // model.
            Model.AddMarker(new MarkerModel(""));
        }

        public void DeleteMarker(MarkerViewModel marker)
        {
            // A marker not in Markers gives index -1, which is passed to the model as it is.
            Model.RemoveMarker(Markers.IndexOf(marker));
        }

        /// <summary>
        /// Sets the receive range, in kHz.
        /// </summary>
        public void SetRxFrequencyRange(double start_kHz, double end_kHz)
        {
            // The range is not validated here. It reaches the model only if the validators in
            // SetModelProperties pass.
            RxRange_kHz = new Range(start_kHz, end_kHz);
            SetModelProperties();
        }

        /// <summary>
        /// Sets the sweep range, in kHz.
        /// </summary>
        public void SetFrequencyRange(double start_kHz, double end_kHz)
        {
            // Both values go through the public setters, so a direct call switches CenterSpanMode
            // off and validates each end.
            StartFrequency = Units.Convert(FrequencyUnit, start_kHz, Unit.kHz);
            StopFrequency = Units.Convert(FrequencyUnit, end_kHz, Unit.kHz);
            // The start is checked again against the new stop.
            StartFrequencyValidator.Validate();
            if (StartFrequencyValidator.IsValid && StopFrequencyValidator.IsValid)
            {
                // The model range is written again once both ends pass, in case the start was
                // rejected earlier against the old stop.
                Model.Range_kHz = new Range(m_startFrequency_kHz, m_stopFrequency_kHz);
            }
        }

        /// <summary>
        /// Sets the first tone's range, in kHz.
        /// </summary>
        public void SetTx1FrequencyRange(double start_kHz, double end_kHz)
        {
            // Converts the kHz arguments to the display unit because the setters take display
            // units.
            TxStartFrequency1 = Units.Convert(FrequencyUnit, start_kHz, Unit.kHz);
            TxStopFrequency1 = Units.Convert(FrequencyUnit, end_kHz, Unit.kHz);
            // The start is checked again against the new stop, and the model is written if every
            // validator passes.
            TxStartFrequency1Validator.Validate();
            SetModelProperties();
        }

        /// <summary>
        /// Sets the second tone's range, in kHz.
        /// </summary>
        public void SetTx2FrequencyRange(double start_kHz, double end_kHz)
        {
            // The same as SetTx1FrequencyRange, applied to the second tone.
            TxStartFrequency2 = Units.Convert(FrequencyUnit, start_kHz, Unit.kHz);
            TxStopFrequency2 = Units.Convert(FrequencyUnit, end_kHz, Unit.kHz);
            TxStartFrequency2Validator.Validate();
            SetModelProperties();
        }

        #endregion

        private void FireMarkerSelected(MarkerViewModel marker)
        {
            // The event is raised for every selection change, including to null. The wheel and the
            // model limit change only for a non-null marker.
            MarkerSelected?.Invoke(this, new EventArgs<MarkerViewModel>(marker));
            if (marker != null)
            {
                switch (CurrentWheelFuntion)
                {
                    case WheelFuntion.Markers:
                        break;
                    case WheelFuntion.Limits:
                        CurrentWheelFuntion = WheelFuntion.Markers;
                        break;
                }
                // Selecting a marker clears the model's selected limit, so the marker and the
                // limit are never both active.
                Model.SelectedLimit = null;
            }
        }
    }
}
