/*
 * Presents one marker model to the UI and keeps a pair of plot annotations for it on its trace's
 * plot. The constructor hooks change handlers on the model, the trace, the trace's channel and the
 * app state, plus a throttled observable that re-raises XValue on the main thread. Dispose
 * detaches those same handlers, removes the annotations from the plot and ends the subscription,
 * so each instance built with a model or trace needs disposing. Wrapper properties forward to the
 * model and fall back to defaults when it is null. Model changes recompute which fields apply and
 * map the model's reference back to a sibling view model on the same channel, falling back to the
 * shared ORIGIN marker.
 */
using GalaSoft.MvvmLight;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Units;
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Plotting;
using NodaTime.Extensions;
using OxyPlot;
using OxyPlot.Annotations;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using MarkerType = Gardezo.Platform.Plots.MarkerType;

namespace Gardezo.UnifyShared.ViewModels
{
    [Gardezo.Platform.Preserve(AllMembers = true)]
    public class MarkerViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Both annotations are created only when a trace is supplied, and each forwards its own
        /// Selected event through FireSelected.
        /// </summary>
        private MarkerIndicatorAnnotation m_indicatorAnnotation;
        private MarkerDataAnnotation m_dataAnnotation;
        private IDisposable m_xValueSubscription;
        private PlotModel m_plot = null;
        /// <summary>
        /// While ORIGIN itself is being constructed this static is still null, so ORIGIN's own
        /// reference is null; DEFAULT and every later instance start at ORIGIN.
        /// </summary>
        private MarkerViewModel m_reference = MarkerViewModel.ORIGIN;
        private int m_chPos;
        private int m_trPos;
        private int m_color;
        private bool m_isSelected = false;

        /// <summary>
        /// Either argument may be null: ORIGIN passes both, DEFAULT passes a model without a trace,
        /// and in those cases the matching handlers and annotations are skipped.
        /// </summary>
        public MarkerViewModel(MarkerModel model, TraceViewModel trace)
        {
            this.Model = model;
            this.Trace = trace;
            if (Model != null)
            {
                Model.PropertyChanged += OnPropertyChanged;
                // DistinctUntilChanged drops repeated values, and Throttle forwards a value only
                // after 0.5 seconds with no newer one, so a drag of the marker yields a single
                // XValue notification, raised on the main thread.
                m_xValueSubscription = Model.GetPropertyAsObservable(() => Model.XValue).DistinctUntilChanged().Throttle(TimeSpan.FromSeconds(0.5)).Subscribe(value => AppResources.MainThreadDispatcher.Invoke(() =>
                {
                    this.RaisePropertyChanged(() => this.XValue);
                }));
            }
            if (Trace != null)
            {
                Trace.PropertyChanged += OnTracePropertyChanged;
                Trace.Channel.PropertyChanged += OnChannelPropertyChanged;
                Trace.Model.Channel.Mode.AppState.PropertyChanged += OnAppStatePropertyChanged;
                var plot = Trace.Model.Plot;
                m_indicatorAnnotation = new MarkerIndicatorAnnotation(this);
                m_indicatorAnnotation.Selected += (s, e) => FireSelected();
                m_dataAnnotation = new MarkerDataAnnotation(this);
                m_dataAnnotation.Selected += (s, e) => FireSelected();
                // Assigned last, once both annotations exist, because the Plot setter inserts them
                // into the plot.
                this.Plot = plot;
            }
        }

        public void Dispose()
        {
            // Going through the setter with null takes both annotations off the current plot.
            this.Plot = null;
            if (Model != null)
            {
                Model.PropertyChanged -= OnPropertyChanged;
            }
            if (Trace != null)
            {
                Trace.PropertyChanged -= OnTracePropertyChanged;
                Trace.Channel.PropertyChanged -= OnChannelPropertyChanged;
                Trace.Model.Channel.Mode.AppState.PropertyChanged -= OnAppStatePropertyChanged;
            }
            m_xValueSubscription?.Dispose();
        }

