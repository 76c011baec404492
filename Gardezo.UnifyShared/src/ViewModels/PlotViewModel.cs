/*
 * Builds one view model per distinct axis used by a channel's traces, grouping all traces that
 * share an axis under it. The axes are kept in a sorted dictionary whose comparer puts X axes
 * ahead of Y axes and then orders by title. Axes with the same X or Y kind and the same title
 * count as one key, so their traces are merged. Each AxisViewModel copies the model's range into
 * Minimum and Maximum, validates edits, and writes a new range back only when the edit is valid.
 * It also listens for model range changes until Dispose unsubscribes it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Gardezo.Platform;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Validation;
using Range = Gardezo.Platform.Range;

namespace Gardezo.UnifyShared.ViewModels
{
    [Preserve(AllMembers = true)]
    public class PlotViewModel : GalaSoft.MvvmLight.ViewModelBase, IDisposable
    {
        private SortedDictionary<AxisModel, AxisViewModel> m_axes;

        public PlotViewModel(ChannelViewModel channel)
        {
            // Worked example: a Y axis "Gain" sorts after any X axis, and ahead of a Y axis
            // "Power" because "Gain" is less than "Power" in CompareTo order. Returning 0 makes
            // the dictionary treat two axes as the same key.
            m_axes = new SortedDictionary<AxisModel, AxisViewModel>(Comparer<AxisModel>.Create((x, y) =>
            {
                // X axis must come first
                if (x.IsXAxis && !y.IsXAxis)
                {
                    return -1;
                }
                else if (!x.IsXAxis && y.IsXAxis)
                {
                    return 1;
                }
                else if(x.Title != y.Title)
                {
                    return x.Title.CompareTo(y.Title);
                }

                return 0;
            }));

            // Each trace may add up to two axes: its X axis, and the Y axis chosen by its subplot
            // and format. Traces reaching an axis that is already present are appended to that
            // axis's trace list.
            foreach (var trace in channel.Traces)
            {
                AddAxis(trace, channel.Model.XAxes[trace.Model.XAxis.Value]);
                AddAxis(trace, channel.Model.YAxes[trace.Model.Subplot][trace.Format]);
            }

            // Axes is built from the dictionary on each read, so bindings must be told to re-read
            // it once filling is done.
            RaisePropertyChanged(() => Axes);
        }

        /// <summary>
        /// Returns a fresh copy in comparer order. Changing the returned list does not add or
        /// remove axes.
        /// </summary>
        public IList<AxisViewModel> Axes { get { return new List<AxisViewModel>(m_axes.Values); } } 

        private void AddAxis(TraceViewModel trace, AxisModel axis)
        {
            // Null axes are skipped, so a trace can end up under only one axis or under none.
            if (axis != null)
            {
                // The lookup uses the custom comparer, not reference equality. A different
                // AxisModel with the same kind and title therefore reuses the existing entry.
                if (m_axes.ContainsKey(axis))
                {
                    m_axes[axis].Traces.Add(trace);
                }
                else
                {
                    m_axes[axis] = new AxisViewModel(trace, axis);
                }
            }
        }

        public void Dispose()
        {
            // Each axis unsubscribes from its model. The dictionary itself is left filled.
            foreach (var axis in m_axes.Values)
            {
                axis.Dispose();
            }
        }

        [Preserve(AllMembers = true)]
        public class AxisViewModel : GalaSoft.MvvmLight.ViewModelBase, IDisposable
        {
            private bool m_isLocked;
            private double m_minimum;
            private double m_maximum;
            private IValidator m_rangeValidator;

            /// <summary>
            /// The first trace is passed in here. Later traces sharing this axis are added by the
            /// outer AddAxis.
            /// </summary>
            internal AxisViewModel(TraceViewModel trace, AxisModel axis)
            {
                Traces = new ObservableCollection<TraceViewModel>();
                Traces.Add(trace);
                
                Model = axis;
                // The axis counts as locked only when both pan and zoom are disabled. If just one
                // of them is disabled, the axis is shown unlocked.
                m_isLocked = !Model.IsPanEnabled && !Model.IsZoomEnabled;
                m_minimum = Model.Range.Start;
                m_maximum = Model.Range.End;

                Model.PropertyChanged += OnModelPropertyChanged;

                // Validate everything
                foreach (var validator in this.GetValidators())
                {
                    // Validates the starting range so that any error shows at once, before the
                    // user edits anything.
                    validator.Validate();
                }
            }

            public void Dispose()
            {
                Model.PropertyChanged -= OnModelPropertyChanged;
            }

            private void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                // An empty property name means all properties changed. The fields are written
                // directly rather than through the setters, so the range just read is not written
                // back to the model.
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "Range")
                {
                    m_minimum = Model.Range.Start;
                    m_maximum = Model.Range.End;
                    RaisePropertyChanged(nameof(Minimum));
                    RaisePropertyChanged(nameof(Maximum));
                    RangeValidator.Validate();
                }
            }

            public AxisModel Model { get; }

            private AxisComponent m_axisComponent;
            public AxisComponent AxisComponent => m_axisComponent ??= new AxisComponent(Model.Axis);

            public string Title { get => Model.Title + " " + Strings.T("Axis"); } 

            public ObservableCollection<TraceViewModel> Traces { get; private set; }

            public bool IsLocked
            {
                get { return m_isLocked; }
                set
                {
                    // Set returns true only when the value really changes. Locking disables both
                    // pan and zoom, and unlocking enables both, whatever they were before.
                    if (Set(nameof(IsLocked), ref m_isLocked, value))
                    {
                        AppResources.Sentry.TrackEvent(value ? "Axis.IsLocked.On" : "Axis.IsLocked.Off");

                        Model.IsPanEnabled = !value;
                        Model.IsZoomEnabled = !value;
                    }
                }
            }

            public double Minimum
            {
                get { return m_minimum; }
                set
                {
                    // The field keeps an invalid value so the view can show what was typed, while
                    // the model keeps its last valid range. Example: range 0..10, Minimum set to
                    // 12 gives StartAndStopOverlapping and the model stays 0..10. Then setting
                    // Maximum to 20 passes validation and the model becomes 12..20.
                    if (Set(nameof(Minimum), ref m_minimum, value))
                    {
                        RangeValidator.Validate();
                        if(RangeValidator.IsValid)
                        {
                            Model.Range = new Range(m_minimum, m_maximum);
                        }
                    }
                }
            }

            public double Maximum
            {
                get { return m_maximum; }
                set
                {
                    if (Set(nameof(Maximum), ref m_maximum, value))
                    {
                        RangeValidator.Validate();
                        if (RangeValidator.IsValid)
                        {
                            Model.Range = new Range(m_minimum, m_maximum);
                        }
                    }
                }
            }

            /// <summary>
            /// Created on first use and then reused. An equal Minimum and Maximum counts as
            /// overlapping. For an X axis, a negative bound is also an error, and both errors can
            /// be reported together.
            /// </summary>
            public IValidator RangeValidator
            {
                get
                {
                    if (m_rangeValidator == null)
                    {
                        m_rangeValidator = new LambdaValidator(emitError =>
                        {
                            if (Minimum >= Maximum)
                            {
                                emitError(ValidationError.StartAndStopOverlapping);
                            }

                            if (Model.IsXAxis && (Minimum < 0 || Maximum < 0))
                            {
                                emitError(ValidationError.NegativeXAxis);
                            }
                        })
                        {
                            ErrorMessageFormatter = errors => GenerateErrorMessages(errors)
                        };
                    }
                    return m_rangeValidator;
                }
            }

            /// <summary>
            /// Turns each error code into a translated message, in the order the errors arrive.
            /// Codes not matched here produce no message.
            /// </summary>
            private IEnumerable<string> GenerateErrorMessages(IEnumerable<object> errors)
            {
                var errorMessages = new List<string>();
                foreach (var error in errors)
                {
                    if (error.Equals(ValidationError.StartAndStopOverlapping))
                    {
                        errorMessages.Add(Strings.T("Error_MinimumGTEMaximum"));
                    }

                    if (error.Equals(ValidationError.NegativeXAxis))
                    {
                        errorMessages.Add(Strings.T("Error_NegativeXAxis"));
                    }
                }
                return errorMessages;
            }

            [Preserve(AllMembers=true)]
            public enum ValidationError
            {
                StartAndStopOverlapping,
                NegativeXAxis
            }
        }
    }
}
