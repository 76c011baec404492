/*
 * Lets the user edit the start and stop frequency of a power measurement. Values are stored in kHz
 * and shown in the app's current frequency unit. The start and stop validators are registered as
 * dependents of each other and of the trace's power-measurement validator. Validation passes
 * silently when there is no trace or power measurements are disabled. Edits reach Model.Range_kHz
 * only when the edited side is valid. The view model subscribes to the trace model and the app
 * state, and Dispose detaches from both.
 */
using System.Collections.Generic;
using Gardezo.Platform;
using Gardezo.Platform.Units;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Validation;
using Gardezo.Platform.Plots;
using Range = Gardezo.Platform.Range;

namespace Gardezo.UnifyShared.ViewModels
{
    [Preserve(AllMembers = true)]
    public class PowerMeasurementViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        private double m_startFrequency_kHz;
        private double m_stopFrequency_kHz;
        private IValidator m_startFrequencyValidator;
        private IValidator m_stopFrequencyValidator;

        public PowerMeasurementViewModel(PowerMeasurementModel model, TraceViewModel trace)
        {
            Model = model;
            Trace = trace;

            // With no model, both frequencies stay at 0 kHz.
            if (Model != null)
            {
                m_startFrequency_kHz = Model.Range_kHz.Start;
                m_stopFrequency_kHz = Model.Range_kHz.End;
            }

            StartFrequencyValidator.DependentValidators.Add(StopFrequencyValidator);
            StopFrequencyValidator.DependentValidators.Add(StartFrequencyValidator);

            // Without a trace, nothing is subscribed and the trace validator is not linked.
            // Dispose then has nothing to undo.
            if (Trace != null)
            {
                Trace.Model.PropertyChanged += OnTracePropertyChanged;
                Trace.Model.Channel.Mode.AppState.PropertyChanged += OnAppStatePropertyChanged;

                StartFrequencyValidator.DependentValidators.Add(Trace.PowerMeasurementsValidator);
                StopFrequencyValidator.DependentValidators.Add(Trace.PowerMeasurementsValidator);
            }

            // Runs every validator once, so the starting state's errors are known before any edit.
            foreach (var validator in this.GetValidators())
            {
                validator.Validate();
            }
        }

        public void Dispose()
        {
            if (Trace != null)
            {
                Trace.Model.PropertyChanged -= OnTracePropertyChanged;
                Trace.Model.Channel.Mode.AppState.PropertyChanged -= OnAppStatePropertyChanged;

                // Only the links to the trace validator are removed. The mutual start and stop
                // dependency remains.
                StartFrequencyValidator.DependentValidators.Remove(Trace.PowerMeasurementsValidator);
                StopFrequencyValidator.DependentValidators.Remove(Trace.PowerMeasurementsValidator);
            }
        }

