using OxyPlot.Axes;

namespace Gardezo.UnifyShared.ViewModels
{
    /// <summary>
    /// The plot axis behind an axis view model: its set bounds (Minimum, Maximum) and the part of
    /// it in view (ViewMinimum, ViewMaximum), which zooms the axis.
    /// </summary>
    public class AxisComponent
    {
        private readonly Axis m_axis;
        private double? m_viewMinimum;
        private double? m_viewMaximum;

        public AxisComponent(Axis axis)
        {
            m_axis = axis;
        }

        public double Minimum => m_axis.Minimum;

        public double Maximum => m_axis.Maximum;

        public double ViewMinimum
        {
            get => m_viewMinimum ?? m_axis.Minimum;
            set
            {
                m_viewMinimum = value;
                m_axis.Zoom(value, ViewMaximum);
            }
        }

        public double ViewMaximum
        {
            get => m_viewMaximum ?? m_axis.Maximum;
            set
            {
                m_viewMaximum = value;
                m_axis.Zoom(ViewMinimum, value);
            }
        }
    }
}
