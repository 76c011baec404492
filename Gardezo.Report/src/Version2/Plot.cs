/*
 * Represents a Version 1 plot that has no mode as a test point. It records the plot image and CSV
 * files under the "Plot" and "Data" asset keys, and rejects plots that have a mode.
 */
using System;
using System.Xml.Linq;

namespace Gardezo.Report.Version2
{
    public class Plot : TestPoint
    {
        public Plot(XElement element)
            : base(element)
        {
        }

        public Plot(Version1.PlotImage plotImage)
            : base(plotImage)
        {
            if (!String.IsNullOrEmpty(plotImage.Mode)) throw new ArgumentException("The Plot object is used for Version 1 backwards compatibility " +
                "with modeless plots. Use 'Test' object instead.");
            this.Assets["Plot"] = plotImage.Filename;
            this.Assets["Data"] = plotImage.CSVFilename;
        }
    }
}
