/*
 * Keeps a wrapped Marker's position in step with a trace's data, according to the marker's type.
 * XValue and YValue hold a target. UpdateMarker turns that target into a position: it builds a
 * candidate point set for the type, takes the candidate nearest in X, and writes its coordinates
 * into the Marker; Absolute markers take the target directly. Update(trace) copies the trace's
 * points, maxima and minima and attaches to the plot's X axis, so that Max and Min markers follow
 * the visible range. Until Update has run, every type except Absolute has no candidates, so the
 * position stays put.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight;
using OxyPlot;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Units;
using OxyPlot.Axes;
using MarkerType = Gardezo.Platform.Plots.MarkerType;
using Gardezo.UnifyShared.Enums;


namespace Gardezo.UnifyShared.Models
{
    /// <summary>
    /// Wraps a <see cref="Marker"/>.
    /// </summary>
    public class MarkerModel : ObservableObject
    {
        #region Fields

        Marker m_marker;
        MarkerModel m_reference;
        double m_xValue;
        double m_yValue;
        XAxisType? m_xAxis;
        List<DataPoint> m_points;
        List<DataPoint> m_maxima;
        List<DataPoint> m_minima;
        Axis m_plotXAxis;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        public MarkerModel()
            : this(ConfigurationManager.NewId())
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="id">The marker ID.</param>
        public MarkerModel(string id)
            : this(new Marker(id))
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="marker">The marker.</param>
        public MarkerModel(Marker marker)
        {
            m_marker = marker;
            // Runs for every change the wrapped marker reports and re-raises it under the same
            // name. A change of Type also resets the targets and resolves the position again.
            m_marker.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Marker.Type))
                {
                    if (m_marker.Type == MarkerType.LocalMax || m_marker.Type == MarkerType.LocalMin)
                    {
                        // XValue 0 starts the nearest-point search at the left. YValue becomes the
                        // threshold that UpdateMarker's maxima or minima filter uses.
                        XValue = 0;
                        YValue = m_marker.Type == MarkerType.LocalMax ? -150 : 30;
                    }
                    else if (m_marker.Type == MarkerType.Absolute)
                    {
                        // Y must be read first. Setting XValue runs UpdateMarker, which for
                        // Absolute writes the old YValue into m_marker.Y.
                        var markerY = m_marker.Y;
                        XValue = m_marker.X;
                        YValue = markerY;
                    }
                    else
                    {
                        XValue = YValue = 0;
                    }
                    // Called explicitly because the setters above resolve only when a value
                    // actually changes.
                    UpdateMarker();
                }
                RaisePropertyChanged(e.PropertyName);
            };
            // Fields are set directly, so construction raises no notifications and does not run
            // UpdateMarker.
            m_xValue = marker.X;
            m_yValue = marker.Y;

            // The same thresholds as the Type-change handler, so a LocalMax or LocalMin marker
            // starts with the filter's default.
            if (m_marker.Type == MarkerType.LocalMax)
            {
                m_yValue = -150;
            }

            if (m_marker.Type == MarkerType.LocalMin)
            {
                m_yValue = 30;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the marker ID.
        /// </summary>
        public string Id
        {
            get { return m_marker.Id; }
            // Type and IsVisible raise nothing here. Their notifications arrive only through the
            // handler attached in the constructor.
            set { m_marker.Id = value; RaisePropertyChanged(nameof(Id)); }
        }

        /// <summary>
        /// Gets or sets the marker type.
        /// </summary>
        public MarkerType Type
        {
            get { return m_marker.Type; }
            set { m_marker.Type = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the marker is visible.
        /// </summary>
        public bool IsVisible
        {
            get { return m_marker.IsVisible; }
            set { m_marker.IsVisible = value; }
        }

        /// <summary>
        /// Gets X-axis coordinate.
        /// </summary>
        public double X
        {
            get { return m_marker.X; }
        }

        /// <summary>
        /// Gets Y-axis coordinate.
        /// </summary>
        public double Y
        {
            get { return m_marker.Y; }
        }

        /// <summary>
        /// Gets relative X-axis coordinate.
        /// </summary>
        public double RelX
        {
            get { return m_marker.RelX; }
        }

        /// <summary>
        /// Gets relative Y-axis coordinate.
        /// </summary>
        public double RelY
        {
            get { return m_marker.RelY; }
        }
        
        /// <summary>
        /// Gets or sets the marker's reference ID.
        /// </summary>
        internal string ReferenceId { get; set; }

        /// <summary>
        /// Gets or sets the reference marker.
        /// </summary>
        public MarkerModel Reference
        {
            get { return m_reference; }
            set
            {
                // Keeps the wrapped markers linked the same way as their models; null clears both
                // links.
                if (m_reference != value)
                {
                    m_reference = value;
                    m_marker.Reference = value == null ? null : value.m_marker;
                }
            }
        }

        /// <summary>
        /// Gets or sets the target X-axis coordinate.
        /// </summary>
        public double XValue
        {
            get { return m_xValue; }
            set
            {
                // Set returns false for an equal value, so assigning the current target does not
                // resolve the position again.
                if (Set(ref m_xValue, value))
                {
                    UpdateMarker();
                }
            }
        }

        /// <summary>
        /// Gets or sets the target Y-axis coordinate.
        /// </summary>
        public double YValue
        {
            get { return m_yValue; }
            set
            {
                if (Set(ref m_yValue, value))
                {
                    UpdateMarker();
                }
            }
        }

        /// <summary>
        /// Gets or sets the X-axis type.
        /// </summary>
        public XAxisType? XAxis
        {
            get { return m_xAxis; }
            set { Set(ref m_xAxis, value); }
        }

        /// <summary>
        /// Gets X-axis unit.
        /// </summary>
        public Unit XUnit { get; set; }

        /// <summary>
        /// Gets Y-axis unit.
        /// </summary>
        public Unit Format { get; set; }

        /// <summary>
        /// Gets a value indicating whether this marker is valid.
        /// </summary>
        public bool IsValid { get; private set; }

        #endregion

        #region Public methods

        /// <summary>
        /// Updates this marker.
        /// </summary>
        public void Update(TraceModel trace)
        {
            // Copies the sequences, so later changes to the trace's collections do not move the
            // marker until the next Update.
            m_points = new List<DataPoint>(trace.Points);
            m_maxima = new List<DataPoint>(trace.Maxima);
            m_minima = new List<DataPoint>(trace.Minima);

            // Null when the trace has no plot or the plot has no axis with that key; Max and Min
            // then get no candidates.
            var plotXAxis = trace.Plot?.GetAxisOrDefault(XAxis.ToString(), null);
            // Swaps the subscription only when the axis changes. Exactly one handler stays on the
            // current axis, and the old axis stops calling back.
            if (m_plotXAxis != plotXAxis)
            {
                if (m_plotXAxis != null)
                {
                    m_plotXAxis.AxisChanged -= OnPlotXAxisChanged;
                }

                m_plotXAxis = plotXAxis;
                if (m_plotXAxis != null)
                {
                    m_plotXAxis.AxisChanged += OnPlotXAxisChanged;
                }
            }

            UpdateMarker();
        }

        /// <summary>
        /// Adjusts this marker by the specified amount.
        /// </summary>
        /// <param name="trace">The trace.</param>
        /// <param name="amount">The amount.</param>
        public void Adjust(TraceModel trace, double amount)
        {
            // Only Value, LocalMax and LocalMin move; Absolute and every other type are left
            // unchanged.
            switch (Type)
            {
                case MarkerType.Absolute:
                    break;

                case MarkerType.Value:
                case MarkerType.LocalMax:
                case MarkerType.LocalMin:
                    var xDataRange = trace.XDataRange;
                    if (!double.IsNaN(xDataRange.Start) && !double.IsNaN(xDataRange.End))
                    {
                        var plotXAxis = trace.Plot.GetAxisOrDefault(trace.XAxis.ToString(), null);

                        // One step is 1/200 of the visible axis span. For an axis from 0 to 1000,
                        // the step is 5, and an amount of 3 moves XValue by 15.
                        var stepSize = (plotXAxis.ActualMaximum - plotXAxis.ActualMinimum) / 200;
                        // The new target is clamped to the trace's data range; the XValue setter
                        // then resolves the position.
                        XValue = Math.Max(xDataRange.Start, Math.Min(XValue + (stepSize * amount), xDataRange.End));
                    }
                    break;
            }
        }

        #endregion

        #region Private methods

        private void OnPlotXAxisChanged(object sender, AxisChangedEventArgs e)
        {
            // Only Max and Min depend on the visible range, so other types ignore zoom and pan.
            if (Type == MarkerType.Max || Type == MarkerType.Min)
            {
                UpdateMarker();
            }
        }

        /// <summary>
        /// Picks candidates by type, then moves the wrapped marker to the candidate nearest XValue
        /// and records whether any candidate existed.
        /// </summary>
        private void UpdateMarker()
        {
            IEnumerable<DataPoint> points = null;
            switch (Type)
            {
                case MarkerType.Value:
                    points = m_points;
                    break;

                case MarkerType.Max:
                    if (m_points != null && m_plotXAxis != null)
                    {
                        var xMin = m_plotXAxis.ActualMinimum;
                        var xMax = m_plotXAxis.ActualMaximum;
                        if (!double.IsNaN(xMin) && !double.IsNaN(xMax))
                        {
                            points = new List<DataPoint>();
                            // Keeps points whose X lies inside the visible axis range, ends
                            // included.
                            var viewPoints = m_points.Where(p => p.X >= xMin && p.X <= xMax).ToList();
                            // The aggregate keeps the higher Y; on a tie it takes the later point.
                            // With nothing in view the list stays empty, which marks the marker
                            // invalid.
                            if (viewPoints.Count() > 0)
                            {
                                (points as List<DataPoint>).Add(viewPoints.Aggregate((i, j) => (i.Y > j.Y ? i : j)));
                            }
                        }
                    }
                    break;

                case MarkerType.Min:
                    if (m_points != null && m_plotXAxis != null)
                    {
                        var xMin = m_plotXAxis.ActualMinimum;
                        var xMax = m_plotXAxis.ActualMaximum;
                        if (!double.IsNaN(xMin) && !double.IsNaN(xMax))
                        {
                            points = new List<DataPoint>();
                            var viewPoints = m_points.Where(p => p.X >= xMin && p.X <= xMax).ToList();
                            // The same as Max but keeps the lower Y; ties again go to the later
                            // point.
                            if (viewPoints.Count() > 0)
                            {
                                (points as List<DataPoint>).Add(viewPoints.Aggregate((i, j) => (i.Y < j.Y ? i : j)));
                            }
                        }
                    }
                    break;

                case MarkerType.LocalMax:
                    // Keeps maxima with Y at or above YValue. With the default threshold of -150,
                    // a maximum at -140 stays and one at -160 is dropped.
                    if (m_maxima != null)
                        points = m_maxima.Where(p => p.Y >= YValue).ToList();
                    break;

                case MarkerType.LocalMin:
                    // Keeps minima with Y at or below YValue, 30 by default.
                    if (m_minima != null)
                        points = m_minima.Where(p => p.Y <= YValue).ToList();
                    break;

                case MarkerType.Absolute:
                default:
                    // Writes the target as the position and returns early, skipping the
                    // nearest-point search.
                    m_marker.X = XValue;
                    m_marker.Y = YValue;
                    return;
            }

            if (points != null)
            {
                // Replaces the best point while the distance strictly shrinks. For XValue 5 and
                // candidate X values 1, 4, 6, 9, the distances are 4, 1, 1: the walk stops at 6
                // and keeps 4.
                var nearestPoint = DataPoint.Undefined;
                foreach (var p in points)
                {
                    if (!nearestPoint.IsDefined() || Math.Abs(XValue - p.X) < Math.Abs(XValue - nearestPoint.X))
                    {
                        nearestPoint = p;
                    }
                    else
                    {
                        break; // points are sorted by their x-values
                    }
                }

                // An empty candidate set leaves the marker where it was.
                if (nearestPoint.IsDefined())
                {
                    m_marker.X = nearestPoint.X;
                    m_marker.Y = nearestPoint.Y;
                }
            }

            // Absolute counts as valid; for any other type the candidate set must be non-null and
            // non-empty.
            IsValid = Type == MarkerType.Absolute || (points != null && points.Count() > 0);
        }

        #endregion
    }
}
