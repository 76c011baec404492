using System.Xml.Serialization;
using Gardezo.Report.Version1.Plotting;

namespace Gardezo.Report.Version1
{
	/// <summary>
	///   A plot image with its data saved alongside as CSV.
	/// </summary>
	public class PlotImage : Image
	{
		/// <summary>
		/// Plot data is not written to XML. Only the CSV filename is stored.
		/// </summary>
		[XmlIgnore]
		public Plot PlotData { get; set; }

		[XmlAttribute("CSV")]
		public string CSVFilename { get; set; }

		[XmlAttribute("Mode")]
		public string Mode { get; set; }

		public PlotImage()
		{
			UseSidecar = false;
		}
	}
}
