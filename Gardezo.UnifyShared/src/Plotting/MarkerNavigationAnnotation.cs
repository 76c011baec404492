/*
 * Shows a temporary vertical guide at a marker's X, plus a horizontal threshold line at its Y for
 * local max and local min markers. Marker property changes move the lines and set IsVisible to
 * true. Each IsVisible change adds or removes both annotations under the plot's SyncRoot lock,
 * then requests a redraw on the main thread. A one-shot timer sets IsVisible back to false 750 ms
 * after the guides were last shown.
 */
using Gardezo.Platform.Plots;
using Gardezo.UnifyShared.ViewModels;
using OxyPlot;
using OxyPlot.Annotations;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace Gardezo.UnifyShared.Plotting
{
    public class MarkerNavigationAnnotation : LineAnnotation, IDisposable
    {
        /// <summary>
        /// Created disabled. Its callback runs on a thread-pool thread and hides the guides.
        /// </summary>
        private Timer m_timer;
        /// <summary>
        /// A separate horizontal line managed alongside this annotation; it is in the plot only for
        /// local max and local min markers.
        /// </summary>
        private LineAnnotation m_threshold;
        private PlotModel m_plot;
        private bool m_isVisible;
        private MarkerViewModel m_marker;

        public bool IsVisible
        {
            get { return m_isVisible; }
            // Every true assignment restarts the 750 ms countdown, even when the guides are
            // already visible, so continued marker movement keeps them on screen.
            set
            {
                m_isVisible = value;
                UpdateAnnotations();
                if (m_isVisible && m_timer != null)
                {
                    m_timer.Change(750, Timeout.Infinite);
                }
            }
        }
        public MarkerViewModel Marker
        {
            get { return m_marker; }
            set
            {
                if (m_marker == value)
                    return;

                // The old model is unsubscribed first, so the previous marker no longer moves the
                // lines.
                if (m_marker != null)
                {
                    m_marker.Model.PropertyChanged -= OnMarkerPropertyChanged;
                }
                m_marker = value;
                if (m_marker != null)
                {
                    m_marker.Model.PropertyChanged += OnMarkerPropertyChanged;
                    // A null property name counts as "everything changed": it places both lines,
                    // shows them and refreshes which annotations are present.
                    OnMarkerPropertyChanged(this, new PropertyChangedEventArgs(null));
                }
            }
        }

        public MarkerNavigationAnnotation(PlotModel plot)
        {
            m_plot = plot;
            m_timer = new Timer(s => IsVisible = false, null, Timeout.Infinite, Timeout.Infinite);
            this.Type = LineAnnotationType.Vertical;
            this.StrokeThickness = 1.0;
            this.Color = OxyColors.DarkGray;
            this.ClipByYAxis = false;

            m_threshold = new LineAnnotation();
            m_threshold.Type = LineAnnotationType.Horizontal;
            m_threshold.StrokeThickness = 1.0;
            m_threshold.Color = OxyColors.DarkGray;
        }

        public void Dispose()
        {
            // With the plot cleared, UpdateAnnotations skips both the add/remove step and the
            // redraw, including when the timer fires later.
            m_plot = null;
        }

        private void UpdateAnnotations()
        {
            if (m_plot != null)
            {
                // Taking the plot's SyncRoot, the lock OxyPlot holds while updating and rendering,
                // keeps the annotation list from changing mid-render.
                lock (m_plot.SyncRoot)
                {
                    if (Marker == null || !m_isVisible)
                    {
                        if (m_plot.Annotations.Contains(this))
                        {
                            m_plot.Annotations.Remove(this);
                        }
                        if (m_plot.Annotations.Contains(m_threshold))
                        {
                            m_plot.Annotations.Remove(m_threshold);
                        }
                    }
                    else
                    {
                        if (!m_plot.Annotations.Contains(this))
                        {
                            m_plot.Annotations.Add(this);
                        }
                        // The threshold line is kept only for local-extremum marker types and
                        // removed for all others.
                        if (Marker.Model.Type == Gardezo.Platform.Plots.MarkerType.LocalMax || Marker.Model.Type == Gardezo.Platform.Plots.MarkerType.LocalMin)
                        {
                            if (!m_plot.Annotations.Contains(m_threshold))
                            {
                                m_plot.Annotations.Add(m_threshold);
                            }
                        }
                        else
                        {
                            if (m_plot.Annotations.Contains(m_threshold))
                            {
                                m_plot.Annotations.Remove(m_threshold);
                            }
                        }
                    }
                }
            }
            // The redraw is sent to the main thread because this runs from the timer thread and
            // from property-change events.
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                try
                {
                    m_plot?.InvalidatePlot(false);
                }
                catch (ObjectDisposedException)
                {
                    ((IPlotModel)m_plot)?.AttachPlotView(null);
                }
            });
        }

        private void OnMarkerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "XValue")
            {
                // Any X change moves the vertical guide and shows the guides, which restarts the
                // hide timer.
                this.X = Marker.Model.XValue;
                this.IsVisible = true;
            }
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "YValue")
            {
                // A Y change only moves the threshold line and does not affect visibility.
                m_threshold.Y = Marker.Model.YValue;
            }
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "Type")
            {
                this.UpdateAnnotations();
            }
        }
    }

}
