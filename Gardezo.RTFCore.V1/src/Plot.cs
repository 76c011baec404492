/*
 * Holds a chart's title, axis labels, drawing style and x-to-y points, all set once by a
 * constructor and exposed through read-only properties.
 */
using System;
using System.Collections.Generic;

namespace Gardezo.RTFCore
{
    public class Plot<TX, TY>
    {
        private string m_title;
        private string m_xLabel;
        private string m_yLabel;
        private string m_style;

        /// <summary>
        /// Chains to the five-argument constructor with the style fixed to "LINES".
        /// </summary>
        public Plot(string title, string xLabel, string yLabel, Dictionary<TX, TY> points) : this(title, xLabel, yLabel, "LINES", points) { }

        public Plot(string title, string xLabel, string yLabel, string style, Dictionary<TX, TY> points)
        {
            this.m_title = title;
            this.m_xLabel = xLabel;
            this.m_yLabel = yLabel;
            this.m_style = style;
            this.m_points = points;
        }

        public String Title { get { return m_title; } }
        public String XLabel { get { return m_xLabel; } }
        public String YLabel { get { return m_yLabel; } }
        public String Style { get { return m_style; } }

        /// <summary>
        /// Stores the caller's dictionary reference as given, so each x value appears at most once.
        /// </summary>
        private Dictionary<TX, TY> m_points;
        public Dictionary<TX, TY> Points
        {
            get { return m_points; }
        }
    }
}