        public event EventHandler Selected;

        /// <summary>
        /// With no model and no trace, IsOrigin is true and every wrapper property returns its
        /// default.
        /// </summary>
        public static MarkerViewModel ORIGIN = new MarkerViewModel(null, null);

        /// <summary>
        /// Has a model but no trace, so it gets no annotations and References yields only ORIGIN.
        /// </summary>
        public static MarkerViewModel DEFAULT = new MarkerViewModel(new MarkerModel(), null);

        public TraceViewModel Trace
        {
            get;
            private set;
        }

        public MarkerModel Model
        {
            get;
            private set;
        }

        private PlotModel Plot
        {
            get { return m_plot; }
            set
            {
                if (m_plot != null)
                {
                    // The annotations leave the old plot before the field changes, so a marker is
                    // never on two plots at once.
                    m_plot.Annotations.Remove(m_indicatorAnnotation);
                    m_plot.Annotations.Remove(m_dataAnnotation);
                }
                Set(ref m_plot, value);                                
                if (m_plot != null)
                {
                    // The indicator goes to the front of the annotation list and the data
                    // annotation to the end.
                    m_plot.Annotations.Insert(0, m_indicatorAnnotation);
                    m_plot.Annotations.Add(m_dataAnnotation);                    
                    // An empty property name makes OnPropertyChanged run both of its branches: the
                    // field-applicability refresh and the reference lookup.
                    this.OnPropertyChanged(this, new PropertyChangedEventArgs(string.Empty)); // Force update data notation
                }
            }
        }

        /// <summary>
        /// Builds a new list on every read.
        /// </summary>
        public List<MarkerType> Types => Enum.GetValues(typeof(MarkerType)).Cast<MarkerType>().ToList();

        public MarkerType Type
        {
            get
            {
                return this.Model?.Type ?? MarkerType.Absolute;
            }
            set
            {
                if (Model != null)
                {
                    Model.Type = value;
                }
            }
        }

        public double XValue
        {
            get
            {
                return this.Model?.XValue ?? 0;
            }
            set
            {
                if (Model != null)
                {
                    Model.XValue = value;
                }
            }
        }

        public double YValue
        {
            get
            {
                return this.Model?.YValue ?? 0;
            }
            set
            {
                if (Model != null)
                {
                    Model.YValue = value;
                }
            }
        }

        public bool IsVisible
        {
            get
            {
                return this.Model?.IsVisible ?? false;
            }
            set
            {
                if (Model != null)
                {
                    Model.IsVisible = value;
                }
            }
        }

        /// <summary>
        /// Worked cases: Absolute gives no reference but both values; Value gives a reference and
        /// an X value only; Max or Min give a reference and neither value.
        /// </summary>
        public bool HasReference => Model != null && Model.Type != MarkerType.Absolute;

        public bool HasXValue => Model != null && Model.Type != MarkerType.Max && Model.Type != MarkerType.Min;

        public bool HasYValue => Model != null && Model.Type != MarkerType.Value && Model.Type != MarkerType.Max && Model.Type != MarkerType.Min;

        public string YValueLabel { 
            get
            {
                // Value markers show no Y label, Absolute ones a Y value label, and every other
                // type a threshold label.
                if (Model == null || Model.Type == MarkerType.Value)
                    return "";

                else if (Model.Type == MarkerType.Absolute)
                    return Strings.T("Markers_YValue");

                else
                    return Strings.T("Threshold");

            } }

        public List<MarkerViewModel> References
        {
            get
            {
                // Without a trace, the origin is the only choice offered.
                if (Trace == null)
                    return new List<MarkerViewModel> { MarkerViewModel.ORIGIN };

                // Lists every marker on the channel except this one, as a new list on each read.
                return Trace.Channel.Markers.Where(m => m != this).ToList();
            }
        }

