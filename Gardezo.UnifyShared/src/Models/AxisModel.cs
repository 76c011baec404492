/*
 * Wraps an OxyPlot axis in a bindable model, so a view can edit the axis's title, unit label,
 * range and pan and zoom flags, and each change is written through to the axis. The constructor
 * copies the axis's current state into backing fields, so a setter pushes a value to the axis only
 * when MvvmLight's Set finds it differs from the stored one. Changing the range also resets the
 * axis and asks the owning plot, on the main-thread dispatcher, to redraw.
 */
using Gardezo.Platform;
using Gardezo.Platform.Units;
using OxyPlot;
using OxyPlot.Axes;
using System;
using Range = Gardezo.Platform.Range;

namespace Gardezo.UnifyShared.Models
{
    [Preserve(AllMembers = true)]
    public class AxisModel : GalaSoft.MvvmLight.ObservableObject, IDisposable
    {
        public AxisModel(Axis axis, Unit unit)
        {
            Axis = axis;

            m_title = axis.Title;

            m_unitLabel = axis.Unit;
            m_range = new Range(axis.Minimum, axis.Maximum);
            m_isPanEnabled = axis.IsPanEnabled;
            m_isZoomEnabled = axis.IsZoomEnabled;

            // Horizontal axes start in auto mode and others do not; IsAuto is kept only in this
            // model and is never written to the axis.
            m_isAuto = IsXAxis;

            // The unit label was taken from the axis above, not from this unit, so the label stays
            // as the axis had it until Unit is assigned.
            m_unit = unit;
        }

        public void Dispose()
        {
        }

        public Axis Axis { get; }

        public bool IsXAxis
        {
            get { return Axis.IsHorizontal(); }
        }

        private string m_title;
        public string Title
        {
            get { return m_title; }
            set
            {
                if (Set(ref m_title, value))
                {
                    Axis.Title = value;
                }
            }
        }

        private string m_unitLabel;

        private Unit m_unit;
        public Unit Unit
        {
            get { return m_unit; }
            // Reads the translated unit name back into the axis, so a new unit renames the axis
            // label, not just this model.
            set
            {
                if (Set(ref m_unit, value))
                {
                    m_unitLabel = Strings.T(value.ToString());
                    Axis.Unit = m_unitLabel;
                }
            }
        }

        private Range m_range;
        public Range Range
        {
            get { return m_range; }
            set
            {
                // Start and End become the axis's Minimum and Maximum; Reset then drops any pan or
                // zoom view so the axis shows exactly this range.
                if (Set(ref m_range, value))
                {
                    Axis.Minimum = m_range.Start;
                    Axis.Maximum = m_range.End;
                    Axis.Reset();
                    InvalidatePlot();
                }
            }
        }

        private bool m_isPanEnabled;
        public bool IsPanEnabled
        {
            get { return m_isPanEnabled; }
            set
            {
                if (Set(ref m_isPanEnabled, value))
                {
                    Axis.IsPanEnabled = value;
                }
            }
        }

        private bool m_isZoomEnabled;
        public bool IsZoomEnabled
        {
            get { return m_isZoomEnabled; }
            set
            {
                if (Set(ref m_isZoomEnabled, value))
                {
                    Axis.IsZoomEnabled = value;
                }
            }
        }


        private bool m_isAuto;
        public bool IsAuto
        {
            get { return m_isAuto; }
            set
            {
                // Only a real change between on and off records an event; assigning the same value
                // twice records one event.
                if (Set(ref m_isAuto, value))
                {
                    AppResources.Sentry.TrackEvent(value ? "Axis.IsAuto.On" : "Axis.IsAuto.Off");
                }
            }
        }

        /// <summary>
        /// Marshals the redraw onto the main thread; passing false redraws without asking the
        /// series to update their data.
        /// </summary>
        private void InvalidatePlot()
        {
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                try
                {
                    Axis.PlotModel?.InvalidatePlot(false);
                }
                catch (ObjectDisposedException)
                {
                    // Seemingly sometimes get plotmodel was disposed after logout, so this code path was getting hit
                    // Hard to easily unsubscribe these so just handle exception here and disconnect axis from plot
                    ((IPlotModel)Axis.PlotModel)?.AttachPlotView(null);
                }
            });
        }
    }
}
