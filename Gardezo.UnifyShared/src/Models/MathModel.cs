using System;
using System.Linq;
using System.ComponentModel;
using GalaSoft.MvvmLight;
using Gardezo.UnifyShared.Enums;
using Gardezo.Platform.Plots;
using Gardezo.Platform;
using Gardezo.Platform.Units;
using Gardezo.SpectralAnalysis.Processing.Functions;
using Range = Gardezo.Platform.Range;

namespace Gardezo.UnifyShared.Models
{
    /// <summary>
    /// Represents a trace math model.
    /// </summary>
    public class MathModel : ObservableObject, IDisposable
    {
        #region Fields

        /// <summary>
        /// source compatibility;
        /// </summary>
        BinarySourceCompatibility m_sourceCompatibility;
        #endregion

        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="trace">The trace.</param>
        public MathModel(TraceModel trace)
        {
            Model = trace;
            // This constructor subscribes to no events and leaves Operand null, so the instance
            // never recomputes compatibility.
            Operation = TraceMathOperation.Nop;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="trace">The trace.</param>
        /// <param name="operation">The math function.</param>
        /// <param name="operand">The operand trace.</param>
        public MathModel(TraceModel trace, TraceMathOperation operation, TraceModel operand)
        {
            Model = trace;
            Operation = operation;
            Operand = operand;

            // Subscribe to the property changed event
            Model.PropertyChanged += OnTracePropertyChanged;
            // For memory math, the operand is the same trace, so subscribing once avoids handling
            // each event twice.
            if (Model != Operand)
                Operand.PropertyChanged += OnTracePropertyChanged;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Releases all resources used by this <see cref="MathModel"/> instance.
        /// </summary>
        public void Dispose()
        {
            // Dispose is required to detach from the traces. Otherwise the traces keep this
            // instance alive through the event handlers.
            Model.PropertyChanged -= OnTracePropertyChanged;
            if (Operand != null)
                Operand.PropertyChanged -= OnTracePropertyChanged;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the trace.
        /// </summary>
        public TraceModel Model { get; private set; }

        /// <summary>
        /// Gets the math operation.
        /// </summary>
        public TraceMathOperation Operation { get; private set; }

        /// <summary>
        /// Gets the operand trace.
        /// </summary>
        public TraceModel Operand { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is memory math.
        /// </summary>
        public bool IsMemoryMath
        {
            // Memory math is defined as the trace operating on itself, and its operand is the
            // trace's stored memory data.
            get { return Model == Operand; }
        }

        /// <summary>
        /// Gets a value indicating whether this is NOP.
        /// </summary>
        public bool IsNop
        {
            get { return Operation == TraceMathOperation.Nop; }
        }

        /// <summary>
        /// Gets the expression.
        /// </summary>
        public string Expression
        {
            get
            {
                if (Operation == TraceMathOperation.Nop)
                {
                    return Model.Name;
                }

                string operation;
                switch (Operation)
                {
                    case TraceMathOperation.Add:
                        operation = "+";
                        break;
                    case TraceMathOperation.Subtract:
                        operation = "-";
                        break;
                    default:
                        throw new NotImplementedException();
                }

                // Memory math shows "M" in place of the operand trace name.
                string operand = IsMemoryMath ? "M" : Operand.Name;
                return $"{Model.Name} {operation} {operand}";
            }
        }

        /// <summary>
        /// Gets the description.
        /// </summary>
        public string Description
        {
            get { return IsNop ? "Off" : Expression; }
        }

        /// <summary>
        /// Gets the range that can be used between two compatible sources
        /// </summary>
        public Range CompatibleRange { get; private set; }

        /// <summary>
        /// Gets the source compatibility/
        /// </summary>
        public BinarySourceCompatibility SourceCompatibility
        {
            get
            {
                return m_sourceCompatibility;
            }
            private set
            {
                // Trace warnings are recomputed only when compatibility actually changes.
                if (Set(ref m_sourceCompatibility, value))
                {
                    Model.UpdateTraceMathWarnings();
                }
            }
        }


        #endregion

        #region Overrides

        /// <summary>
        /// Returns a <see cref="string" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="string" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return Description;
        }

        /// <summary>
        /// Sets the trace's math to the option whose description is given (as a bound text field
        /// would); false when the trace offers no such option.
        /// </summary>
        public bool SetBindable(string description)
        {
            var option = Model.TraceMathOptions.FirstOrDefault(o => o.Description == description);
            if (option == null)
            {
                return false;
            }
            Model.TraceMath = option;
            return true;
        }

        /// <summary>
        /// Handles property changes of the traces.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        private void OnTracePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null or empty property name means all properties changed.
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == nameof(TraceModel.Name))
            {
                RaisePropertyChanged(nameof(Expression));
                RaisePropertyChanged(nameof(Description));
            }

            // If this is the executing math...
            if ((Model.TraceMath == this) &&
                (string.IsNullOrEmpty(e?.PropertyName) ||
                 e.PropertyName == nameof(Model.TraceMath) ||
                 e.PropertyName == nameof(Model.Type) ||
                 e.PropertyName == nameof(Model.TimeMode) ||
                 e.PropertyName == nameof(Model.Duration_ms) ||
                 e.PropertyName == nameof(Model.NumPoints) ||
                 e.PropertyName == nameof(Model.Range_kHz) ||
                 e.PropertyName == nameof(Model.DTFRange_m) ||
                 e.PropertyName == nameof(Model.OutputData) ||
                 e.PropertyName == nameof(Model.MemoryData) ||
                 e.PropertyName == nameof(Model.XAxis)))
            {
                if (IsNop)
                {
                    CompatibleRange = Range.Empty;
                    SourceCompatibility = BinarySourceCompatibility.Full;
                }

                else if (!(!Model.DataIsSideLoaded && !IsMemoryMath) || Operand.DataIsSideLoaded)
                {
                    var source = Model.OutputData;
                    var operand = IsMemoryMath ? Model.MemoryData : Operand.ProcessedData;

                    //one is null
                    if (source == null || operand == null)
                    {
                        CompatibleRange = Range.Empty;
                        SourceCompatibility = BinarySourceCompatibility.Full;
                    }
                    //no data
                    else if (!source.CompleteSweep || !operand.CompleteSweep)
                    {
                        CompatibleRange = source.XIntersect(operand);
                        SourceCompatibility = BinarySourceCompatibility.Full;
                    }
                    //both compatible
                    else
                    {
                        CompatibleRange = source.XIntersect(operand);
                        SourceCompatibility = BinaryFunction.DetermineCompatibility(source, operand);
                    }
                }
                else
                {
                    // Traces of different types are rejected when their formats cannot be combined
                    // or their X units cannot be converted.
                    if (Model.Type != Operand.Type && (!BinaryFunction.IsMathCompatible(Model.Format, Operand.Format)
                        || !Model.XAxisUnit.CanConvert(Operand.XAxisUnit)))
                    {
                        CompatibleRange = Range.Empty;
                        SourceCompatibility = BinarySourceCompatibility.Nill;
                    }
                    else if (Model.XAxisUnit.GetCategory() != Operand.XAxisUnit.GetCategory())
                    {
                        CompatibleRange = Range.Empty;
                        SourceCompatibility = BinarySourceCompatibility.Nill;
                    }
                    else
                    {
                        Range rangeSource, rangeOperand;
                        switch (Model.Type)
                        {
                            case MeasurementType.ReturnLoss:
                            case MeasurementType.CableLoss:
                            case MeasurementType.Spectrum:
                            case MeasurementType.Transmission:
                            case MeasurementType.PIM:
                                if (Model.XAxisUnit.GetCategory() == UnitCategory.Frequency)
                                {
                                    // The source range comes from Range_kHz when the instrument
                                    // type is IVA and from RxRange_kHz otherwise, converted from
                                    // kilohertz into the trace's X unit.
                                    rangeSource = Model.XAxisUnit.Convert(Model.InstrumentType1 == InstrumentType.IVA ? Model.Range_kHz : Model.RxRange_kHz, Unit.kHz);
                                    rangeOperand = Model.XAxisUnit.Convert(Operand.InstrumentType1 == InstrumentType.IVA ? Operand.Range_kHz : Operand.RxRange_kHz, Unit.kHz);
                                }
                                else
                                {
                                    // Time-axis traces span from 0 to the duration in seconds. For
                                    // example, 250 ms gives 0 to 0.25.
                                    rangeSource = new Range(0, Model.Duration_ms / 1000);
                                    rangeOperand = new Range(0, Operand.Duration_ms / 1000);
                                }
                                break;

                            case MeasurementType.DTF:
                            case MeasurementType.DTP:
                                rangeSource = new Range(0, Model.XAxisUnit.Convert(Model.DTFRange_m, Unit.m));
                                rangeOperand = new Range(0, Model.XAxisUnit.Convert(Operand.DTFRange_m, Unit.m));
                                break;

                            default:
                                // Any measurement type not listed here throws, so new types must
                                // be added to this switch.
                                throw new Exception($"Unsupported measurement type: {Model.Type}");
                        }

                        // The step is the span divided by the point count. For example, 0 to 1000
                        // with 500 points gives a step of 2.
                        rangeSource.Step = rangeSource.Span / Model.NumPoints;
                        rangeOperand.Step = rangeOperand.Span / Operand.NumPoints;

                        // Traces are compatible (match start, end, and step)
                        if (rangeSource.Start == rangeOperand.Start && rangeSource.End == rangeOperand.End)
                        {
                            CompatibleRange = rangeSource;

                            // Equal bounds with different steps need the operand resampled onto
                            // the source grid.
                            if (rangeSource.Step == rangeOperand.Step)
                            {
                                SourceCompatibility = BinarySourceCompatibility.Full;
                            }
                            else
                            {
                                SourceCompatibility = BinarySourceCompatibility.SameRange;
                            }
                        }
                        // Check if traces are compatible with x-axis clipping
                        else if (rangeSource.Intersect(rangeOperand).IsEmpty)
                        {
                            CompatibleRange = Range.Empty;
                            SourceCompatibility = BinarySourceCompatibility.Nill;
                        }
                        else
                        {
                            // The ranges partly overlap, so the math is limited to the shared X
                            // interval.
                            CompatibleRange = rangeSource.Intersect(rangeOperand);
                            SourceCompatibility = BinarySourceCompatibility.PartialRange;
                        }
                    }
                }
            }
        }

        #endregion
    }
}
