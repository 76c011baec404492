/*
 * Holds one PIM measurement for XML serialisation. Values every measurement has are written as
 * attributes; MinPIM_dBm and PeakRL_dB are nullable, so they are child elements, because
 * XmlSerializer cannot write a nullable value as an attribute.
 */
using System;
using System.Xml.Serialization;

namespace Gardezo.Report.Version1
{
	/// <summary>
	///   A single PIM measurement in a report.
	/// </summary>
	[Serializable]
	public class TestPoint : AbstractReportItem
	{
		[XmlAttribute("Mode")]
		public string Mode { get; set; }

		[XmlAttribute("P1")]
		public double P1_dBm { get; set; }

		[XmlAttribute("P2")]
		public double P2_dBm { get; set; }

		[XmlAttribute("Pass")]
		public bool Pass { get; set; }

		[XmlAttribute("PIM")]
		public double PIM_dBm { get; set; }

		[XmlAttribute("PeakPIM")]
		public double PeakPIM_dBm { get; set; }

		[XmlElement("MinPIM")]
		public double? MinPIM_dBm { get; set; }

		[XmlElement("PeakRL")]
		public double? PeakRL_dB { get; set; }
	}
}