        private void OnAppStatePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The stored kHz values do not change here. Bindings re-read the frequencies because
            // each read converts them into the new unit.
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "FrequencyUnit")
            {
                RaisePropertyChanged("StartFrequency");
                RaisePropertyChanged("StopFrequency");
                RaisePropertyChanged(nameof(FrequencyUnit));
            }
        }

        private void OnTracePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The out-of-range checks compare against the trace's range, so a change to that range
            // needs both sides checked again.
            if(string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "Range_kHz")
            {
                StartFrequencyValidator.Validate();
                StopFrequencyValidator.Validate();
            }
        }

        public TraceViewModel Trace { get; private set; }

        public PowerMeasurementModel Model { get; private set; }
        
        public string Name { get { return Model.Measurement.Label; } }

        public double StartFrequency
        {
            get
            {
                // Converts the stored kHz value into FrequencyUnit on every read.
                return Units.Convert(FrequencyUnit, m_startFrequency_kHz, Unit.kHz);
            }
            set
            {
                var f = Units.Convert(Unit.kHz, value, FrequencyUnit);
                // The typed value is converted to kHz first. Set therefore compares and stores
                // kHz.
                if (Set("StartFrequency", ref m_startFrequency_kHz, f))
                {
                    StartFrequencyValidator.Validate();
                    if (StartFrequencyValidator.IsValid)
                    {
                        // If the stop side is currently invalid, the model's own end is used, so
                        // an invalid stop never reaches the model. Example: trace range 0..1000
                        // kHz, stop typed as 1500 (out of range), model 100..200. Setting start to
                        // 300 makes the model 300..200.
                        var stopFrequency = StopFrequencyValidator.IsValid ? m_stopFrequency_kHz : Model.Range_kHz.End;
                        Model.Range_kHz = new Range(f, stopFrequency);
                    }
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
                var f = Units.Convert(Unit.kHz, value, FrequencyUnit);
                if (Set("StopFrequency", ref m_stopFrequency_kHz, f))
                {
                    StopFrequencyValidator.Validate();
                    if (StopFrequencyValidator.IsValid)
                    {
                        // Mirrors the start setter: an invalid start is replaced by the model's
                        // current start.
                        var startFrequency = StartFrequencyValidator.IsValid ? m_startFrequency_kHz : Model.Range_kHz.Start;
                        Model.Range_kHz = new Range(startFrequency, f);
                    }
                }
            }
        }

        /// <summary>
        /// A new list on each read, holding the two selectable types.
        /// </summary>
        public List<PowerMeasurementType> Types
        {
            get
            {
                return new List<PowerMeasurementType>() {
                PowerMeasurementType.CW,
                PowerMeasurementType.Modulated
                };
            }
        }

        public PowerMeasurementType Type { get { return Model.Type; } }

        /// <summary>
        /// Read from the configuration manager's app state on each access, not from the trace's app
        /// state.
        /// </summary>
        public Unit FrequencyUnit { get { return AppResources.ConfigurationManager.AppState.FrequencyUnit; } }

        public IValidator StartFrequencyValidator
        {
            get
            {
                if (m_startFrequencyValidator == null)
                {
                    m_startFrequencyValidator = new LambdaValidator(emitError =>
                    {
                        // No trace, or power measurements disabled, means no errors. Equal start
                        // and stop are allowed here because the check is strict.
                        if(Trace == null || !Trace.PowerMeasurementsEnabled) return;

                        if (StartFrequency > StopFrequency)
                        {
                            emitError(ValidationError.StartAndStopFrequencyOverlapping);
                        }
                        if (!Trace.Model.Range_kHz.Contains(m_startFrequency_kHz))
                        {
                            emitError(ValidationError.StartFrequencyOutOfRange);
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
                        if(Trace == null || !Trace.PowerMeasurementsEnabled) return;
                        if (StopFrequency < StartFrequency)
                        {
                            emitError(ValidationError.StartAndStopFrequencyOverlapping);
                        }
                        // Checks the stored kHz value, so the result does not depend on the
                        // display unit.
                        if (!Trace.Model.Range_kHz.Contains(m_stopFrequency_kHz))
                        {
                            emitError(ValidationError.StopFrequencyOutOfRange);
                        }
                    })
                    {
                        ErrorMessageFormatter = errors => GenerateErrorMessages(errors)
                    };
                }
                return m_stopFrequencyValidator;
            }
        }

        private IEnumerable<string> GenerateErrorMessages(IEnumerable<object> errors)
        {
            var errorMessages = new List<string>();
            // Without a trace, no messages are produced. The out-of-range messages give the
            // trace's range converted into the current unit, followed by the unit's name.
            if(Trace != null){
                var power_measurement_units = new Range(Units.Convert(FrequencyUnit, Trace.Model.Range_kHz.Start, Unit.kHz), Units.Convert(FrequencyUnit, Trace.Model.Range_kHz.End, Unit.kHz));
                foreach (var error in errors)
                {
                    if (error.Equals(ValidationError.StartAndStopFrequencyOverlapping))
                    {
                        errorMessages.Add(Strings.T("Error_StartAndStopFrequencyOverlapping"));
                    }

                    if (error.Equals(ValidationError.StartFrequencyOutOfRange))
                    {
                        errorMessages.Add(Strings.T("Error_StartFrequencyOutOfRange", power_measurement_units.Start, power_measurement_units.End, FrequencyUnit.ToString()));
                    }

                    if (error.Equals(ValidationError.StopFrequencyOutOfRange))
                    {
                        errorMessages.Add(Strings.T("Error_StopFrequencyOutOfRange", power_measurement_units.Start, power_measurement_units.End, FrequencyUnit.ToString()));
                    }
                }
            }
            return errorMessages;
        }
        /// <summary>
        /// A shared instance built with a default range and no trace. Its validators therefore
        /// never report errors.
        /// </summary>
        public static PowerMeasurementViewModel DEFAULT = new PowerMeasurementViewModel(new PowerMeasurementModel(new Range()),null);

        [Preserve(AllMembers = true)]
        public enum ValidationError
        {
            StartAndStopFrequencyOverlapping,
            StartFrequencyOutOfRange,
            StopFrequencyOutOfRange
        }
    }
}