        public MarkerViewModel Reference
        {
            get
            {
                return this.m_reference;
            }
            set
            {
                // A null assignment is ignored, and the model is written only when Set reports an
                // actual change; choosing ORIGIN stores its null model as the reference.
                if (value == null) return;
                else if (Set(ref m_reference, value) == true)
                {
                    Model.Reference = m_reference.Model;
                }
            }
        }

        public string Text
        {
            get { return TrPos.ToString(); }
        }

        public bool IsOrigin => Model == null || Trace == null || Trace.Model == null;

        public string FullText
        {
            // The origin returns the key string itself; otherwise, a trace named T1 with TrPos 2
            // gives T1-2.
            get { return IsOrigin ? "Plots_Origin" : $"{Trace.Model.Name}-{TrPos}"; }
        }

        public int ChPos
        {
            get
            {
                return this.m_chPos;
            }
            set
            {
                Set(ref m_chPos, value);
            }
        }

        public int TrPos
        {
            get
            {
                return this.m_trPos;
            }
            set
            {
                // Text is derived from TrPos, so its change is raised only when TrPos really
                // changes.
                if (Set(ref m_trPos, value) == true)
                {
                    this.RaisePropertyChanged("Text");
                }
            }
        }

        public int Color
        {
            get
            {
                return this.m_color;
            }
            set
            {
                Set(ref m_color, value);
            }
        }

        private bool m_isGlobal;
        /// <summary>
        /// Whether the marker applies to every trace rather than its own.
        /// </summary>
        public bool IsGlobal
        {
            get => m_isGlobal;
            set => Set(ref m_isGlobal, value);
        }

        public bool IsSelected
        {
            get
            {
                return this.m_isSelected;
            }
            set
            {
                Set(ref m_isSelected, value);
            }
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The flag is true when the name is null or empty, which by INotifyPropertyChanged
            // convention means every property may have changed.
            bool notAll = string.IsNullOrEmpty(e?.PropertyName);
            if (notAll || e.PropertyName == nameof(Type))
            {
                FireUpdate();
            }
            if (Model != null && Trace != null && (notAll || e.PropertyName == nameof(Reference)))
            {
                // The match is by model identity; when no sibling holds Model.Reference, ORIGIN is
                // chosen, and the Reference setter then writes its null model back, clearing that
                // reference on the model.
                Reference = Trace.Channel.Markers.FirstOrDefault(m => m.Model == Model.Reference) ?? MarkerViewModel.ORIGIN;
            }
        }

        private void OnTracePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change of the trace's selected marker re-raises Model and refreshes the
            // applicability flags.
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == nameof(TraceViewModel.SelectedMarker))
            {
                this.RaisePropertyChanged("Model");
                FireUpdate();
            }
        }

        private void OnChannelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change to the channel's marker collection invalidates References.
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "Markers")
            {
                this.RaisePropertyChanged(() => this.References);
            }
        }

        private void OnAppStatePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == nameof(AppStateModel.FrequencyUnit) ||  e.PropertyName == nameof(AppStateModel.DistanceUnit))
            {
                // The value is converted from the old unit before XUnit is overwritten; swapping
                // these two steps would convert from the new unit to itself and leave the number
                // unchanged.
                Model.XValue = Trace.XAxisUnit.Convert(Model.XValue, Model.XUnit);
                Model.XUnit = Trace.XAxisUnit;
                this.RaisePropertyChanged(nameof(XValue));
            }
        }

        /// <summary>
        /// Raises every property whose result depends on the marker type.
        /// </summary>
        private void FireUpdate()
        {
            this.RaisePropertyChanged("HasReference");
            this.RaisePropertyChanged("HasXValue");
            this.RaisePropertyChanged("HasYValue");
            this.RaisePropertyChanged("YValueLabel");
        }

        /// <summary>
        /// Public so that the annotations' Selected handlers, and any other caller, can raise this
        /// marker's Selected event.
        /// </summary>
        public void FireSelected()
        {
            Selected?.Invoke(this, EventArgs.Empty);
        }
    }
}
