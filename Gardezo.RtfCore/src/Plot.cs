using System.Collections.Generic;

namespace Gardezo.RtfCore
{
    /// <summary>
    /// Class representing a generic 2D plot.
    /// </summary>
    /// <typeparam name="TX">Data type of the X cordinate.</typeparam>
    /// <typeparam name="TY">Data type of the Y cordinate.</typeparam>
    public class Plot<TX, TY>
    {
        private string m_title;
        private string m_xLabel;
        private string m_yLabel;
        private string m_style;
        private Dictionary<TX, TY> m_points;

        /// <summary>
        /// Creates a plot that with a default line style.
        /// </summary>
        public Plot(string title, string xLabel, string yLabel, Dictionary<TX, TY> points)
            : this(title, xLabel, yLabel, "LINES", points)
        {
        }

        public Plot(string title, string xLabel, string yLabel, string style, Dictionary<TX, TY> points)
        {
            m_title = title;
            m_xLabel = xLabel;
            m_yLabel = yLabel;
            m_style = style;
            m_points = points;
        }


        public string Title
        {
            get { return m_title; }
        }

        public string XLabel
        {
            get { return m_xLabel; }
        }

        public string YLabel
        {
            get { return m_yLabel; }
        }


        public string Style
        {
            get { return m_style; }
        }

        public Dictionary<TX, TY> Points
        {
            get { return m_points; }
        }
    }
}
